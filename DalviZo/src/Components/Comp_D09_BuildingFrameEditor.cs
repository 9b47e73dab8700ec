/*
 * Opens, refreshes or closes a non-modal building frame editor window driven by the Open input,
 * and passes the incoming building data through to the Data output. The window and an optional
 * file lock live in fields that persist across solves. Opening a new window first tries to take a
 * GhEditingLock on the File path, and the window's Closed handler releases that lock. Later solves
 * with Open true push fresh data into the live window instead of creating another, while Open
 * false closes it.
 */
namespace DalviZo.Components
{
    using Grasshopper.Kernel;
    using DalviZo.Core;
    using DalviZo.Data;
    using DalviZo.Exceptions;
    using DalviZo.UI;
    using DalviZo.Util;
    using System;
    using System.Drawing;

    public class Comp_D09_BuildingFrameEditor : GH_Component
    {
        /// <summary>
        /// The live editor window is kept across solves; when it is null or disposed, a new one is
        /// created the next time Open is true.
        /// </summary>
        private BuildingFrameEditorForm _form;
        /// <summary>
        /// Holds a lock only while a window opened by this component is alive; it is null when no
        /// File path was given or the lock was not acquired.
        /// </summary>
        private GhEditingLock? _ghLock;

        /// <summary>
        /// Initializes a new instance of the Comp_D09_BuildingFrameEditor class.
        /// </summary>
        public Comp_D09_BuildingFrameEditor()
            : base("Building Frame Editor", "FrameEd", "Open a unified editor for Building Metadata, Levels, and Grids (v5.0.1)", "DalviZo", "2. Edit")
        {
        }

        /// <summary>
        /// Gets the unique identifier for this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-0009-0501-0000-000000000009");

        /// <summary>
        /// Gets the icon for the component.
        /// </summary>
        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_BuildingFrameEditor.png");

        /// <summary>
        /// Registers input parameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the unified editor window (Building Metadata + Levels + Grids)", GH_ParamAccess.item, false);
            // Optional file path input. When provided, the solve places a
            // `.gh-editing` marker beside the file so the MCP server cannot
            // write to it during the editor session. Empty (default) keeps
            // the standalone-editor behaviour (no MCP coordination).
            pManager.AddTextParameter("File", "F", "Optional .mbp.json path. When provided, a .gh-editing marker is placed alongside the file to coordinate with the MCP Server (writes are blocked while this editor is open). Wire the same path used by Comp_I03_JsonImport / Comp_E03_JsonExport.", GH_ParamAccess.item, "");
            // Because File is optional, the solve runs with it unwired, the path stays empty and
            // the warning branch below is taken.
            pManager[2].Optional = true;
        }

        /// <summary>
        /// Registers output parameters.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Updated building data", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }

        /// <summary>
        /// Solves the component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            bool openEditor = false;
            string jsonFilePath = "";

            // Without Data the solve leaves both outputs unset; when Open and File are not read
            // they keep the defaults false and empty.
            if (!DA.GetData(0, ref data)) return;
            DA.GetData(1, ref openEditor);
            DA.GetData(2, ref jsonFilePath);

            string infoMessage = "";

            try
            {
                if (data == null)
                    throw new MBDataException(
                        "Building data is null",
                        "NullData",
                        componentName: Name
                    );

                // Open is read as a level, not an edge, so every solve while it stays true reaches
                // one of the two branches below.
                if (openEditor)
                {
                    if (_form != null && !_form.IsDisposed)
                    {
                        // A solve while the window is alive only pushes the new data into it and
                        // leaves the lock as it is.
                        _form.UpdateData(data);
                        _form.BringToFront();
                        _form.Focus();
                        infoMessage = "Building Frame Editor is already open";
                    }
                    else
                    {
                        // Optional MCP coordination via .gh-editing marker.
                        // Acquired BEFORE form Show() so a rapid close
                        // cannot race with the lock publish. The lock is disposed
                        // in the form Closed event handler or in
                        // RemovedFromDocument().
                        if (string.IsNullOrWhiteSpace(jsonFilePath))
                        {
                            AddRuntimeMessage(
                                GH_RuntimeMessageLevel.Warning,
                                "File input is empty — MCP coordination is DISABLED. " +
                                "Wire the .mbp.json path (same as Comp_I03.File) to block MCP writes while editing.");
                        }
                        else
                        {
                            try
                            {
                                _ghLock = new GhEditingLock(jsonFilePath);
                                if (_ghLock.IsActive)
                                {
                                    AddRuntimeMessage(
                                        GH_RuntimeMessageLevel.Remark,
                                        "GH lock acquired: " + _ghLock.LockPath);
                                }
                                else
                                {
                                    AddRuntimeMessage(
                                        GH_RuntimeMessageLevel.Warning,
                                        $"GH lock NOT acquired (MCP coordination disabled): {_ghLock.FailureReason}. " +
                                        $"Tried path: {_ghLock.LockPath}");
                                    // An inactive lock is dropped so that the Closed handler and
                                    // RemovedFromDocument find nothing to release.
                                    _ghLock = null;
                                }
                            }
                            catch (Exception lockEx)
                            {
                                AddRuntimeMessage(
                                    GH_RuntimeMessageLevel.Warning,
                                    "GH lock construct failed: " + lockEx.Message);
                                // Editor still opens; MCP coordination off.
                            }
                        }

                        _form = new BuildingFrameEditorForm(data, this);
                        // The handler reads the field when the window closes, so it releases
                        // whichever lock the field holds at that moment.
                        _form.Closed += (s, e) => { _ghLock?.Dispose(); _ghLock = null; };
                        _form.Show();
                        infoMessage = "Building Frame Editor opened";
                    }
                }
                else
                {
                    if (_form != null && !_form.IsDisposed)
                    {
                        // Closing raises the Closed event, whose handler releases the lock before
                        // the field is cleared here.
                        _form.Close();
                        _form = null;
                        infoMessage = "Building Frame Editor closed";
                    }
                    else
                    {
                        infoMessage = "Building Frame Editor is not open";
                    }
                }

                // The incoming object is output as it arrived, whichever branch above ran.
                DA.SetData(0, data);
                DA.SetData(1, infoMessage);

                // Log data info
                int metaOk = (data.Metadata != null && !string.IsNullOrEmpty(data.Metadata.Project_Name)) ? 1 : 0;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Levels: {data.Levels?.Count ?? 0}, Grids: {data.Grids?.Count ?? 0}, Metadata: {(metaOk == 1 ? "set" : "empty")}");
            }
            catch (MBException ex)
            {
                // Both error paths set only the Info output, so Data has no value for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetData(1, "Error: " + ex.UserMessage);
            }
            catch (Exception ex)
            {
                // The technical text, with the exception message and stack trace, is passed into
                // the wrapper, while only its UserMessage reaches the canvas and the Info output.
                var mbEx = new MBException(
                    "An unexpected error occurred in Building Frame Editor.",
                    $"UnexpectedError in {Name}: {ex.Message}\n{ex.StackTrace}",
                    Name,
                    ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(1, "Error: " + mbEx.UserMessage);
            }
        }

        /// <summary>
        /// Dispose the form when the component is removed.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            // If the window was already closed, its handler has already run; otherwise closing it
            // below runs the handler, so the Dispose call afterwards only acts when a lock is
            // still held.
            base.RemovedFromDocument(document);
            if (_form != null && !_form.IsDisposed)
            {
                _form.Close();
                _form = null;
            }
            // Release the GH lock alongside the form. The Closed event
            // handler may also fire, so the lock is cleared after disposing.
            _ghLock?.Dispose();
            _ghLock = null;
        }
    }
}
