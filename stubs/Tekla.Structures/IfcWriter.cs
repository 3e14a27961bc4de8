// Stand-in for the Tekla Structures host program (see README): the IFC file that the "ExportIFC" component writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures
{
    internal static class IfcWriter
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>The 22-character IFC form of a GUID: its 128 bits in base 64, most significant first.</summary>
        public static string IfcGuid(Guid guid)
        {
            var hex = guid.ToString("N");
            ulong high = Convert.ToUInt64(hex.Substring(0, 16), 16), low = Convert.ToUInt64(hex.Substring(16), 16);
            var chars = new char[22];
            for (int i = 21; i >= 0; i--)
            {
                chars[i] = Alphabet[(int)(low & 63)];
                low = (low >> 6) | (high << 58);
                high >>= 6;
            }
            return new string(chars);
        }

        /// <summary>An IFC2X3 STEP file with one placed element per part, and one element assembly per assembly when asked.</summary>
        public static string Write(ModelData data, List<Model.Part> parts, bool assemblies)
        {
            var lines = new List<string>();
            int Add(string entity) { lines.Add("#" + (lines.Count + 1) + "=" + entity + ";"); return lines.Count; }
            string Num(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);
            string Triple(Point p) => "(" + Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z) + ")";
            string Text(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

            Add("IFCPROJECT(" + Text(IfcGuid(Guid.NewGuid())) + ",$," + Text(data.ProjectNumber) + "," + Text(data.ProjectName) + ",$,$,$,$,$)");
            var elements = new Dictionary<Guid, List<int>>();
            foreach (var part in parts)
            {
                var cs = part.CoordinateSystem;
                var axisX = cs.AxisX.GetNormal();
                var axisZ = axisX.Cross(cs.AxisY.GetNormal()).GetNormal();
                int origin = Add("IFCCARTESIANPOINT(" + Triple(cs.Origin) + ")");
                int z = Add("IFCDIRECTION(" + Triple(axisZ) + ")");
                int x = Add("IFCDIRECTION(" + Triple(axisX) + ")");
                int placement = Add("IFCLOCALPLACEMENT($,IFCAXIS2PLACEMENT3D(#" + origin + ",#" + z + ",#" + x + "))");
                // Each element gets a placement but no shape, property sets or site, building and
                // storey, and the Bolts, Welds and AdditionalPSets attributes are never read. The
                // IFC export of Tekla Structures writes the parts' geometry and properties inside
                // that spatial structure.
                int element = Add("IFCBUILDINGELEMENTPROXY(" + Text(IfcGuid(part.Identifier.GUID)) + ",$," + Text(part.Name) + "," + Text(part.Material) + "," + Text(part.Profile) + ",#" + placement + ",$,$,$)");
                if (!elements.ContainsKey(part.AssemblyGuid)) elements[part.AssemblyGuid] = new List<int>();
                elements[part.AssemblyGuid].Add(element);
            }
            if (assemblies)
                foreach (var assembly in elements)
                {
                    int element = Add("IFCELEMENTASSEMBLY(" + Text(IfcGuid(assembly.Key)) + ",$,$,$,$,$,$,$,.NOTDEFINED.,.NOTDEFINED.)");
                    Add("IFCRELAGGREGATES(" + Text(IfcGuid(Guid.NewGuid())) + ",$,$,$,#" + element + ",(" + string.Join(",", assembly.Value.Select(e => "#" + e)) + "))");
                }

            var text = new StringBuilder();
            text.AppendLine("ISO-10303-21;").AppendLine("HEADER;");
            text.AppendLine("FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');");
            text.AppendLine("FILE_NAME('Project Model.ifc','" + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + "',(''),(''),'','','');");
            text.AppendLine("FILE_SCHEMA(('IFC2X3'));").AppendLine("ENDSEC;").AppendLine("DATA;");
            lines.ForEach(line => text.AppendLine(line));
            return text.AppendLine("ENDSEC;").AppendLine("END-ISO-10303-21;").ToString();
        }
    }
}
