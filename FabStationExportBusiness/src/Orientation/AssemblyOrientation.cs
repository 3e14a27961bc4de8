using System;
using System.Xml.Serialization;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Geometry3d;
using GALNEREL;

namespace Orientation
{
    /// <summary>
    /// This class is used for record Assmeblies Orientation performned by GALNEREL AssemblyOrientation tool
    /// </summary>
    public class AssemblyOrientation
    {
        /// <summary>
        /// Attribute ifc guid of Main part
        /// </summary>
        public String MainIFCGuid { get; set; }
        /// <summary>
        /// Attribute ifc guid of the Assembly
        /// </summary>
        public String AssemblyIFCGuid { get; set; }
        /// <summary>
        /// Main part Guid in Tekla Structures
        /// </summary>
        public Guid MainPartGuid { get; set; }
        /// <summary>
        /// Assembly Guid in Tekla Structures
        /// </summary>
        public Guid AssemblyGuid { get; set; }
        /// <summary>
        /// Origin of component
        /// </summary>
        public Point OriginPoint { get; set; }
        /// <summary>
        /// X axis direction of component
        /// </summary>
        public Vector XVector { get; set; }
        /// <summary>
        /// Y axis direction of component
        /// </summary>
        public Vector YVector { get; set; }
        /// <summary>
        /// Z axis direction of component
        /// </summary>
        public Vector ZVector { get; set; }

        /// <summary>
        /// Create a default component orientation
        /// </summary>
        public AssemblyOrientation()
        {
            MainPartGuid = Guid.NewGuid();
            MainIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(MainPartGuid).value;

            AssemblyGuid = Guid.NewGuid();
            AssemblyIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(AssemblyGuid).value;

            OriginPoint = new Point(0, 0, 0);
            XVector = new Vector(1, 0, 0);
            YVector = new Vector(0, 1, 0);
            ZVector = new Vector(0, 0, 1);
        }

        /// <summary>
        /// Create a assembly orientation
        /// </summary>
        /// <param name="PartGuid">Unique ID of Main Part</param>
        /// <param name="AssemGuid">Unique ID of Assembly</param>
        /// <param name="Origin">Origin point of component </param>
        /// <param name="XDirection">X axis vector of component</param>
        /// <param name="YDirection">Y axis vector of component</param>
        /// <param name="ZDirection">Z axis vector of component</param>
        public AssemblyOrientation(Guid PartGuid, Guid AssemGuid, Point Origin, Vector XDirection, Vector YDirection, Vector ZDirection)
        {
            MainPartGuid = PartGuid;
            AssemblyGuid = AssemGuid;

            MainIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(MainPartGuid).value;
            AssemblyIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(AssemblyGuid).value;

            OriginPoint = Origin;
            XVector = XDirection;
            YVector = YDirection;
            ZVector = ZDirection;
        }
    }
}
