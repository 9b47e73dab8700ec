/*
 * Loads building data from a folder of CSV files and publishes it on four outputs: the data
 * object, an origin point, a success flag and an info text. SolveInstance needs a folder path and
 * a true Import flag. It then checks that the folder exists, asks BuildingDataCsvReader to
 * validate the folder, reads it, and shows the reader's collected errors as warnings.
 * GetOriginPoint and GenerateInfo build the point and the summary from the data that was read.
 * Every failure branch, including both catch blocks, writes null data, the world origin, false and
 * a message to the four outputs.
 */
using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using DalviZo.Core.IO.CSV;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    public class Comp_I02_CsvImport : GH_Component
    {
        #region コンストラクタ

        public Comp_I02_CsvImport()
            : base("CSV Import", "CSV Imp",
                   "Import BuildingData from CSV format (13 files)",
                   "DalviZo", "1. Import & Generate")
        {
        }

        #endregion

        #region パラメータ登録

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Folder", "F", "CSV folder path", GH_ParamAccess.item);
            // The default of false means a newly placed component reads nothing until this input
            // is set to true, and every solve re-reads the folder while it stays true.
            pManager.AddBooleanParameter("Import", "I", "Trigger import (set to True to import)", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // SolveInstance writes to outputs by index in this registration order: 0 Data, 1
            // Origin, 2 Success, 3 Info.
            pManager.AddGenericParameter("Data", "D", "Imported BuildingData", GH_ParamAccess.item);
            pManager.AddPointParameter("Origin", "O", "Origin point from Global settings", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Success", "S", "Import success flag", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Information about loaded data", GH_ParamAccess.item);
        }

        #endregion

        #region SolveInstance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string folderPath = string.Empty;
            bool importTrigger = false;

            // GetData returns false when the Folder input holds no data; the component then
            // outputs an empty result without adding a runtime message.
            if (!DA.GetData(0, ref folderPath))
            {
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "No folder path provided");
                return;
            }

            // This check is kept apart from the false-value check below, so the Info output can
            // tell a missing trigger from one that is set to false.
            if (!DA.GetData(1, ref importTrigger))
            {
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "Import not triggered");
                return;
            }

            if (!importTrigger)
            {
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "Import not triggered (set Import to True)");
                return;
            }

            // The try covers the folder check, validation and reading, so an exception from the
            // reader ends as an error message and a false Success output.
            try
            {
                // Validate folder exists
                if (!System.IO.Directory.Exists(folderPath))
                {
                    string errorMsg = $"Folder not found:\n{folderPath}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                    DA.SetData(0, null);
                    DA.SetData(1, Point3d.Origin);
                    DA.SetData(2, false);
                    DA.SetData(3, errorMsg);
                    return;
                }

                // Read CSV files
                var reader = new BuildingDataCsvReader();

                // Validate all files exist first
                if (!reader.Validate(folderPath, out var validationErrors))
                {
                    string errorMsg = $"Validation failed:\n{string.Join("\n", validationErrors)}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                    DA.SetData(0, null);
                    DA.SetData(1, Point3d.Origin);
                    DA.SetData(2, false);
                    DA.SetData(3, errorMsg);
                    return;
                }

                // Read all data
                var data = reader.Read(folderPath);

                // Show the tables that failed to read and were left empty
                foreach (var error in reader.Errors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, error);
                }

                // Get Origin point
                var originPoint = GetOriginPoint(data);

                // Generate info
                var info = GenerateInfo(data, folderPath);
                // The same summary text appears as a Remark balloon on the component and on the
                // Info output.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, info);

                // Output
                DA.SetData(0, data);
                DA.SetData(1, originPoint);
                DA.SetData(2, true);
                DA.SetData(3, info);
            }
            catch (DataValidationException dve)
            {
                // DataValidationException carries several errors, which are joined here one per
                // line.
                string errorMsg = $"Import failed:\n{dve.GetErrorsAsString("\n")}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, errorMsg);
            }
            catch (Exception ex)
            {
                // For any other exception, the type name and stack trace go into both the runtime
                // message and the Info output.
                string errorMsg = $"Import failed: {ex.Message}\n\nDetails:\n{ex.GetType().Name}\n{ex.StackTrace}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, errorMsg);
            }
        }

        #endregion

        #region ヘルパーメソッド

        /// <summary>
        /// BuildingDataからOrigin Pointを取得
        /// </summary>
        private Point3d GetOriginPoint(Data.BuildingData data)
        {
            // Null data or a missing Global section falls back to the world origin.
            if (data?.Global == null)
                return Point3d.Origin;

            // Only X and Y come from Global and Z is fixed at 0, e.g. Origin_X 1000 and Origin_Y
            // 2000 give (1000, 2000, 0).
            return new Point3d(data.Global.Origin_X, data.Global.Origin_Y, 0);
        }

        /// <summary>
        /// データ情報を生成
        /// </summary>
        private string GenerateInfo(Data.BuildingData data, string folderPath)
        {
            if (data == null)
                return "No data loaded.";

            // One line is added per table, and a null list counts as 0 through ?. and ?? instead
            // of throwing.
            var info = "=== Building Data Loaded ===\n";

            // Global
            if (data.Global != null)
            {
                info += $"Origin: ({data.Global.Origin_X}, {data.Global.Origin_Y}, 0)\n";
                info += $"Unit System: {data.Global.UnitSystem}\n";
                info += "\n";
            }

            // Grids & Levels
            info += $"Grids: {data.Grids?.Count ?? 0} lines\n";
            info += $"Levels: {data.Levels?.Count ?? 0} levels\n";

            // Catalog
            info += "\n--- Catalog ---\n";
            info += $"Columns: {data.Catalog_Column?.Count ?? 0}\n";
            info += $"Main Beams: {data.Catalog_MainBeam?.Count ?? 0}\n";
            info += $"Secondary Beams: {data.Catalog_SecondaryBeam?.Count ?? 0}\n";
            info += $"Walls: {data.Catalog_Wall?.Count ?? 0}\n";
            info += $"Slabs: {data.Catalog_Slab?.Count ?? 0}\n";
            info += $"Braces: {data.Catalog_Brace?.Count ?? 0}\n";
            info += $"Posts: {data.Catalog_Post?.Count ?? 0}\n";
            info += $"Materials: {data.Catalog_Material?.Count ?? 0}\n";
            info += $"Load Settings: {data.Load_Settings?.Count ?? 0}\n";

            // Layout
            info += "\n--- Layout Data ---\n";
            info += $"Columns: {data.Layout_Column?.Count ?? 0}\n";
            info += $"Posts: {data.Layout_Post?.Count ?? 0}\n";
            info += $"Main Beams: {data.Layout_MainBeam?.Count ?? 0}\n";
            info += $"Secondary Beams: {data.Layout_SecondaryBeam?.Count ?? 0}\n";
            info += $"Walls: {data.Layout_Wall?.Count ?? 0}\n";
            info += $"Slabs: {data.Layout_Slab?.Count ?? 0}\n";
            info += $"Braces: {data.Layout_Brace?.Count ?? 0}\n";
            int cantileverBeamCount = data.Layout_CantileverBeam?.Count ?? 0;
            int cantileverSlabCount = data.Layout_CantileverSlab?.Count ?? 0;
            // Cantilever beams and slabs are shown as one total with the split in parentheses,
            // e.g. 3 beams and 2 slabs give "Cantilevers: 5 (Beams: 3, Slabs: 2)".
            int cantileverCount = cantileverBeamCount + cantileverSlabCount;
            info += $"Cantilevers: {cantileverCount} (Beams: {cantileverBeamCount}, Slabs: {cantileverSlabCount})\n";

            return info;
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// Grasshopper uses this GUID to identify the component type in saved documents, so it has
        /// to stay the same from build to build.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B2C3D4E5-2222-5555-9999-BBCCDDEE00FF");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_CsvImport.png");

        #endregion
    }
}
