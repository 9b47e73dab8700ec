/*
 * Loads building data from a single JSON file and can reload it automatically when the file
 * changes on disk. SolveInstance reads the File, Import and Watch inputs and starts or stops a
 * FileSystemWatcher before importing. It then validates and reads the file through
 * BuildingDataJsonReader and writes data, origin, success flag and summary to four outputs.
 * Watcher events go to OnFileChanged, which restarts a one-shot timer; when the timer fires, the
 * component expires its solution on the Rhino UI thread, so SolveInstance runs again and rereads
 * the file. StopWatching clears the shared fields _watcher, _watchedPath and _debounceTimer,
 * including when the component is removed from its document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using DalviZo.Core.IO.JSON;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    public class Comp_I03_JsonImport : GH_Component
    {
        #region atom:: @ref:I03-include-watcher-fields

        /// <summary>
        /// Set in EnsureWatching and released only by StopWatching, which unhooks the three event
        /// handlers before disposing it; it is non-null only while a watch is active.
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// Path the watcher is currently bound to. Watcher recreates itself when this
        /// changes.
        /// </summary>
        private string _watchedPath;

        /// <summary>
        /// IDE editors (VS2022, VS Code, etc.) trigger 3-5 filesystem events per save.
        /// Coalesce them into one reload via a short debounce timer.
        /// </summary>
        private Timer _debounceTimer;
        /// <summary>
        /// Delay in milliseconds from the last file event to the reload, with each event starting
        /// it over; e.g. events at 0, 50 and 120 ms lead to one reload at about 320 ms.
        /// </summary>
        private const int DebounceMs = 200;

        #endregion

        #region コンストラクタ

        public Comp_I03_JsonImport()
            : base("JSON Import", "JSON Imp",
                   "Import BuildingData from JSON format (single file). " +
                   "Set Watch=True to auto-reload when file changes externally.",
                   "DalviZo", "1. Import & Generate")
        {
        }

        #endregion

        #region パラメータ登録

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File", "F", "JSON file path (.json)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Import", "I", "Trigger import (set to True to import)", GH_ParamAccess.item, false);
            // With Import false the watcher is stopped whatever this input says, which is why
            // Watch needs Import to be true.
            pManager.AddBooleanParameter("Watch", "W",
                "Auto-reload when the file changes externally (e.g., edited by MCP Server / AI agent). " +
                "Requires Import=True to be effective.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "Imported BuildingData", GH_ParamAccess.item);
            pManager.AddPointParameter("Origin", "O", "Origin point from Global settings", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Success", "S", "Import success flag", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Information about loaded data", GH_ParamAccess.item);
        }

        #endregion

        #region SolveInstance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string filePath = string.Empty;
            bool importTrigger = false;
            bool watchEnabled = false;

            // Both early exits stop the watcher and dispose any pending timer, so clearing File or
            // Import also cancels a reload that has not yet fired.
            if (!DA.GetData(0, ref filePath))
            {
                StopWatching();
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "No file path provided");
                return;
            }

            if (!DA.GetData(1, ref importTrigger))
            {
                StopWatching();
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "Import not triggered");
                return;
            }

            // Watch is optional: GetData returns false -> default false.
            DA.GetData(2, ref watchEnabled);

            // Manage watcher lifecycle BEFORE doing the rest of the work so subsequent
            // file events keep firing even if the current pass errors out.
            if (importTrigger && watchEnabled)
            {
                // EnsureWatching returns at once when the same path is already being watched, so
                // repeated solves, including the ones it triggers itself, keep a single watcher.
                EnsureWatching(filePath);
            }
            else
            {
                // Import or Watch being false stops the watcher and disposes any pending debounce
                // timer.
                StopWatching();
            }

            if (!importTrigger)
            {
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, "Import not triggered (set Import to True)");
                return;
            }

            try
            {
                // Validate file exists
                if (!File.Exists(filePath))
                {
                    // The watcher set up above stays active here when the file's directory exists,
                    // so its Created event reloads the component once the file appears.
                    string errorMsg = $"File not found:\n{filePath}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                    DA.SetData(0, null);
                    DA.SetData(1, Point3d.Origin);
                    DA.SetData(2, false);
                    DA.SetData(3, errorMsg);
                    return;
                }

                // Read JSON file
                var reader = new BuildingDataJsonReader();

                // Validate file
                if (!reader.Validate(filePath, out var validationErrors))
                {
                    string errorMsg = $"Validation failed:\n{string.Join("\n", validationErrors)}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                    DA.SetData(0, null);
                    DA.SetData(1, Point3d.Origin);
                    DA.SetData(2, false);
                    DA.SetData(3, errorMsg);
                    return;
                }

                // Read data
                var data = reader.Read(filePath);

                // Show warnings
                foreach (var warning in reader.Warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                }

                // Get Origin point
                var originPoint = GetOriginPoint(data);

                // Generate info
                var info = GenerateInfo(data, filePath);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, info);

                // The Watch remark is only added after a successful read; the watch itself was
                // already set up before the import started.
                if (watchEnabled)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Watch enabled. Auto-reload on changes to {System.IO.Path.GetFileName(filePath)}.");
                }

                // Output
                DA.SetData(0, data);
                DA.SetData(1, originPoint);
                DA.SetData(2, true);
                DA.SetData(3, info);
            }
            catch (DataValidationException dve)
            {
                string errorMsg = $"Import failed:\n{dve.GetErrorsAsString("\n")}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, errorMsg);
            }
            catch (Exception ex)
            {
                // Only the exception message is reported here, with no type name or stack trace.
                string errorMsg = $"Import failed: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                DA.SetData(0, null);
                DA.SetData(1, Point3d.Origin);
                DA.SetData(2, false);
                DA.SetData(3, errorMsg);
            }
        }

        #endregion

        #region atom:: @ref:I03-include-watcher-impl

        /// <summary>
        /// Binds the watcher to filePath and rebuilds it only when the path differs from
        /// _watchedPath by more than letter case. A blank path returns without touching the current
        /// watcher. A path without a directory or file name part, or with a directory that does not
        /// exist, ends with no watcher at all, because StopWatching has already run.
        /// </summary>
        private void EnsureWatching(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            // Paths are compared ignoring case, e.g. C:\Data\b.json and c:\data\B.JSON count as
            // the same file and the existing watcher is kept.
            if (_watcher != null &&
                string.Equals(_watchedPath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return; // Already watching the right path.
            }

            // The old watcher and any pending timer are released before a new watcher is built, so
            // a component holds at most one watcher.
            StopWatching();

            // The watcher watches the file's directory with the file name as its filter, so only
            // events for that one name are raised.
            string dir = System.IO.Path.GetDirectoryName(filePath);
            string fileName = System.IO.Path.GetFileName(filePath);

            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            if (!System.IO.Directory.Exists(dir))
            {
                return; // Will be retried by the next solve (file not found path above).
            }

            try
            {
                // NotifyFilter covers file-name, size and last-write changes; EnableRaisingEvents
                // is set in the initializer, so events start as soon as the watcher is built.
                _watcher = new FileSystemWatcher(dir, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };
                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                // Changed, Created and Renamed all share one handler, and each of them only
                // restarts the debounce timer.
                _watcher.Renamed += OnFileChanged;
                // _watchedPath is set only after the watcher was built without error; if anything
                // throws, StopWatching resets both fields to null.
                _watchedPath = filePath;
            }
            catch (Exception)
            {
                StopWatching();
            }
        }

        /// <summary>
        /// Can be called any number of times: each resource is released only if it is present, and
        /// teardown exceptions are swallowed so the fields still end up null.
        /// </summary>
        private void StopWatching()
        {
            if (_watcher != null)
            {
                try
                {
                    // Events are switched off and the handlers removed before Dispose, so this
                    // watcher raises no further OnFileChanged calls.
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Changed -= OnFileChanged;
                    _watcher.Created -= OnFileChanged;
                    _watcher.Renamed -= OnFileChanged;
                    _watcher.Dispose();
                }
                catch
                {
                    // ignored
                }
                _watcher = null;
                _watchedPath = null;
            }

            // Disposing the debounce timer stops a scheduled reload that has not yet fired.
            if (_debounceTimer != null)
            {
                try
                {
                    _debounceTimer.Dispose();
                }
                catch
                {
                    // ignored
                }
                _debounceTimer = null;
            }
        }

        /// <summary>
        /// Runs on a watcher thread for every event. Each call disposes the previous timer and
        /// creates a new one-shot timer (period Infinite), so a burst of events ends in a single
        /// reload DebounceMs after the last event.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                _debounceTimer?.Dispose();
            }
            catch
            {
                // ignored
            }

            _debounceTimer = new Timer(_ =>
            {
                // Switch to Rhino UI thread before poking GH_Document; Grasshopper APIs
                // are not safe to call from a Timer thread directly.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        // ExpireSolution(true) expires the component and recomputes the document,
                        // which calls SolveInstance again so the file is reread with the current
                        // inputs.
                        ExpireSolution(recompute: true);
                    }
                    catch (Exception)
                    {
                        // best effort - should not crash Rhino
                    }
                }));
            }, state: null, dueTime: DebounceMs, period: Timeout.Infinite);
        }

        /// <summary>
        /// Removing the component releases the watcher and timer, so no reload is scheduled for a
        /// component that is no longer in a document.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            StopWatching();
            base.RemovedFromDocument(document);
        }

        #endregion

        #region ヘルパーメソッド

        /// <summary>
        /// BuildingDataからOrigin Pointを取得
        /// </summary>
        private Point3d GetOriginPoint(Data.BuildingData data)
        {
            // Null data or a missing Global section falls back to the world origin; otherwise Z is
            // fixed at 0.
            if (data?.Global == null)
                return Point3d.Origin;

            return new Point3d(data.Global.Origin_X, data.Global.Origin_Y, 0);
        }

        /// <summary>
        /// データ情報を生成
        /// </summary>
        private string GenerateInfo(Data.BuildingData data, string filePath)
        {
            if (data == null)
                return "No data loaded.";

            // Same summary as the CSV import, plus tertiary beams and a section for openings,
            // foundations, piles and beam loads; any null list is counted as 0.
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
            info += $"Tertiary Beams: {data.Layout_TertiaryBeam?.Count ?? 0}\n";
            info += $"Walls: {data.Layout_Wall?.Count ?? 0}\n";
            info += $"Slabs: {data.Layout_Slab?.Count ?? 0}\n";
            info += $"Braces: {data.Layout_Brace?.Count ?? 0}\n";
            int cantileverBeamCount = data.Layout_CantileverBeam?.Count ?? 0;
            int cantileverSlabCount = data.Layout_CantileverSlab?.Count ?? 0;
            // Cantilever beams and slabs are added into one total, and each count is shown in
            // parentheses.
            int cantileverCount = cantileverBeamCount + cantileverSlabCount;
            info += $"Cantilevers: {cantileverCount} (Beams: {cantileverBeamCount}, Slabs: {cantileverSlabCount})\n";

            // v5 Layout
            info += "\n--- v5 Layout Data ---\n";
            info += $"Wall Openings: {data.Layout_WallOpening?.Count ?? 0}\n";
            info += $"Slab Openings: {data.Layout_SlabOpening?.Count ?? 0}\n";
            info += $"Isolated Foundations: {data.Layout_IsolatedFoundation?.Count ?? 0}\n";
            info += $"Strip Foundations: {data.Layout_StripFoundation?.Count ?? 0}\n";
            info += $"Mat Foundations: {data.Layout_MatFoundation?.Count ?? 0}\n";
            info += $"Piles: {data.Layout_Pile?.Count ?? 0}\n";
            info += $"Beam Point Loads: {data.Layout_BeamPointLoad?.Count ?? 0}\n";
            info += $"Beam Line Loads: {data.Layout_BeamLineLoad?.Count ?? 0}\n";

            return info;
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// Grasshopper uses this GUID to identify the component type in saved documents, so it has
        /// to stay the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D4E5F6A7-4444-7777-BBBB-DDEEFF112200");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_JsonImport.png");

        #endregion
    }
}
