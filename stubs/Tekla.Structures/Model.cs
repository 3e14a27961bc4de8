// Stand-in for the Tekla Structures host program (see README): Tekla.Structures.Model over the model folder's model.txt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ModelInfo
    {
        public string ModelPath { get; set; }
    }

    public class ProjectInfo
    {
        public string ProjectNumber { get; set; }
        public string Name { get; set; }
    }

    public class Model
    {
        private readonly WorkPlaneHandler workPlaneHandler = new WorkPlaneHandler();

        /// <summary>
        /// Only checks that the model folder exists, whereas Tekla Structures reports whether a
        /// running instance with an open model can be reached.
        /// </summary>
        public bool GetConnectionStatus() => Directory.Exists(ModelData.ModelFolder);
        public ModelInfo GetInfo() => new ModelInfo { ModelPath = ModelData.ModelFolder };
        public ProjectInfo GetProjectInfo() => new ProjectInfo { ProjectNumber = ModelData.Current.ProjectNumber, Name = ModelData.Current.ProjectName };
        public WorkPlaneHandler GetWorkPlaneHandler() => workPlaneHandler;
        public ModelObjectQuery GetModelObjectSelector() => new ModelObjectQuery();
        public Identifier GetIdentifierByGUID(string guid) => new Identifier(Guid.Parse(guid));
        /// <summary>
        /// Only parts can be found here and any other identifier gives null, whereas Tekla
        /// Structures selects any model object by its identifier.
        /// </summary>
        public ModelObject SelectModelObject(Identifier identifier) => ModelData.Current.Parts.FirstOrDefault(p => p.Identifier.GUID == identifier.GUID);
    }

    /// <summary>The model-wide object queries that Model.GetModelObjectSelector gives.</summary>
    public class ModelObjectQuery
    {
        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(ModelData.Current.Parts);
        public ModelObjectEnumerator GetAllObjectsWithType(Type[] types) =>
            new ModelObjectEnumerator(ModelData.Current.Parts.Where(p => types.Any(t => t.IsInstanceOfType(p))));
    }

    /// <summary>A work plane; the parameterless one is the global plane, in which the data file's coordinates stand.</summary>
    public class TransformationPlane
    {
        public CoordinateSystem CoordinateSystem { get; }
        public TransformationPlane() { CoordinateSystem = new CoordinateSystem(); }
    }

    public class WorkPlaneHandler
    {
        private TransformationPlane current = new TransformationPlane();
        public TransformationPlane GetCurrentTransformationPlane() => current;
        /// <summary>
        /// The plane is only stored, and parts keep returning global coordinates. Tekla Structures
        /// gives coordinates in the current work plane.
        /// </summary>
        public bool SetCurrentTransformationPlane(TransformationPlane plane) { current = plane; return true; }
    }

    public abstract class Object
    {
        public Identifier Identifier { get; set; }
    }

    public abstract class ModelObject : Object
    {
        public virtual bool GetReportProperty(string name, ref int value) => false;
        public virtual CoordinateSystem GetCoordinateSystem() => new CoordinateSystem();
    }

    public class Assembly : ModelObject { }

    public class Part : ModelObject
    {
        internal Guid AssemblyGuid;
        internal int MainPart;
        internal string Name, Profile, Material;
        internal CoordinateSystem CoordinateSystem;
        internal bool Numbered;

        public Assembly GetAssembly() => new Assembly { Identifier = new Identifier(AssemblyGuid) };

        /// <summary>
        /// Only the integer MAIN_PART is answered and every other name gives false, whereas Tekla
        /// Structures answers many report properties.
        /// </summary>
        public override bool GetReportProperty(string name, ref int value)
        {
            if (name != "MAIN_PART") return false;
            value = MainPart;
            return true;
        }

        public override CoordinateSystem GetCoordinateSystem() =>
            new CoordinateSystem(new Point(CoordinateSystem.Origin), new Vector(CoordinateSystem.AxisX), new Vector(CoordinateSystem.AxisY));
    }

    public class ModelObjectEnumerator
    {
        public static bool AutoFetch { get; set; }
        private readonly List<ModelObject> items;
        private int index = -1;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> objects) { items = objects.ToList(); }

        public int GetSize() => items.Count;
        public bool MoveNext() => ++index < items.Count;
        public ModelObject Current => index >= 0 && index < items.Count ? items[index] : null;
    }

    public class ComponentInput
    {
        /// <summary>The ExportIFC component places nothing, so its position is not kept.</summary>
        public bool AddOneInputPosition(Point point) => true;
    }

    /// <summary>A plug-in component; "ExportIFC" writes an IFC file of the selected parts to its OutputFile.</summary>
    public class Component
    {
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
        public string Name { get; set; }
        public int Number { get; set; }
        public Component(ComponentInput input) { }

        /// <summary>Reads attributes/&lt;file&gt;.IFCExportPlugin.MainDialog.xml: each child element is one attribute.</summary>
        public bool LoadAttributesFromFile(string file)
        {
            var path = Path.Combine(ModelData.ModelFolder, "attributes", file + ".IFCExportPlugin.MainDialog.xml");
            // Only a component named ExportIFC can load attributes here, whereas Tekla Structures
            // loads the attribute files of any component.
            if (Name != "ExportIFC" || !File.Exists(path)) return false;
            foreach (var element in System.Xml.Linq.XDocument.Load(path).Root.Elements())
                attributes[element.Name.LocalName] = element.Value;
            return true;
        }

        public bool SetAttribute(string name, string value) { attributes[name] = value; return true; }
        public bool SetAttribute(string name, int value) => SetAttribute(name, value.ToString());
        public bool SetAttribute(string name, double value) => SetAttribute(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public bool Insert()
        {
            var data = ModelData.Current;
            var parts = data.SelectedParts;
            if (Name != "ExportIFC" || parts.Count == 0 || !attributes.TryGetValue("OutputFile", out var output)) return false;
            var path = Path.Combine(data.Folder, output.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, IfcWriter.Write(data, parts, attributes.TryGetValue("Assemblies", out var a) && a == "1"));
            return true;
        }
    }
}

