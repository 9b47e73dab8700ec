/*
 * Holds one slab opening on a floor, given by a shape (default "Rect"), a centre point, a width
 * and a depth, optionally tied to an area code.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutSlabOpening
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Area_Code { get; set; } = "";
    public string Shape { get; set; } = "Rect";
    public double Center_X { get; set; }
    public double Center_Y { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
