/*
 * Holds one wall between a start grid and an end grid on a floor, with X/Y offsets at each end, a
 * wall load reference and a void flag.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutWall
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Start_Grid { get; set; }
    public string End_Grid { get; set; }
    public string Type_ID { get; set; }
    /// <summary>
    /// Wall_Load_ID starts empty, so a wall with no assigned load holds "" rather than null.
    /// </summary>
    public string Wall_Load_ID { get; set; } = "";
    public double Offset_Start_X { get; set; }
    public double Offset_Start_Y { get; set; }
    public double Offset_End_X { get; set; }
    public double Offset_End_Y { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
