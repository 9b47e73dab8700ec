/*
 * Drives a modeless editing window from a Grasshopper boolean. Each solve reads the building data,
 * an Excel path and the Open flag, then opens, refocuses or closes one DataEditorForm that is kept
 * in a field across solves. The incoming data object goes straight to the Data output. The Info
 * output reports which branch ran, or the error message. The form gets this component and the path
 * when it is built, so it keeps whatever path was wired when Open last switched to true with no
 * window showing. Removing the component from the canvas closes any window still showing.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.UI;
using DalviZo.Util;
using DalviZo.Exceptions;

namespace DalviZo.Components
{
    /// <summary>
    /// Interactive UI component for viewing and editing all building data parameters
    /// (Global, Catalogs, Loads, Combinations, Footings, Layout)
    /// </summary>
    public class Comp_D01_UIDataEditor : GH_Component
    {
        /// <summary>
        /// Kept across solves so that repeated solves with Open true reuse one window instead of
        /// stacking new ones. It is checked with IsDisposed because a window closed by hand leaves
        /// a disposed but non-null reference.
        /// </summary>
        private DataEditorForm? _editorForm;
        private BuildingData? _currentData;

        public Comp_D01_UIDataEditor()
            : base("Data Editor", "Editor",
                  "Open a modeless UI window to edit building data",
                  "DalviZo", "2. Edit")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Data is required. If it is missing, SolveInstance returns early and neither output
            // is set.
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            // Defaults to an empty string, which is handed to the form unchanged when nothing is
            // wired.
            pManager.AddTextParameter("ExcelPath", "Path", "Excel file path for saving", GH_ParamAccess.item, "");
            // Defaults to false, so a freshly placed component opens nothing until a true value
            // arrives.
            pManager.AddBooleanParameter("Open", "Open", "Open the editor window", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object (updated)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "UI status information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            string excelPath = "";
            bool openEditor = false;

            // Without data the solve stops here, before any window is touched. A disconnected Data
            // wire therefore leaves an open editor as it is.
            if (!DA.GetData(0, ref data)) return;
            DA.GetData(1, ref excelPath);
            DA.GetData(2, ref openEditor);

            _currentData = data;
            string statusInfo = "";

            try
            {
                // Open acts as a level, not an edge. While it stays true, every re-solve lands in
                // the refocus branch, and switching it to false closes the window.
                if (openEditor)
                {
                    // If editor is already open, bring to front
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        _editorForm.BringToFront();
                        _editorForm.Focus();
                        statusInfo = "Editor window already open";
                    }
                    else
                    {
                        // Create new editor window
                        _editorForm = new DataEditorForm(data, this, excelPath);
                        // Show, rather than ShowDialog, returns at once, so the canvas stays
                        // usable while the window is open.
                        _editorForm.Show(); // Show as modeless window
                        statusInfo = "Editor window opened";
                    }
                }
                else
                {
                    // Close editor if Open = false
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        _editorForm.Close();
                        // Cleared after Close so that the next true value builds a fresh form
                        // instead of testing a stale reference.
                        _editorForm = null;
                        statusInfo = "Editor window closed";
                    }
                    else
                    {
                        statusInfo = "Editor window is not open";
                    }
                }
            }
            catch (MBDataException ex) {
                // Errors are reported both as a component error message and in the Info text. The
                // data output is still set below.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                statusInfo = $"Error: {ex.UserMessage}";
            }
            catch (MBException ex) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                statusInfo = $"Error: {ex.UserMessage}";
            }
            catch (Exception ex) {
                // Exceptions outside the plugin's own types are wrapped so the user sees a fixed
                // message, while the wrapped exception keeps the original message and stack trace.
                var mbEx = new MBException(
                    "An unexpected error occurred in Data Editor.\nPlease check the debug log for details.",
                    $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                statusInfo = $"Error: {mbEx.UserMessage}";
            }

            // Runs after success and after every caught error alike. Once the Data input was read,
            // downstream components receive the incoming data and a status line.
            DA.SetData(0, data);
            DA.SetData(1, statusInfo);
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_UIDataEditor.png");
        public override Guid ComponentGuid => new Guid("9F8E7D6C-5B4A-3C2D-1E0F-9A8B7C6D5E4F");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Grasshopper calls this when the component is deleted. Closing the form here keeps the
        /// modeless window from staying on screen after its component is gone.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            // Close UI window when component is removed
            if (_editorForm != null && !_editorForm.IsDisposed)
            {
                _editorForm.Close();
                _editorForm = null;
            }
        }
    }
}
