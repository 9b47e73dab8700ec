/*
 * Opens, refocuses or closes a modeless window for placing members on plan and elevation views,
 * following the same pattern as the catalog editor component. One LayoutEditorForm is kept between
 * solves and is fed fresh data whenever Open stays true. A marker lock beside an optional project
 * file is requested only when a new window opens, and it is released by the window's Closed
 * handler or on removal from the document. The incoming data object and a status line are always
 * written to the outputs once the Data input was read.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.UI;
using DalviZo.Core;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// UI Component for editing structural member layouts on plan and elevation views
    /// </summary>
    public class Comp_D04_LayoutEditor : GH_Component
    {
        /// <summary>
        /// Survives between solves. IsDisposed tells a live window apart from one the user has
        /// already closed.
        /// </summary>
        private LayoutEditorForm? _editorForm;
        /// <summary>
        /// Holds a lock only while it is active. Inactive locks are dropped right after
        /// construction so that later cleanup skips them.
        /// </summary>
        private GhEditingLock? _ghLock;

        public Comp_D04_LayoutEditor()
            : base("Layout Editor", "LayEd",
                  "Open a modeless UI window to place and edit structural members on 2D plan/elevation views",
                  "DalviZo", "2. Edit")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the layout editor window", GH_ParamAccess.item, false);
            pManager.AddTextParameter("File", "F",
                "Optional .mbp.json path. When provided, a .gh-editing marker is placed alongside the file to coordinate with the MCP Server (writes are blocked while this editor is open). Wire the same path used by Comp_I03_JsonImport / Comp_E03_JsonExport.",
                GH_ParamAccess.item, "");
            // Optional, so an unwired File input falls back to the empty default and skips lock
            // handling with a warning.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object (with updated layouts)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            bool openEditor = false;
            string filePath = "";

            // Returning here leaves both the window and the lock untouched when no data arrives.
            if (!DA.GetData(0, ref data)) return;
            DA.GetData(1, ref openEditor);
            DA.GetData(2, ref filePath);

            string statusInfo = "";

            try
            {
                if (openEditor)
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        // Refreshes the open form with the data of this solve, so upstream edits
                        // appear without closing the window.
                        _editorForm.UpdateData(data);
                        _editorForm.BringToFront();
                        _editorForm.Focus();
                        statusInfo = "Layout Editor is already open";
                    }
                    else
                    {
                        // Acquire cross-process editing lock so the MCP server refuses writes
                        // while the editor is open. Warn if file path is empty.
                        if (string.IsNullOrWhiteSpace(filePath))
                        {
                            // With no path there is no marker file, and editing goes ahead without
                            // cross-process coordination.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "File input is empty — MCP coordination is DISABLED. Wire the .mbp.json path (same as Comp_I03.File) to block MCP writes while editing.");
                        }
                        else
                        {
                            try
                            {
                                // Requested only on the path that builds a new form; re-solves of
                                // an open window keep the existing lock.
                                _ghLock = new GhEditingLock(filePath);
                                if (_ghLock.IsActive)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                        "GH lock acquired: " + _ghLock.LockPath);
                                }
                                else
                                {
                                    // The editor opens anyway. The warning carries the failure
                                    // reason and the attempted lock path for diagnosis.
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        $"GH lock NOT acquired (MCP coordination disabled): {_ghLock.FailureReason}. " +
                                        $"Tried path: {_ghLock.LockPath}");
                                    _ghLock = null;
                                }
                            }
                            catch (Exception lockEx)
                            {
                                // A throwing constructor is reported only as a warning, and the
                                // editor is still created below.
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    "GH lock construct failed: " + lockEx.Message);
                            }
                        }

                        _editorForm = new LayoutEditorForm(data, this);
                        // The handler fires for user-closed windows as well as for Close calls
                        // from this component, so the marker is removed in both cases.
                        _editorForm.Closed += (s, e) =>
                        {
                            _ghLock?.Dispose();
                            _ghLock = null;
                        };
                        // Modeless display keeps the canvas interactive while members are placed.
                        _editorForm.Show();
                        statusInfo = "Layout Editor opened";
                    }
                }
                else
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        // Closing raises Closed, which already releases the lock.
                        _editorForm.Close();
                        _editorForm = null;
                        statusInfo = "Layout Editor closed";
                    }
                    else
                    {
                        statusInfo = "Layout Editor is not open";
                    }
                }
            }
            catch (MBException ex) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                statusInfo = $"Error: {ex.UserMessage}";
            }
            catch (Exception ex) {
                // Unknown exceptions are wrapped with a fixed user message, while the wrapped
                // exception keeps the original text and stack trace.
                var mbEx = new MBException(
                    "An unexpected error occurred in Layout Editor.",
                    $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                statusInfo = $"Error: {mbEx.UserMessage}";
            }

            // Reached after success and after every caught error, so the data keeps flowing
            // downstream.
            DA.SetData(0, data);
            DA.SetData(1, statusInfo);
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_LayoutEditor.png");
        public override Guid ComponentGuid => new Guid("4D5E6F7A-8B9C-4D0E-BF2A-3C4D5E6F7A8B");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            if (_editorForm != null && !_editorForm.IsDisposed)
            {
                _editorForm.Close();
                _editorForm = null;
            }
            // Usually already null because Close ran the Closed handler. It still releases a lock
            // when no live form was left to close.
            _ghLock?.Dispose();
            _ghLock = null;
        }
    }
}
