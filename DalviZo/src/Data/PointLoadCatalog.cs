/*
 * Holds one point-load type keyed by Load_ID, with a required dead load and an optional live load
 * that stays null when absent.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class PointLoadCatalog
{
    public string Load_ID { get; set; }
    public double P_Dead { get; set; }
    public double? P_Live { get; set; }
    public string Description { get; set; } = "";
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
