/*
 * Exports a BuildingData input to a JSON file chosen through a Save File dialog, and fires only
 * when the Export input changes from False to True. SolveInstance validates the data, stores it in
 * _pendingData and defers the dialog to the next Rhino Idle event, returning placeholder outputs
 * at once. ShowDialogAndExport then writes the file and records the result in _exportSuccess,
 * _lastMessage and _lastSavedPath. It also clears the in-progress flag and schedules a new
 * solution. That re-solve sees no rising edge, so it outputs the stored result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino;
using DalviZo.Core.IO.JSON;
using DalviZo.Data;
using DalviZo.Util;

namespace DalviZo.Components
{
    public class Comp_E03_JsonExport : GH_Component
    {
        /// <summary>
        /// True from the moment an export is queued until ShowDialogAndExport finishes or the Idle
        /// handler fails; while it is set, solves return a wait message instead of queuing another
        /// dialog.
        /// </summary>
        private bool _dialogInProgress = false;
        private bool _exportSuccess = false;
        /// <summary>
        /// Hands the data from SolveInstance to the deferred dialog, and is cleared after each
        /// attempt so the component does not keep hold of it.
        /// </summary>
        private BuildingData? _pendingData = null;
        /// <summary>
        /// Holds the Export value from the previous solve for rising-edge detection: False then
        /// True exports once, and a True held over later solves does not export again.
        /// </summary>
        private bool _lastExportValue = false;
        /// <summary>
        /// Stays empty until a file is written; after that it is echoed on the FilePath output and
        /// used to seed the dialog's folder and file name.
        /// </summary>
        private string _lastSavedPath = string.Empty;
        private string _lastMessage = "Ready to export";

        public Comp_E03_JsonExport()
          : base("JSON Export", "JSON Exp",
              "Export BuildingData to JSON format with Save File Dialog",
              "DalviZo", "5. Export")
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
            BuildingData? data = null;
            bool exportTrigger = false;

            if (!DA.GetData(0, ref data))
            {
                DA.SetData(0, false);
                DA.SetData(1, "No data provided");
                DA.SetData(2, string.Empty);
                // Resetting here means the first True after data is reconnected counts as a new
                // edge.
                _lastExportValue = false; // Reset
                return;
            }

            if (!DA.GetData(1, ref exportTrigger))
            {
                DA.SetData(0, false);
                DA.SetData(1, "Export not triggered");
                DA.SetData(2, string.Empty);
                _lastExportValue = false; // Reset
                return;
            }

            // ★重複実行防止: FalseからTrueへの変化を検知
            bool isRisingEdge = !_lastExportValue && exportTrigger;
            // This is updated before the in-progress check, so a True that arrives while the
            // dialog is open is consumed and does not start a second export once the dialog
            // closes.
            _lastExportValue = exportTrigger;

            // ダイアログ表示中の場合はスキップ
            if (_dialogInProgress)
            {
                DA.SetData(0, false);
                DA.SetData(1, "Dialog in progress... Please wait.");
                DA.SetData(2, _lastSavedPath);
                return;
            }


            // ★Falseのときは前回のメッセージを表示（保持）
            if (!isRisingEdge)
            {
                // Non-edge solves republish the last stored result, and this includes the solve
                // scheduled after the dialog closes.
                DA.SetData(0, _exportSuccess);
                DA.SetData(1, _lastMessage);
                DA.SetData(2, _lastSavedPath);
                return;
            }

            // Validation (ダイアログ表示前に検証)
            var writer = new BuildingDataJsonWriter();
            // Validation runs before the dialog, so invalid data is reported without asking the
            // user for a path; each error goes on its own line.
            if (!writer.Validate(data, out var errors))
            {
                var errorMsg = string.Join("\n", errors);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Validation failed:\n" + errorMsg);
                DA.SetData(0, false);
                DA.SetData(1, "Validation failed: " + errorMsg);
                DA.SetData(2, string.Empty);
                return;
            }

            // ★ダイアログ表示をIdleイベントに遅延実行
            _dialogInProgress = true;
            _pendingData = data;

            // Declared before it is assigned so the lambda can refer to itself and unsubscribe.
            EventHandler? onIdle = null;
            onIdle = (sender, e) =>
            {
                try
                {
                    // Unsubscribing before doing any work makes the handler run only once.
                    RhinoApp.Idle -= onIdle;
                    ShowDialogAndExport();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("JSON Export Idle handler error: " + ex.Message);
                    // Clearing both fields here keeps a failed handler from leaving the component
                    // stuck on the wait message.
                    _dialogInProgress = false;
                    _pendingData = null;
                }
            };
            RhinoApp.Idle += onIdle;

            // 即座に返す（ダイアログ表示中フラグ）
            DA.SetData(0, false);
            // Success is False here because the file has not been written yet; the real outcome
            // appears on the re-solve.
            DA.SetData(1, "Opening Save File Dialog...");
            DA.SetData(2, _lastSavedPath);
        }

        private void ShowDialogAndExport()
        {
            try
            {
                string? savePath = null;
                bool saveConfirmed = false;

                // Rhinoのメインウィンドウをオーナーにする
                var rhinoHwnd = RhinoApp.MainWindowHandle();
                // The dialog is shown with Rhino's main window as its owner.
                var owner = Control.FromHandle(rhinoHwnd);

                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                    saveDialog.DefaultExt = "json";
                    saveDialog.AddExtension = true;
                    saveDialog.Title = "Export BuildingData to JSON";
                    saveDialog.FileName = "BuildingData.json";

                    if (!string.IsNullOrEmpty(_lastSavedPath))
                    {
                        var lastDir = System.IO.Path.GetDirectoryName(_lastSavedPath);
                        // The previous folder and name are reused only while that file still
                        // exists; otherwise the dialog keeps the default BuildingData.json.
                        if (System.IO.File.Exists(_lastSavedPath))
                        {
                            saveDialog.InitialDirectory = lastDir;
                            saveDialog.FileName = System.IO.Path.GetFileName(_lastSavedPath);
                        }
                    }

                    // Rhinoをオーナーに指定してShowDialog
                    if (saveDialog.ShowDialog(owner) == DialogResult.OK)
                    {
                        savePath = saveDialog.FileName;
                        saveConfirmed = true;
                    }
                }

                if (saveConfirmed && !string.IsNullOrEmpty(savePath))
                {
                    // Export実行
                    var writer = new BuildingDataJsonWriter();
                    // This is non-null because SolveInstance sets _pendingData before it
                    // subscribes the handler that calls here.
                    writer.Write(_pendingData!, savePath);

                    var fileInfo = new System.IO.FileInfo(savePath);
                    // Converts bytes to kilobytes; for example, 2560 bytes shows as 2.50 KB in the
                    // message.
                    double fileSizeKB = fileInfo.Length / 1024.0;

                    _lastSavedPath = savePath;
                    _exportSuccess = true;
                    _lastMessage = $"Successfully exported to JSON:\n{savePath}\nSize: {fileSizeKB:F2} KB";

                    RhinoApp.WriteLine("JSON Export Success: " + savePath);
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
                RhinoApp.WriteLine("JSON Export Error: " + ex.Message);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the next rising edge can open a
                // new dialog.
                _dialogInProgress = false;
                _pendingData = null;

                // UIスレッドでフォーカスを戻す
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        var ed = Grasshopper.Instances.DocumentEditor;
                        if (ed != null && !ed.IsDisposed)
                        {
                            // ウィンドウが最小化されていたら復元
                            if (ed.WindowState == FormWindowState.Minimized)
                            {
                                ed.WindowState = FormWindowState.Normal;
                            }

                            // 最前面に表示
                            ed.Show();
                            ed.Activate();

                            // キャンバスのフォーカスを戻す
                            var canvas = Grasshopper.Instances.ActiveCanvas;
                            if (canvas != null)
                            {
                                // Capture状態をリセット（これが重要）
                                if (canvas.Capture)
                                {
                                    // Any mouse capture still held by the canvas is released
                                    // before the canvas takes focus, so that later mouse input
                                    // reaches it normally.
                                    canvas.Capture = false;
                                }
                                canvas.Focus();
                            }
                        }

                        // 非同期でソリューション更新をスケジュール（UIブロックを回避）
                        OnPingDocument()?.ScheduleSolution(50, d => this.ExpireSolution(false));
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Focus Error: " + ex.Message);
                    }
                }));
            }
        }

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C3D4E5F6-3333-6666-AAAA-CCDDEEFF1100");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_JsonExport.png");
    }
}
