/*
 * Describes one strip-footing type: footing and stem sizes, embedment, optional covers and bearing
 * capacity, and material and rebar text. A new instance has Member_Type "RC" and empty strings
 * rather than null for most text fields. The three nullable doubles stay null when no value is
 * given, which keeps "not given" apart from zero.
 */
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// Strip foundation catalog type.
    /// Contains default parameters settings for foundation footings and stems.
    /// </summary>
    public class StripFoundationCatalog : ICatalog
    {
        public string Type_ID { get; set; }
        public string Mark { get; set; } = "";
        public string Member_Type { get; set; } = "RC"; // Reinforced Concrete
        public string Revit_Family { get; set; } = "";
        public string Revit_Family_Type { get; set; } = "";

        // Geometry Dimensions
        public double Footing_Width { get; set; }
        public double Footing_Depth { get; set; }
        public double Stem_Width { get; set; }
        public double Stem_Height { get; set; }
        public double Embed_Depth { get; set; }
        /// <summary>
        /// The cover and bearing values are nullable, unlike the dimensions above, which read 0
        /// when unset.
        /// </summary>
        public double? Cover_Bottom { get; set; }
        public double? Cover_Side { get; set; }
        public double? Bearing_Capacity { get; set; }

        // Materials
        public string Material_RC { get; set; } = "";

        // Rebar Specifications
        public string Rebar_Main_Top { get; set; } = "";
        public string Rebar_Main_Bottom { get; set; } = "";
        public string Rebar_Stirrup { get; set; } = "";
        public string Rebar_Footing_Bottom { get; set; } = "";

        // Meta & Audit
        public string Notes { get; set; } = "";

        // Custom Columns
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
