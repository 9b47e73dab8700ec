using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using DalviZo.Core.IO.CSV;
using DalviZo.Data;
using Rhino;

namespace DalviZo.Components
{
    /// <summary>
    /// Export BuildingData to CSV format with dialog (13 files).
    /// </summary>
    public class Comp_E02_CsvExport : GH_Component
    {
        // Re-entry guard - stays true while dialog is open
        private bool _dialogInProgress = false;
        // Export success flag (set when dialog completes)
        private bool _exportSuccess = false;
        // Pending data stored for async processing
        private BuildingData? _pendingData = null;
        // Track previous Export value for rising edge detection
        private bool _lastExportValue = false;
        // Cache last saved folder path for next dialog
        private string _lastSavedFolder = string.Empty;
        // Cache last message for output
        private string _lastMessage = "Ready to export";
        // Cache last files list for output
        private List<string> _lastFiles = new List<string>();

        public Comp_E02_CsvExport()
            : base(
                "CSV Export",
                "CSV Exp",
                "Export BuildingData to CSV format with Folder Browser Dialog (13 files)",
                "DalviZo",
                "5. Export")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "BuildingData to export", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "E", "Trigger export (set to True to show Folder Browser Dialog)", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Success", "S", "Export success flag", GH_ParamAccess.item);
            pManager.AddTextParameter("Message", "M", "Result message", GH_ParamAccess.item);
            pManager.AddTextParameter("Files", "F", "List of created files", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            bool export = false;

            if (!DA.GetData(0, ref data))
            {
                DA.SetData(0, false);
                DA.SetData(1, "No data provided");
                DA.SetDataList(2, new List<string>());
                // Resetting the edge memory makes the next valid True after a missing input count
                // as a new trigger.
                _lastExportValue = false;
                return;
            }
            if (!DA.GetData(1, ref export))
            {
                DA.SetData(0, false);
                DA.SetData(1, "Export not triggered");
                DA.SetDataList(2, new List<string>());
                _lastExportValue = false;
                return;
            }

            // Detect rising edge (False -> True transition) to prevent infinite loop
            bool isRisingEdge = !_lastExportValue && export;
            // Stored before the dialog guard, so holding Export at True during the dialog does not
            // trigger a second export afterwards.
            _lastExportValue = export;

            // If dialog is in progress, return current state
            if (_dialogInProgress)
            {
                DA.SetData(0, false);
                DA.SetData(1, "Dialog in progress... Please wait.");
                DA.SetDataList(2, _lastFiles);
                return;
            }

            // Only process export on rising edge (False -> True)
            if (!isRisingEdge)
            {
                // Return cached result (no new solution scheduled)
                DA.SetData(0, _exportSuccess);
                DA.SetData(1, _lastMessage);
                // Non-edge solves, including the one scheduled after the dialog, only replay the
                // cached result.
                DA.SetDataList(2, _lastFiles);
                return;
            }

            // Validate data before showing dialog
            var writer = new BuildingDataCsvWriter();

            // Validation runs before the dialog, so invalid data never opens a folder picker; this
            // path leaves the cached result untouched.
            if (!writer.Validate(data, out var errors))
            {
                string errorList = string.Join("\n", errors);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Validation failed:\n" + errorList);
                DA.SetData(0, false);
                DA.SetData(1, "Validation failed: " + errorList);
                DA.SetDataList(2, new List<string>());
                return;
            }

            // Start async dialog on UI thread
            _dialogInProgress = true;
            // Kept in a field because the write happens later on Idle, outside this solve.
            _pendingData = data;

            // Subscribe to RhinoApp.Idle for ONE-TIME async processing
            EventHandler? onIdle = null;
            // The dialog runs on Idle, after the current solution finishes; the handler
            // unsubscribes first so it fires only once.
            onIdle = (sender, e) =>
            {
                try
                {
                    // Unsubscribe immediately to prevent infinite calls
                    RhinoApp.Idle -= onIdle;
                    ShowDialogAndExport();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"CSV Export Idle handler error: {ex.Message}");
                    // Only failures that escape ShowDialogAndExport reach here; the guard is reset
                    // so later exports are not blocked.
                    _dialogInProgress = false;
                    _pendingData = null;
                }
            };
            RhinoApp.Idle += onIdle;

