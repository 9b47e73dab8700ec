/*
 * Turns a building data object into 3D grid lines, their intersection points and a summary text
 * for Grasshopper, and can optionally bake the lines into the active Rhino document. Geometry is
 * generated in the model unit system of the active document, or in millimeters when no document is
 * open. The same unit system is passed to both line and intersection generation, so the two
 * outputs match. Baking errors only raise a warning, and the generated outputs are still produced.
 * Validation and generation errors are caught and reported as an error message, and every output
 * is set to an empty list or error text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Drawing;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.Core;
using DalviZo.Util;
using Rhino.Geometry;
using Rhino;

namespace DalviZo.Components
{
    public class Comp_O01_Generate3DGrid : GH_Component
    {
        /// <summary>
        /// Arguments are the display name, nickname, description, tab and panel under which
        /// Grasshopper lists the component.
        /// </summary>
        public Comp_O01_Generate3DGrid()
          : base("Generate 3D Grid", "Grid3D",
              "Generate 3D grid lines from building data",
              "DalviZo", "4. Structure & Model")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A generic parameter accepts any object; SolveInstance reads it as a BuildingData.
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            // The default is false, so nothing is written to the Rhino document unless the input
            // is explicitly set to true.
            pManager.AddBooleanParameter("Bake", "Bake", "Bake grid lines to MBP_Grids layer in Rhino document (set to True to execute)", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0, 1 and 2 here must match the SetDataList and SetData indices used
            // in SolveInstance and in every catch block.
            pManager.AddCurveParameter("Lines", "Lines", "3D grid lines", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "Points", "Grid intersection points", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Grid information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData dataObj = null;
            bool bake = false;

            // With no data input, the method returns before setting any output or message.
            if (!DA.GetData(0, ref dataObj)) return;
            // The return value is ignored, so an unread Bake input leaves bake at false.
            DA.GetData(1, ref bake);

            try
            {
                // Validate building data
                if (dataObj == null)
                {
                    throw new Exceptions.MBDataException(
                        "Building data is null",
                        technicalDetails: "NullData",
                        componentName: this.Name);
                }

                // Check if grids exist
                if (dataObj.Grids == null || dataObj.Grids.Count == 0)
                {
                    // Thrown inside the try so that the MBGridException handler below reports it
                    // and clears the outputs.
                    throw new Exceptions.MBGridException(
                        "Grid data not found.\nPlease check the Grids sheet in the Excel file.",
                        technicalDetails: "MissingGrids",
                        componentName: this.Name);
                }

                // Create grid system
                var gridSystem = new MB_GridSystem(dataObj);

                // Get Rhino document and unit system
                var doc = RhinoDoc.ActiveDoc;
                // With no active document, this falls back to millimeters, and the bake step later
                // skips writing.
                var unitSystem = doc?.ModelUnitSystem ?? UnitSystem.Millimeters;
                // The factor is used only for the info text; the geometry calls below receive the
                // unit system itself.
                double conversionFactor = dataObj.GetConversionFactor(unitSystem);

                // Generate grid
                var lines = gridSystem.Generate3DGridLines(unitSystem);
                // Intersections are computed whether or not baking is requested.
                var intersections = gridSystem.GetAllIntersections(unitSystem);

                // Bake if requested
                if (bake)
                {
                    if (doc == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bake skipped: No active Rhino document.");
                    }
                    else
                    {
                        try
                        {
                            // SyncGrids takes a list of GeometryBase, so the lines are cast
                            // element by element before the call.
                            MB_ModelManager.SyncGrids(lines.Cast<GeometryBase>().ToList());
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Baked {lines.Count} grid lines to '{MB_ModelManager.LAYER_GRIDS}' layer.");
                        }
                        catch (Exception ex)
                        {
                            // This inner catch keeps a bake failure from reaching the outer
                            // handlers, so the lines and points are still output.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bake to MBP_Grids failed: " + ex.Message);
                        }
                    }
                }

                // Create info text
                string excelUnit = dataObj.Global?.UnitSystem ?? "metric";
                string rhinoUnit = MB_UnitConverter.GetUnitSystemName(unitSystem);
                string info = $"=== 3D Grid Generated ===\n";
                info += $"Excel Unit System: {excelUnit}\n";
                info += $"Rhino Unit System: {rhinoUnit}\n";
                // F6 prints six decimals, so a factor of 0.001 appears as 0.001000.
                info += $"Conversion Factor: {conversionFactor:F6}\n";
                info += $"Grid Lines: {lines.Count}\n";
                info += $"Intersections: {intersections.Count}\n";
                // This line is appended whenever bake is true, whatever the bake step above
                // reported.
                if (bake)
                {
                    info += $"\nBaked to Rhino layer: {MB_ModelManager.LAYER_GRIDS}";
                }

                // Output
                DA.SetDataList(0, lines);
                DA.SetDataList(1, intersections);
                DA.SetData(2, info);

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Generated {lines.Count} grid lines and {intersections.Count} intersections.");
            }
            catch (Exceptions.MBGridException ex)
            {
                // Each handler reports only the user-facing message and sets outputs to empty
                // lists and error text.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, new List<LineCurve>());
                DA.SetDataList(1, new List<Point3d>());
                DA.SetData(2, $"Error: {ex.UserMessage}");
            }
            catch (Exceptions.MBDataException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, new List<LineCurve>());
                DA.SetDataList(1, new List<Point3d>());
                DA.SetData(2, $"Error: {ex.UserMessage}");
            }
            catch (Exceptions.MBException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, new List<LineCurve>());
                DA.SetDataList(1, new List<Point3d>());
                DA.SetData(2, $"Error: {ex.UserMessage}");
            }
            catch (Exception ex)
            {
                // Wraps the unknown exception with its message and stack trace as technical
                // details, while the user sees only the generic text.
                var mbEx = new Exceptions.MBException(
                    "An unexpected error occurred during 3D grid generation.\nPlease check the debug log for details.",
                    $"UnexpectedError in {this.Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    this.Name,
                    ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetDataList(0, new List<LineCurve>());
                DA.SetDataList(1, new List<Point3d>());
                DA.SetData(2, $"Error: {mbEx.UserMessage}");
            }
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component in saved definitions, so changing
        /// it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-0002-0000-0000-000000000002");
        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_Generate3DGrid.png");
    }
}
