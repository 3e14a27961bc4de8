/*
 * Builds a fabrication package from the parts and drawings selected in an open Tekla Structures
 * model: a KISS file, an assembly orientation JSON, PDF prints and an IFC file. All of them are
 * gathered in a package folder under the model's FabStation folder and then packed into a zip of
 * the same name. ExportForFabricationData scans the selection and writes the KISS and JSON files,
 * then either zips at once or hands on to PrintDrawings. ExportIFCAndKSS adds the IFC file, and
 * both reach CreateZip, which merges the folder into any existing zip and deletes the folder.
 * GuidsInDrawingDataExport, filled by the fabrication export, is read by the IFC export, so the
 * fabrication export runs first.
 */
using FabStationExportBusiness.Interfaces;
using FabStationExportDomain.Interfaces;
using ICSharpCode.SharpZipLib.Zip;
using Orientation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Part = Tekla.Structures.Model.Part;


namespace FabStationExportBusiness.Services
{
    /// <summary>
    /// Callers set ZipFileName, CancelDownload and the flags between calls. Each export step reads
    /// them, and the fabrication step leaves GuidsInDrawingDataExport and
    /// AssemblyOrientationProject behind for the steps that follow.
    /// </summary>
    public class ExportService : IExportService
    {
        /// <summary>
        /// All model access, prompts and reports go through this repository. It also supplies
        /// ModelFolder, under which every output folder of this class is placed.
        /// </summary>
        private IFabStationExportRepository _fabStationExportRepository;

        #region Attributes
        /// <summary>
        /// Package name chosen by the caller. The export methods strip illegal characters from it
        /// and write the result back, so after a call it holds the name actually used for the
        /// folder and the zip.
        /// </summary>
        public string ZipFileName { get; set; }
        /// <summary>
        /// Orientation data of every main part seen in the last fabrication scan. It is replaced
        /// with a new empty project at the start of each ExportForFabricationData run and
        /// serialised to AssemblyOrientation.json.
        /// </summary>
        public AssemblyOrientationProject AssemblyOrientationProject;

        #endregion
        /// <summary>
        /// ModelFolder\FabStation. It is the parent of each package folder and of the finished
        /// zips, and it is the folder opened after a zip is made.
        /// </summary>
        public string FabStationFolder { get; private set; }
        /// <summary>
        /// ModelFolder\attributes. It holds the files written by SettingsFileWriter, including the
        /// PDF print options that PrintDrawings passes to the DPM printer when present.
        /// </summary>
        public string ModelAttributesFolder;
        /// <summary>
        /// ModelFolder\reports, where OutputLogData writes its .xsr logs.
        /// </summary>
        public string ModelReportsFolder;
        /// <summary>
        /// FabStationFolder\&lt;ZipFileName&gt;. Each export call sets it, the steps fill it with
        /// package files, and CreateZip deletes it once the zip exists.
        /// </summary>
        public string PackageFolder;
        /// <summary>
        /// Polled between steps of the export and print loops. Once it is true, PrintDrawings stops
        /// at its next check and ExportForFabricationData returns false when it reaches its final
        /// return.
        /// </summary>
        public bool CancelDownload { get; set; }
        public bool Imperial { get; set; }
        /// <summary>
        /// Set to true by CreateZip when a reference-object package still needs its IFC step.
        /// </summary>
        public bool IfcExport { get; set; }
        /// <summary>
        /// When false, multi drawings fall through PrintDrawings' type checks without a folder or
        /// naming of their own.
        /// </summary>
        public bool ExportMultiDrawings;
        /// <summary>
        /// GUIDs that the repository links to the drawing data of each scanned part, collected by
        /// ExportForFabricationData. ExportIFCAndKSS compares them with its own selection and adds
        /// what is missing. Duplicates are kept, because each part's list is appended as it comes.
        /// </summary>
        public List<Guid> GuidsInDrawingDataExport;
        /// <summary>
        /// Path of FabStationExport_settings.xml. It is null until SettingsFileWriter has been
        /// called with "Settings".
        /// </summary>
        public string SettingsFilePath { get; private set; }

        /// <summary>
        /// Creates the attributes, reports and FabStation folders under the model folder right
        /// away, so later steps can expect them to exist. A failure there only shows a message box,
        /// and construction goes on.
        /// </summary>
        public ExportService(IFabStationExportRepository fabStationExportRepository)
        {
            _fabStationExportRepository = fabStationExportRepository;
            ModelAttributesFolder = Path.Combine(_fabStationExportRepository.ModelFolder, "attributes");
            CreateDirectory(ModelAttributesFolder);
            ModelReportsFolder = Path.Combine(_fabStationExportRepository.ModelFolder, "reports");
            CreateDirectory(ModelReportsFolder);
            FabStationFolder = Path.Combine(_fabStationExportRepository.ModelFolder, "FabStation");
            CreateDirectory(FabStationFolder);
            // Multi drawings are printed unless a caller turns this off.
            ExportMultiDrawings = true;
            // Starts empty, so an export started before a name is set fails the name check and
            // logs the blank-name message.
            ZipFileName = "";
            AssemblyOrientationProject=new AssemblyOrientationProject();
            GuidsInDrawingDataExport = new List<Guid>();
        }

        /// <summary>
        /// Reads the part's coordinate system through the repository and turns it into an
        /// AssemblyOrientation with origin, three axes, and both Tekla and IFC GUIDs of the part
        /// and of its assembly. Z is not read from the system; it is computed by the repository's
        /// cross of the X and Y axes. If any call throws, a message box appears and the partly
        /// filled object is still returned, holding the fields set before the failure. The caller
        /// adds it to the project either way.
        /// </summary>
        public AssemblyOrientation GetAssemblyOrientation(Part TeklaPart)
        {
            var assemblyOrientation = new AssemblyOrientation();

            try
            {

                var partCS = _fabStationExportRepository.GetCoordinateSystem(TeklaPart);
                Tekla.Structures.Geometry3d.Vector X = _fabStationExportRepository.GetNormalAxisX(partCS);
                Tekla.Structures.Geometry3d.Vector Y = _fabStationExportRepository.GetNormalAxisY(partCS);
                Tekla.Structures.Geometry3d.Vector Z = _fabStationExportRepository.GetCross(X, Y);
                assemblyOrientation.MainPartGuid = TeklaPart.Identifier.GUID;
                // The assembly GUID comes from the part's own assembly, so for a main part it
                // identifies the assembly this orientation describes.
                assemblyOrientation.AssemblyGuid = TeklaPart.GetAssembly().Identifier.GUID;

                assemblyOrientation.MainIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(assemblyOrientation.MainPartGuid).value;

                assemblyOrientation.AssemblyIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(assemblyOrientation.AssemblyGuid).value;
                // The Tekla geometry values are copied number by number into new Orientation
                // objects, so the result holds no reference to model objects.
                assemblyOrientation.OriginPoint = new Orientation.Point(partCS.Origin.X, partCS.Origin.Y, partCS.Origin.Z);
                assemblyOrientation.XVector = new Orientation.Vector(X.X, X.Y, X.Z);
                assemblyOrientation.YVector = new Orientation.Vector(Y.X, Y.Y, Y.Z);
                assemblyOrientation.ZVector = new Orientation.Vector(Z.X, Z.Y, Z.Z);

            }
            catch (Exception e)
            {
                // Errors show a topmost message box so it appears above the model window; the
                // method itself still returns normally.
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "Error: " + e.Message);
            }

            return assemblyOrientation;
        }

