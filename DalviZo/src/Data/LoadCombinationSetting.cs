/*
 * Holds one row of a load combination: a combination ID and name, its type (default "Linear Add"),
 * one case name and that case's factor, which defaults to 1.0.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LoadCombinationSetting
{
    public string Combo_ID { get; set; } = "";
    public string Name { get; set; } = "";
    public string Combo_Type { get; set; } = "Linear Add";
    public string Case_Name { get; set; } = "";
    public double Factor { get; set; } = 1.0;
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
