/*
 * Holds one strip foundation running between a start grid and an end grid on a floor, with offsets
 * at each end and at the top, and a void flag.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutStripFoundation
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Start_Grid { get; set; } = "";
    public string End_Grid { get; set; } = "";
    public string Type_ID { get; set; } = "";
    public double Offset_Start { get; set; }
    public double Offset_End { get; set; }
    public double Offset_Top { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
