namespace FabStationExport
{
    /// <summary>The settings files that are written into the model's attributes folder.</summary>
    public static class ApplicationResources
    {
        /// <summary>FabStation.IFCExportPlugin.MainDialog.xml: the attributes that the ExportIFC component loads as "FabStation".</summary>
        public const string IFCExportSettings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<IFCExportPlugin.MainDialog>
  <OutputFile>.\FabStation\Project Model.ifc</OutputFile>
  <Format>0</Format>
  <ExportType>1</ExportType>
  <AdditionalPSets>FabStationPSet</AdditionalPSets>
  <Assemblies>1</Assemblies>
  <Bolts>1</Bolts>
  <Welds>1</Welds>
</IFCExportPlugin.MainDialog>
";

        /// <summary>FabStation.PdfPrintOptions.xml: the settingsFile that DPMPrinterCommand prints the PDF drawings with.</summary>
        public const string PrintSettings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<PdfPrintOptions>
  <PaperSize>A3</PaperSize>
  <Orientation>Landscape</Orientation>
</PdfPrintOptions>
";

        /// <summary>FabStationExport_settings.xml: the options that the main window starts with.</summary>
        public const string Settings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<FabStationExportSettings>
  <ExportIFC>true</ExportIFC>
  <ExportOnlyKISSFile>true</ExportOnlyKISSFile>
  <PrintPdf>true</PrintPdf>
  <SelectReferenceObjects>false</SelectReferenceObjects>
  <PrintAll>true</PrintAll>
  <Imperial>false</Imperial>
</FabStationExportSettings>
";
    }
}