        /// <summary>
        /// Removes every character that is illegal in a file name or in a path and keeps everything
        /// else, spaces included. Example: "Job 12/A" becomes "Job 12A", because '/' is not allowed
        /// in file names. The result is not trimmed; callers trim only for their blank test. A null
        /// input throws before the try block, so the caller's handler sees that exception.
        /// </summary>
        public string GetValidFileName(string InputName)
        {
            string result = InputName.ToString();
            try
            {
                string fileIllegalChar = new string(Path.GetInvalidFileNameChars());
                string pathIllegalChar = new string(Path.GetInvalidPathChars());

                foreach (char item in fileIllegalChar)
                    result = result.Replace(item.ToString(), "");
                foreach (char item in pathIllegalChar)
                    result = result.Replace(item.ToString(), "");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An error occurred: " + ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Creates the folder, with any missing parents, when it is absent. Unlike
        /// CreateDataDirectory, it reports failure only through a message box and returns nothing,
        /// so callers cannot tell from the call whether the folder exists afterwards.
        /// </summary>
        public void CreateDirectory(string filePath)
        {
            if (!Directory.Exists(filePath))
            {
                try
                {
                    Directory.CreateDirectory(filePath);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, $"Failed to create directory {filePath}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Maps a settings key to its file in the attributes folder and writes the given content
        /// only if that file is absent. A settings file that already exists, possibly edited, is
        /// therefore never replaced. Only the "Settings" key records SettingsFilePath, and it
        /// records it even when the file already exists.
        /// </summary>
        public void SettingsFileWriter(string settingsName, string settingResource)
        {
            string settingsPath = string.Empty;
            if (settingsName == "IFCExportSettings")
            {
                settingsPath = Path.Combine(ModelAttributesFolder, "FabStation.IFCExportPlugin.MainDialog.xml");
            }
            else if (settingsName == "PrinterSettings")
            {
                // FabStation.PdfPrintOptions.xml is the same file name that PrintDrawings looks
                // for when it builds the DPM printer arguments.
                settingsPath = Path.Combine(ModelAttributesFolder, "FabStation.PdfPrintOptions.xml");
            }
            else if (settingsName == "Settings")
            {
                settingsPath = Path.Combine(ModelAttributesFolder, "FabStationExport_settings.xml");
                SettingsFilePath = settingsPath;
            }

            if (!File.Exists(settingsPath))
            {
                try
                {
                    using (StreamWriter settingsFile = new StreamWriter(settingsPath))
                    {
                        settingsFile.Write(settingResource);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, $"Failed to write to file {settingsPath}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Main fabrication export. It validates ZipFileName, clears or reuses the package, and
        /// scans the selected model objects for orientation data and drawing GUIDs. It then writes
        /// Project KISS.kss and AssemblyOrientation.json. After that it either zips at once or,
        /// when isExportOnlyKISSFile is true, prints PDFs through PrintDrawings, which zips
        /// afterwards. Messages go into assemblyErrors and an .xsr report, and any message at all,
        /// warnings included, makes the result false.
        /// </summary>
        public bool ExportForFabricationData(out List<string> assemblyErrors, string changedPath, string partPath,
            string lblNote, bool exportIFC, bool isExportOnlyKISSFile = false, bool isPrintPdf = false, bool isrefObj = false,
            bool isAllPrint = false)
        {
            bool success = true;
            assemblyErrors = new List<string>();
            TransformationPlane currentTransform = null;
            try
            {
                // The returned plane is the one to put back afterwards. It stays null if this call
                // throws, and then finally restores nothing.
                currentTransform = _fabStationExportRepository.setTransformationPlane();

                bool NumberingUpToDate = true;
                // Both collections are replaced, not cleared. A caller still holding the previous
                // objects keeps their data while this run starts empty.
                AssemblyOrientationProject = new AssemblyOrientationProject();
                GuidsInDrawingDataExport = new List<Guid>();

                // A progress prompt is shown at every 30th selected object. Traced through the
                // loop below with 75 objects, the prompts read "Exporting 30 - 75" and "Exporting
                // 60 - 75".
                int logStep = 30;
                string exportLogName = "Fab Data Export Log";
                string componentsProcessed = "Exporting";
                // Type filter handed to the repository in the empty-selection branch.
                System.Type[] allowableTypes = new[] { typeof(Part) };

                List<string> OutputLog = new List<string>();
                
                // The name is cleaned twice, once for the blank test after trimming and once to
                // store it. A name made only of spaces fails here, and both the format message and
                // the blank message are logged.
                if (GetValidFileName(ZipFileName).Trim() != "")
                {
                    // Stored untrimmed, so leading or trailing spaces stay in the folder and zip
                    // names.
                    ZipFileName = GetValidFileName(ZipFileName);
                    PackageFolder = Path.Combine(FabStationFolder, ZipFileName);
                    string PDFAssembliesFolder = Path.Combine(PackageFolder, "PDF Assemblies");
                    string PDFPartsFolder = Path.Combine(PackageFolder, "PDF Parts");
                    bool proceedWithPackageCreation = true;
                    // The zip sits beside the package folder, not inside it, so zipping the folder
                    // never picks up the zip itself.
                    string fullZipPath = Path.Combine(FabStationFolder, ZipFileName + ".zip");
                    // Either leftover triggers the overwrite question: an old package folder, or a
                    // finished zip of the same name.
                    if (Directory.Exists(PackageFolder) || File.Exists(fullZipPath))
                    {
                        var proceedWithOverwrite = System.Windows.Forms
                        .MessageBox
                        .Show(new System.Windows.Forms.Form() { TopMost = true },
                        ZipFileName + " already exists. Do you want to overwrite and replace this package?",
                        "Overwrite Package?",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question);

                        // On Yes, both the old zip and the old folder are removed, so the later
                        // CreateZip starts a fresh archive instead of merging into the old one. A
                        // failed deletion logs an error and stops package creation, but the other
                        // deletion is still tried.
                        if (proceedWithOverwrite == System.Windows.Forms.DialogResult.Yes)
                        {
                            proceedWithPackageCreation = true;
                            if (File.Exists(fullZipPath))
                            {
                                try
                                {
                                    File.Delete(fullZipPath);
                                }
                                catch (Exception)
                                {
                                    OutputLog.Add("ERROR: Couldn't Delete Existing Package Folder.");
                                    _fabStationExportRepository.teklaDisplayPrompt("ERROR: Couldn't Delete Existing Package Folder");
                                    proceedWithPackageCreation = false;

                                }

                            }
                            if (Directory.Exists(PackageFolder))
                            {
                                try
                                {
                                    Directory.Delete(PackageFolder, true);
                                }
                                catch (Exception)
                                {
                                    OutputLog.Add("ERROR: Couldn't Delete Existing Package Folder.");
                                    _fabStationExportRepository.teklaDisplayPrompt("ERROR: Couldn't Delete Existing Package Folder.");
                                    proceedWithPackageCreation = false;
                                }
                            }

                        }
                        else
                        {
                            // Declining leaves the old package untouched. Only the message is
                            // logged, and that alone makes the call return false.
                            OutputLog.Add("User Chose Not to Overwrite Existing Package.Change package name and retry.");
                            _fabStationExportRepository.teklaDisplayPrompt("User Chose Not to Overwrite Existing Package.Change package name and retry.");
                            proceedWithPackageCreation = false;
                        }
                    }

                    if (proceedWithPackageCreation)
                    {

                        // Returns false only when the folder is missing and cannot be created.
                        if (CreateDataDirectory(PackageFolder))
                        {

                            _fabStationExportRepository.teklaDisplayPrompt(componentsProcessed + ". Please Wait...");


                            ModelObjectEnumerator selectedObjs = _fabStationExportRepository.getSelectedObjectsFromTekla();
                            // The total count is shown in the progress prompts; objects that are
                            // not parts count toward it too.
                            int selectedSize = selectedObjs.GetSize();

                            // An empty selection ends the scan with a message only. No KISS or
                            // JSON file is made, and the new, empty package folder stays on disk.
                            if (selectedSize == 0) // No objects selected. Cancelling.
                            {

                                selectedObjs = _fabStationExportRepository.getSelectedObjectsFromTeklaByType(selectedObjs, allowableTypes);
                                selectedSize = selectedObjs.GetSize();
                                _fabStationExportRepository.teklaDisplayPrompt("No components were selected in the Model. Please select components through document manager or selection window and try again.");
                                OutputLog.Add("No components were selected in the Model. Please select components through document manager (cube icon) or selection window and try again");
                            }
                            else
                            {
                                int index = 1;
                                int progressIndex = 1;
                                int isMainPart = 0;

                                // Every selected object advances the counters, but only Part
                                // objects are examined; others are passed over without a message.
                                while (selectedObjs.MoveNext())
                                {
                                    var assemblyPart = selectedObjs.Current as Part;

                                    if (assemblyPart != null)
                                    {
                                        // The first part whose numbering is out of date stops the
                                        // scan and leaves NumberingUpToDate false, so no KISS or
                                        // JSON file is written. Orientations and GUIDs gathered
                                        // before that part remain in the shared collections.
                                        NumberingUpToDate = _fabStationExportRepository.IsNumberingUpToDate(assemblyPart);

                                        if (!NumberingUpToDate)
                                            break;

                                        // Reset before each lookup so that a value read for the
                                        // previous part cannot carry over into this one.
                                        isMainPart = 0;
                                        assemblyPart.GetReportProperty("MAIN_PART", ref isMainPart);

                                        // Only parts whose MAIN_PART property reads 1 add an
                                        // orientation. The JSON therefore holds one entry per
                                        // selected main part, and none for assemblies where only
                                        // secondary parts are selected.
                                        if (isMainPart == 1)
                                        {
                                            AssemblyOrientationProject.AssemblyOrientations.Add(GetAssemblyOrientation(assemblyPart));
                                        }

                                        // Drawing GUIDs are gathered from every part, main or not,
                                        // for the IFC step's selection comparison.
                                        GuidsInDrawingDataExport.AddRange(_fabStationExportRepository.AddGuidsToDrawingData(assemblyPart));

                                    }

                                    // progressIndex counts from 1 to 30 and then resets, while
                                    // index keeps the running position shown in the prompt.
                                    if (progressIndex == logStep)
                                    {
                                        progressIndex = 1;
                                        _fabStationExportRepository.teklaDisplayPrompt(componentsProcessed + " " + index.ToString() + " - " + selectedSize.ToString());
                                    }
                                    else
                                    {
                                        progressIndex++;
                                    }
                                    index++;
                                    isMainPart = 0;

                                }


                                if (NumberingUpToDate)
                                {

                                    // ExportIFCAndKSS checks the same file name, so both steps
                                    // agree on where the KISS file of a package lives.
                                    string projectKssPath = Path.Combine(PackageFolder, "Project KISS.kss");
                                    bool projectKssCreated = true;


                                    _fabStationExportRepository.teklaDisplayPrompt("Creating KISS File. Please Wait...");

                                    // Failure is checked twice, by return value and by file
                                    // presence, so both checks can add the same message. Either
                                    // one sets projectKssCreated to false.
                                    if (!_fabStationExportRepository.CreateMISFileFromSelected("KISS", projectKssPath))
                                    {
                                        projectKssCreated = false;
                                        OutputLog.Add("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                        _fabStationExportRepository.teklaDisplayPrompt("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                    }

                                    if (!File.Exists(projectKssPath))
                                    {
                                        projectKssCreated = false;
                                        OutputLog.Add("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                        _fabStationExportRepository.teklaDisplayPrompt("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                    }

                                    // An existing but empty KISS file ends the call at once with
                                    // false. The log is written here because this return skips the
                                    // shared logging below, and the package folder stays on disk.
                                    if (File.Exists(projectKssPath))
                                    {
                                        if (string.IsNullOrEmpty(File.ReadAllText(projectKssPath)))
                                        {

                                            _fabStationExportRepository.teklaDisplayPrompt("KISS File has no content.Please use another selection switch.");
                                            OutputLog.Add("KISS File has no content.Please use another selection switch.");
                                            assemblyErrors.AddRange(OutputLog);
                                            OutputLogData(exportLogName, OutputLog);

                                            return false;
                                        }

                                    }


                                    // The JSON is written only when there is a KISS file. A
                                    // serialisation or write error is logged but does not stop the
                                    // packaging.
                                    if (projectKssCreated)
                                    {
                                        try { File.WriteAllText(Path.Combine(PackageFolder, "AssemblyOrientation.json"), Newtonsoft.Json.JsonConvert.SerializeObject(AssemblyOrientationProject)); }
                                        catch { OutputLog.Add("Assembly Orientation JSON Data Was Not Written Out Correctly."); }
                                    }

                                    // When isExportOnlyKISSFile is false, the package is zipped
                                    // straight away without PDFs. This return skips the shared
                                    // logging and the CancelDownload test at the end, so the
                                    // messages gathered so far reach neither assemblyErrors nor a
                                    // report.
                                    if (projectKssCreated && (!isExportOnlyKISSFile))
                                    {
                                        // Write out zip and control window. unless user cancelled. Then display a message.
                                        _fabStationExportRepository.teklaDisplayPrompt("KISS File Created, Writing Out Assembly Orientation Data. Please Wait...");
                                        OutputLog.Add("KISS File Created.");

                                        // isPrint is false here, so CreateZip also shows its
                                        // next-step or package-created prompt.
                                        CreateZip(OutputLog, lblNote, isrefObj, false, exportIFC);

                                        return true;
                                    }
                                    else if (projectKssCreated & isExportOnlyKISSFile)
                                    {

                                        // Write out zip and control window. unless user cancelled. Then display a message.
                                        _fabStationExportRepository.teklaDisplayPrompt("KISS File Created, Writing Out Assembly Orientation Data. Please Wait...");

                                        // A cancel before printing returns false without writing
                                        // the log or zipping; the KISS and JSON files stay in the
                                        // package folder.
                                        if (CancelDownload)
                                        {
                                            OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                            _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                            

                                            return false;
                                        }
                                        bool CreateAssembliesSuccess = true;
                                        bool CreatePartsSuccess = true;
                                        

                                        // Check for directories again
                                        if (!CreateDataDirectory(PDFAssembliesFolder))
                                        {
                                            CreateAssembliesSuccess = false;

                                        }

                                        if (!CreateDataDirectory(PDFPartsFolder))
                                        {
                                            CreatePartsSuccess = false;

                                        }


                                        if (CreateAssembliesSuccess && CreatePartsSuccess)
                                        {
                                            // Multi drawings go to the assemblies folder, since
                                            // that folder is passed as mulDrawingsDir. OutputLog
                                            // is passed by ref and PrintDrawings adds to it, so
                                            // its warnings and errors reach the check below and
                                            // make the result false.
                                            PrintDrawings(PDFPartsFolder, PDFAssembliesFolder, PDFAssembliesFolder, isExportOnlyKISSFile, isPrintPdf, changedPath, partPath, isAllPrint,
                                                lblNote, exportIFC, isrefObj, ref OutputLog);
                                        }
                                        else
                                        {
                                            OutputLog.Add("ERROR: PDF drawings folders couldn't be created. Please try again.");
                                            _fabStationExportRepository.teklaDisplayPrompt("Error: PDF Drawings Folders Couldn't Be Created.Please try again.");
                                        }


                                    }


                                }
                                else
                                {
                                    // Reached after the scan stopped at a part whose numbering is
                                    // out of date.
                                    OutputLog.Add("Numbering on selected components is not up to date. Please fix the numbering and try again.");
                                    _fabStationExportRepository.teklaDisplayPrompt("Numbering on selected components is not up to date. Please fix the numbering and try again.");
                                }
                            }
                        }
                        else
                        {
                            OutputLog.Add("Package Folder Couldn't Be Created.Please try again.");
                            _fabStationExportRepository.teklaDisplayPrompt("Package Folder Couldn't Be Created.Please try again.");
                        }

                    }

                }
                else
                {
                    OutputLog.Add("Zip File Name is Not in the Correct Format.Please do not use special characters.");
                    OutputLog.Add("Output ZIP filename can not be blank.");
                    _fabStationExportRepository.teklaDisplayPrompt("Zip File Name is Not in the Correct Format.Please do not use special characters.");
                    _fabStationExportRepository.teklaDisplayPrompt("Output ZIP filename can not be blank.");
                }


                // Any message, including warnings such as no drawings being selected, turns the
                // result into false and is written to a timestamped report.
                if (OutputLog.Count > 0)
                {
                    success = false;
                    assemblyErrors.AddRange(OutputLog);
                    OutputLogData(exportLogName, OutputLog);
                }
            }
            catch (Exception ex)
            {
                success = false;
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An Unknown ERROR Occurred. " + ex.Message);
            }
            finally
            {
                // Also after the early returns and errors, the model goes back to the user's work plane.
                if (currentTransform != null)
                    _fabStationExportRepository.setCurrentTransformationPlane(currentTransform);
            }

            // A cancel that reaches this point makes the result false even when no message was
            // logged.
            if (CancelDownload)
                return false;
            else
                return success;

        }

        //This is to export IFC.
        public bool ExportIFCAndKSS(out List<string> ifcErrors, bool exportpdfToggle, bool exportIFCTogle, bool selectRefObjToggle,
            string lblNote, bool isSucess, bool alreadyOverwriteCheck)
        {
            // IFC step of a package. After the same name check as the fabrication export, it asks
            // about overwriting only when alreadyOverwriteCheck is true, and it writes a KISS file
            // only for an IFC-only export. It then merges the model selection with
            // GuidsInDrawingDataExport, sets the IFC component's output file, and zips through
            // CreateZip. Without the overwrite question an existing zip is kept, and CreateZip
            // merges the new files into it. isSucess controls only the summary prompt and
            // CreateZip's prompt.
            bool success = true;
            ifcErrors = new List<string>();
            TransformationPlane currentTransform = null;

            try
            {
                currentTransform = _fabStationExportRepository.setTransformationPlane();

                string exportLogName = "IFC Export Check Log";
                string componentsProcessed = "Scanning Selected Objects for IFC Export";


                List<string> OutputLog = new List<string>();


                if (GetValidFileName(ZipFileName).Trim() != "")
                {

                    ZipFileName = GetValidFileName(ZipFileName);
                    PackageFolder = Path.Combine(FabStationFolder, ZipFileName);
                    var proceedWithPackageCreation = true;
                    string fullZipPath = Path.Combine(FabStationFolder, ZipFileName + ".zip");
                    // With alreadyOverwriteCheck false, an existing package is reused without a
                    // question, which lets this step add its IFC file to a zip made by an earlier
                    // step.
                    if ((Directory.Exists(PackageFolder) || File.Exists(fullZipPath)) && alreadyOverwriteCheck)
                    {
                        var proceedWithOverwrite = System.Windows.Forms
.MessageBox
.Show(new System.Windows.Forms.Form() { TopMost = true },
ZipFileName + " already exists. Do you want to overwrite and replace this package?",
"Overwrite Package?",
System.Windows.Forms.MessageBoxButtons.YesNo,
System.Windows.Forms.MessageBoxIcon.Question);

                        if (proceedWithOverwrite == System.Windows.Forms.DialogResult.Yes)
                        {
                            proceedWithPackageCreation = true;
                            if (File.Exists(fullZipPath))
                            {
                                try
                                {
                                    File.Delete(fullZipPath);
                                }
                                catch (Exception)
                                {
                                    OutputLog.Add("ERROR: Couldn't Delete Existing Package Folder.");
                                    _fabStationExportRepository.teklaDisplayPrompt("ERROR: Couldn't Delete Existing Package Folder");
                                    proceedWithPackageCreation = false;

                                }

                            }
                            if (Directory.Exists(PackageFolder))
                            {
                                try
                                {
                                    Directory.Delete(PackageFolder, true);
                                }
                                catch (Exception)
                                {
                                    OutputLog.Add("ERROR: Couldn't Delete Existing Package Folder.");
                                    _fabStationExportRepository.teklaDisplayPrompt("ERROR: Couldn't Delete Existing Package Folder.");
                                    proceedWithPackageCreation = false;
                                }
                            }

                        }
                        else
                        {
                            OutputLog.Add("User Chose Not to Overwrite Existing Package.Change package name and retry.");
                            _fabStationExportRepository.teklaDisplayPrompt("User Chose Not to Overwrite Existing Package.Change package name and retry.");
                            proceedWithPackageCreation = false;
                        }
                    }

                    if (proceedWithPackageCreation)
                    {

                        if (CreateDataDirectory(PackageFolder))
                        {
                            string projectKssPath = Path.Combine(PackageFolder, "Project KISS.kss");
                            bool isProjectKssCreated = true;

                            // A KISS file is made here only for an IFC-only export; with PDFs or
                            // reference objects this step makes none. isProjectKssCreated stays
                            // true in those cases, so it means that no KISS failure happened here,
                            // not that a KISS file was made here.
                            if (exportIFCTogle && !exportpdfToggle && !selectRefObjToggle)
                            {
                                _fabStationExportRepository.teklaDisplayPrompt("Creating KISS File. Please Wait...");

                                if (!_fabStationExportRepository.CreateMISFileFromSelected("KISS", projectKssPath))
                                {
                                    isProjectKssCreated = false;
                                    OutputLog.Add("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                    _fabStationExportRepository.teklaDisplayPrompt("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                }

                                if (!File.Exists(projectKssPath))
                                {
                                    isProjectKssCreated = false;
                                    OutputLog.Add("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                    _fabStationExportRepository.teklaDisplayPrompt("KISS file wasn't exported. Make sure selected components have numbering up to date.");
                                }


                                if (File.Exists(projectKssPath))
                                {
                                    // Unlike the fabrication export, this early return writes no
                                    // report. The messages reach the caller only through
                                    // ifcErrors.
                                    if (string.IsNullOrEmpty(File.ReadAllText(projectKssPath)))
                                    {
                                        OutputLog.Add("KISS File has no content.Please use another selection switch.");
                                        _fabStationExportRepository.teklaDisplayPrompt("KISS File has no content.Please use another selection switch");
                                        ifcErrors.AddRange(OutputLog);
                                        return false;
                                    }
                                }
                            }




                            // Goes on when a KISS file is present, or for an IFC export with
                            // reference objects, which needs none. Because == binds tighter than
                            // &, the second test reads exportIFCTogle & (selectRefObjToggle ==
                            // true). Otherwise the method ends here without a message.
                            if (File.Exists(projectKssPath) || (exportIFCTogle & selectRefObjToggle == true))
                            {

                                int logStep = 30;

                                System.Type[] allowableTypes = new[] { typeof(Part) };
                                List<Guid> GuidsInDrawingDataSelected = new List<Guid>();

                                _fabStationExportRepository.teklaDisplayPrompt(componentsProcessed + ". Please Wait...");

                                ModelObjectEnumerator selectedObjs = _fabStationExportRepository.getSelectedObjectsFromTekla();
                                int selectedSize = selectedObjs.GetSize();

                                // With nothing selected, only a message is logged; no IFC file and
                                // no zip are made.
                                if (selectedSize == 0) // No objects selected. Cancelling.
                                {
                                    OutputLog.Add("No components were selected for the IFC export. Please select required components and try again.");
                                    _fabStationExportRepository.teklaDisplayPrompt("No components were selected for the IFC export. Please select required components and try again.");
                                }
                                else
                                {
                                    bool proceedWithIFCExport = true;
                                    
                                    // Project Model.ifc is the same file name used in the output
                                    // path set on the IFC component below.
                                    if (File.Exists(Path.Combine(PackageFolder, "Project Model.ifc")))
                                    {
                                        var proceedWithOverwrite = System.Windows.Forms
.MessageBox
.Show(new System.Windows.Forms.Form() { TopMost = true },
"IFC File for this package already exists. Do you want to overwrite and replace?",
"Overwrite IFC File?",
System.Windows.Forms.MessageBoxButtons.YesNo,
System.Windows.Forms.MessageBoxIcon.Question);

                                        if (proceedWithOverwrite == System.Windows.Forms.DialogResult.Yes)
                                        {

                                            proceedWithIFCExport = true;

                                        }
                                        else
                                        {
                                            OutputLog.Add("User Chose Not to Overwrite Existing IFC File.");
                                            _fabStationExportRepository.teklaDisplayPrompt("User Chose Not to Overwrite Existing IFC File.");
                                            proceedWithIFCExport = false;
                                        }
                                    }

                                    if (proceedWithIFCExport)
                                    {
                                        int index = 1;
                                        int progressIndex = 1;
                                        // combinedSelection starts with the selected parts and
                                        // grows with objects found for missing GUIDs. It becomes
                                        // the model selection only when something was added.
                                        ArrayList combinedSelection = new ArrayList();


                                        while (selectedObjs.MoveNext())
                                        {
                                            var assemblyPart = selectedObjs.Current as Part;

                                            if (assemblyPart != null)
                                            {
                                                GuidsInDrawingDataSelected.AddRange(_fabStationExportRepository.AddGuidsToDrawingData(assemblyPart));
                                                combinedSelection.Add(assemblyPart);

                                            }

                                            if (progressIndex == logStep)
                                            {
                                                progressIndex = 1;
                                                _fabStationExportRepository.teklaDisplayPrompt(componentsProcessed + " " + index.ToString() + " - " + selectedSize.ToString());
                                            }
                                            else
                                            {
                                                progressIndex++;
                                            }
                                            index++;

                                        }

                                        bool extraDrawingChecked = true;
                                        // Each GUID from the last fabrication export that the
                                        // current parts do not yield is looked up and added. For
                                        // example, if the fabrication export found A, B and C and
                                        // the parts now give A and B, then C is added and the
                                        // warning is logged. Contains scans a list, so the cost
                                        // grows with the product of both list lengths. If no
                                        // fabrication export has run in this service, the list is
                                        // empty and nothing is added.
                                        foreach (var assemblyGuid in GuidsInDrawingDataExport)
                                        {
                                            if (!GuidsInDrawingDataSelected.Contains(assemblyGuid))
                                            {
                                                extraDrawingChecked = false;

                                                combinedSelection.AddRange(_fabStationExportRepository.AddKeepSelection(assemblyGuid));

                                            }
                                        }

                                        // The warning is a log message, so it alone makes the call
                                        // return false and writes a report, although the export
                                        // itself goes on.
                                        if (!extraDrawingChecked)
                                        {
                                            OutputLog.Add("WARNING: Some components selected in the document manager were not included in the model view selection.  These were automatically added to the file exports.");
                                            _fabStationExportRepository.SelectKeepSelection(combinedSelection);
                                        }

                                        _fabStationExportRepository.teklaDisplayPrompt("Exporting IFC. Please Wait...");

                                        // The output file is written as a relative path that
                                        // mirrors FabStationFolder\ZipFileName\Project Model.ifc.
                                        // A true result is taken to mean that the export ran.
                                        if (_fabStationExportRepository.SetComponentAttribute("OutputFile", ".\\FabStation\\" + ZipFileName + "\\Project Model.ifc"))
                                        {
                                            System.Threading.Thread.Sleep(1000);
                                            _fabStationExportRepository.teklaDisplayPrompt("IFC File Exported.");

                                            // remove the IFC log file
                                            string logFilePath = Path.Combine(PackageFolder, "Project Model.log");
                                            // Removes Project Model.log from the package folder,
                                            // if it is there, so it is not packed. A failed delete
                                            // is ignored, and the log then goes into the zip.
                                            if (File.Exists(logFilePath))
                                            {
                                                try
                                                {
                                                    File.Delete(logFilePath);
                                                }
                                                catch { }
                                            }

                                            string PDFAssembliesFolder = Path.Combine(PackageFolder, "PDF Assemblies");
                                            string PDFPartsFolder = Path.Combine(PackageFolder, "PDF Parts");

                                            List<string> AssemblyPDFFiles = new List<string>();
                                            DirectoryInfo assDrawingsDir = new DirectoryInfo(PDFAssembliesFolder);
                                            // The PDF counts only feed the summary prompt. The
                                            // parts folder is listed whenever the assemblies
                                            // folder exists.
                                            if (assDrawingsDir.Exists)
                                            {
                                                FileInfo[] assemblyPdfDrawings = assDrawingsDir.GetFiles();
                                                DirectoryInfo partDrawingsDir = new DirectoryInfo(PDFPartsFolder);

                                                FileInfo[] partPdfDrawings = partDrawingsDir.GetFiles();







                                                if (isSucess)
                                                {
                                                    string successText = "One KSS, One IFC, " + assemblyPdfDrawings.Count().ToString() + " Assembly PDF, " + partPdfDrawings.Count().ToString() + " Part PDF created.";
                                                    _fabStationExportRepository.teklaDisplayPrompt(successText + " FabStation ZIP package ready.");
                                                }
                                            }


                                            // Zips when no KISS failure happened in this call, or
                                            // in the IFC, PDF and reference-object case. isSucess
                                            // is passed as isPrint, so when it is true CreateZip
                                            // skips its own prompt and the summary above remains
                                            // on screen.
                                            if (isProjectKssCreated || (exportIFCTogle & exportpdfToggle == true & selectRefObjToggle == true))
                                            {
                                                CreateZip(OutputLog, lblNote, selectRefObjToggle, isSucess, true);
                                            }
                                        }
                                        else
                                        {
                                            OutputLog.Add("Exporting IFC file failed. Please check your settings and selected components and try again.");
                                            _fabStationExportRepository.teklaDisplayPrompt("Exporting IFC file failed. Please check your settings and selected components and try again.");
                                        }

                                    }

                                }
                            }
                        }
                        else
                        {
                            OutputLog.Add("Package Folder Couldn't Be Created.Please try again.");
                            _fabStationExportRepository.teklaDisplayPrompt("Package Folder Couldn't Be Created.Please try again.");
                        }
                    }
                }
                else
                {
                    // For this exact lblNote text, a blank or illegal name logs nothing, so the
                    // call returns true without making a package.
                    if (lblNote != "Files Included: (PDF,KSS,IFC)")
                    {
                        OutputLog.Add("Zip file name is not in the correct format.Please do not use special characters.");
                        OutputLog.Add("Output ZIP filename can not be blank.");
                        _fabStationExportRepository.teklaDisplayPrompt("Zip file name is not in the correct format.Please do not use special characters.");
                        _fabStationExportRepository.teklaDisplayPrompt("Output ZIP filename can not be blank.");
                    }
                }


                // As in the fabrication export, any message, warnings included, makes the result
                // false. CancelDownload is not consulted here.
                if (OutputLog.Count > 0)
                {
                    success = false;
                    ifcErrors.AddRange(OutputLog);
                    OutputLogData(exportLogName, OutputLog);
                }
            }
            catch (Exception ex)
            {
                success = false;
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An Unknown ERROR Occurred. " + ex.Message);
            }
            finally
            {
                // Also after the early returns and errors, the model goes back to the user's work plane.
                if (currentTransform != null)
                    _fabStationExportRepository.setCurrentTransformationPlane(currentTransform);
            }


            return success;
        }

        /// <summary>
        /// Returns true when the folder exists or could be made, and false on any error, with no
        /// message; callers log their own.
        /// </summary>
        private static bool CreateDataDirectory(string FolderName)
        {
            if (Directory.Exists(FolderName))
            {
                return true;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(FolderName);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Prints or copies the drawings selected in the drawing list as PDFs into the package. For
        /// each drawing it picks a folder and a naming by drawing type and activates the drawing.
        /// It then either copies a matching PDF already found in the folders path or partpath, or
        /// runs DPMPrinterCommand.exe on the active drawing and waits for it to finish. Afterwards
        /// it zips unless isAllPrint is true. Messages go to OutputLog, and a cancel returns at the
        /// next check with a message and no zip.
        /// </summary>
        public void PrintDrawings(string partDrawingsDir,
                                      string assDrawingsDir,
                                      string mulDrawingsDir,
                                      bool isExportOnlyKISSFile,
                                      bool isPrintPdf,
                                      string path,
                                      string partpath,
                                      bool isAllPrint,
                                      string lblNote,
                                      bool ifcExport,
                                      bool isrefObj,
                                      ref List<string> OutputLog)
        {
            //Print PDF Drawings
            _fabStationExportRepository.teklaDisplayPrompt("Printing PDF Drawings. Please Wait...");

            // Assembly and single-part drawings are named after their plot file name under the
            // "Mark" rule; multi drawings are named after the drawing name.
            const string partDrawingNaming = "Mark";
            const string assemblyDrawingNaming = "Mark";
            const string multiDrawingNaming = "Name";

            var assemblyNameList = new Dictionary<string, List<string>>();

            try
            {
                _fabStationExportRepository.GetDrawingPlot();

                Tekla.Structures.Drawing.DrawingEnumerator drawEnum = _fabStationExportRepository.GetSelectedDrawings();
                // Cancel is checked before each costly step and at the top of each drawing. A DPM
                // process that has already started is waited for until it ends.
                if (CancelDownload)
                {
                    OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                    _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                    return;
                }

                int drawingCount = drawEnum.GetSize();

                // No selected drawings is only a warning, but it still makes the calling export
                // return false. The zip is still made below.
                if (drawingCount == 0)
                {
                    // Error - No drawings selected
                    OutputLog.Add("WARNING: No Drawings Were Selected to Print PDF Files.\n  - If you DO want PDF drawings included, open the document manager, select the assembly, multi, or part drawings to include, and make sure all the parts in the model associated to those drawings are highlighted.\n  - If you DON'T want the PDF drawings included, Proceed to Exporting the IFC file.");
                }
                else
                {
                    int currDrawingIndex = 0;


                    if (CancelDownload)
                    {
                        OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                        _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                        return;
                    }



                    // DPMPrinterCommand.exe is looked up under the installation folder given by
                    // the repository. Without it nothing is printed, the fact is logged, and the
                    // zip is still made below.
                    string TeklaBinaries = _fabStationExportRepository.StructuresInstallationFolder;
                    string dpmExe = Path.Combine(TeklaBinaries, @"applications", "Tekla", "Model", "DPMPrinter", "DPMPrinterCommand.exe");
                    if (!File.Exists(dpmExe))
                    {
                        dpmExe = Path.Combine(TeklaBinaries, @"applications", "Tekla", "Model", "DPMPrinter", "DPMPrinterCommand.exe");
                    }

                    if (!File.Exists(dpmExe))
                    {
                        OutputLog.Add("The DPMPrinter.exe can't be found by the tool.");
                    }
                    else
                    {
                        if (CancelDownload)
                        {
                            _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                            OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                            return;
                        }


                        // Generate PDF Printing Instructions
                        // Check Attributes for PDF Printing
                        const string PDFAttributeFile = "FabStation.PdfPrintOptions.xml";
                        string PDFAttributePath = Path.Combine(ModelAttributesFolder, PDFAttributeFile);
                        // PDFAttributes holds the print options file path when that file exists
                        // and is empty otherwise. It chooses between the two DPM argument forms
                        // below.
                        string PDFAttributes = File.Exists(PDFAttributePath) ? PDFAttributePath : string.Empty;

                        string PDFFolder = string.Empty;
                        string PDFName = string.Empty;
                        string DPMArguments = string.Empty;
                        string printFile = string.Empty;
                        bool printSuccess = false;
                        string drawingNaming = "";

                        if (path != "")
                        {
                            var existingTempFilenames = Directory.GetFiles(path)
                                .Select(f => Path.GetFileName(f))
                                .ToArray();
                        }
                        if (partpath != "")
                        {
                            var existingTempPartFilenames = Directory.GetFiles(partpath)
                                .Select(f => Path.GetFileName(f))
                                .ToArray();
                        }




                        // isExistFile true means no ready PDF was found and the drawing has to be
                        // printed; a copy sets it false. It is reset for each drawing.
                        bool isExistFile = true;
                        while (drawEnum.MoveNext())
                        {
                            if (CancelDownload)
                            {
                                _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");

                                return;
                            }

                            isExistFile = true;
                            Drawing drawing = drawEnum.Current;
                            Type dType = drawing.GetType();

                            // Drawings of any other type, and multi drawings while
                            // ExportMultiDrawings is off, keep the package folder and an empty
                            // naming, so PrintDrawingName returns an empty output path for them.
                            PDFFolder = PackageFolder;
                            if (dType == typeof(AssemblyDrawing))
                            {
                                PDFFolder = assDrawingsDir;
                                drawingNaming = assemblyDrawingNaming;
                                // For assembly drawings PDFName starts as the mark without
                                // brackets; the plot file name replaces it further down before it
                                // is used.
                                PDFName = DrawingMark(drawing, drawingNaming);
                                if (assemblyNameList.ContainsKey(PDFName) && !assemblyNameList[PDFName].Contains(PDFName))
                                {
                                    assemblyNameList[PDFName].Add(PDFName);
                                }
                                else if (!assemblyNameList.ContainsKey(PDFName))
                                {
                                    assemblyNameList.Add(PDFName, new List<string> { PDFName });
                                }




                            }
                            else if (dType == typeof(SinglePartDrawing))
                            {
                                PDFFolder = partDrawingsDir;
                                drawingNaming = partDrawingNaming;
                            }
                            else if (dType == typeof(MultiDrawing) && ExportMultiDrawings)
                            {
                                PDFFolder = mulDrawingsDir;
                                drawingNaming = multiDrawingNaming;
                                PDFName = DrawingMark(drawing, drawingNaming);
                                if (assemblyNameList.ContainsKey(PDFName) && !assemblyNameList[PDFName].Contains(PDFName))
                                {
                                    assemblyNameList[PDFName].Add(PDFName);
                                }
                                else if (!assemblyNameList.ContainsKey(PDFName))
                                {
                                    assemblyNameList.Add(PDFName, new List<string> { PDFName });
                                }
                            }

                            if (CancelDownload)
                            {
                                OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                return;
                            }

                            string outputFilename = string.Empty;
                            try
                            {
                                // A drawing that is not up to date is logged and skipped: no PDF
                                // and no progress prompt. currDrawingIndex does not advance, so
                                // later prompts count only the drawings that got past this point.
                                printSuccess = _fabStationExportRepository.SetActiveDrawing(drawing);
                            }
                            catch (Tekla.Structures.Drawing.CannotPerformOperationDrawingNotUpToDateException)
                            {
                                OutputLog.Add(drawing.Mark + " " + drawing.Name + " Drawing Could Not Be Printed");
                                drawingNaming = string.Empty;
                                continue;
                            }

                            // The plot file name gives the PDF its base name. Both variants of
                            // GetPlotFileName are kept, raw and with the project number removed,
                            // as candidates for matching existing PDFs.
                            Drawing plot = _fabStationExportRepository.GetDrawingPlot();
                            PDFName = plot.GetPlotFileName(true);

                            string realPdfName = plot.GetPlotFileName(false);
                            string realExtraName = plot.GetPlotFileName(true);
                            string realPartName = plot.GetPlotFileName(false);

                            string prjName = new Tekla.Structures.Model.Model().GetProjectInfo().ProjectNumber;

                            char[] removeChars = { ' ', '_', '-', '.', ',', '\'', '/', '$', '&', '\\' };

                            if (prjName != null)
                            {
                                // Every occurrence of the project number is removed, then leading
                                // separator characters are trimmed. Example: with project number
                                // P100, the plot name "P100 - A12" becomes " - A12" and then
                                // "A12". A null project number leaves both names as they are.
                                PDFName = PDFName.Contains(prjName) ? PDFName.Replace(prjName, string.Empty) : PDFName;
                                PDFName = PDFName.TrimStart(removeChars);

                                realPdfName = realPdfName.Contains(prjName) ? realPdfName.Replace(prjName, string.Empty) : realPdfName;
                                realPdfName = realPdfName.TrimStart(removeChars);
                            }

                            // Builds the output PDF path from the folder and the naming. For
                            // "Mark" it uses the trimmed plot name, so the example above prints to
                            // "A12.pdf".
                            printFile = PrintDrawingName(drawing, drawingNaming, PDFFolder, PDFName, out outputFilename);

                            // When path or partpath exists, ready PDFs found there can take the
                            // place of printing. When neither exists, every drawing is printed in
                            // the else branch below.
                            if (Directory.Exists(path) || Directory.Exists(partpath))
                            {


                                if (Directory.Exists(path))
                                {
                                    var existingTempFilenames = Directory.GetFiles(path);


                                    // Copying happens only when isExportOnlyKISSFile is true and
                                    // isPrintPdf is false. The four candidate names are tried in
                                    // order, and the first one found is copied into PDFFolder
                                    // under its own name, replacing any file there. The test is an
                                    // exact string match against path + "\" + name + ".pdf", so
                                    // path must be given without a trailing separator and in the
                                    // form Directory.GetFiles returns.
                                    if ((isExportOnlyKISSFile) && (!isPrintPdf) && existingTempFilenames != null && existingTempFilenames.Length != 0)
                                    {
                                        if (existingTempFilenames.Contains(path + "\\" + PDFName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, PDFName + ".pdf");
                                            File.Copy(path + "\\" + PDFName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempFilenames.Contains(path + "\\" + realPdfName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realPdfName + ".pdf");
                                            File.Copy(path + "\\" + realPdfName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempFilenames.Contains(path + "\\" + realExtraName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realExtraName + ".pdf");
                                            File.Copy(path + "\\" + realExtraName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempFilenames.Contains(path + "\\" + realPartName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realPartName + ".pdf");
                                            File.Copy(path + "\\" + realPartName + ".pdf", destFileName, true);
                                        }
                                    }
                                }
                                // The part folder is checked after path, under the same rules.
                                // When both folders hold the same file name, the copy from
                                // partpath is written last and replaces the one from path.
                                if (Directory.Exists(partpath))
                                {
                                    var existingTempPartFilenames = Directory.GetFiles(partpath);
                                    if ((isExportOnlyKISSFile) && (!isPrintPdf) && existingTempPartFilenames != null && existingTempPartFilenames.Length != 0)
                                    {
                                        if (existingTempPartFilenames.Contains(partpath + "\\" + PDFName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, PDFName + ".pdf");
                                            File.Copy(partpath + "\\" + PDFName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempPartFilenames.Contains(partpath + "\\" + realPdfName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realPdfName + ".pdf");
                                            File.Copy(partpath + "\\" + realPdfName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempPartFilenames.Contains(partpath + "\\" + realExtraName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realExtraName + ".pdf");
                                            File.Copy(partpath + "\\" + realExtraName + ".pdf", destFileName, true);
                                        }

                                        else if (existingTempPartFilenames.Contains(partpath + "\\" + realPartName + ".pdf"))
                                        {
                                            isExistFile = false;
                                            string destFileName = Path.Combine(PDFFolder, realPartName + ".pdf");
                                            File.Copy(partpath + "\\" + realPartName + ".pdf", destFileName, true);
                                        }
                                    }
                                }

                                if (CancelDownload)
                                {
                                    _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                    OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                                    return;
                                }
                                // Only drawings without a ready PDF are printed. The drawing is
                                // activated again right before the run, because the printActive
                                // argument makes the printer work on the active drawing, and it is
                                // closed after the process exits.
                                if (isExistFile == true)
                                {
                                    using (Process PDFPrintProcess = new Process())
                                    {
                                        if (PDFAttributes != "")
                                            DPMArguments = string.Format(@"printActive:true printer:pdf settingsFile:""{0}"" out:""{1}""", PDFAttributes, printFile);
                                        else
                                            DPMArguments = string.Format(@"printActive:true printer:pdf out:""{0}""", printFile);

                                        PDFPrintProcess.StartInfo =
                                            new ProcessStartInfo { FileName = dpmExe, Arguments = DPMArguments };

                                        try
                                        {
                                            printSuccess = _fabStationExportRepository.SetActiveDrawing(drawing);
                                        }
                                        catch (Tekla.Structures.Drawing.CannotPerformOperationDrawingNotUpToDateException)
                                        {
                                            OutputLog.Add(drawing.Mark + " " + drawing.Name + " Drawing Could Not Be Printed");
                                        }

                                        // If activation returned false, the process is never
                                        // started and no PDF is made for this drawing.
                                        if (printSuccess)
                                        {
                                            PDFPrintProcess.Start();

                                            PDFPrintProcess.WaitForExit();

                                            _fabStationExportRepository.CloseActiveDrawing();
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Without either folder, the drawing is printed using the
                                // activation done at the top of the loop, whose result
                                // printSuccess still holds.
                                using (Process PDFPrintProcess = new Process())
                                {
                                    try
                                    {
                                        if (PDFAttributes != "")
                                            DPMArguments = string.Format(@"printActive:true printer:pdf settingsFile:""{0}"" out:""{1}""", PDFAttributes, printFile);
                                        else
                                            DPMArguments = string.Format(@"printActive:true printer:pdf out:""{0}""", printFile);

                                        PDFPrintProcess.StartInfo =
                                            new ProcessStartInfo { FileName = dpmExe, Arguments = DPMArguments };
                                    }
                                    catch (Tekla.Structures.Drawing.CannotPerformOperationDrawingNotUpToDateException)
                                    {
                                        OutputLog.Add(drawing.Mark + " " + drawing.Name + " Drawing Could Not Be Printed");

                                    }


                                    if (printSuccess)
                                    {
                                        PDFPrintProcess.Start();

                                        PDFPrintProcess.WaitForExit();

                                        _fabStationExportRepository.CloseActiveDrawing();
                                    }
                                }
                            }


                            // The prompt says Copying when a ready PDF was copied and Printing
                            // otherwise. Skipped drawings are not counted.
                            currDrawingIndex++;

                            if (!isExistFile)
                                _fabStationExportRepository.teklaDisplayPrompt(string.Format("Copying PDF Drawings: {0} of {1}", currDrawingIndex, drawingCount));
                            else if ((isExistFile))
                                _fabStationExportRepository.teklaDisplayPrompt(string.Format("Printing PDF Drawings: {0} of {1}", currDrawingIndex, drawingCount));

                            // Per-drawing values are cleared so nothing carries into the next
                            // drawing. Setting printSuccess to false keeps a later drawing from
                            // printing on an earlier activation.
                            drawingNaming = string.Empty;
                            PDFFolder = string.Empty;
                            PDFName = string.Empty;
                            DPMArguments = string.Empty;
                            printFile = string.Empty;

                            printSuccess = false;


                        }
                    }
                }

                List<string> currFileNames = new List<string>();

                // Get the PDF file names
                DirectoryInfo assemblyDrawingsDirectory = new DirectoryInfo(assDrawingsDir);
                // Both PDF folders are listed here, so both must exist at this point; otherwise
                // the listing throws and the catch below logs the failure.
                currFileNames.AddRange(assemblyDrawingsDirectory.GetFiles().Select(f => f.Name).ToList());

                DirectoryInfo partDrawingsDirectory = new DirectoryInfo(partDrawingsDir);
                partDrawingsDirectory.GetFiles();

                if (CancelDownload)
                {
                    _fabStationExportRepository.teklaDisplayPrompt("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                    OutputLog.Add("You cancelled PDF printing. If PDF are required for the project, please export PDFs again.");
                    return;
                }

                // With isAllPrint set, the zip is left to a later step and the package folder
                // stays in place.
                if (!isAllPrint)
                {
                    CreateZip(OutputLog, lblNote, isrefObj, false, ifcExport);
                }



                // Closes any drawing left active after the last print.
                _fabStationExportRepository.CloseActiveDrawing();
                if (!isrefObj)
                {
                    _fabStationExportRepository.teklaDisplayPrompt(lblNote + " FabStation Zip Package Created.");
                }
            }
            catch (Exception e)
            {
                // An unexpected error ends printing with a message in OutputLog, which makes the
                // calling export return false.
                OutputLog.Add("Printing PDF Drawings Had an Error and Failed - " + e.Message);
                _fabStationExportRepository.teklaDisplayPrompt("Printing PDF Drawings Had an Error and Failed - " + e.Message);
            }
        }
        /// <summary>
        /// Returns the drawing name for "Name" and the mark without square brackets for "Mark", so
        /// "[A12]" gives "A12". Any other naming returns an empty string, as does an error after
        /// its message box.
        /// </summary>
        private string DrawingMark(Drawing drawing, string drawingNaming)
        {
            string DrawingMk = string.Empty;
            try
            {

                switch (drawingNaming)
                {
                    case "Name": DrawingMk = drawing.Name;
                        break;
                    case "Mark": DrawingMk = drawing.Mark.Replace("[", "").Replace("]", "");
                        break;
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An error occurred: " + e.Message);
            }

            return DrawingMk;
        }

        /// <summary>
        /// Builds the full PDF path in drawingDir and sets pdfName to the bare drawing name or
        /// mark. For "Name" the path uses the drawing name. For "Mark" it uses plotName, not the
        /// mark, with square brackets removed: drawingDir "PDF Parts" and plotName "[P5]" give "PDF
        /// Parts\P5.pdf". Any other naming returns an empty path.
        /// </summary>
        private string PrintDrawingName(Drawing drawing, string drawingNaming, string drawingDir, string plotName, out string pdfName)
        {
            string PDFName = string.Empty;
            pdfName = string.Empty;
            try
            {
                switch (drawingNaming)
                {
                    case "Name":
                        pdfName = drawing.Name;
                        PDFName = Path.Combine(drawingDir, drawing.Name + ".pdf");
                        break;
                    case "Mark":
                        pdfName = drawing.Mark.Replace("[", "").Replace("]", "");
                        PDFName = Path.Combine(drawingDir, plotName.Replace("[", "").Replace("]", "") + ".pdf");
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An error occurred: " + ex.Message);
            }

            return PDFName;
        }
        /// <summary>
        /// Writes each message on its own line to an .xsr file in the reports folder, named after
        /// the report name and the current local time to the second, then has the repository
        /// display it. An empty list writes nothing. Two calls with the same name in the same
        /// second use the same file, and the second replaces the first.
        /// </summary>
        private void OutputLogData(string outputReportName, List<string> outputLog)
        {
            if (outputLog.Count > 0)
            {
                string reportFile = Path.Combine(ModelReportsFolder, string.Format("{0}_{1}.xsr",
                                                outputReportName,
                                                DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss")));
                try
                {
                    using (StreamWriter outputFile = new StreamWriter(reportFile))
                    {
                        foreach (string line in outputLog)
                        {
                            outputFile.WriteLine(line);
                        }
                    }

                    _fabStationExportRepository.teklaDisplayReport(reportFile);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An Unknown ERROR Occurred. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Packs PackageFolder with its subfolders into FabStationFolder\ZipFileName.zip, opens
        /// FabStationFolder, and deletes the package folder. Because an existing zip is merged
        /// before the archive is rebuilt, several steps can add files to one package. isPrint true
        /// suppresses the status prompt.
        /// </summary>
        public void CreateZip(List<string> outputLog, string lblNote, bool selectRefObjToggle, bool isPrint, bool ifcExport)
        {
            string fullZipPath = Path.Combine(FabStationFolder, ZipFileName + ".zip");

            // Create Zip
            try
            {
                if (!isPrint)
                {
                    // With reference objects and no IFC export yet, the package is treated as
                    // unfinished: the prompt names the IFC step, and IfcExport is set for the
                    // caller.
                    if (selectRefObjToggle && !ifcExport)
                    {
                        _fabStationExportRepository.teklaDisplayPrompt("Next Step: Generate IFC.");
                        IfcExport = true;
                    }
                    else
                    {
                        _fabStationExportRepository.teklaDisplayPrompt(lblNote + " .FabStation Zip Package Created.");
                    }
                }
                FastZip packageZip = new FastZip();
                if (!File.Exists(fullZipPath))
                {
                    // The recursive flag includes the PDF subfolders, and the empty filter selects
                    // every file.
                    packageZip.CreateZip(fullZipPath, PackageFolder, true, "");
                }
                else
                {
                    // The files this step has just made stay; the package's other files come back from the zip.
                    packageZip.ExtractZip(fullZipPath, PackageFolder, FastZip.Overwrite.Never, null, "", "", false);
                    packageZip.CreateZip(fullZipPath, PackageFolder, true, "");
                }


            }
            catch (Exception ex)
            {
                outputLog.Add("An Error Occurred While Creating the Zip. " + ex.Message);
                _fabStationExportRepository.teklaDisplayPrompt("An Error Occurred While Creating the Zip. ");
            }

            // Check that the zip was created
            if (File.Exists(fullZipPath))
            {
                // The folder is opened and deleted only when the zip exists, so a failed zip
                // leaves the package files on disk for another try.
                try
                {
                    if (Environment.OSVersion.Platform == PlatformID.Unix) // Mono opens no folder itself: the desktop's opener does
                        Process.Start("xdg-open", "\"" + FabStationFolder + "\"");
                    else
                        Process.Start(FabStationFolder);
                }
                catch (Exception exp)
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An Unknown ERROR Occurred. " + exp.Message);
                }

                try
                {
                    Directory.Delete(PackageFolder, true);
                }
                catch (Exception exp)
                {
                    System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true }, "An Unknown ERROR Occurred. " + exp.Message);
                }

            }
            else
            {
                // A missing zip adds an error to outputLog and leaves the package folder in place.
                outputLog.Add("ERROR: ZIP file was not created. Please try again.");
                _fabStationExportRepository.teklaDisplayPrompt("ERROR: ZIP file was not created. Please try again.");
            }
        }

        /// <summary>
        /// Pass-through, so callers can show prompts without holding the repository.
        /// </summary>
        public void teklaDisplayPrompt(string message)
        {
            _fabStationExportRepository.teklaDisplayPrompt(message);
        }



    }
}
