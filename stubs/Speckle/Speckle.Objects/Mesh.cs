// Stand-in for Speckle.Objects (Speckle.Objects.Geometry.Mesh): flat vertex list [x, y, z, ...] and
// faces as [n, i0, i1, ...] runs, with per-vertex colours and texture coordinates.
using System.Collections.Generic;
using Speckle.Sdk.Models;

namespace Speckle.Objects.Geometry
{
    public class Mesh : Base
    {
        public List<double> vertices { get; set; } = new List<double>();
        public List<int> faces { get; set; } = new List<int>();
        public List<int> colors { get; set; } = new List<int>();
        public List<double> textureCoordinates { get; set; } = new List<double>();
        public string units { get; set; }
    }
}
