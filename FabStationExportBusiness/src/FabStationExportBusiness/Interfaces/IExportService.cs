/*
 * Declares the contract for an export service: two export operations that return a bool and pass
 * error lists back through out parameters, a prompt method, a settings-file writer, and properties
 * where only the two paths are read-only.
 */
using FabStationExportDomain.Models;
using System.Collections.Generic;

namespace FabStationExportBusiness.Interfaces
{
    public interface IExportService
    {
        bool ExportIFCAndKSS(out List<string> ifcErrors, bool exportpdfToggle, bool exportIFCTogle, bool selectRefObjToggle, string lblNote, bool isSucess, bool alreadyOverwriteCheck);
        /// <summary>
        /// The four trailing flags default to false, and callers that omit them get these defaults
        /// from the interface, even when an implementation declares different ones.
        /// </summary>
        bool ExportForFabricationData(out List<string> assemblyErrors, string changedPath, string partPath, string lblNote, bool exportIFC, bool isExportOnlyKISSFile = false, bool isPrintPdf = false, bool isrefObj = false, bool isAllPrint = false);

        void teklaDisplayPrompt(string message);
        void SettingsFileWriter(string settingsName, string settingResource);

        bool IfcExport { get; set; }
        bool Imperial { get; set; }
        string ZipFileName { get; set; }
        bool CancelDownload { get; set; }
        string FabStationFolder { get; }
        string SettingsFilePath { get; }

    }
}
