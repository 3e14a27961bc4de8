/*
 * Contract for the Tekla Structures operations an export needs: reading the selection, switching
 * transformation planes, checking numbering, writing a KISS file, opening and closing drawings,
 * inserting an export component and reading part axes. Some members work in pairs.
 * setTransformationPlane returns the plane that was active so that setCurrentTransformationPlane
 * can put it back later. AddKeepSelection builds the list that SelectKeepSelection reselects in
 * the model view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using ModelObject = Tekla.Structures.Model.ModelObject;
using Part = Tekla.Structures.Model.Part;

namespace FabStationExportDomain.Interfaces
{
    public interface IFabStationExportRepository
    {
        string ModelFolder { get; }
        string StructuresInstallationFolder { get; }
        /// <summary>
        /// Switches to the global plane and returns the plane that was active before the switch.
        /// </summary>
        TransformationPlane setTransformationPlane();
        void teklaDisplayPrompt(string message);
        ModelObjectEnumerator getSelectedObjectsFromTekla();
        ModelObjectEnumerator getSelectedObjectsFromTeklaByType(ModelObjectEnumerator selectedObjects, System.Type[] typeFilter);
        /// <summary>
        /// Only the export type "KISS" produces a file; any other value returns false.
        /// </summary>
        bool CreateMISFileFromSelected(string exportType, string fileName);
        void teklaDisplayReport(string fileName);
        bool IsNumberingUpToDate(ModelObject modelObject);
        List<Guid> AddGuidsToDrawingData(ModelObject modelObject);
        void setCurrentTransformationPlane(TransformationPlane CurrentPlane);
        Drawing GetDrawingPlot();
        DrawingEnumerator GetDrawings();
        DrawingEnumerator GetSelectedDrawings();
        bool SetActiveDrawing(Drawing drawing);
        void CloseActiveDrawing();
        ArrayList AddKeepSelection(Guid CurrentGuid);
        bool SetComponentAttribute(string AttrName, string StirValue);
        CoordinateSystem GetCoordinateSystem(Part TeklaPart);
        Vector GetNormalAxisX(CoordinateSystem partSystem);
        Vector GetNormalAxisY(CoordinateSystem partSystem);
        Vector GetCross(Vector XVector, Vector YVector);
        void SelectKeepSelection(ArrayList KeepSelection);
        /// <summary>
        /// Scans the model passed in, which need not be the one the implementation holds.
        /// </summary>
        List<ModelObject> GetObjectsWithOutdatedNumbering(Model model);
    }
}
