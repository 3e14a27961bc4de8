using System.IO;
using System.IO.Compression;
using System.Linq;
using FabStationExport;
using Xunit;

namespace FabStation.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Packages are expected at &lt;model&gt;/FabStation/&lt;zip name&gt;.zip, next to the
        /// model.txt that ModelFolder writes.
        /// </summary>
        private static ZipArchive OpenZip(ModelFolder model, string name) =>
            ZipFile.OpenRead(Path.Combine(model.Folder, "FabStation", name + ".zip"));

        /// <summary>
        /// ZipArchive.GetEntry gives null for a missing entry, so a missing file fails the test
        /// with an exception at Open rather than with an assertion.
        /// </summary>
        private static string Read(ZipArchive zip, string entry)
        {
            using (var reader = new StreamReader(zip.GetEntry(entry).Open())) return reader.ReadToEnd();
        }

        [Fact]
        public void Step01_PacksKissFileOrientationDataAndPrintedDrawings()
        {
            using (var model = new ModelFolder())
            {
                var exportService = model.CreateExportService("Job 1");
                Assert.True(exportService.ExportForFabricationData(out var errors, "", "", "", true, isExportOnlyKISSFile: true, isPrintPdf: true));
                Assert.Empty(errors);
                using (var zip = OpenZip(model, "Job 1"))
                {
                    // The header line carries the project number and name from the "project" line;
                    // then there is one D line per selected part: B1, the part's own name, 1, its
                    // profile and its material. Trimming and dropping blank lines make the check
                    // indifferent to \n versus \r\n endings.
                    Assert.Equal(new[] { "H,P100,Demo Hall", "D,B1,B1,1,HEA300,S355J2", "D,B1,P1,1,PL10*200,S355J2" },
                        Read(zip, "Project KISS.kss").Split('\n').Select(l => l.Trim()).Where(l => l != ""));
                    var orientation = Read(zip, "AssemblyOrientation.json");
                    Assert.Contains("\"MainIFCGuid\":\"0$9GJWJuaHqveC0mNeB3C1\"", orientation);
                    // 1000,2000,0 is the origin on B1's part line; B1 is the one part with
                    // MAIN_PART 1, and the numbers are expected with one decimal.
                    Assert.Contains("\"OriginPoint\":{\"X\":1000.0,\"Y\":2000.0,\"Z\":0.0}", orientation);
                    // Assembly and part drawings are expected under their marks without brackets
                    // ([B1] gives B1.pdf), and the multi drawing, marked M1, under its name MULTI.
                    // Sorting makes the order of the zip entries irrelevant.
                    Assert.Equal(new[] { "PDF Assemblies/B1.pdf", "PDF Assemblies/MULTI.pdf", "PDF Parts/P1.pdf" },
                        zip.Entries.Where(e => e.FullName.EndsWith(".pdf")).Select(e => e.FullName).OrderBy(n => n));
                }
                // Only the zip is left; the working folder of the same name must not remain after
                // packing.
                Assert.False(Directory.Exists(Path.Combine(model.Folder, "FabStation", "Job 1")));
            }
        }

        [Fact]
        public void Step02_AddsIfcFileOfSelectedPartsToStep01Package()
        {
            using (var model = new ModelFolder())
            {
                var teklaModel = new Tekla.Structures.Model.Model();
                // The current plane is captured before step 01, and Assert.Same then requires that
                // this same object is current again afterwards.
                var userPlane = teklaModel.GetWorkPlaneHandler().GetCurrentTransformationPlane();
                var exportService = model.CreateExportService("Job 2", teklaModel);
                Assert.True(exportService.ExportForFabricationData(out _, "", "", "", true));
                Assert.Same(userPlane, teklaModel.GetWorkPlaneHandler().GetCurrentTransformationPlane());
                // Step 02 runs on the package that step 01 made under "Job 2".
                Assert.True(exportService.ExportIFCAndKSS(out var errors, false, true, false, "", true, false));
                Assert.Empty(errors);
                using (var zip = OpenZip(model, "Job 2"))
                {
                    var ifc = Read(zip, "Project Model.ifc");
                    // The IFC proxy for B1 must carry the same id that step 01 wrote as
                    // MainIFCGuid in the orientation file.
                    Assert.Contains("IFCBUILDINGELEMENTPROXY('0$9GJWJuaHqveC0mNeB3C1',$,'B1'", ifc);
                    Assert.Contains("IFCELEMENTASSEMBLY(", ifc);
                    // Step 01's entries must still be in the zip, so step 02 adds to the package
                    // rather than replacing it.
                    Assert.NotNull(zip.GetEntry("Project KISS.kss"));
                    Assert.NotNull(zip.GetEntry("AssemblyOrientation.json"));
                }
            }
        }

        [Fact]
        public void Step02_AddsPartsOfStep01ThatAreNoLongerSelected()
        {
            using (var model = new ModelFolder())
            {
                var exportService = model.CreateExportService("Job 5");
                Assert.True(exportService.ExportForFabricationData(out _, "", "", "", true));
                var data = Path.Combine(model.Folder, "model.txt");
                File.WriteAllText(data, File.ReadAllText(data).Replace("S355J2;0,0,0;1,0,0;0,1,0;1;1", "S355J2;0,0,0;1,0,0;0,1,0;1;0"));
                // The result is false with a warning, yet the IFC file still holds both parts that
                // step 01 packed.
                Assert.False(exportService.ExportIFCAndKSS(out var errors, false, true, true, "", true, false));
                Assert.Contains(errors, e => e.StartsWith("WARNING: Some components selected in the document manager were not included"));
                using (var zip = OpenZip(model, "Job 5"))
                {
                    var ifc = Read(zip, "Project Model.ifc");
                    Assert.Contains("'B1'", ifc);
                    Assert.Contains("'P1'", ifc);
                }
            }
        }

        [Fact]
        public void BothSteps_RefuseAnEmptyZipFileName()
        {
            using (var model = new ModelFolder())
            {
                // A name of characters that file names cannot hold is empty too, and leaves the other packages alone.
                foreach (var name in new[] { " ", "/" })
                {
                    var exportService = model.CreateExportService(name);
                    var otherPackage = Path.Combine(exportService.FabStationFolder, "Other.zip");
                    // A package already in the FabStation folder must survive both refused steps.
                    File.WriteAllText(otherPackage, "");
                    Assert.False(exportService.ExportForFabricationData(out var errors, "", "", "", true));
                    Assert.Contains("Output ZIP filename can not be blank.", errors);
                    Assert.False(exportService.ExportIFCAndKSS(out errors, false, true, false, "", true, true));
                    Assert.Contains("Output ZIP filename can not be blank.", errors);
                    Assert.True(File.Exists(otherPackage));
                }
                // The refusals must still leave an export log in the model's reports folder.
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(model.Folder, "reports"), "Fab Data Export Log_*.xsr"));
            }
        }

        [Fact]
        public void Step01_ReportsADrawingThatIsNotUpToDate_AndPrintsAndPacksTheOtherSelectedOnes()
        {
            using (var model = new ModelFolder())
            {
                // [B2] is selected but has UP_TO_DATE 0. [P9] has only five fields, so it counts
                // as up to date, but it is not selected.
                File.AppendAllText(Path.Combine(model.Folder, "model.txt"), "drawing;A;[B2];OLD;1;0\ndrawing;W;[P9];NOT SELECTED;0\n");
                var exportService = model.CreateExportService("Job 6");
                Assert.False(exportService.ExportForFabricationData(out var errors, "", "", "", true, isExportOnlyKISSFile: true, isPrintPdf: true));
                // Only the stale drawing is reported, and the step still reports failure.
                Assert.Equal(new[] { "[B2] OLD Drawing Could Not Be Printed" }, errors);
                using (var zip = OpenZip(model, "Job 6"))
                    Assert.Equal(3, zip.Entries.Count(e => e.FullName.EndsWith(".pdf")));
            }
        }

        [Fact]
        public void ApplicationLogicStep01_PrintsAssemblyDrawings_AndRefusesANameWithNoValidCharacter()
        {
            using (var model = new ModelFolder())
            {
                // ApplicationLogic is given no model, so it finds the data through the TEKLA_MODEL
                // variable that ModelFolder's constructor set.
                var logic = new ApplicationLogic { ZipFileName = "/" };
                var otherPackage = Path.Combine(logic.FabStationFolder, "Other.zip");
                File.WriteAllText(otherPackage, "");
                Assert.False(logic.ExportForFabricationData());
                Assert.True(File.Exists(otherPackage));
                logic.ZipFileName = "Job 7";
                // The return value is not checked here; the test only looks for the assembly PDF
                // in the unpacked PackageFolder.
                logic.ExportForFabricationData();
                Assert.True(File.Exists(Path.Combine(logic.PackageFolder, "PDF Assemblies", "B1.pdf")));
            }
        }

        [Fact]
        public void BothSteps_ReportThatNothingIsSelected()
        {
            // Both part lines get SELECTED 0, so neither step has anything to export.
            using (var model = new ModelFolder(selected: "0"))
            {
                var exportService = model.CreateExportService("Job 3");
                Assert.False(exportService.ExportForFabricationData(out var errors, "", "", "", true));
                Assert.Contains(errors, e => e.StartsWith("No components were selected in the Model."));
                Assert.False(exportService.ExportIFCAndKSS(out errors, false, true, true, "", true, false));
                Assert.Contains(errors, e => e.StartsWith("No components were selected for the IFC export."));
                Assert.False(File.Exists(Path.Combine(model.Folder, "FabStation", "Job 3.zip")));
            }
        }

        [Fact]
        public void Step01_StopsWhenNumberingIsNotUpToDate()
        {
            // Only B1's line takes the numbered argument (P1 is always 1), so one unnumbered
            // selected part is enough to stop step 01.
            using (var model = new ModelFolder(numbered: "0"))
            {
                var exportService = model.CreateExportService("Job 4");
                Assert.False(exportService.ExportForFabricationData(out var errors, "", "", "", true));
                Assert.Contains("Numbering on selected components is not up to date. Please fix the numbering and try again.", errors);
                // Step 01 stops before writing the KISS file into the working folder.
                Assert.False(File.Exists(Path.Combine(model.Folder, "FabStation", "Job 4", "Project KISS.kss")));
            }
        }
    }
}
