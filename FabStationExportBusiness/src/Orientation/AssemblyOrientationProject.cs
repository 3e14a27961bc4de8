using System.Collections.Generic;

namespace Orientation
{
    /// <summary>
    /// This class is for read/write orientation of components to a XML file
    /// </summary>
    public class AssemblyOrientationProject
    {
        /// <summary>
        /// List of components orientations
        /// </summary>
        public List<AssemblyOrientation> AssemblyOrientations { get; set; }
        public AssemblyOrientationProject()
        {
            AssemblyOrientations = new List<AssemblyOrientation>();
        }
    }

}
