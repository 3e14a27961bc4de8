/*
 * Holds one string, set by the public constructor and read-only afterwards; the protected
 * constructor leaves it null.
 */
using System;

namespace GALNEREL
{
    public class IfcGloballyUniqueId
    {
        // attribute
        private System.String m_value;

        // constructor
        protected IfcGloballyUniqueId() { }
        public IfcGloballyUniqueId(string inVal)
        {
            m_value = inVal;
        }

        // property
        public System.String value
        {
            get { return this.m_value; }
        }
    }
}