            // Set temporary output (actual result will be cached)
            DA.SetData(0, false);
            DA.SetData(1, "Opening Folder Browser Dialog...");
            DA.SetDataList(2, _lastFiles);
        }

        /// <summary>
        /// Show Folder Browser Dialog and perform CSV export (called on Idle)
        /// </summary>
        private void ShowDialogAndExport()
        {
            try
            {
                string? selectedFolder = null;
                bool dialogResult = false;

                // Get Rhino main window handle
                var parent = Control.FromHandle(RhinoApp.MainWindowHandle());

                // Show Folder Browser Dialog
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Select folder to export CSV files";
                    dialog.ShowNewFolderButton = true;

                    // Set initial directory based on last saved folder
                    if (!string.IsNullOrEmpty(_lastSavedFolder) && Directory.Exists(_lastSavedFolder))
                    {
                        // The previous folder is preselected only while it still exists.
                        dialog.SelectedPath = _lastSavedFolder;
                    }

                    // Show dialog with explicit parent window handle
                    if (dialog.ShowDialog(parent) == DialogResult.OK)
                    {
                        selectedFolder = dialog.SelectedPath;
                        dialogResult = true;
                    }
                }

                // Perform export if dialog was OK
                if (dialogResult && !string.IsNullOrEmpty(selectedFolder))
                {
                    var writer = new BuildingDataCsvWriter();
                    writer.Write(_pendingData, selectedFolder);

                    // Get list of created files
                    _lastSavedFolder = selectedFolder;
                    // The list is every .csv file in the folder after the write, so CSV files
                    // already there are included in the count along with the new ones.
                    _lastFiles = Directory.GetFiles(selectedFolder, "*.csv")
                        .Select(f => Path.GetFileName(f))
                        .OrderBy(f => f)
                        .ToList();

                    _exportSuccess = true;
                    _lastMessage = $"Successfully exported to {_lastFiles.Count} CSV files:\n{selectedFolder}";

                    RhinoApp.WriteLine($"CSV Export Success: {selectedFolder} ({_lastFiles.Count} files)");
                }
                else
                {
                    _exportSuccess = false;
                    _lastMessage = "Export cancelled by user";
                    // A cancel clears the file list, so the Files output does not show results
                    // from an earlier export.
                    _lastFiles = new List<string>();
                }
            }
            catch (Exception ex)
            {
                _exportSuccess = false;
                _lastMessage = "Export failed: " + ex.Message;
                _lastFiles = new List<string>();
                RhinoApp.WriteLine($"CSV Export Error: {ex.Message}");
            }
            finally
            {
                // Reset on every outcome so the next rising edge can open a dialog again.
                _dialogInProgress = false;
                _pendingData = null;

                // Move focus back to Grasshopper
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        // Get Grasshopper main window handle
                        var ghWindow = Grasshopper.Instances.DocumentEditor;
                        if (ghWindow != null && !ghWindow.IsDisposed)
                        {
                            // Restore if minimized
                            if (ghWindow.WindowState == FormWindowState.Minimized)
                            {
                                ghWindow.WindowState = FormWindowState.Normal;
                            }

                            // Bring Grasshopper window to front
                            ghWindow.Show();
                            ghWindow.Activate();

                            // Release mouse capture and focus Grasshopper canvas
                            var canvas = Grasshopper.Instances.ActiveCanvas;
                            if (canvas != null)
                            {
                                if (canvas.Capture)
                                {
                                    canvas.Capture = false;
                                }
                                canvas.Focus();
                            }
                        }

                        // Expire solution to refresh output display
                        // Use ScheduleSolution to ensure proper refresh in Rhino 7
                        OnPingDocument()?.ScheduleSolution(50, doc =>
                        {
                            // The scheduled re-solve sees Export still True, takes the non-edge
                            // branch and outputs the cached result without reopening the dialog.
                            ExpireSolution(false);
                        });
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"Focus Error: {ex.Message}");
                    }
                }));
            }
        }

        public override Guid ComponentGuid => new Guid("A1B2C3D4-1111-4444-8888-AABBCCDDEEFF");

        /// <summary>
        /// Icon 설정 (24x24 픽셀)
        /// </summary>
        protected override System.Drawing.Bitmap Icon =>
            DalviZo.Util.IconLoader.LoadIcon("Icon_CsvExport.png");
    }
}
