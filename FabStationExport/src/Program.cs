using System;
using System.Windows.Forms;
using FabStationExportBusiness.Services;
using FabStationExportDomain.Repository;

namespace FabStationExport
{
    internal static class Program
    {
        /// <summary>Joins the model, its repository and the export service, writes the settings files and opens the main window.</summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var exportService = new ExportService(new FabStationExportRepository(new Tekla.Structures.Model.Model()));
            exportService.SettingsFileWriter("IFCExportSettings", ApplicationResources.IFCExportSettings);
            exportService.SettingsFileWriter("PrinterSettings", ApplicationResources.PrintSettings);
            exportService.SettingsFileWriter("Settings", ApplicationResources.Settings);
            Application.Run(new MainForm(exportService));
        }
    }
}
