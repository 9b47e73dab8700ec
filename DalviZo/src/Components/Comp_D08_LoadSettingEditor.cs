/*
 * Grasshopper component that passes building data through unchanged and opens, refocuses or closes
 * a modeless window for editing load settings, according to the Open input. When a new window
 * opens and a File path is wired, it tries to create an editing marker beside that file. It keeps
 * the marker only if it reports active, and releases it when the window closes or the component is
 * removed. Both outputs are written after the try/catch, so Data and Info are set even when an
 * error occurs.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Eto.Forms;
using DalviZo.Data;
using DalviZo.UI;
using System.Drawing;
using Exceptions = DalviZo.Exceptions;
using DalviZo.Core;

namespace DalviZo.Components
{
    public class Comp_D08_LoadSettingEditor : GH_Component
    {
        /// <summary>
        /// Reused across solves until disposed; it is null or disposed when no window is shown.
        /// </summary>
        private LoadSettingEditorForm? _editorForm;
        /// <summary>
        /// Lives only as long as the window opened with it; cleared by the Closed handler or on
        /// removal.
        /// </summary>
        private DalviZo.Core.GhEditingLock? _ghLock;

        public Comp_D08_LoadSettingEditor()
            : base("Load Setting Editor", "LoadEd", "Open a modeless UI window to create and edit load condition settings (Load_Settings)", "DalviZo", "2. Edit") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the load setting editor window", GH_ParamAccess.item, false);
            pManager.AddTextParameter("File", "F", "Optional .mbp.json path. When provided, a .gh-editing marker is placed alongside the file to coordinate with the MCP Server (writes are blocked while this editor is open). Wire the same path used by Comp_I03_JsonImport / Comp_E03_JsonExport.", GH_ParamAccess.item, "");
            // Optional, so leaving File unwired only produces a warning when a window opens.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object (with updated load settings)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? buildingData = null;
            bool openEditor = false;
            string sourceFilePath = "";

            // Without Data the solve stops and neither output is set.
            if (!DA.GetData(0, ref buildingData)) { return; }
            DA.GetData(1, ref openEditor);
            DA.GetData(2, ref sourceFilePath);

            string status = "";

            try
            {
                if (buildingData == null)
                    throw new Exceptions.MBDataException("Building data is null.", "NullData", componentName: Name);

                if (openEditor)
                {
                    // An existing window gets the new data and focus; the marker is not touched.
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        _editorForm.UpdateData(buildingData);
                        _editorForm.BringToFront();
                        _editorForm.Focus();
                        status = "Load Setting Editor is already open";
                    }
                    else
                    {
                        // The marker is only attempted for a new window, and only with a non-blank
                        // path.
                        if (string.IsNullOrWhiteSpace(sourceFilePath))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "File input is empty — MCP coordination is DISABLED. " +
                                "Wire the .mbp.json path (same as Comp_I03.File) to block MCP writes while editing.");
                        }
                        else
                        {
                            try
                            {
                                _ghLock = new DalviZo.Core.GhEditingLock(sourceFilePath);
                                if (_ghLock.IsActive)
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                        $"GH lock acquired: {_ghLock.LockPath}");
                                else
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        $"GH lock NOT acquired (MCP coordination disabled): {_ghLock.FailureReason}. " +
                                        $"Tried path: {_ghLock.LockPath}");
                                    // An inactive marker is dropped so the Closed handler and
                                    // removal skip it.
                                    _ghLock = null;
                                }
                            }
                            catch (Exception lockEx)
                            {
                                // A constructor failure only warns; the window opens without a
                                // marker.
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"GH lock construct failed: {lockEx.Message}");
                            }
                        }
                        _editorForm = new LoadSettingEditorForm(buildingData, this);
                        // Any way of closing the window releases the marker through this handler.
                        _editorForm.Closed += (s, e) =>
                        {
                            _ghLock?.Dispose();
                            _ghLock = null;
                        };
                        _editorForm.Show();
                        status = "Load Setting Editor opened";
                    }
                }
                else
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        // Close raises the Closed handler, which disposes the marker before the
                        // field is cleared.
                        _editorForm.Close();
                        _editorForm = null;
                        status = "Load Setting Editor closed";
                    }
                    else
                        status = "Load Setting Editor is not open";
                }

                // A missing Load_Settings list is reported as 0 entries.
                int entries = buildingData.Load_Settings?.Count ?? 0;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Load_Settings: {entries} entries");
            }
            catch (Exceptions.MBException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                // The status is stored instead of written here, so the shared output lines below
                // still run.
                status = "Error: " + ex.UserMessage;
            }
            catch (Exception ex)
            {
                var mbEx = new Exceptions.MBException(
                    "An unexpected error occurred in Load Setting Editor.",
                    $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                status = "Error: " + mbEx.UserMessage;
            }

            // On a null-data error this outputs null, alongside the error text in Info.
            DA.SetData(0, buildingData);
            DA.SetData(1, status);
        }

        protected override System.Drawing.Bitmap Icon => Util.IconLoader.LoadIcon("Icon_LoadSettingEditor.png");

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions; changing it
        /// breaks existing files.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("F1A2B3C4-D5E6-4F70-B8C9-D0E1F2A3B4C5");

        /// <summary>
        /// Places the component in the secondary group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override void RemovedFromDocument(GH_Document document)
        {
            // Closes any open window, then disposes a marker that the Closed handler did not
            // already clear.
            base.RemovedFromDocument(document);
            if (_editorForm != null && !_editorForm.IsDisposed)
            {
                _editorForm.Close();
                _editorForm = null;
            }
            _ghLock?.Dispose();
            _ghLock = null;
        }
    }
}
