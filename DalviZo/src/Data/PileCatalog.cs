/*
 * Holds one pile catalog type: diameter and length, pile type and grade, optional steel-pipe wall
 * thickness, joint type, cover and design load, and an RC material with main and spiral rebar.
 */
namespace DalviZo.Data;

using CsvHelper.Configuration.Attributes;
using System.Collections.Generic;
public class PileCatalog : ICatalog
{
    public string Type_ID { get; set; }
    public string Mark { get; set; } = "";
    public string Member_Type { get; set; } = "RC";
    public string Revit_Family { get; set; } = "";
    public string Revit_Family_Type { get; set; } = "";
    /// <summary>
    /// Diameter and Length are plain doubles and read as 0 when unset, while the optional values
    /// stay null.
    /// </summary>
    public double Diameter { get; set; }
    public double Length { get; set; }
    public string Pile_Type { get; set; } = "";
    public string Pile_Grade { get; set; } = "";      // 鋼管杭グレード
    public double? Wall_Thickness { get; set; }        // 鋼管肉厚
    public string Joint_Type { get; set; } = "";      // 継手: なし/溶接/ネジ継手/機械式継手
    public double? Cover { get; set; }
    public double? Design_Load { get; set; }  // 支持力度 N/m²
    // 杭専用パラメータ（カタログ）
    public string Material_RC { get; set; } = "";
    public string Rebar_Main { get; set; } = "";
    public string Rebar_Spiral { get; set; } = "";
    public string Support_Type { get; set; } = "";
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
