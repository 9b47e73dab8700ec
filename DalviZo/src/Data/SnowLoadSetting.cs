/*
 * Holds one snow-load zone record: ground depth, reduction factor, unit load, the resulting loads
 * and extra fields. Nothing is derived here, and the kPa values are stored as given.
 * Reduction_Factor starts at 1.0 instead of 0.
 */
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using DalviZo.Helpers;

namespace DalviZo.Data
{
    /// <summary>
    /// Snow Load setting class.
    /// </summary>
    public class SnowLoadSetting
    {
        public string Zone_ID { get; set; } = "";
        public string Description { get; set; } = "";
        public double Ground_Depth_cm { get; set; }
        public double Reduction_Factor { get; set; } = 1.0;
        public double Unit_Load { get; set; }
        public double Snow_Load_kPa { get; set; }
        public string Load_Case_Name { get; set; } = "";
        public double Ground_Load_kPa { get; set; }
        public string Notes { get; set; } = "";

        /// <summary>
        /// [Ignore] keeps CsvHelper from treating the dictionary as a column.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