namespace Tekla.Structures.Model.UI
{
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            return new ModelObjectEnumerator(ModelData.Current.SelectedParts);
        }

        /// <summary>Makes the given objects the selection.</summary>
        public bool Select(ArrayList objects, bool showDimensions)
        {
            var data = ModelData.Current;
            data.Selected.Clear();
            foreach (var item in objects.OfType<ModelObject>()) data.Selected.Add(item.Identifier.GUID);
            return true;
        }
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public enum MISExportTypeEnum { KISS }

        public static void DisplayPrompt(string message) => Console.WriteLine("Prompt: " + message);

        public static bool DisplayReport(string fileName)
        {
            Console.WriteLine("Report " + fileName + ":" + Environment.NewLine + File.ReadAllText(fileName));
            return true;
        }

        public static bool IsNumberingUpToDate(ModelObject modelObject) => !(modelObject is Part part) || part.Numbered;

        /// <summary>Writes a KISS file (H header line, one D line per selected part); false when nothing is selected or numbering is out of date.</summary>
        public static bool CreateMISFileFromSelected(MISExportTypeEnum type, string fileName)
        {
            // The type argument is ignored here.
            var data = ModelData.Current;
            var parts = data.SelectedParts;
            if (parts.Count == 0 || parts.Any(p => !p.Numbered)) return false;
            var lines = new List<string> { "H," + data.ProjectNumber + "," + data.ProjectName };
            foreach (var assembly in parts.GroupBy(p => p.AssemblyGuid))
            {
                var mark = (assembly.FirstOrDefault(p => p.MainPart == 1) ?? assembly.First()).Name;
                lines.AddRange(assembly.Select(p => string.Join(",", "D", mark, p.Name, "1", p.Profile, p.Material)));
            }
            File.WriteAllLines(fileName, lines);
            return true;
        }
    }
}
