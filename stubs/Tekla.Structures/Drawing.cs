// Stand-in for the Tekla Structures host program (see README): Tekla.Structures.Drawing over the model folder's model.txt.
// The open drawing is also written to the model folder's active_drawing.txt, where the DPMPrinterCommand stand-in reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tekla.Structures.Drawing
{
    public abstract class Drawing
    {
        internal abstract string Type { get; }
        public string Mark { get; set; }
        public string Name { get; set; }
        internal bool UpToDate = true;

        /// <summary>The plot file name: the mark, led by the project number when asked.</summary>
        public string GetPlotFileName(bool withProjectNumber) =>
            (withProjectNumber ? ModelData.Current.ProjectNumber + "_" : "") + Mark;
    }

    public class AssemblyDrawing : Drawing { internal override string Type => "A"; }
    public class SinglePartDrawing : Drawing { internal override string Type => "W"; }
    public class MultiDrawing : Drawing { internal override string Type => "M"; }

    public class CannotPerformOperationDrawingNotUpToDateException : Exception { }

    public class DrawingEnumerator
    {
        private readonly List<Drawing> items;
        private int index = -1;
        internal DrawingEnumerator(IEnumerable<Drawing> drawings) { items = drawings.ToList(); }
        public int GetSize() => items.Count;
        public bool MoveNext() => ++index < items.Count;
        public Drawing Current => index >= 0 && index < items.Count ? items[index] : null;
    }

    public class DrawingSelector
    {
        public DrawingEnumerator GetSelected() => new DrawingEnumerator(ModelData.Current.Drawings.Where(ModelData.Current.SelectedDrawings.Contains));
    }

    public class DrawingHandler
    {
        public Drawing GetActiveDrawing() => ModelData.Current.ActiveDrawing;
        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(ModelData.Current.Drawings);
        public DrawingSelector GetDrawingSelector() => new DrawingSelector();

        /// <summary>
        /// The visible flag is ignored and no editor opens, whereas Tekla Structures opens the
        /// drawing shown or hidden as the flag says.
        /// </summary>
        public bool SetActiveDrawing(Drawing drawing, bool visible)
        {
            var data = ModelData.Current;
            if (!drawing.UpToDate) throw new CannotPerformOperationDrawingNotUpToDateException();
            data.ActiveDrawing = drawing;
            File.WriteAllText(ModelData.ActiveDrawingFile, string.Join(";", drawing.Type, drawing.Mark, drawing.Name, data.ProjectNumber, data.ProjectName));
            return true;
        }

        /// <summary>
        /// The save flag is ignored here, whereas Tekla Structures saves the drawing before closing
        /// it when the flag is true.
        /// </summary>
        public bool CloseActiveDrawing(bool save)
        {
            ModelData.Current.ActiveDrawing = null;
            File.Delete(ModelData.ActiveDrawingFile);
            return true;
        }
    }
}
