using System;
using System.Collections.Generic;

namespace DalviZo.Data
{
    /// <summary>
    /// Beam Catalog Schema
    /// </summary>
    public class BeamCatalog : ICatalog
    {
        /// <summary>Type ID (e.g., "B1", "GB20x30") - Primary Key</summary>
        public string Type_ID { get; set; }

        /// <summary>Member type (S / RC / SRC / W)</summary>
        public string Member_Type { get; set; }

        /// <summary>Steel shape (H-, [, ○, L, etc.) - for S/SRC</summary>
        public string ShapeType { get; set; }

        /// <summary>Section designation (e.g., H-300x150x6.5x9, 400x400)</summary>
        public string Section_Profile { get; set; }

        /// <summary>Material 1</summary>
        public string Material1 { get; set; }

        /// <summary>Material 2</summary>
        public string Material2 { get; set; }

        /// <summary>Revit family name</summary>
        public string Revit_Family { get; set; }

        /// <summary>Width parsed from Section_Profile (mm)</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        [System.ComponentModel.Browsable(false)]
        public double Width => ParseSectionProfile().width;

        /// <summary>Depth parsed from Section_Profile (mm)</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        [System.ComponentModel.Browsable(false)]
        public double Depth => ParseSectionProfile().depth;

        /// <summary>
        /// This parser is separate from MB_CatalogHelper. It strips everything up to the first '-'
        /// and reads the first two 'x'-separated numbers as width and depth. For example,
        /// "H-300x150x6.5x9" gives (300, 150), and "400x400" gives (400, 400).
        /// </summary>
        private (double width, double depth) ParseSectionProfile()
        {
            if (string.IsNullOrWhiteSpace(Section_Profile)) return (0, 0);
            try
            {
                string s = Section_Profile;
                // Only the first '-' is used, so the shape prefix is dropped but later dashes stay
                // in the numbers and make parsing fail.
                int dashIndex = s.IndexOf('-');
                if (dashIndex >= 0) s = s.Substring(dashIndex + 1);
                // Only lower-case 'x' is split on, because no separator normalisation is done
                // here. "300X150" therefore gives (0, 0).
                string[] parts = s.Split('x');
                if (parts.Length >= 2)
                {
                    // double.Parse throws on bad text. The empty catch turns that into (0, 0).
                    double width = double.Parse(parts[0]);
                    double depth = double.Parse(parts[1]);
                    return (width, depth);
                }
            }
            catch { }
            return (0, 0);
        }

        /// <summary>Revit Family Type (Internal)</summary>
        public string Revit_Family_Type { get; set; } = "";

        /// <summary>Mark (Internal)</summary>
        public string Mark { get; set; } = "";

        /// <summary>Custom Properties for temporary data</summary>
        [CsvHelper.Configuration.Attributes.Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
