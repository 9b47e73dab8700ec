/*
 * Speckle-serializable project metadata record of descriptive strings, story counts, a wind speed,
 * an origin and a true-north angle, all settable with no validation. Strings default to empty
 * except unitSystem ("metric") and northDirection ("Y+"), and numeric fields default to zero, so
 * an untouched instance still serializes with a metric unit system and a Y+ north. Dates are kept
 * as plain strings, so no format is enforced here.
 */
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    public class MBPMetadata : Base
    {
        public string projectName { get; set; } = "";
        public string buildingName { get; set; } = "";
        public string projectCode { get; set; } = "";
        public string clientName { get; set; } = "";
        public string architectName { get; set; } = "";
        public string createdDate { get; set; } = "";
        public string modifiedDate { get; set; } = "";
        public string structureType { get; set; } = "";
        public string buildingUse { get; set; } = "";
        public string designStandard { get; set; } = "";
        public string seismicZone { get; set; } = "";
        public string siteClass { get; set; } = "";
        public string seismicSystemX { get; set; } = "";
        public string seismicSystemY { get; set; } = "";
        public string terrainCategory { get; set; } = "";
        public string notes { get; set; } = "";
        public string unitSystem { get; set; } = "metric";
        public string northDirection { get; set; } = "Y+";
        public int storiesAbove { get; set; }
        public int storiesBelow { get; set; }
        public double basicWindSpeed { get; set; }
        public double originX { get; set; }
        public double originY { get; set; }
        public double originZ { get; set; }
        public double trueNorthAngle { get; set; }

        public MBPMetadata() { }
    }
}
