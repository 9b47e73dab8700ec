/*
 * Holds one pile group at a grid intersection on a floor, with its arrangement code, pile-cap
 * width in X and Y, cap depth and top offset.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutPile
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Grid_Intersection { get; set; } = "";
    public string Type_ID { get; set; } = "";
    /// <summary>
    /// Arrangement starts as "1P" when no value is given.
    /// </summary>
    public string Arrangement { get; set; } = "1P";
    public double Pile_Cap_Width_X { get; set; }
    public double Pile_Cap_Width_Y { get; set; }
    public double Pile_Cap_Depth { get; set; }
    public double Offset_Top { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
