/*
 * Holds one wall-load type: its ID, description, dead and live area loads in kN/m^2, notes and
 * extra fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// Wall load catalog type.
    /// </summary>
    public class WallLoadCatalog 
    {
        // Identification
        public string Load_ID { get; set; }
        public string Description { get; set; } = "";

        public double DL_Area { get; set; }        // (kN/m^2)
        /// <summary>
        /// Nullable, so a missing live load stays null, while DL_Area reads 0 when unset.
        /// </summary>
        public double? LL_Area { get; set; }       // (kN/m^2)

        // Meta & Audit
        public string Notes { get; set; } = "";
        
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
