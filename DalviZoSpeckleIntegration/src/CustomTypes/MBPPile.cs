/*
 * Speckle-serializable pile record giving its floor, grid intersection, type, arrangement,
 * pile-cap dimensions, support type and pile size; arrangement defaults to "1P", other strings to
 * empty and all dimensions to zero.
 */
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    public class MBPPile : Base
    {
        public string floor { get; set; } = "";
        public string gridIntersection { get; set; } = "";
        public string typeId { get; set; } = "";
        public string arrangement { get; set; } = "1P";
        public string pileType { get; set; } = "";
        public double pileCapWidthX { get; set; }
        public double pileCapWidthY { get; set; }
        public double pileCapDepth { get; set; }
        public string supportType { get; set; } = "";
        public double offsetTop { get; set; }
        public double diameter { get; set; }
        public double length { get; set; }

        public MBPPile() { }
    }
}
