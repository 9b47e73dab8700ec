/*
 * Carries the values read from a building prompt into MB_BuildingGenerator: template name, floor
 * count, story heights, bay spans, options, cut clauses and warnings. Every property starts with a
 * default, so a partly filled result can still be generated.
 */
using System;
using System.Collections.Generic;

namespace DalviZo.Core
{
    public class BuildingPromptResult
    {
        public string TemplateName { get; set; } = "Office";
        public int NumFloors { get; set; } = 3;
        public List<double> StoryHeights { get; set; } = new List<double>();
        public List<double> XSpans { get; set; } = new List<double>();
        public List<double> YSpans { get; set; } = new List<double>();
        /// <summary>
        /// Option keys are matched without regard to case, so "topofbeam" finds the TopOfBeam
        /// lookup.
        /// </summary>
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<BuildingCutSpec> Cuts { get; set; } = new List<BuildingCutSpec>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public class BuildingCutSpec
    {
        public string Anchor { get; set; }
        public int WidthBays { get; set; }
        public int HeightBays { get; set; }
        public int? Floor { get; set; }          // null = all floors
        public bool AndAbove { get; set; }
        public string Raw { get; set; }
    }
}
