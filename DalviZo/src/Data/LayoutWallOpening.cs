/*
 * Holds one opening in a wall on a floor, linked to the parent wall instance and its grids, and
 * placed by an offset from the start, with width, height and sill height from FL.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutWallOpening
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Parent_Instance_ID { get; set; } = "";
    public string Start_Grid { get; set; } = "";
    public string End_Grid { get; set; } = "";
    public double Offset_From_Start { get; set; }
    public double Width { get; set; }
    /// <summary>
    /// Opening_Type starts as "Void" unless another value is given.
    /// </summary>
    public string Opening_Type { get; set; } = "Void";
    public double Height { get; set; }
    public double Sill_Height_From_FL { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
