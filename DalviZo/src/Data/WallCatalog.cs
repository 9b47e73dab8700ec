using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// Wall catalog type.
    /// Contains default parameters settings for RC walls, including shear wall capabilities.
    /// </summary>
    public class WallCatalog : ICatalog
    {
        public string Type_ID { get; set; }
        /// <summary>
        /// Walls do not switch on this value; Thickness always reads the RC profile.
        /// </summary>
        public string Member_Type { get; set; }        // e.g. RC
        public string Section_Profile_RC_Start { get; set; } // e.g. WA-15
        public string ShapeType_RC { get; set; }        // e.g. RECT
        public string Material_RC { get; set; }         // e.g. FC210
        
        public string Rebar_Vertical { get; set; }
        public string Rebar_Horizontal { get; set; }   
        public string Rebar_Opening_Vertical { get; set; }
        public string Rebar_Opening_Horizontal { get; set; }
        public string Rebar_Opening_Diagonal { get; set; }
        public string Rebar_Tie { get; set; }
        
        // Revit 
        public string Revit_Family { get; set; }
        public string Revit_Family_Type { get; set; } = "";
        
        // Config & Meta
        public string Number_Of_Sections { get; set; } = "1";
        public string Mark { get; set; } = "";
        public string Notes { get; set; } = "";

        // Accessors
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public double Thickness
        {
            get
            {
                // An empty profile gives 0, so Width is 0 as well.
                if (string.IsNullOrWhiteSpace(Section_Profile_RC_Start)) return 0;
                // Takes the first parsed dimension of a code such as "WA-15" as the thickness; no
                // shape type is passed.
                return DalviZo.Helpers.MB_CatalogHelper.ParseWidth(Section_Profile_RC_Start, null);
            }
        }
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public double Width { get => Thickness; }
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Material1 { get => Material_RC; }

        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Material2 { get => null; }

        // Dynamic UI
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
