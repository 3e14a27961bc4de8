/*
 * Adapts the Tekla Structures Open API to IFabStationExportRepository, with one thin method per
 * operation. Each method other than the constructor runs its API call inside try/catch and
 * rethrows a failure as FabStationExportBadRequestException, keeping only the original message
 * text. SetActiveDrawing is the exception: it lets a not-up-to-date drawing error pass through
 * unchanged. The state is the Model given to the constructor plus two folder paths that are set
 * only there. Drawing methods build a fresh DrawingHandler on each call, and the static Operation
 * class handles prompts, reports, numbering checks and KISS export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using FabStationExportDomain.Exceptions;
using FabStationExportDomain.Interfaces;
using Tekla.Structures.Dialog;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using Point = Tekla.Structures.Geometry3d.Point;
using ModelObject = Tekla.Structures.Model.ModelObject;
using Part = Tekla.Structures.Model.Part;

namespace FabStationExportDomain.Repository
{
    public class FabStationExportRepository : IFabStationExportRepository
    {
        /// <summary>
        /// Stays empty when the model is not connected at construction time, because GetInfo is
        /// only queried after the connection check.
        /// </summary>
        public string ModelFolder { get; private set; } = string.Empty;

        /// <summary>
        /// Read from the installation on every construction, whether or not the model is connected.
        /// </summary>
        public string StructuresInstallationFolder { get; private set; } = string.Empty;

        /// <summary>
        /// Model handle used for work planes, selectors and GUID lookups;
        /// GetObjectsWithOutdatedNumbering uses its own argument instead.
        /// </summary>
        private Model _model;
        public FabStationExportRepository(Model model)
        {
            _model = model;
            if (_model.GetConnectionStatus())
            {
                ModelFolder = _model.GetInfo().ModelPath;
            }
            StructuresInstallationFolder = StructuresInstallation.BinFolder;
        }

        /// <summary>
        /// Sets Model's Transofrmetion plane to Global
        /// </summary>
        /// <returns></returns>
        /// <exception cref="FabStationExportBadRequestException"></exception>
        public TransformationPlane setTransformationPlane()
        {
            try
            {
                // Captures the active plane before replacing it, so the caller can later hand it
                // to setCurrentTransformationPlane.
                var CurrentPlane = _model.GetWorkPlaneHandler().GetCurrentTransformationPlane();
                // A default-constructed TransformationPlane is the global plane, so coordinates
                // read after this call are global.
                _model.GetWorkPlaneHandler().SetCurrentTransformationPlane(
                        new TransformationPlane()
                    );
                return CurrentPlane;
            }
            catch (Exception ex)
            {
                // Only the inner message is kept; the original exception and its stack trace are
                // not attached to the new one.
                throw new FabStationExportBadRequestException(string.Format("Failed to set transformation plane. Error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Displays a prompt message in Tekla Structures.
        /// </summary>
        /// <param name="message"></param>
        /// <exception cref="FabStationExportBadRequestException"></exception>
        public void teklaDisplayPrompt(string message)
        {
            try
            {
                Operation.DisplayPrompt(message);
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to display prompt in Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public ModelObjectEnumerator getSelectedObjectsFromTekla()
        {
            try
            {
                // AutoFetch is a static flag, so setting it here leaves it on for every later
                // enumerator in the process.
                ModelObjectEnumerator.AutoFetch = true;
                // The UI selector returns what the user currently has selected in the model view,
                // not a model-wide query.
                return new ModelObjectSelector().GetSelectedObjects();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get selected objects from Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public ModelObjectEnumerator getSelectedObjectsFromTeklaByType(ModelObjectEnumerator selectedObjects, System.Type[] typeFilter)
        {
            try
            {
                // Queries the whole model held by this repository for objects whose runtime type
                // appears in typeFilter.
                return _model.GetModelObjectSelector().GetAllObjectsWithType(typeFilter);
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get selected objects from Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public bool CreateMISFileFromSelected(string exportType, string fileName)
        {
            try
            {
                // The prompt is shown before the type check, so it also appears when an
                // unsupported export type makes the method return false.
                Operation.DisplayPrompt("Creating KISS File. Please Wait...");
                // The comparison is exact and case-sensitive: "kiss" or "KISS " falls through to
                // false.
                if (exportType == "KISS")
                {
                    // Exports the objects currently selected in the model to fileName in KISS
                    // format and returns the API's success flag.
                    return Operation.CreateMISFileFromSelected(Operation.MISExportTypeEnum.KISS, fileName);
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to create MIS file from selected objects in Tekla Structures. Error: {0}", ex.Message));
            }
        }
        public void teklaDisplayReport(string fileName)
        {
            try
            {
                // A missing report file is skipped without any error, so callers cannot tell from
                // this method whether anything was shown.
                if (File.Exists(fileName))
                {
                    Operation.DisplayReport(fileName);
                }
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to display report in Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public bool IsNumberingUpToDate(ModelObject modelObject)
        {
            try
            {
                // The API's own answer is returned unchanged; only an exception from the check is
                // converted.
                if (Operation.IsNumberingUpToDate(modelObject))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to check if numbering is up to date in Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public List<Guid> AddGuidsToDrawingData(ModelObject modelObject)
        {
            try
            {
                // Builds a new one-item list holding just this object's GUID; no existing
                // collection is modified.
                var guids = new List<Guid>() { modelObject.Identifier.GUID };
                return guids;
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to add GUIDs to drawing data in Tekla Structures. Error: {0}", ex.Message));
            }
        }

        public void setCurrentTransformationPlane(TransformationPlane CurrentPlane)
        {
            try
            {
                // Puts back any plane it is given, for example the one setTransformationPlane
                // returned before switching to global.
                _model.GetWorkPlaneHandler().SetCurrentTransformationPlane(
                        CurrentPlane
                    );
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to set transformation plane. Error: {0}", ex.Message));
            }
        }

        public Tekla.Structures.Drawing.Drawing GetDrawingPlot()
        {
            try
            {
                var drawingHandler = new DrawingHandler();
                // Returns whatever drawing is currently open in the drawing editor.
                return drawingHandler.GetActiveDrawing();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get active drawing. Error: {0}", ex.Message));
            }
        }
        public DrawingEnumerator GetDrawings()
        {
            try
            {
                var drawingHandler = new DrawingHandler();
                // Enumerates every drawing in the model, not only the ones selected in the drawing
                // list.
                return drawingHandler.GetDrawings();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get selected drawings. Error: {0}", ex.Message));
            }
        }
        public DrawingEnumerator GetSelectedDrawings()
        {
            try
            {
                var drawingHandler = new DrawingHandler();
                // Limited to the drawings the user has selected in the drawing list.
                return drawingHandler.GetDrawingSelector().GetSelected();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get selected drawings. Error: {0}", ex.Message));
            }
        }
        public bool SetActiveDrawing(Drawing drawing)
        {
            try
            {
                DrawingHandler draw = new DrawingHandler();
                // Passing false opens the drawing without showing it in the user interface; the
                // API's success flag is returned.
                return draw.SetActiveDrawing(drawing, false);
            }
            catch (CannotPerformOperationDrawingNotUpToDateException)
            {
                throw; // the caller reports such a drawing and goes on with the others
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to set active drawings. Error: {0}", ex.Message));
            }
        }
        public void CloseActiveDrawing()
        {
            try
            {
                DrawingHandler draw = new DrawingHandler();
                // Passing false closes the active drawing without saving it.
                draw.CloseActiveDrawing(false);
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to close drawings. Error: {0}", ex.Message));
            }
        }

        public ArrayList AddKeepSelection(Guid CurrentGuid)
        {
            try
            {
                // Resolves the GUID string to an identifier, loads that object through the model,
                // and returns it as a one-item list that SelectKeepSelection can reselect later.
                return new ArrayList() { _model.SelectModelObject(_model.GetIdentifierByGUID(CurrentGuid.ToString())) };
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to add keep selection. Error: {0}", ex.Message));
            }
        }


        public bool SetComponentAttribute(string attributeName, string attributeValue)
        {
            try
            {
                // A component is built from a single input point at the model origin.
                ComponentInput input = new ComponentInput();
                input.AddOneInputPosition(new Point(0, 0, 0));

                Component component = new Component(input);
                component.Name = "ExportIFC";
                component.Number = -100000;
                // Loads the saved attribute set named "FabStation" first, so each SetAttribute
                // call below overrides that set's value.
                component.LoadAttributesFromFile("FabStation");
                // The caller's attribute is applied before the fixed ones. If attributeName is one
                // of them, for example "Format", the later fixed value 0 replaces the caller's
                // value.
                component.SetAttribute(attributeName, attributeValue);
                // The remaining values are fixed for every call and override the loaded attribute
                // set in the same way.
                component.SetAttribute("ExportType", 1);
                component.SetAttribute("AdditionalPSets", "FabStationPSet");
                component.SetAttribute("PourObjects", 0);
                component.SetAttribute("ViewColors", 0);
                component.SetAttribute("Format", 0);
                component.SetAttribute("CreateAll", 0);
                component.SetAttribute("LocationBy", 0);
                component.SetAttribute("Assemblies", 1);

                component.SetAttribute("Bolts", 1);
                component.SetAttribute("Welds", 1);
                component.SetAttribute("GridExport", 0);
                component.SetAttribute("ReinforcingBars", 0);
                component.SetAttribute("SurfaceTreatments", 1);

                component.SetAttribute("BaseQuantities", 0);
                component.SetAttribute("LayersNameAsPart", 1);
                component.SetAttribute("PLprofileToPlate", 1);
                component.SetAttribute("ExcludeSnglPrtAsmb", 0);
                component.SetAttribute("LocsFromOrganizer", 1);

                // Inserting the component runs it in the model; its success flag is the method's
                // result.
                var isInserted = component.Insert();
                return isInserted;
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to add input position to component. Error: {0}", ex.Message));
            }
        }


        public void SelectKeepSelection(ArrayList KeepSelection)
        {
            try
            {
                // Selects the listed objects in the model view through the UI selector.
                new ModelObjectSelector().Select(KeepSelection, false);
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to select keep selection. Error: {0}", ex.Message));
            }
        }
        public CoordinateSystem GetCoordinateSystem(Part TeklaPart)
        {
            try
            {
                return TeklaPart.GetCoordinateSystem();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get coordinate system. Error: {0}", ex.Message));
            }
        }
        public Vector GetNormalAxisX(CoordinateSystem partSystem)
        {
            try
            {
                // GetNormal scales the axis to length 1, so the X and Y results can be crossed
                // directly.
                return partSystem.AxisX.GetNormal();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get normal X axis. Error: {0}", ex.Message));
            }
        }

        public Vector GetNormalAxisY(CoordinateSystem partSystem)
        {
            try
            {
                // Same as the X axis: the part's local Y axis scaled to length 1.
                return partSystem.AxisY.GetNormal();
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get normal Y axis. Error: {0}", ex.Message));
            }
        }

        public Vector GetCross(Vector XVector, Vector YVector)
        {
            try
            {
                // With the unit X and Y axes from the two methods above, this gives the local Z
                // direction. For example, X=(1,0,0) and Y=(0,1,0) yield (0,0,1).
                return XVector.Cross(YVector);
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to get Cross product of X and Y axis. Error: {0}", ex.Message));
            }
        }
        public List<ModelObject> GetObjectsWithOutdatedNumbering(Model model)
        {
            // The list is created before the try block, but a failure during the scan still throws
            // rather than returning a partial list.
            List<ModelObject> objectsWithOutdatedNumbering = new List<ModelObject>();
            try
            {
                // Enumerates every object in the model passed in, not in _model.
                var allObjects = model.GetModelObjectSelector().GetAllObjects();

                while (allObjects.MoveNext())
                {
                    var part = allObjects.Current;
                    // Null entries are skipped, and each remaining object is checked one at a time
                    // through the API, so the cost grows with the size of the model.
                    if (part != null && !Operation.IsNumberingUpToDate(part))
                    {
                        objectsWithOutdatedNumbering.Add(part);
                    }
                }
                return objectsWithOutdatedNumbering;
            }
            catch (Exception ex)
            {
                throw new FabStationExportBadRequestException(string.Format("Failed to retrieve objects with outdated numbering. Error: {0}", ex.Message));
            }
        }
    }
}
