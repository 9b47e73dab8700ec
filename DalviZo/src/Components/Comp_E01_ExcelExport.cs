using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;
using Rhino;

namespace DalviZo.Components
{
    /// <summary>
    /// Export BuildingData to Excel format with dialog.
    /// </summary>
    public class Comp_E01_ExcelExport : GH_Component
    {
        // Re-entry guard - stays true while dialog is open
        private bool _dialogInProgress = false;
        // Export success flag (set when dialog completes)
        private bool _exportSuccess = false;
        // Pending data stored for async processing
        private BuildingData? _pendingData = null;
        // Track previous Export value for rising edge detection
        private bool _lastExportValue = false;
        // Cache last saved file path for next dialog
        private string _lastSavedPath = string.Empty;
        // Cache last message for output
        private string _lastMessage = "Ready to export";

        public Comp_E01_ExcelExport()
            : base(
                "Excel Export",
                "Excel Exp",
                "Export BuildingData to Excel format with Save File Dialog",
                "DalviZo",
                "5. Export")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "BuildingData to export", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "E", "Trigger export (set to True to show Save File Dialog)", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Success", "S", "Export success flag", GH_ParamAccess.item);
            pManager.AddTextParameter("Message", "M", "Result message", GH_ParamAccess.item);
            pManager.AddTextParameter("FilePath", "P", "Created file path", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 1. Input Processing
            BuildingData? data = null;
            bool export = false;

            if (!DA.GetData(0, ref data))
            {
                DA.SetData(0, false);
                DA.SetData(1, "No data provided");
                DA.SetData(2, string.Empty);
                // Resetting the edge memory means the next valid True after a missing input counts
                // as a new rising edge.
                _lastExportValue = false;
                return;
            }

            if (!DA.GetData(1, ref export))
            {
                DA.SetData(0, false);
                DA.SetData(1, "Export not triggered");
                DA.SetData(2, string.Empty);
                _lastExportValue = false;
                return;
            }

            // 2. Detect rising edge (False -> True transition) to prevent infinite loop
            bool isRisingEdge = !_lastExportValue && export;
            // Stored before the dialog guard, so a True held through the whole dialog does not
            // count as a new edge once the dialog ends.
            _lastExportValue = export;
            
            // 3. If dialog is in progress, return current state
            if (_dialogInProgress)
            {
                DA.SetData(0, false);
                DA.SetData(1, "Dialog in progress... Please wait.");
                DA.SetData(2, _lastSavedPath);
                return;
            }

            // 4. Only process export on rising edge (False -> True)
            if (!isRisingEdge)
            {
                // Return cached result (no new solution scheduled)
                DA.SetData(0, _exportSuccess);
                // Re-solves with Export still True, including the one scheduled after the dialog,
                // land here and show the cached result instead of reopening the dialog.
                DA.SetData(1, _lastMessage);
                DA.SetData(2, _lastSavedPath);
                return;
            }

            // Validation: Ensure data.Global exists before proceeding
            if (data.Global == null)
            {
                string errorMsg = "BuildingData validation failed: Global settings are missing.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                DA.SetData(0, false);
                DA.SetData(1, errorMsg);
                DA.SetData(2, string.Empty);
                return;
            }

            // 5. Start async dialog on UI thread
            _dialogInProgress = true;
            // Data is held in a field because the export runs later on Idle, outside this solve.
            _pendingData = data;

            // Subscribe to RhinoApp.Idle for ONE-TIME async processing
            EventHandler? onIdle = null;
            // The dialog is deferred to Idle so it is not shown while the solution is still
            // running; the handler removes itself first so it runs only once.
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
                    RhinoApp.WriteLine($"Excel Export Idle handler error: {ex.Message}");
                    // Only failures that escape ShowDialogAndExport reach here; the flags are
                    // reset so the component does not stay stuck in "in progress".
                    _dialogInProgress = false;
                    _pendingData = null;
                }
            };
            RhinoApp.Idle += onIdle;

            // Set temporary output (actual result will be cached)
            DA.SetData(0, false);
            DA.SetData(1, "Opening Save File Dialog...");
            DA.SetData(2, _lastSavedPath);
        }

        /// <summary>
        /// Show Save File Dialog and perform Excel export (called on Idle)
        /// </summary>
        private void ShowDialogAndExport()
        {
            try
            {
                string? selectedFile = null;
                bool dialogResult = false;

                // Get Rhino main window handle
                var parent = Control.FromHandle(RhinoApp.MainWindowHandle());

                // Show Save File Dialog
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
                    dialog.DefaultExt = "xlsx";
                    dialog.AddExtension = true;
                    dialog.Title = "Export BuildingData to Excel";
                    dialog.FileName = "BuildingData.xlsx";

                    // Set initial directory based on last saved file
                    if (!string.IsNullOrEmpty(_lastSavedPath) && System.IO.File.Exists(_lastSavedPath))
                    {
                        // The last folder and file name are reused only while that file still
                        // exists; otherwise the dialog starts with the default name.
                        dialog.InitialDirectory = System.IO.Path.GetDirectoryName(_lastSavedPath);
                        dialog.FileName = System.IO.Path.GetFileName(_lastSavedPath);
                    }

                    // Show dialog with explicit parent window handle
                    if (dialog.ShowDialog(parent) == DialogResult.OK)
                    {
                        selectedFile = dialog.FileName;
                        dialogResult = true;
                    }
                }

                // Perform export if dialog was OK
                if (dialogResult && !string.IsNullOrEmpty(selectedFile))
                {
                    // Falls back to "metric" when no unit system is set; SolveInstance already
                    // rejected a null Global.
                    string unitSystem = _pendingData.Global?.UnitSystem ?? "metric";
                    bool success = MB_ExcelWriter.CreateNewFromTemplate(_pendingData, selectedFile, unitSystem);

                    if (success)
                    {
                        // Get file size info
                        var fileInfo = new System.IO.FileInfo(selectedFile);
                        // Bytes to KB, e.g. 52,736 bytes gives 51.50 KB.
                        double fileSizeKB = fileInfo.Length / 1024.0;

                        _lastSavedPath = selectedFile;
                        _exportSuccess = true;
                        _lastMessage = $"Successfully exported to Excel:\n{selectedFile}\nSize: {fileSizeKB:F2} KB\nUnit System: {unitSystem}";

                        RhinoApp.WriteLine($"Excel Export Success: {selectedFile} ({unitSystem})");
                    }
                    else
                    {
                        _exportSuccess = false;
                        // The writer only returns false without a reason, so no detail is
                        // available for the message.
                        _lastMessage = "Export failed: Unknown error";
                    }
                }
                else
                {
                    _exportSuccess = false;
                    _lastMessage = "Export cancelled by user";
                }
            }
            catch (Exception ex)
            {
                _exportSuccess = false;
                _lastMessage = "Export failed: " + ex.Message;
                RhinoApp.WriteLine($"Excel Export Error: {ex.Message}");
            }
            finally
            {
                // Cleared on every outcome, including cancel and exceptions, so the next rising
                // edge can open a dialog again.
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
                            // The 50 ms scheduled re-solve publishes the cached result; Export is
                            // usually still True, so it is not a rising edge and no new dialog
                            // opens.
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

        public override Guid ComponentGuid =>
            new Guid("E1F2A3B4-1111-5555-9999-AABBCCDDEEFF");

        /// <summary>
        /// Icon 설정 (24x24 픽셀)
        /// </summary>
        protected override System.Drawing.Bitmap Icon =>
            DalviZo.Util.IconLoader.LoadIcon("Icon_ExcelExport.png");
    }
}
