/*
 * Holds one mat foundation catalog type: slab thickness, optional downstand depth and width, top
 * and bottom covers, RC material, top and bottom rebar in short and long directions, and an
 * optional bearing capacity.
 */
namespace DalviZo.Data;

using CsvHelper.Configuration.Attributes;
using System.Collections.Generic;
public class MatFoundationCatalog : ICatalog
{
    public string Type_ID { get; set; }
    public string Mark { get; set; } = "";
    public string Member_Type { get; set; } = "RC";
    public string Revit_Family { get; set; } = "";
    public string Revit_Family_Type { get; set; } = "";
    public double Slab_Thickness { get; set; }
    /// <summary>
    /// The nullable sizes and covers stay null when not given, whereas Slab_Thickness falls back to
    /// 0.
    /// </summary>
    public double? Downstand_Depth { get; set; }
    public double? Downstand_Width { get; set; }
    public double? Cover_Bottom { get; set; }
    public double? Cover_Top { get; set; }
    // 材料
    public string Material_RC { get; set; } = "";
    // 配筋
    public string Rebar_Top_Short { get; set; } = "";
    public string Rebar_Top_Long { get; set; } = "";
    public string Rebar_Bottom_Short { get; set; } = "";
    public string Rebar_Bottom_Long { get; set; } = "";
    // 設計条件
    public double? Bearing_Capacity { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
