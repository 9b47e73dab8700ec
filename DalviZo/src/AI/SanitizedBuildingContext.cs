using System.Collections.Generic;

namespace DalviZo.AI
{
    /// <summary>
    /// What PromptSanitizer keeps of a BuildingData for the prompt: structure, storeys, use, design
    /// standard, seismic and wind settings, span counts and floor heights. It has no field for
    /// names, codes, dates or notes, so they cannot reach the request.
    /// </summary>
    public class SanitizedBuildingContext
    {
        public string StructureType { get; set; }
        public int StoriesAbove { get; set; }
        public int StoriesBelow { get; set; }
        public string BuildingUse { get; set; }
        public string DesignStandard { get; set; }
        public string SeismicZone { get; set; }
        public string SeismicSystemX { get; set; }
        public string SeismicSystemY { get; set; }
        public double? BasicWindSpeed { get; set; }
        public string TerrainCategory { get; set; }
        public int SpansX { get; set; }
        public int SpansY { get; set; }
        public double ApproxSpanXMm { get; set; }
        public double ApproxSpanYMm { get; set; }
        public List<double> FloorHeightsMm { get; set; }
    }
}
