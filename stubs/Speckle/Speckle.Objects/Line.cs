// Stand-in for Speckle.Objects (Speckle.Objects.Geometry.Line): a segment between two points.
using Speckle.Sdk.Models;

namespace Speckle.Objects.Geometry
{
    public class Line : Base
    {
        public Point start { get; set; }
        public Point end { get; set; }
        public string units { get; set; }
    }
}
