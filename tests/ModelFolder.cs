using System;
using System.IO;
using FabStationExport;
using FabStationExportBusiness.Services;
using FabStationExportDomain.Repository;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FabStation.Tests
{
    /// <summary>A model folder of the Tekla Structures stand-in, made for one test, and the export service joined over it as the program joins it.</summary>
    public sealed class ModelFolder : IDisposable
    {
        public const string MainPart = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        public const string Assembly = "9a1c3e2b-0000-4000-8000-000000000001";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fabstation-" + Guid.NewGuid().ToString("N"));

        /// <summary>Two parts of one assembly (B1 main, with a rotated coordinate system) and an assembly, a part and a multi drawing.</summary>
        public ModelFolder(string selected = "1", string numbered = "1")
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Path.Combine(Folder, "model.txt"), new[]
            {
                "project;P100;Demo Hall",
                $"part;{MainPart};{Assembly};1;B1;HEA300;S355J2;1000,2000,0;0,3,0;-2,0,0;{numbered};{selected}",
                $"part;3f2504e0-4f89-11d3-9a0c-0305e82c3302;{Assembly};0;P1;PL10*200;S355J2;0,0,0;1,0,0;0,1,0;1;{selected}",
                "drawing;A;[B1];BEAM;1",
                "drawing;W;[P1];PLATE;1",
                "drawing;M;M1;MULTI;1",
            });
            Environment.SetEnvironmentVariable("TEKLA_MODEL", Folder);
        }

        public ExportService CreateExportService(string zipFileName, Tekla.Structures.Model.Model teklaModel = null)
        {
            var exportService = new ExportService(new FabStationExportRepository(teklaModel ?? new Tekla.Structures.Model.Model()));
            exportService.SettingsFileWriter("IFCExportSettings", ApplicationResources.IFCExportSettings);
            exportService.SettingsFileWriter("PrinterSettings", ApplicationResources.PrintSettings);
            exportService.SettingsFileWriter("Settings", ApplicationResources.Settings);
            exportService.ZipFileName = zipFileName;
            return exportService;
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
