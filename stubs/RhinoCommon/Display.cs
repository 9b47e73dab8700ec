// Stand-in for RhinoCommon (Rhino.Display): DisplayPipeline's draw calls draw nothing (there is no
// viewport); DisplayMaterial keeps its values.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayPipeline
    {
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness)
        {
        }

        public void DrawLine(Line line, Color color, int thickness)
        {
        }

        public void DrawCurve(Curve curve, Color color, int thickness)
        {
        }

        public void DrawBrepWires(Brep brep, Color color, int wireDensity)
        {
        }

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
        {
        }

        public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor)
        {
        }

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
        }

        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height)
        {
        }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse)
        {
            Diffuse = diffuse;
        }

        /// <summary>
        /// Internal and read-only here, while RhinoCommon's DisplayMaterial exposes Diffuse as a
        /// public settable property.
        /// </summary>
        internal Color Diffuse { get; }
        public double Transparency { get; set; }
    }
}
