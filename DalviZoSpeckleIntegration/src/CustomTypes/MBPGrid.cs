/*
 * Speckle-serializable grid record holding an axis, a label, a span and a distance; the
 * four-argument constructor turns null strings into empty strings, so both text properties stay
 * non-null.
 */
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    public class MBPGrid : Base
    {
        public string axis { get; set; } = "";
        public string label { get; set; } = "";
        public double span { get; set; }
        public double distance { get; set; }

        public MBPGrid() { }
        public MBPGrid(string axis, string label, double span, double distance)
        {
            this.axis = axis ?? "";
            this.label = label ?? "";
            this.span = span;
            this.distance = distance;
        }
    }
}
