// Stand-in for Grasshopper (Grasshopper.Instances, Grasshopper.GUI.GH_DocumentEditor, Grasshopper.GUI.Canvas.GH_Canvas):
// the editor window (a real WinForms Form with a main menu strip) and its canvas (a real Control). The host creates
// both through CreateDocumentEditor/CreateCanvas; CreateCanvas raises CanvasCreated. WinForms needs a display.
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; private set; }

        public static GH_Canvas ActiveCanvas { get; private set; }

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static GH_DocumentEditor CreateDocumentEditor()
        {
            DocumentEditor = new GH_DocumentEditor();
            return DocumentEditor;
        }

        /// <summary>Creates the canvas (inside the editor when there is one), makes it active and raises CanvasCreated.</summary>
        public static GH_Canvas CreateCanvas()
        {
            var canvas = new GH_Canvas();
            if (DocumentEditor != null)
            {
                canvas.Dock = DockStyle.Fill;
                DocumentEditor.Controls.Add(canvas);
                canvas.BringToFront();
            }
            ActiveCanvas = canvas;
            CanvasCreated?.Invoke(canvas);
            return canvas;
        }
    }
}

namespace Grasshopper.GUI
{
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            var menu = new MenuStrip();
            Controls.Add(menu);
            MainMenuStrip = menu;
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas : Control
    {
    }
}
