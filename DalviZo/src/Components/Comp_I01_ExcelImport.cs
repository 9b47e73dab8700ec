/*
 * Reads a spreadsheet path from a Grasshopper input, checks that it is non-blank and that the file
 * exists, then loads BuildingData through MB_ExcelReader. On success it outputs the data object,
 * an origin point built from the Global settings, and a multi-line count summary. Validation
 * failures are raised as MBDataException so that they reach the same catch blocks as loader
 * errors. Each catch block reports an Error message and sets Data to null, Origin to the world
 * origin, and Info to the message prefixed with "Error: ".
 */
using System;
using System.IO;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// Loads BuildingData from a spreadsheet path and outputs the data, an origin point and a text
    /// summary; every failure ends in an error message and a null Data output.
    /// </summary>
    public class Comp_I01_ExcelImport : GH_Component
    {
        /// <summary>
        /// The strings passed to base are the name, nickname, description, tab and panel under
        /// which Grasshopper lists the component.
        /// </summary>
        public Comp_I01_ExcelImport()
          : base("Excel Import", "Excel Imp",
              "Import BuildingData from Excel format",
              "DalviZo", "1. Import & Generate")
        {
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input uses item access, so SolveInstance runs once per path, and the index 0
            // used in GetData refers to this parameter.
            pManager.AddTextParameter("Path", "Path", "Path to Excel file (.xlsx)", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The Data output is generic because BuildingData is not a built-in Grasshopper type.
            // Output indexes 0, 1 and 2 in SolveInstance follow this registration order.
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddPointParameter("Origin", "Origin", "Origin point from Global settings (Origin_X, Origin_Y)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Information about loaded data", GH_ParamAccess.item);
        }

        /// <summary>
        /// The checks run in a fixed order: blank path, missing file, load, null result. A failure
        /// at any step skips the remaining ones, and control jumps to the first catch whose type
        /// matches.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = string.Empty;
            // When there is no Path input the solve returns with outputs unset and no message.
            if (!DA.GetData(0, ref path)) return;

            try
            {
                // Path validation
                if (string.IsNullOrWhiteSpace(path))
                {
                    // A path made only of whitespace, such as "  ", also counts as empty. This
                    // check runs before File.Exists, so the user gets a specific message instead
                    // of a "not found" one.
                    throw new MBDataException(
                        "Excel file path is not specified.\nPlease provide a file path in the Path parameter.",
                        "EmptyPath",
                        componentName: this.Name);
                }

                // Checking that the file exists before loading lets a wrong path show its own
                // message, which includes the path.
                if (!File.Exists(path))
                {
                    throw new MBDataException(
                        $"The specified file was not found.\n\nPath: {path}\n\nPlease verify that the file path is correct.",
                        $"FileNotFound: {path}",
                        filePath: path,
                        componentName: this.Name);
                }

                // Load data with retry
                var buildingData = MB_ExcelReader.LoadWithRetry(path, 3, 500);

                // Data validation
                if (buildingData == null)
                {
                    // A load that returns null without throwing is still turned into an error, so
                    // a null object never reaches the Data output on the success path.
                    throw new MBDataException(
                        "Failed to load Excel file.\nPlease check if the file is corrupted.",
                        $"NullData: {path}",
                        filePath: path,
                        componentName: this.Name);
                }

                // Origin parsing
                var originPoint = GetOriginPoint(buildingData);

                // Info message generation
                var info = GenerateInfo(buildingData);

                // Output
                DA.SetData(0, buildingData);
                // When Global is null, GetOriginPoint returns Point3d.Origin here instead of
                // failing.
                DA.SetData(1, originPoint);
                DA.SetData(2, info);

                // The Remark is only reached after all three outputs have been set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Data loaded successfully.");
            }
            catch (MBDataException dataEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, dataEx.UserMessage);
                // Data is set to null explicitly, so downstream components receive a null item on
                // failure.
                DA.SetData(0, null);
                // Falls back to the world origin on error so consumers downstream still get a
                // valid point.
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, $"Error: {dataEx.UserMessage}");
            }
            catch (MBException mbEx)
            {
                // This handler only receives exceptions that the MBDataException handler above did
                // not match.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, $"Error: {mbEx.UserMessage}");
            }
            catch (IOException ioEx)
            {
                // IO failures that escape the reader are wrapped so the user sees the same kind of
                // message as other load errors.
                var mbException = MBDataException.ExcelLoadError(path, ioEx);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbException.UserMessage);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, $"Error: {mbException.UserMessage}");
            }
            catch (Exception ex)
            {
                // Unexpected errors - show debug log
                var mbException = new MBException(
                    "An unexpected error occurred.\nPlease check the debug log for details.",
                    $"UnexpectedError in {this.Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    this.Name,
                    ex);
                // Only the short user message is shown on the canvas. The technical text with the
                // exception message and stack trace goes into the second constructor argument, and
                // the original exception is kept as the inner exception.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbException.UserMessage);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, $"Error: {mbException.UserMessage}");
            }
        }


        /// <summary>
        /// Returns the world origin when Global is missing, so the Origin output is never empty.
        /// </summary>
        private Point3d GetOriginPoint(BuildingData data)
        {
            // Get Origin_X and Origin_Y from Global settings
            if (data == null || data.Global == null)
            {
                // This same fallback is used in the error paths, so Origin always has a point.
                return Point3d.Origin;
            }
            
            // The X and Y values are used exactly as stored in Global.
            double x = data.Global.Origin_X;
            double y = data.Global.Origin_Y;
            
            // Z is always 0 (Level 0)
            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// Builds the summary by appending lines to a string. A null collection is printed as 0, so
        /// for example a null Grids list gives "Grids: 0 lines". Returns a fixed message when data
        /// itself is null.
        /// </summary>
        private string GenerateInfo(BuildingData data)
        {
            if (data == null) return "No data loaded.";

            string info = "=== Building Data Loaded ===\n";
            
            // Basic info from Global settings
            if (data.Global != null)
            {
                // The printed origin matches the point that GetOriginPoint builds, including the
                // fixed Z of 0.
                info += $"Origin: ({data.Global.Origin_X}, {data.Global.Origin_Y}, 0)\n";
                info += $"Unit System: {data.Global.UnitSystem}\n";
                // When Global is null, the origin, unit and blank lines are all skipped, and the
                // text goes straight to the grid count.
                info += $"\n";
            }
            
            info += $"Grids: {data.Grids?.Count ?? 0} lines\n";
            info += $"Levels: {data.Levels?.Count ?? 0} levels\n";
            
            // Catalog info
            info += $"\n--- Catalog ---\n";
            // The catalog counts are printed in a fixed order, which differs slightly from the
            // layout order below: Posts comes after Columns in the layout section.
            info += $"Columns: {data.Catalog_Column?.Count ?? 0}\n";
            info += $"Main Beams: {data.Catalog_MainBeam?.Count ?? 0}\n";
            info += $"Secondary Beams: {data.Catalog_SecondaryBeam?.Count ?? 0}\n";
            info += $"Walls: {data.Catalog_Wall?.Count ?? 0}\n";
            info += $"Slabs: {data.Catalog_Slab?.Count ?? 0}\n";
            info += $"Braces: {data.Catalog_Brace?.Count ?? 0}\n";
            info += $"Posts: {data.Catalog_Post?.Count ?? 0}\n";
            info += $"Materials: {data.Catalog_Material?.Count ?? 0}\n";
            info += $"Load Settings: {data.Load_Settings?.Count ?? 0}\n";


            // Layout info
            info += $"\n--- Layout Data ---\n";
            info += $"Columns: {data.Layout_Column?.Count ?? 0}\n";
            info += $"Posts: {data.Layout_Post?.Count ?? 0}\n";
            info += $"Main Beams: {data.Layout_MainBeam?.Count ?? 0}\n";
            info += $"Secondary Beams: {data.Layout_SecondaryBeam?.Count ?? 0}\n";
            info += $"Walls: {data.Layout_Wall?.Count ?? 0}\n";
            info += $"Slabs: {data.Layout_Slab?.Count ?? 0}\n";
            info += $"Braces: {data.Layout_Brace?.Count ?? 0}\n";
            // Totals cantilever beams and slabs; for example 3 beams and 2 slabs are shown as
            // "Cantilevers: 5 (Beams: 3, Slabs: 2)".
            int cantileverCount = (data.Layout_CantileverBeam?.Count ?? 0) + (data.Layout_CantileverSlab?.Count ?? 0);
            int beamCantileverCount = data.Layout_CantileverBeam?.Count ?? 0;
            int slabCantileverCount = data.Layout_CantileverSlab?.Count ?? 0;
            info += $"Cantilevers: {cantileverCount} (Beams: {beamCantileverCount}, Slabs: {slabCantileverCount})\n";

            return info;
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions. Changing it
        /// breaks existing documents that contain this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E0F1A2B3-0001-0000-0000-111111111111");

        /// <summary>
        /// The icon is loaded by file name through IconLoader every time the property is read.
        /// </summary>
        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_ExcelImport.png");
    }
}
