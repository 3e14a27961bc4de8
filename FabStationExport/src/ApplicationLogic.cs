/*
 * Builds a fabrication export package for the open Tekla Structures model in two steps and finally
 * zips it. ExportForFabricationData runs first: it checks numbering on the selected parts, records
 * main-part orientations and every selected part's GUID in shared fields, writes a KISS file and
 * an orientation JSON into the package folder, and prints the selected drawings to PDF through
 * PrintDrawings. ExportIFC runs second on the same instance: it needs the KISS and JSON files to
 * exist, adds back any part from step one that is missing from the selection, inserts the IFC
 * export component, zips the package folder and deletes it. Both steps switch to the global work
 * plane and restore the user's plane afterwards. Both also collect messages into a log that
 * OutputLogData writes to the reports folder and shows whenever it is not empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using ICSharpCode.SharpZipLib.Zip;
using Tekla.Structures.Dialog;
using Tekla.Structures;

using Orientation;

using Part = Tekla.Structures.Model.Part;
using ModelObject = Tekla.Structures.Model.ModelObject;


namespace FabStationExport
{
    /// <summary>
    /// Holds the folder layout and the state carried from the fabrication step to the IFC step.
    /// Both steps must be called on the same instance for the GUID check in ExportIFC to see the
    /// parts recorded by step one.
    /// </summary>
    public class ApplicationLogic
    {
        /// <summary>
        /// Live connection to the open model, used for model info, work plane changes, selection
        /// and GUID lookups.
        /// </summary>
        private Tekla.Structures.Model.Model Model; //Model

        /// <summary>
        /// Path of the open model. Every other folder below is derived from it in the constructor.
        /// </summary>
        public string ModelFolder; //Model Folder
        public string ModelAttributesFolder; //Model Attributes Folder
        public string ModelReportsFolder; //Model Reports Folder
        /// <summary>
        /// Root for all packages. Each package is a subfolder named by ZipFileName, and its zip
        /// file is written beside that subfolder, not inside it.
        /// </summary>
        public string FabStationFolder; //FabStation Folder
        /// <summary>
        /// Set from the cleaned ZipFileName by each export step. PrintDrawings also uses it as the
        /// PDF folder for drawing types it does not sort.
        /// </summary>
        public string PackageFolder; //Package Folder
        public Boolean Imperial; //Boolean for Yes/No Imperial Setting
        /// <summary>
        /// Read by PrintDrawings. When false, multi drawings are not sorted or grouped and fall
        /// through with an empty naming type.
        /// </summary>
        public Boolean ExportMultiDrawings; //Boolean for Yes/No Multi Drawing Export
        /// <summary>
        /// Entered by the user. Both export steps strip invalid characters from it and stop if
        /// nothing but spaces is left.
        /// </summary>
        public string ZipFileName; //Name of Package Zip File
        /// <summary>
        /// Replaced at the start of each fabrication export and serialized to
        /// AssemblyOrientation.json, with one entry for each selected main part.
        /// </summary>
        public AssemblyOrientationProject AssemblyOrientationProject; //Assembly Points / Directions Data
        /// <summary>
        /// Filled by the fabrication step with every selected part. ExportIFC compares its own
        /// selection against this list.
        /// </summary>
        public List<Guid> GuidsInDrawingDataExport; //Guids for Parts in Drawing Data Export

        /// <summary>
        /// Connects to the open model and derives the attributes, reports and export folders from
        /// its path, creating any that are missing. Folder creation errors are swallowed, so later
        /// steps recheck folders through CreateDataDirectory before writing.
        /// </summary>
        public ApplicationLogic()
        {
            Model = new Tekla.Structures.Model.Model();
            ModelFolder = Model.GetInfo().ModelPath;
            ModelAttributesFolder = System.IO.Path.Combine(ModelFolder, "attributes");

            if (!Directory.Exists(ModelAttributesFolder))
            {
                try { Directory.CreateDirectory(ModelAttributesFolder); }
                catch { }
            }

            ModelReportsFolder = Path.Combine(ModelFolder, "reports");
            if (!Directory.Exists(ModelReportsFolder))
            {
                try { Directory.CreateDirectory(ModelReportsFolder); }
                catch { }
            }

            FabStationFolder = Path.Combine(ModelFolder, "FabStation");
            if (!Directory.Exists(FabStationFolder))
            {
                try { Directory.CreateDirectory(FabStationFolder); }
                catch { }
            }

            // Multi drawings are included unless the caller clears this.
            ExportMultiDrawings = true;
            ZipFileName = "";

            //Assembly Points / Directions Data
            AssemblyOrientationProject = new AssemblyOrientationProject();

            //Guids for Parts in Drawing Data Export
            GuidsInDrawingDataExport = new List<Guid>();

            //Save IFC Attribute File
            string ifcXMLFileInModel = Path.Combine(ModelAttributesFolder, "FabStation.IFCExportPlugin.MainDialog.xml");

            // The bundled IFC settings are written only when the file is absent, so settings
            // already edited in the model are kept across runs.
            if (!File.Exists(ifcXMLFileInModel))
            {
                using (StreamWriter wt = new StreamWriter(ifcXMLFileInModel))
                {
                    wt.Write(ApplicationResources.IFCExportSettings);
                }

            }

            //Save Print Attribute File
            string pdfXMLFileInModel = Path.Combine(ModelAttributesFolder, "FabStation.PdfPrintOptions.xml");

            // The same rule applies to the PDF print settings that PrintDrawings passes to the
            // printer command as settingsFile.
            if (!File.Exists(pdfXMLFileInModel))
            {
                using (StreamWriter wt = new StreamWriter(pdfXMLFileInModel))
                {
                    wt.Write(ApplicationResources.PrintSettings);
                }

            }



        }


        //Get Assembly Orientation From Main Part
        public AssemblyOrientation GetAssemblyOrientation(Part TeklaPart)
        {
            // The part's coordinate system is read in the current work plane.
            // ExportForFabricationData sets the global plane first, so the stored origin and axes
            // are global.
            AssemblyOrientation resultOrientation = new AssemblyOrientation();

            CoordinateSystem coordSyst = TeklaPart.GetCoordinateSystem();


            // Both axes are normalized to unit length before they are stored, so only their
            // directions are kept.
            Tekla.Structures.Geometry3d.Vector itemXAxisVector = coordSyst.AxisX.GetNormal();
            Tekla.Structures.Geometry3d.Vector itemYAxisVector = coordSyst.AxisY.GetNormal();
            // Z is X cross Y, which gives the right-handed third axis. For example, X=(1,0,0) and
            // Y=(0,1,0) give Z=(0,0,1).
            Tekla.Structures.Geometry3d.Vector itemZVector = itemXAxisVector.Cross(itemYAxisVector);

            resultOrientation.MainPartGuid = TeklaPart.Identifier.GUID;
            // The assembly GUID comes from the part's own assembly, which ties this orientation to
            // that assembly.
            resultOrientation.AssemblyGuid = TeklaPart.GetAssembly().Identifier.GUID;

            // The IFC-style form of each GUID is stored next to the model GUID, so the JSON
            // carries both forms.
            resultOrientation.MainIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(resultOrientation.MainPartGuid).value;
            resultOrientation.AssemblyIFCGuid = GALNEREL.IFCGuidConverter.ConvertToIfcGuid(resultOrientation.AssemblyGuid).value;

            resultOrientation.OriginPoint = new Orientation.Point(coordSyst.Origin.X, coordSyst.Origin.Y, coordSyst.Origin.Z);

            resultOrientation.XVector = new Orientation.Vector(itemXAxisVector.X, itemXAxisVector.Y, itemXAxisVector.Z);
            resultOrientation.YVector = new Orientation.Vector(itemYAxisVector.X, itemYAxisVector.Y, itemYAxisVector.Z);
            resultOrientation.ZVector = new Orientation.Vector(itemZVector.X, itemZVector.Y, itemZVector.Z);

            return resultOrientation;
        }

        /// <summary>
        /// Removes every character the platform forbids in file names or paths. Nothing is put in
        /// their place, so "Job: 12/A" becomes "Job 12A". Spaces are kept and the result is not
        /// trimmed.
        /// </summary>
        public string GetValidFileName(string InputName)
        {
            string resultName = InputName;

            string invalidChars = new string(System.IO.Path.GetInvalidFileNameChars());

            string invalidPathChars = new string(System.IO.Path.GetInvalidPathChars());

            foreach (char c in invalidChars)
            {
                resultName = resultName.Replace(c.ToString(), "");
            }

            foreach (char pc in invalidPathChars)
            {
                resultName = resultName.Replace(pc.ToString(), "");
            }

            return resultName;
        }

        /// <summary>
        /// Step one of the export. It returns true only when nothing was logged, so a warning, such
        /// as no drawings being selected, also makes it return false.
        /// </summary>
        public Boolean ExportForFabricationData()
        {


            //Create Bool Log
            bool resultBool = true;

            // Declared outside the try so the finally block can restore it. It stays null if
            // reading the plane fails, and then nothing is restored.
            TransformationPlane currentTransformationPlane = null;

            // The orientation project and the GUID list are replaced inside this block. The list
            // that ExportIFC checks therefore holds only parts from the latest fabrication export.
            try
            {
                currentTransformationPlane = Model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
                // An empty TransformationPlane is the global system, so the orientations read
                // below are in global model coordinates.
                Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane());

                //Create Check Bool
                bool checkBool = true;

                //Assembly Points / Directions Data
                AssemblyOrientationProject = new AssemblyOrientationProject();

                //Guids for Parts in Drawing Data Export
                GuidsInDrawingDataExport = new List<Guid>();


                //Check Interval (Percent of Parts)
                int checkInterval = 30;

                //Output Log Details
                string outputReportName = "Fab Data Export Log";
                string processStep1 = "Exporting";

                Type[] partTypeFilter = new Type[] { typeof(Part) };

                //Output Log
                List<string> outputLog = new List<string>();

                // A name made only of invalid characters or spaces leaves an empty string, and the
                // step stops with a log entry.
                if (GetValidFileName(ZipFileName).Trim() != "")
                {

                    // The cleaned name is saved back, so ExportIFC and the zip use the same folder
                    // name.
                    ZipFileName = GetValidFileName(ZipFileName);

                    PackageFolder = Path.Combine(FabStationFolder, ZipFileName);

                    // PDFs are sorted into two subfolders of the package. Multi drawings also go
                    // to the assembly folder, because the same path is passed for both below.
                    string assDrawingsDir = Path.Combine(PackageFolder, "PDF Assemblies");

                    string partDrawingsDir = Path.Combine(PackageFolder, "PDF Parts");


                    //Bool for Creating Directories
                    bool goodToCreate = true;

                    //Zip File Check
                    string zipFile = Path.Combine(FabStationFolder, ZipFileName + ".zip");

                    // An existing folder or zip with this name prompts the user. On Yes both are
                    // deleted, and a failure to delete either one stops the step before anything
                    // is written.
                    if (Directory.Exists(PackageFolder) || File.Exists(zipFile))
                    {
                        DialogResult result = MessageBox.Show(ZipFileName + " already exists. Do you want to overwrite and replace this package?", "Overwrite Package?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (result == DialogResult.Yes)
                        {
                            goodToCreate = true;

                            if (File.Exists(zipFile))
                            {
                                try
                                { File.Delete(zipFile); }
                                catch
                                {
                                    outputLog.Add("ERROR: Couldn't Delete Existing Zip File.");
                                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("ERROR: Couldn't Delete Existing Zip File.");

                                    goodToCreate = false;
                                }
                            }

                            if (Directory.Exists(PackageFolder))
                            {
                                // The recursive delete removes the earlier package's contents, so
                                // old PDFs do not mix with new ones.
                                try
                                { Directory.Delete(PackageFolder, true); }
                                catch
                                {
                                    outputLog.Add("ERROR: Couldn't Delete Existing Package Folder.");
                                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("ERROR: Couldn't Delete Existing Package Folder.");

                                    goodToCreate = false;
                                }
                            }
                            
                        }
                        else
                        {
                            // Declining keeps the old package. The choice is only logged and the
                            // step returns false.
                            outputLog.Add("User Chose Not to Overwrite Existing Package.");
                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("User Chose Not to Overwrite Existing Package.");

                            goodToCreate = false;
                        }
                    }
                        
                    

                    if ( goodToCreate )
                    {
                            // Returns true when the folder already exists or was just created.
                            if (CreateDataDirectory(PackageFolder))
                            {

                                Tekla.Structures.Model.Operations.Operation.DisplayPrompt(processStep1 + ". Please Wait...");
                                // Makes the enumerators fetch object data in bulk rather than one
                                // object at a time.
                                ModelObjectEnumerator.AutoFetch = true;
                                Tekla.Structures.Model.UI.ModelObjectSelector selectedObjects = new Tekla.Structures.Model.UI.ModelObjectSelector();

                                // Works on the objects the user selected in the model, not on the
                                // whole model.
                                ModelObjectEnumerator modEnum = selectedObjects.GetSelectedObjects();
                                int setCount = modEnum.GetSize();

                                if (setCount == 0)
                                {
                                    // With nothing selected, all parts are fetched and counted,
                                    // but this branch only logs guidance and exports nothing.
                                    modEnum = Model.GetModelObjectSelector().GetAllObjectsWithType(partTypeFilter);
                                    setCount = modEnum.GetSize();

                                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("No Parts Were Selected in the Model. Select Parts and Try Step 01 Again.");
                                    outputLog.Add("No Parts Were Selected in the Model. Please Select Parts and Try Step 01 Again." + "\n" + "   - It is Recommended to Select Parts in the Model Based on Selected Drawings in the Document Manager / Drawing List." + "\n" + "     Press the 3D Cube Button in the Document Manager to Select Parts in the Model Based on Selected Drawings." + "\n" + "     If You are Not Including Drawings, Please Manually Select Parts in the Model and Complete Step 01 Again.");

                                }
                                else
                                {

                                        // currentNumber counts every object seen. progressIndex
                                        // counts up to checkInterval, so a prompt appears at
                                        // objects 30, 60, 90 and so on.
                                        int currentNumber = 1;
                                        int progressIndex = 1;

                                        while (modEnum.MoveNext())
                                        {
                                            
                                            
                                        // Selected objects that are not parts give null here and
                                        // are skipped, but they still count toward progress.
                                        Part selPart = modEnum.Current as Tekla.Structures.Model.Part;

                                        if ( selPart != null )
                                        {
                                            // The first part with outdated numbering ends the
                                            // loop. Parts after it are not recorded, and the KISS,
                                            // JSON and PDF steps are skipped.
                                            checkBool = Tekla.Structures.Model.Operations.Operation.IsNumberingUpToDate(selPart);

                                            if ( checkBool == false )
                                            {
                                                break;
                                            }

                                            // Starts at 0, so only a part that reports MAIN_PART
                                            // as 1 adds an orientation.
                                            int isMainPart = 0;
                                            selPart.GetReportProperty("MAIN_PART", ref isMainPart);

                                            if ( isMainPart == 1) //Store Main Part Assembly Orientation
                                            {
                                                // Only main parts add an orientation, so an assembly
                                                // gets an entry only when its main part is in the
                                                // selection.
                                                AssemblyOrientationProject.AssemblyOrientations.Add(this.GetAssemblyOrientation(selPart));

                                            }

                                            // Every selected part is recorded, main or secondary,
                                            // for the selection check in ExportIFC.
                                            GuidsInDrawingDataExport.Add(selPart.Identifier.GUID);


                                        }

                                        //Report Out Every checkInterval
                                        if ( progressIndex == checkInterval) 
                                        {

                                            progressIndex = 1;
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt(processStep1 + " " + currentNumber.ToString() + " - " + setCount.ToString());
                                        }
                                        else
                                        {
                                            progressIndex += 1;
                                        }

                                        currentNumber += 1;



                                    }



                                    // Still true only when every part passed the numbering check.
                                    if (checkBool == true)
                                    {
                                        //Export KISS File
                                        string kissFullPath = Path.Combine(PackageFolder, "Project KISS.kss");
                                        bool kissSuccess = true;

                                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Creating KISS File. Please Wait...");
                                        // Exports the objects currently selected, so the selection
                                        // must not change between the loop above and this call.
                                        if (!Tekla.Structures.Model.Operations.Operation.CreateMISFileFromSelected(Tekla.Structures.Model.Operations.Operation.MISExportTypeEnum.KISS, kissFullPath))
                                        {
                                            kissSuccess = false;
                                            outputLog.Add("KISS File Wasn't Exported. Make Sure Selected Parts Have Numbering Up to Date.");
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("KISS File Wasn't Exported. Make Sure Selected Parts Have Numbering Up to Date.");

                                        }

                                        // The file check runs even after a true return. When both
                                        // checks fail, the same message is logged twice.
                                        if (!File.Exists(kissFullPath))
                                        {
                                            kissSuccess = false;
                                            outputLog.Add("KISS File Wasn't Exported. Make Sure Selected Parts Have Numbering Up to Date.");
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("KISS File Wasn't Exported. Make Sure Selected Parts Have Numbering Up to Date.");
                                        }

                                        // The JSON and PDFs are produced only after a KISS file
                                        // exists. ExportIFC later tests for both files.
                                        if (kissSuccess == true)
                                        {

                                            //Write Out Assembly Orientation Info / JSON File
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("KISS File Created, Writing Out Assembly Orientation Data. Please Wait...");
                                            try
                                            {
                                                // A failure while serializing or writing is only
                                                // logged, and PDF printing below still runs.
                                                string jsonPath = Path.Combine(PackageFolder, "AssemblyOrientation.json");


                                                //Write JSON OUT
                                                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(AssemblyOrientationProject);

                                                using (StreamWriter writeJson = new StreamWriter(jsonPath)) 
                                                { writeJson.Write(jsonString); }

                                            }
                                            catch { outputLog.Add("Assembly Orientation JSON Data Was Not Written Out Correctly."); }

                                            //Create PDF directory
                                            Boolean foldersCreated = true;
                                            // Both folders are attempted even if the first one
                                            // fails, and printing needs both to exist.
                                            if (!CreateDataDirectory(assDrawingsDir)) foldersCreated = false;

                                            if (!CreateDataDirectory(partDrawingsDir)) foldersCreated = false;

                                            // The assembly folder is passed twice, so multi
                                            // drawings print into it and can be merged there with
                                            // the assembly sheets.
                                            if (foldersCreated) PrintDrawings(partDrawingsDir, assDrawingsDir, assDrawingsDir, ref outputLog);
                                            else
                                            {
                                                outputLog.Add("Error: PDF Drawings Folders Couldn't Be Created.");
                                                Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Error: PDF Drawings Folders Couldn't Be Created.");
                                            }

                                        }

                                    }
                                    else
                                    {

                                        outputLog.Add("Numbering on Selected Parts Wasn't Up to Date. Please Do Numbering and Try Again.");
                                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Numbering on Selected Parts Wasn't Up to Date. Please Do Numbering and Try Again.");
                                    }
                                }






                            }
                            else
                            {

                                outputLog.Add("Package Folder Couldn't Be Created.");
                                Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Package Folder Couldn't Be Created.");

                            }
                    }

                }
                else
                {
                    outputLog.Add("Zip File Name is Not in the Correct Format.");
                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Zip File Name is Not in the Correct Format.");


                }


                // Any entry, warning or error, makes the step return false and is written out as a
                // report.
                if (outputLog.Count > 0)
                {
                    resultBool = false;

                    OutputLogData(outputReportName, outputLog);
                }
            }
            catch (System.Exception ex)
            {
                // Unexpected errors show a message box instead. Log entries gathered before the
                // error are not written, because outputLog lives inside the try block.
                resultBool = false;

                System.Windows.Forms.MessageBox.Show("An Unknown ERROR Occurred. " + ex.Message);
            }
            finally
            {
                //Back to the User's Work Plane, Also After an Error
                if (currentTransformationPlane != null) Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(currentTransformationPlane);
            }

            return resultBool;

        }

        /// <summary>
        /// Prints each drawing selected in the drawing list to PDF by opening it and running the
        /// printer command on the active drawing, one drawing at a time. It then removes part PDFs
        /// that clash with assembly PDFs and merges multi-sheet marks. Errors are added to
        /// OutputLog rather than thrown to the caller.
        /// </summary>
        public void PrintDrawings(string partDrawingsDir, string assDrawingsDir, string mulDrawingsDir, ref List<string> OutputLog)
        {
            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Printing PDF Drawings. Please Wait...");

            // Assembly and single-part PDFs are named by mark and multi drawings by name.
            // DrawingMark and PrintDrawingName switch on these exact strings.
            string drawingNamePart = "Mark";
            string drawingNameAss = "Mark";
            string drawingNameMul = "Name";

            //Dictionary to check if there are single-mark drawings that have multiple pages
            Dictionary<string, List<string>> multiSheetAssemblies = new Dictionary<string, List<string>>();



            // multiSheetAssemblies maps a base mark to each full sheet mark found under it. Only
            // keys with more than one entry are merged at the end.
            try
            {

                DrawingHandler drawingHandler = new DrawingHandler();

                // Uses the drawings selected in the drawing list, which is separate from the model
                // selection the caller worked on.
                var selectedDrawings = drawingHandler.GetDrawingSelector().GetSelected();

                int drawingCount = selectedDrawings.GetSize();

                // Having no drawings selected is only a warning. The final CloseActiveDrawing
                // still runs.
                if (drawingCount == 0) OutputLog.Add("WARNING: No Drawings Were Selected to Print PDF Files." + "\n" + "  - If you DO want PDF drawings included, open the document manager, select the assembly, multi, or part drawings to include, and make sure all the parts in the model associated to those drawings are highlighted." + "\n" + "  - If you DON'T want the PDF drawings included, proceed to Step 02 and Exporting the IFC file.");
                else
                {
                    int currentDrawingNumber = 0;

                    string tsInstallFolder = StructuresInstallation.InstallFolder;

                    // The command is looked for under the nt\bin path first and then under bin.
                    // Each path is joined to the install folder by plain string concatenation.
                    string commandLineDir = tsInstallFolder + System.IO.Path.Combine("nt", "bin", "applications", "Tekla", "Model", "DPMPrinter", "DPMPrinterCommand.exe");

                    if (System.IO.File.Exists(commandLineDir) == false)
                    {
                        commandLineDir = tsInstallFolder + System.IO.Path.Combine("bin", "applications", "Tekla", "Model", "DPMPrinter", "DPMPrinterCommand.exe");
                    }

                    // Without the printer command no drawing is printed, and the duplicate and
                    // merge steps are skipped.
                    if (!System.IO.File.Exists(commandLineDir))
                    {
                        OutputLog.Add("The DPMPrinter.exe can't be found by the tool.");
                    }
                    else
                    {

                        string pdfXMLFile = "FabStation.PdfPrintOptions.xml";

                        string pdfXMLFileInModel = Path.Combine(ModelAttributesFolder, pdfXMLFile);


                        string settingsTemplate = "";

                        // An empty settingsTemplate makes the command run without a settingsFile
                        // argument.
                        if (File.Exists(pdfXMLFileInModel))
                        {
                            settingsTemplate = pdfXMLFileInModel;
                        }

                        while (selectedDrawings.MoveNext())
                        {
                            Tekla.Structures.Drawing.Drawing drawing = selectedDrawings.Current;
                            // The exact runtime type is compared, so a subclass of these drawing
                            // types falls through to the unsorted case.
                            Type drawingType = drawing.GetType();

                            string currentDrawingNameType = "";
                            // A drawing type not matched below keeps the empty naming type, which
                            // makes PrintDrawingName return an empty path.
                            string currentPdfFolder = PackageFolder;

                            if (drawingType == typeof(AssemblyDrawing))
                            {
                                currentPdfFolder = assDrawingsDir;
                                currentDrawingNameType = drawingNameAss;

                                //Get source Mark without "-" delimiter
                                string markText = DrawingMark(drawing, currentDrawingNameType);
                                string trimmedMark = markText;

                                int delimiterPos;

                                // The text before the first " - " is the base mark. "A12 - 2"
                                // gives "A12", and a mark without the separator is its own base.
                                if (markText.Contains(" - "))
                                {
                                    delimiterPos = markText.IndexOf(" - ");
                                    trimmedMark = markText.Substring(0, delimiterPos).Trim();
                                }

                                //Add base Mark to the dictionary
                                if (multiSheetAssemblies.ContainsKey(trimmedMark))
                                {
                                    // Each distinct sheet mark is stored once, so printing the
                                    // same sheet twice does not make a base look multi-sheet.
                                    if (!(multiSheetAssemblies[trimmedMark].Contains(markText)))
                                    {
                                        multiSheetAssemblies[trimmedMark].Add(markText);
                                    }
                                }
                                else
                                {
                                    // The first sheet of a new base starts its list. For example,
                                    // "A12 - 1" and "A12 - 2" end up as A12 with two entries.
                                    List<string> markNames = new List<string>();
                                    markNames.Add(markText);
                                    multiSheetAssemblies.Add(trimmedMark, markNames);
                                }

                            }
                            else if (drawingType == typeof(SinglePartDrawing))
                            {
                                currentPdfFolder = partDrawingsDir;
                                currentDrawingNameType = drawingNamePart;
                                
                            }
                            else if (drawingType == typeof(MultiDrawing) && ExportMultiDrawings)
                            {
                                // Multi drawings use their name instead of their mark, but are
                                // grouped under the same " - " rule.
                                currentPdfFolder = mulDrawingsDir;
                                currentDrawingNameType = drawingNameMul;

                                //Get source Mark without "-" delimiter
                                string markText = DrawingMark(drawing, currentDrawingNameType);
                                string trimmedMark = markText;

                                int delimiterPos;

                                if (markText.Contains(" - "))
                                {
                                    delimiterPos = markText.IndexOf(" - ");
                                    trimmedMark = markText.Substring(0, delimiterPos).Trim();
                                }

                                //Add base Mark to the dictionary
                                if (multiSheetAssemblies.ContainsKey(trimmedMark))
                                {
                                    if (!(multiSheetAssemblies[trimmedMark].Contains(markText)))
                                    {
                                        multiSheetAssemblies[trimmedMark].Add(markText);
                                    }
                                }
                                else
                                {
                                    List<string> markNames = new List<string>();
                                    markNames.Add(markText);
                                    multiSheetAssemblies.Add(trimmedMark, markNames);
                                }

                            }

                            // Double quotes are stripped so the path can be wrapped in quotes in
                            // the command arguments.
                            string outputFilename = PrintDrawingName(drawing, currentDrawingNameType, currentPdfFolder).Replace("\"", "");

                            string argument = string.Empty;
                            if (settingsTemplate != "")
                            {
                                // printActive:true makes the command print whichever drawing is
                                // open, which is why the drawing is activated before the process
                                // starts.
                                argument = string.Format("printActive:true printer:pdf settingsFile:\"{0}\" out:\"{1}\"", settingsTemplate, outputFilename);
                            }
                            else
                            {
                                argument = string.Format("printActive:true printer:pdf out:\"{0}\"", outputFilename);
                            }


                            var info = new System.Diagnostics.ProcessStartInfo()
                            {
                                FileName = commandLineDir,
                                Arguments = argument,
                            };

                            var process = new System.Diagnostics.Process()
                            {
                                StartInfo = info,
                            };



                            var openResult = false;

                            try
                            {
                                // Opens the drawing without showing it. Printing runs only when
                                // this returns true.
                                openResult = drawingHandler.SetActiveDrawing(drawing, false);

                            }
                            catch (Tekla.Structures.Drawing.CannotPerformOperationDrawingNotUpToDateException)
                            {
                                // A drawing that is not up to date is logged and skipped rather
                                // than printed.
                                OutputLog.Add(drawing.Mark + " " + drawing.Name + " Drawing Could Not Be Printed");
                            }


                            if (openResult == true)
                            {
                                process.Start();
                                // Waiting lets the command finish before the drawing is closed and
                                // the next one is opened, and before the merge step reads the
                                // files.
                                process.WaitForExit();

                                // Closes the drawing without saving before the next one is
                                // activated.
                                drawingHandler.CloseActiveDrawing(false);
                            }

                            process.Dispose();


                            // Skipped drawings still advance the counter, so the prompt reaches
                            // the total.
                            currentDrawingNumber += 1;

                            var promptText = string.Format("Printing PDF Drawings: {0} of {1}", currentDrawingNumber, drawingCount);
                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt(promptText);
                        }

                        //Delete Part Drawings if they conflict with an Assembly Drawing Name


                        List<string> assemblyDrawingsList = new List<string>();

                        // File names of the printed assembly PDFs, used to find single-part PDFs
                        // with the same name.
                        string[] assPdfFiles = Directory.GetFiles(assDrawingsDir);

                        foreach (string itemFile in assPdfFiles)
                        {
                            FileInfo info = new FileInfo(itemFile);

                            assemblyDrawingsList.Add(info.Name);

                        }

                        string[] partPdfFiles = Directory.GetFiles(partDrawingsDir);

                        foreach (string partFile in partPdfFiles)
                        {
                            FileInfo partFileInfo = new FileInfo(partFile);

                            // Matching is by exact file name. A single-part PDF named like an
                            // assembly PDF is deleted, leaving the assembly version.
                            if (assemblyDrawingsList.Contains(partFileInfo.Name))
                            {

                                try
                                {
                                    File.Delete(partFile);
                                    OutputLog.Add("WARNING: Duplicate single part PDF with same name as assembly drawing PDF was deleted: " + partFileInfo.Name);
                                }
                                catch
                                {
                                    OutputLog.Add("ERROR: Couldn't delete single part PDF that has same name as assembly drawing PDF: " + partFileInfo.Name);
                                }
                                

                            }

                        }


                        //Combine PDFs for Multi-Mark Assembly Drawings



                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Merging Multi Sheet PDFs. Please Wait...");

                        foreach (string key in multiSheetAssemblies.Keys)
                        {
                            // Only bases with two or more sheet marks are merged. A single sheet
                            // stays as it was printed.
                            if (multiSheetAssemblies[key].Count > 1)
                            {
                                // The merged file is named by the base mark. For sheets "A12 - 1"
                                // and "A12 - 2" it is A12.pdf in the assembly folder, and the
                                // sheet files remain.
                                string mergedOutputPath = Path.Combine(assDrawingsDir, key + ".pdf");

                                var reportPDFs = new List<string>();

                                foreach (string item in multiSheetAssemblies[key])
                                {
                                    // Sheets are looked up in the assembly folder. Multi drawings
                                    // are found there only because the caller passes that folder
                                    // for both.
                                    reportPDFs.Add(Path.Combine(assDrawingsDir, item + ".pdf"));
                                }


                                string[] mergeList = reportPDFs.ToArray();

                                try
                                {
                                    MergePDFs(mergedOutputPath, mergeList);
                                }
                                catch (Exception ex)
                                {
                                    // A missing or unreadable sheet fails the merge for that whole
                                    // base and is logged as a warning.
                                    OutputLog.Add("WARNING: Couldn't Merge PDFs Into One: " + mergedOutputPath + " " + ex.Message);
                                }
                            }
                        }

                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Multi Sheet PDFs Merged.");




                    }
                }

                // Closes any drawing left open, including the case where nothing was printed.
                drawingHandler.CloseActiveDrawing(false);

                Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Export Complete. Select Objects to Export to IFC and Press Button 2.");
            }
            catch (Exception ex)
            {
                // Any exception in the drawing steps is logged, so the caller's log report still
                // shows it.
                OutputLog.Add("Printing PDF Drawings Had an Error and Failed - " + ex.Message);
                Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Printing PDF Drawings Had an Error and Failed - " + ex.Message);

            }


        }

        /// <summary>
        /// Counts hyphen characters only. "A-1-2" gives 2, and an empty string gives 0.
        /// </summary>
        public int GetCountOfDashes(string SourceString)
        {
            int dashCount = 0;

            char dashChar = '-';

            foreach (var cItem in SourceString)
            {
                if (cItem == dashChar) { dashCount += 1; }
            }

            return dashCount;
        }
    
        /// <summary>
        /// Returns the drawing name, or the mark with brackets and dots removed, so "[A.12]" gives
        /// "A12". This text plus ".pdf" must equal the printed file name for MergePDFs to find the
        /// sheet. Any other naming value returns an empty string.
        /// </summary>
        private string DrawingMark(Tekla.Structures.Drawing.Drawing drawing, string drawingNaming)
        {
            string drawingMark = string.Empty;
            switch (drawingNaming)
            {
                case "Name":
                    drawingMark = drawing.Name;
                    break;

                case "Mark":
                    drawingMark = drawing.Mark.Replace("[", "").Replace("]", "").Replace(".", "");
                    break;

            }

            return drawingMark;
        }

        /// <summary>
        /// Builds the output path from the same cleaned mark or name as DrawingMark, with ".pdf"
        /// appended. An unknown naming value returns an empty string and no folder.
        /// </summary>
        private string PrintDrawingName(Tekla.Structures.Drawing.Drawing drawing, string drawingNaming, string drawingDir)
        {

            string printName = string.Empty;
            switch (drawingNaming)
            {
                case "Name":
                    printName = Path.Combine(drawingDir, drawing.Name + ".pdf");
                    break;

                case "Mark":
                    printName = Path.Combine(drawingDir, drawing.Mark.Replace("[", "").Replace("]", "").Replace(".", "") + ".pdf");
                    break;

            }

            return printName;
        }

        /// <summary>
        /// Appends every page of each input, in list order, to one new document. Import mode is the
        /// PdfSharp open mode that allows pages to be copied into another document. A file that
        /// cannot be opened throws to the caller.
        /// </summary>
        private void MergePDFs(string outputPath, params string[] originalPDFsList)
        {
            using (PdfDocument outputDocument = new PdfDocument())
            {
                foreach (string pdf in originalPDFsList)
                {
                    using (PdfDocument sourceDocument = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                    {
                        for (int i = 0; i < sourceDocument.PageCount; i++)
                        {
                            outputDocument.AddPage(sourceDocument.Pages[i]);
                        }
                    }
                }
                // Nothing is saved when the inputs held no pages.
                if (outputDocument.PageCount > 0)
                    outputDocument.Save(outputPath);
            }
        }

        /// <summary>
        /// Step two of the export. It returns true only when nothing was logged. Like step one, it
        /// works in the global plane and restores the user's plane in finally.
        /// </summary>
        public Boolean ExportIFC()
        {

            //Create Bool Log
            bool resultBool = true;

            TransformationPlane currentTransformationPlane = null;

            try
            {
                currentTransformationPlane = Model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
                Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(new TransformationPlane());


                //Output Log Details
                string outputReportName = "IFC Export Check Log";
                string processStep2 = "Scanning Selected Objects for IFC Export";

                //Output Log
                List<string> outputLog = new List<string>();

                // The name is cleaned the same way as in step one, so the same package folder is
                // found.
                if (GetValidFileName(ZipFileName).Trim() != "")
                {

                    ZipFileName = GetValidFileName(ZipFileName);

                    PackageFolder = Path.Combine(FabStationFolder, ZipFileName);

                    // Does nothing more than return true when step one left the folder in place.
                    if (CreateDataDirectory(PackageFolder))
                    {
                        //Export KISS File and Assembly Orientation Check
                        string kissFullPath = Path.Combine(PackageFolder, "Project KISS.kss");

                        string orientationFullPath = Path.Combine(PackageFolder, "AssemblyOrientation.json");

                        bool kissDone = File.Exists(kissFullPath);
                        bool orientationDone = File.Exists(orientationFullPath);

                        // Both step-one files must exist. Otherwise the step stops with a log
                        // entry and nothing is exported.
                        if (kissDone && orientationDone)
                        {
                            //Check Interval (Percent of Parts)
                            int checkInterval = 30;

                            Type[] partTypeFilter = new Type[] { typeof(Part) };

                            // GUIDs of the parts in the current selection, compared below with
                            // those stored by step one.
                            List<Guid> insertedObjectsInModel = new List<Guid>();

                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt(processStep2 + ". Please Wait...");
                            ModelObjectEnumerator.AutoFetch = true;
                            Tekla.Structures.Model.UI.ModelObjectSelector selectedObjects = new Tekla.Structures.Model.UI.ModelObjectSelector();

                            ModelObjectEnumerator modEnum = selectedObjects.GetSelectedObjects();

                            
                            int setCount = modEnum.GetSize();

                            if ( setCount == 0 )
                            {
                                outputLog.Add("Nothing Was Selected to Export in the IFC.");
                                Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Nothing Was Selected to Export in the IFC.");
                            }
                            else
                            {


                                //Check if IFC File Already Exists
                                Boolean goodToExport = true;

                                string ifcFileInDataDir = Path.Combine(PackageFolder, "Project Model.ifc");

                                // An existing IFC file asks before it is overwritten. Declining
                                // stops the export, but the log is still written.
                                if (File.Exists(ifcFileInDataDir))
                                {
                                    DialogResult result = MessageBox.Show("IFC File for this package already exists. Do you want to overwrite and replace?", "Overwrite IFC File?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);


                                    if (result == DialogResult.Yes)
                                    {
                                        goodToExport = true;
                                    }
                                    else
                                    {
                                        outputLog.Add("User Chose Not to Overwrite Existing IFC File.");
                                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("User Chose Not to Overwrite Existing IFC File.");

                                        goodToExport = false;
                                    }

                                }

                                if (goodToExport == true)
                                {
                                    int currentNumber = 1;
                                    int progressIndex = 1;

                                    // Starts with the selected parts. Parts from step one that are
                                    // missing are added before reselecting.
                                    System.Collections.ArrayList selArrayList = new System.Collections.ArrayList();

                                    while (modEnum.MoveNext())
                                    {
                                        Part selPart = modEnum.Current as Part;

                                        if (selPart != null)
                                        {
                                            insertedObjectsInModel.Add(selPart.Identifier.GUID);

                                            selArrayList.Add(selPart);

                                        }

                                        //Report Out Every checkInterval
                                        if (progressIndex == checkInterval)
                                        {

                                            progressIndex = 1;
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt(processStep2 + " " + currentNumber.ToString() + " - " + setCount.ToString());
                                        }
                                        else
                                        {
                                            progressIndex += 1;
                                        }

                                        currentNumber += 1;


                                    }

                                    //Check For Matched Counts
                                    bool guidCheck = true;

                                    // Each part recorded in step one but absent here is looked up
                                    // by GUID and added. If this instance never ran step one, the
                                    // list is empty and the check passes.
                                    foreach (Guid item in GuidsInDrawingDataExport)
                                    {
                                        if (!insertedObjectsInModel.Contains(item))
                                        {
                                            guidCheck = false;

                                            //Add Missing Part to Selection
                                            selArrayList.Add(Model.SelectModelObject(Model.GetIdentifierByGUID(item.ToString())));
                                        }
                                    }

                                    //If Guid Check is Bad, Then Add Parts (Reselect Everything at Once)
                                    if (!guidCheck)
                                    {
                                        outputLog.Add("WARNING: Some Parts That Were in the Fabrication Export Weren't Selected. The Tool Added These Parts to the Selection Before the IFC Was Exported.");
                                        // Selects the original parts together with the missing
                                        // ones in one call, and logs a warning that makes the step
                                        // return false.
                                        selectedObjects.Select(selArrayList, false);

                                    }

                                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Exporting IFC. Please Wait...");

                                    ComponentInput myInput = new ComponentInput();   // Initializing the input object
                                    // The component takes a single input position at the global
                                    // origin.
                                    myInput.AddOneInputPosition(new Tekla.Structures.Geometry3d.Point(0, 0, 0)); // Origin of the component
                                    Component myComponent = new Component(myInput);   // Initializing of the component object

                                    // Component attribute settings
                                    myComponent.Name = "ExportIFC";
                                    myComponent.Number = -100000;
                                    // Loads the attribute set named FabStation before OutputFile
                                    // is set, so the path below replaces any saved output path.
                                    myComponent.LoadAttributesFromFile("FabStation");
                                    // A relative path that names the same package folder and
                                    // Project Model.ifc that ifcFileInDataDir checks.
                                    myComponent.SetAttribute("OutputFile", ".\\FabStation\\" + ZipFileName + "\\Project Model.ifc");

                                    // The zip and cleanup run only when the insert returns true.
                                    if (myComponent.Insert())
                                    {
                                        // Pauses one second before the log cleanup and zipping.
                                        System.Threading.Thread.Sleep(1000);

                                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("IFC File Exported.");

                                        //Delete Log File
                                        string logInPackage = Path.Combine(PackageFolder, "Project Model.log");

                                        if (File.Exists(logInPackage))
                                        {
                                            // A failed delete is ignored, and the log file is then
                                            // zipped with the rest.
                                            try { File.Delete(logInPackage); } catch { }
                                        }

                                        //Zip it up now and close it out
                                        string fileENDir = Path.Combine(FabStationFolder, ZipFileName + ".zip");

                                        try
                                        {
                                            // Zip entries take each file's creation time.
                                            FastZip fastZip = new FastZip(ZipEntryFactory.TimeSetting.CreateTime);
                                            // Writes the zip beside the package folder rather than
                                            // inside it, so the zip does not include itself.
                                            // Subfolders are included, and the empty filter takes
                                            // all files.
                                            fastZip.CreateZip(fileENDir, PackageFolder, true, "");


                                        }
                                        catch (Exception ex)
                                        {
                                            outputLog.Add("An Error Occurred While Creating the Zip. " + ex.Message);
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("An Error Occurred While Creating the Zip. ");

                                        }

                                        //Delete Package Folder
                                        if (File.Exists(fileENDir))
                                        {
                                            // The package folder is removed only when the zip
                                            // exists, so a failed zip leaves the files in place.
                                            try { Directory.Delete(PackageFolder, true); } catch { }

                                            try
                                            {
                                                // Opens the export root folder in the shell.
                                                // Failures are ignored.
                                                System.Diagnostics.Process.Start(FabStationFolder);
                                            }
                                            catch { }

                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("FabStation Zip Package Created.");

                                        }
                                        else
                                        {
                                            outputLog.Add("Zip File Wasn't Created.");
                                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Zip File Wasn't Created.");
                                        }




                                    }
                                    else
                                    {
                                        outputLog.Add("Exporting IFC File Failed.");
                                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Exporting IFC File Failed.");

                                    }







                                }
                            }






                        }
                        else
                        {
                            outputLog.Add("MISSING KISS or JSON FILE: Step 01 Doesn't Appear to Have Been Completed. Please Complete Step 01, then try Step 02 Again.");
                            Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Step 01 Doesn't Appear to Have Been Completed. Please Complete Step 01, then try Step 02 Again.");
                        }







                    }
                    else
                    {
                        outputLog.Add("Package Folder Couldn't Be Created.");
                        Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Package Folder Couldn't Be Created.");


                    }


                }
                else
                {
                    outputLog.Add("Zip File Name is Not in the Correct Format.");
                    Tekla.Structures.Model.Operations.Operation.DisplayPrompt("Zip File Name is Not in the Correct Format.");


                }


                // As in step one, any entry makes the result false and is written out as a report.
                if (outputLog.Count > 0)
                {
                    resultBool = false;

                    OutputLogData(outputReportName, outputLog);
                }
            }
            catch (System.Exception ex)
            {
                // Log entries gathered before an unexpected error are not written; only the
                // message box is shown.
                resultBool = false;

                System.Windows.Forms.MessageBox.Show("An Unknown ERROR Occurred. " + ex.Message);
            }
            finally
            {
                //Back to the User's Work Plane, Also After an Error
                if (currentTransformationPlane != null) Model.GetWorkPlaneHandler().SetCurrentTransformationPlane(currentTransformationPlane);
            }

            return resultBool;

        }

        /// <summary>
        /// Returns true when the folder already exists or was created, and false when creation
        /// throws. The cause of a failure is not reported.
        /// </summary>
        static Boolean CreateDataDirectory(string FolderName)
        {
            Boolean resultBool;
            if (!Directory.Exists(FolderName))
            {
                try
                {
                    Directory.CreateDirectory(FolderName);
                    resultBool = true;

                }
                catch
                {
                    resultBool = false;
                }
            }
            else
            {
                resultBool = true;
            }

            return resultBool;

        }

        
        /// <summary>
        /// Writes each log entry as one line of a .xsr file in the reports folder, then shows it
        /// with DisplayReport. Write errors are swallowed, so a failed log goes unseen.
        /// </summary>
        private void OutputLogData(string outputReportName, List<string> outputLog)
        {
            if (outputLog.Count > 0)
            {
                // The file is named from the report name and a month_day_year_hour_minute_second
                // timestamp. Two runs within the same second use the same name, and the later one
                // overwrites the file.
                string outputLogFile = Path.Combine(ModelReportsFolder, string.Format("{0}_{1}.xsr", outputReportName, DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss")));

                try
                {
                    using (StreamWriter outputFile = new StreamWriter(outputLogFile))
                    {
                        foreach (string line in outputLog)
                        {
                            outputFile.WriteLine(line);
                        }
                    }

                    // The report is shown only when the file exists after writing.
                    if (File.Exists(outputLogFile))
                    {
                        Tekla.Structures.Model.Operations.Operation.DisplayReport(outputLogFile);

                    }
                }
                catch
                {

                }


            }
        }
    }





}
