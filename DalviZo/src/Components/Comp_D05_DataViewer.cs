/*
 * Drives one modeless, read-only window for the building data per component instance, controlled
 * by the Open toggle. While Open is true, each solve either pushes the latest data into the
 * existing window and raises it, or creates and shows a new one. Open false closes it. The form
 * reference is the only state kept between solves, and removing the component from the canvas
 * closes the window too. Failures become error messages and the Info text.
 */
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.Exceptions;
using DalviZo.UI;
using System;
using System.Drawing;

namespace DalviZo.Components
{
    public class Comp_D05_DataViewer : GH_Component
    {
        // モードレスフォーム参照（このコンポーネント専用）
        private DataViewerForm _viewerForm;

        public Comp_D05_DataViewer()
            : base("Data Viewer", "DatView", "Open a modeless read-only viewer with validation for the building data", "DalviZo", "2. Edit")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the data viewer window", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData data = null;
            bool open = false;

            // 入力を取得
            if (!DA.GetData(0, ref data)) { return; }
            // When Open is unwired it keeps its default of false, so the solve takes the closing
            // branch.
            DA.GetData(1, ref open);

            string statusInfo = "";

            try
            {
                if (open)
                {
                    // IsDisposed is tested as well as null, so a window the user closed from its
                    // own frame is replaced rather than reused.
                    if (_viewerForm != null && !_viewerForm.IsDisposed)
                    {
                        // 既に開いている場合は手前に表示
                        _viewerForm.UpdateData(data);
                        _viewerForm.BringToFront();
                        _viewerForm.Focus();
                        statusInfo = "Data Viewer is already open";
                    }
                    else
                    {
                        // モードレスで新規オープン
                        _viewerForm = new DataViewerForm(data, this);
                        // As a modeless window it returns without waiting, so the solve finishes
                        // while the viewer stays open.
                        _viewerForm.Show();
                        statusInfo = "Data Viewer opened";
                    }
                }
                else
                {
                    if (_viewerForm != null && !_viewerForm.IsDisposed)
                    {
                        _viewerForm.Close();
                        // Cleared so the next Open true goes through the create branch.
                        _viewerForm = null;
                        statusInfo = "Data Viewer closed";
                    }
                    else
                    {
                        statusInfo = "Data Viewer is not open";
                    }
                }
            }
            catch (MBException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                statusInfo = "Error: " + ex.UserMessage;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped so the user sees a fixed message, while the
                // wrapper keeps the original message, stack trace and inner exception.
                var mbEx = new MBException(
                    "An unexpected error occurred in Data Viewer.",
                    $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    Name,
                    ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                statusInfo = "Error: " + mbEx.UserMessage;
            }

            // Reached on success and on both error paths, so Info is always set once the Data
            // input was read.
            DA.SetData(0, statusInfo);
        }

        protected override Bitmap Icon => Util.IconLoader.LoadIcon("Icon_DataViewer.png");

        public override Guid ComponentGuid => new Guid("5E6F7A8B-9C0D-4E1F-CF3B-4D5E6F7A8B9C");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        // コンポーネントがキャンバスから削除された時にフォームを閉じる
        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);

            // The same null and disposed test as in SolveInstance keeps an already closed form
            // from being closed again.
            if (_viewerForm != null && !_viewerForm.IsDisposed)
            {
                _viewerForm.Close();
                _viewerForm = null;
            }
        }
    }
}
