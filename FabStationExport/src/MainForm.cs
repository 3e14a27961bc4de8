/*
 * Lays out a Windows Forms window whose controls feed an IExportService, then fills its check
 * boxes from the service's settings file. Before each step the form copies the package name and
 * the IFC and imperial choices into the service. It then calls the service with the remaining
 * options and the note, and shows the zip path and the error lines that come back. The form keeps
 * the package name of the last step 01 that succeeded, so that step 02 can tell whether it is
 * adding to that package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using FabStationExportBusiness.Interfaces;

namespace FabStationExport
{
    /// <summary>The main window: the package name, the export options and note, a button for each step and the errors they return.</summary>
    public class MainForm : Form
    {
        private readonly IExportService exportService;
        private readonly TextBox zipFileName = new TextBox { Width = 300 };
        private readonly CheckBox exportIFC = new CheckBox { Text = "Export IFC", AutoSize = true };
        private readonly CheckBox exportOnlyKISSFile = new CheckBox { Text = "Export only the KISS file", AutoSize = true };
        private readonly CheckBox printPdf = new CheckBox { Text = "Print PDFs", AutoSize = true };
        private readonly CheckBox selectReferenceObjects = new CheckBox { Text = "Select reference objects", AutoSize = true };
        private readonly CheckBox printAll = new CheckBox { Text = "Print all", AutoSize = true };
        private readonly CheckBox imperial = new CheckBox { Text = "Imperial", AutoSize = true };
        private readonly TextBox note = new TextBox { Width = 300 };
        private readonly ListBox errors = new ListBox { Width = 560, Height = 160, HorizontalScrollbar = true };
        private readonly Label status = new Label { AutoSize = true };
        /// <summary>
        /// Holds the package name of the last step 01 that succeeded. It is null before any step 01
        /// and after a failed one.
        /// </summary>
        private string fabricationDataPackage;

        public MainForm(IExportService exportService)
        {
            this.exportService = exportService;
            Text = "FabStation Export";
            Width = 600;
            Height = 520;
            var step01 = new Button { Text = "Step 01: Export Fabrication Data", AutoSize = true };
            var step02 = new Button { Text = "Step 02: Export IFC and KSS", AutoSize = true };
            step01.Click += (sender, e) => ExportFabricationData();
            step02.Click += (sender, e) => ExportIFCAndKSS();
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            layout.Controls.AddRange(new Control[]
            {
                new Label { Text = "Zip file name", AutoSize = true }, zipFileName,
                exportIFC, exportOnlyKISSFile, printPdf, selectReferenceObjects, printAll, imperial,
                new Label { Text = "Note", AutoSize = true }, note,
                step01, step02, status, errors
            });
            Controls.Add(layout);
            // Runs after every control exists, because it sets their Checked values. With no
            // settings file, every box keeps its default of unchecked.
            LoadSettings();
        }

        private void LoadSettings()
        {
            if (!File.Exists(exportService.SettingsFilePath)) return;
            var settings = XDocument.Load(exportService.SettingsFilePath).Root;
            // A missing element gives false. An element whose text is not a boolean makes the
            // XElement cast throw, which stops the form from being built.
            bool Setting(string name) => (bool?)settings.Element(name) ?? false;
            exportIFC.Checked = Setting("ExportIFC");
            exportOnlyKISSFile.Checked = Setting("ExportOnlyKISSFile");
            printPdf.Checked = Setting("PrintPdf");
            selectReferenceObjects.Checked = Setting("SelectReferenceObjects");
            printAll.Checked = Setting("PrintAll");
            imperial.Checked = Setting("Imperial");
        }

        /// <summary>
        /// Only the name and these two flags reach the service as properties. Every other option is
        /// a call argument, so this must run before each service call.
        /// </summary>
        private void SetOptions()
        {
            exportService.ZipFileName = zipFileName.Text;
            exportService.IfcExport = exportIFC.Checked;
            exportService.Imperial = imperial.Checked;
        }

        private void ExportFabricationData()
        {
            SetOptions();
            var success = exportService.ExportForFabricationData(out var assemblyErrors, "", "", note.Text, exportIFC.Checked,
                exportOnlyKISSFile.Checked, printPdf.Checked, selectReferenceObjects.Checked, printAll.Checked);
            // Reads the name back from the service rather than from the text box, so step 02
            // compares against whatever name the service holds after step 01.
            fabricationDataPackage = success ? exportService.ZipFileName : null;
            ShowResult("Step 01", success, assemblyErrors);
        }

        /// <summary>Step 02 adds to the package that step 01 has just made without asking; any other existing package asks first.</summary>
        private void ExportIFCAndKSS()
        {
            SetOptions();
            // For example, step 01 succeeds with P1 and step 02 then runs with P1: afterStep01 is
            // true and the last argument is false. If the name is changed to P2 first, afterStep01
            // is false and the last argument is true. A failed step 01 leaves null, so step 02
            // always takes the asking path.
            var afterStep01 = fabricationDataPackage != null && fabricationDataPackage == exportService.ZipFileName;
            var success = exportService.ExportIFCAndKSS(out var ifcErrors, printPdf.Checked, exportIFC.Checked, selectReferenceObjects.Checked,
                note.Text, afterStep01, !afterStep01);
            ShowResult("Step 02", success, ifcErrors);
        }

        private void ShowResult(string step, bool success, List<string> stepErrors)
        {
            // The path is shown even when the step failed, giving where the zip was meant to go.
            // The list is cleared first, so it holds only the latest step's errors, and stepErrors
            // must not be null.
            status.Text = step + (success ? " finished: " : " did not finish: ") + Path.Combine(exportService.FabStationFolder, exportService.ZipFileName + ".zip");
            errors.Items.Clear();
            foreach (var error in stepErrors) errors.Items.Add(error);
        }
    }
}
