/*
 * A data-free flag for classes that derived classes do not inherit.
 */
using System;

namespace Brimeto.Remoting
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class MarshalByRefObjectAttribute : Attribute
	{
	}
}
