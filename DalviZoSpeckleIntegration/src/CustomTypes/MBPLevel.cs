/*
 * Speckle-serializable level record with name, label, height, distance, two offsets and two flags;
 * strings default to empty except levelType, which starts as "Standard", and numbers default to
 * zero.
 */
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    public class MBPLevel : Base
    {
        public string name { get; set; } = "";
        public string label { get; set; } = "";
        public double height { get; set; }
        public double distance { get; set; }
        public string levelType { get; set; } = "Standard";
        public double topOfBeamOffset { get; set; }
        public double slOffset { get; set; }
        public bool isGL { get; set; }
        public bool slabOnBeam { get; set; }

        public MBPLevel() { }
    }
}
