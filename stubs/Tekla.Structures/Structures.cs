// Stand-in for the Tekla Structures host program (see README): Tekla.Structures (the model-folder data that
// the other stand-in files work on) and Tekla.Structures.Dialog (installation folders).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures
{
    public class Identifier
    {
        public Guid GUID { get; set; }
        public Identifier(Guid guid) { GUID = guid; }
    }

    /// <summary>
    /// The model: TEKLA_MODEL names its folder (else the current folder). Its model.txt lists, one per line:
    /// project;NUMBER;NAME
    /// part;GUID;ASSEMBLY_GUID;MAIN_PART(1/0);NAME;PROFILE;MATERIAL;ox,oy,oz;xx,xy,xz;yx,yy,yz;NUMBERED(1/0);SELECTED(1/0)
    /// drawing;A|W|M;MARK;NAME;SELECTED(1/0)[;UP_TO_DATE(1/0), 1 when left out]
    /// </summary>
    internal class ModelData
    {
        private static ModelData current;
        public string Folder;
        public DateTime Stamp;
        public string ProjectNumber = "", ProjectName = "";
        public readonly List<Model.Part> Parts = new List<Model.Part>();
        public readonly HashSet<Guid> Selected = new HashSet<Guid>();
        public readonly List<Drawing.Drawing> Drawings = new List<Drawing.Drawing>();
        public readonly HashSet<Drawing.Drawing> SelectedDrawings = new HashSet<Drawing.Drawing>();
        public Drawing.Drawing ActiveDrawing;

        public List<Model.Part> SelectedParts => Parts.Where(p => Selected.Contains(p.Identifier.GUID)).ToList();

        public static string ModelFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TEKLA_MODEL");
                return Path.GetFullPath(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder);
            }
        }
        public static string DataFile => Path.Combine(ModelFolder, "model.txt");
        public static string ActiveDrawingFile => Path.Combine(ModelFolder, "active_drawing.txt");

        /// <summary>The model as the data file holds it now; reread when the folder or the file changes.</summary>
        public static ModelData Current
        {
            get
            {
                var stamp = File.Exists(DataFile) ? File.GetLastWriteTimeUtc(DataFile) : DateTime.MinValue;
                if (current == null || current.Folder != ModelFolder || current.Stamp != stamp)
                    current = Load(ModelFolder, stamp);
                return current;
            }
        }

        private static ModelData Load(string folder, DateTime stamp)
        {
            var data = new ModelData { Folder = folder, Stamp = stamp };
            if (!File.Exists(DataFile)) return data;
            foreach (var raw in File.ReadAllLines(DataFile))
            {
                var f = raw.Split(';');
                switch (f[0].Trim())
                {
                    case "project":
                        data.ProjectNumber = f[1]; data.ProjectName = f[2];
                        break;
                    case "part":
                        var part = new Model.Part
                        {
                            Identifier = new Identifier(Guid.Parse(f[1])),
                            AssemblyGuid = Guid.Parse(f[2]),
                            MainPart = int.Parse(f[3]),
                            Name = f[4], Profile = f[5], Material = f[6],
                            CoordinateSystem = new CoordinateSystem(ReadPoint(f[7]), new Vector(ReadPoint(f[8])), new Vector(ReadPoint(f[9]))),
                            Numbered = f[10] == "1",
                        };
                        data.Parts.Add(part);
                        if (f[11] == "1") data.Selected.Add(part.Identifier.GUID);
                        break;
                    case "drawing":
                        Drawing.Drawing drawing = f[1] == "A" ? new Drawing.AssemblyDrawing() : f[1] == "W" ? (Drawing.Drawing)new Drawing.SinglePartDrawing() : new Drawing.MultiDrawing();
                        drawing.Mark = f[2]; drawing.Name = f[3]; drawing.UpToDate = f.Length < 6 || f[5] == "1";
                        data.Drawings.Add(drawing);
                        if (f[4] == "1") data.SelectedDrawings.Add(drawing);
                        break;
                }
            }
            return data;
        }

        private static Point ReadPoint(string text)
        {
            var c = text.Split(',');
            return new Point(double.Parse(c[0], CultureInfo.InvariantCulture), double.Parse(c[1], CultureInfo.InvariantCulture), double.Parse(c[2], CultureInfo.InvariantCulture));
        }
    }
}

namespace Tekla.Structures.Dialog
{
    /// <summary>Installation folders: TEKLA_INSTALL, else the folder of the running program.</summary>
    public static class StructuresInstallation
    {
        public static string InstallFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TEKLA_INSTALL");
                if (string.IsNullOrEmpty(folder)) folder = AppDomain.CurrentDomain.BaseDirectory;
                return folder.EndsWith("/") || folder.EndsWith("\\") ? folder : folder + Path.DirectorySeparatorChar;
            }
        }
        public static string BinFolder => Path.Combine(InstallFolder, "nt", "bin");
    }
}
