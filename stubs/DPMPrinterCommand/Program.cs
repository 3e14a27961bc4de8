// Stand-in for the host program's DPMPrinterCommand.exe (see README): prints the active drawing to a PDF file.
// Arguments: printActive:true printer:pdf [settingsFile:"PdfPrintOptions.xml"] out:"file.pdf".
// The active drawing is the one the Tekla Structures stand-in wrote to TEKLA_MODEL's active_drawing.txt.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = args.Select(a => a.Split(new[] { ':' }, 2)).Where(a => a.Length == 2)
            .ToDictionary(a => a[0], a => a[1].Trim('"'));
        var model = Environment.GetEnvironmentVariable("TEKLA_MODEL") ?? Directory.GetCurrentDirectory();
        var activeFile = Path.Combine(model, "active_drawing.txt");
        if (!options.TryGetValue("out", out var output) || !File.Exists(activeFile))
        {
            Console.Error.WriteLine("DPMPrinterCommand: no active drawing or no out: file given.");
            return 1;
        }
        var drawing = File.ReadAllText(activeFile).Split(';'); // type;mark;name;project number;project name

        var paper = PageSize.A3;
        var orientation = PageOrientation.Landscape;
        if (options.TryGetValue("settingsFile", out var settingsFile) && File.Exists(settingsFile))
        {
            var settings = XDocument.Load(settingsFile).Root;
            Enum.TryParse((string)settings.Element("PaperSize"), out paper);
            Enum.TryParse((string)settings.Element("Orientation"), out orientation);
        }

        var document = new PdfDocument();
        document.Info.Title = drawing[1] + " " + drawing[2];
        document.Info.Subject = drawing[0] == "A" ? "Assembly drawing" : drawing[0] == "W" ? "Single part drawing" : "Multi drawing";
        document.Info.Keywords = drawing[3] + " " + drawing[4];
        var page = document.AddPage();
        page.Size = paper;
        page.Orientation = orientation;
        // Draws only a page frame and an empty title-block rectangle, while the DPMPrinterCommand
        // of Tekla Structures prints the drawing's content.
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            double margin = XUnit.FromMillimeter(10).Point, width = page.Width.Point, height = page.Height.Point;
            graphics.DrawRectangle(XPens.Black, margin, margin, width - 2 * margin, height - 2 * margin);
            graphics.DrawRectangle(XPens.Black, width - margin - XUnit.FromMillimeter(180).Point, height - margin - XUnit.FromMillimeter(40).Point,
                XUnit.FromMillimeter(180).Point, XUnit.FromMillimeter(40).Point);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        document.Save(output);
        return 0;
    }
}
