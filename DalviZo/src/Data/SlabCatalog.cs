using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using DalviZo.Helpers;

namespace DalviZo.Data
{
    /// <summary>
    /// Slab Catalog
    /// </summary>
    public class SlabCatalog : ICatalog
    {
        // Identification
        public string Type_ID { get; set; }
        public string Member_Type { get; set; }

        // Profile - Slab specific
        public string Section_Profile_RC_Start { get; set; } // Thickness: "20" or "20x480x990"
        public string ShapeType_RC { get; set; }
        public string Material_RC { get; set; }

        // Rebar
        public string Rebar_Top_Short { get; set; }      // Main reinforcement short span
        public string Rebar_Top_Long { get; set; }       // Main reinforcement long span
        public string Rebar_Bottom_Short { get; set; }   // Bottom reinforcement short span
        public string Rebar_Bottom_Long { get; set; }    // Bottom reinforcement long span

        // Loads
        public string Load_ID { get; set; }              // Link to LoadCatalog

        // Revit (same as other members)
        public string Revit_Family { get; set; }
        public string Revit_Family_Type { get; set; } = "";

        // Config
        public string Number_Of_Sections { get; set; } = "1";

        // Meta & Audit
        public string Mark { get; set; } = "";
        public string Notes { get; set; } = "";

        // Computed properties for compatibility
        [Ignore] // CsvHelper: skip this getter-only property
        [JsonIgnore]
        public double Thickness
        {
            get
            {
                // An empty profile gives a thickness of 0 rather than an error.
                if (string.IsNullOrWhiteSpace(Section_Profile_RC_Start)) return 0;
                // Try parse as simple number first
                if (double.TryParse(Section_Profile_RC_Start, out double val)) return val;
                // Otherwise try parse as slab code "20x480x990"
                return MB_CatalogHelper.ParseWidth(Section_Profile_RC_Start, null);
            }
        }

        /// <summary>
        /// Lets code that reads Depth on any member get the slab thickness.
        /// </summary>
        [Ignore] // CsvHelper: skip this getter-only property
        [JsonIgnore]
        public double Depth => Thickness; // Alias for compatibility

        [Ignore] // CsvHelper: skip this getter-only property
        [JsonIgnore]
        public string Material1 => Material_RC;

        /// <summary>
        /// A slab has only one material, so this is always null.
        /// </summary>
        [Ignore] // CsvHelper: skip this getter-only property
        [JsonIgnore]
        public string Material2 => null;

        // Custom Columns for Dynamic Form
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
