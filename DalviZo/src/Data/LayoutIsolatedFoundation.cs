/*
 * Holds one isolated footing placed at a grid intersection on a floor, with X, Y and top offsets
 * and a void flag.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutIsolatedFoundation
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless the value is later overwritten.
    /// </summary>
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Grid_Intersection { get; set; } = "";
    public string Type_ID { get; set; } = "";
    public double Offset_X { get; set; }
    public double Offset_Y { get; set; }
    public double Offset_Top { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
