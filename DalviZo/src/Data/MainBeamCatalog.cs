/*
 * Holds one main-beam catalog type with separate steel, RC/SRC and wood section data at start,
 * middle and end, plus rebar and section properties. Computed getters pick the active fields from
 * Member_Type: S uses the steel set, RC and SRC use the RC set, W uses the wood set, and any other
 * value gives null. Width and Depth then parse the chosen start profile with the chosen shape
 * type.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using System.Text.Json.Serialization;
public class MainBeamCatalog : ICatalog
{
    public string Type_ID { get; set; }
    public string Revit_Family { get; set; }
    public string Revit_Family_Type { get; set; } = "";
    public string Member_Type { get; set; }
    public string Mark { get; set; } = "";
    /// <summary>
    /// Number_Of_Sections is kept as a string and defaults to "1".
    /// </summary>
    public string Number_Of_Sections { get; set; } = "1";
    public string Notes { get; set; } = "";
    public string Width_Thickness_Class { get; set; } = "";

    // 鉄骨仕様（端部・中央別）
    public string ShapeType_S { get; set; }
    public string Section_Profile_S_Start { get; set; }
    public string Section_Profile_S_Middle { get; set; }
    public string Section_Profile_S_End { get; set; }
    public string Material_S { get; set; }

    // RC/SRC 仕様（端部・中央別）
    public string ShapeType_RC { get; set; }
    public string Section_Profile_RC_Start { get; set; }
    public string Section_Profile_RC_Middle { get; set; }
    public string Section_Profile_RC_End { get; set; }
    public string Material_RC { get; set; }
    public string Rebar_Main_Top_Start { get; set; }
    public string Rebar_Main_Top_Middle { get; set; }
    public string Rebar_Main_Top_End { get; set; }
    public string Rebar_Main_Bottom_Start { get; set; }
    public string Rebar_Main_Bottom_Middle { get; set; }
    public string Rebar_Main_Bottom_End { get; set; }
    public string Rebar_Stirrup_Start { get; set; }
    public string Rebar_Stirrup_Middle { get; set; }
    public string Rebar_Stirrup_End { get; set; }

    // Wood
    public string ShapeType_W { get; set; }
    public string Section_Profile_W_Start { get; set; }
    public string Section_Profile_W_Middle { get; set; }
    public string Section_Profile_W_End { get; set; }
    public string Material_W { get; set; }
    public double? Taper_Length_Start { get; set; }
    public double? Taper_Length_End { get; set; }

    // 性能値
    public double? A_S { get; set; }
    public double? Ix_S { get; set; }
    public double? Iy_S { get; set; }
    public double? Zx_S { get; set; }
    public double? Weight_Per_M { get; set; }

    // ヘルパー（互換性用）
    [Ignore][JsonIgnore] public string Section_Profile
    {
        get
        {
            // Only the start profile is returned; for example, Member_Type "SRC" yields
            // Section_Profile_RC_Start. Matching is exact and case-sensitive, so "s" or null falls
            // to the discard and returns null.
            return Member_Type switch
            {
                "S" => Section_Profile_S_Start,
                "RC" => Section_Profile_RC_Start,
                "SRC" => Section_Profile_RC_Start,
                "W" => Section_Profile_W_Start,
                _ => null
            };
        }
    }
    /// <summary>
    /// [Ignore] and [JsonIgnore] keep these derived getters out of CSV and JSON, so only the
    /// underlying fields are stored.
    /// </summary>
    [Ignore][JsonIgnore] public string ShapeType
    {
        get
        {
            return Member_Type switch
            {
                "S" => ShapeType_S,
                "RC" => ShapeType_RC,
                "SRC" => ShapeType_RC,
                "W" => ShapeType_W,
                _ => null
            };
        }
    }

    // ParamSet / VBA 互換: Material1, Material2 (Member_Type に依存しない単一フィールド要求に対応)
    [Ignore][JsonIgnore] public string Material1
    {
        get
        {
            return Member_Type switch
            {
                "S" => Material_S,
                "RC" => Material_RC,
                "SRC" => Material_RC,
                "W" => Material_W,
                _ => null
            };
        }
    }
    [Ignore][JsonIgnore] public string Material2
    {
        get
        {
            // Only SRC has a second material: for SRC, Material1 returns Material_RC and this
            // returns Material_S, and every other type gives null here.
            return Member_Type == "SRC" ? Material_S : null;
        }
    }

    // 幅・せい（断面プロファイルからパース）
    [Ignore][JsonIgnore] public double Width => string.IsNullOrWhiteSpace(Section_Profile) ? 0.0 : DalviZo.Helpers.MB_CatalogHelper.ParseWidth(Section_Profile, ShapeType);
    [Ignore][JsonIgnore] public double Depth => string.IsNullOrWhiteSpace(Section_Profile) ? 0.0 : DalviZo.Helpers.MB_CatalogHelper.ParseDepth(Section_Profile, ShapeType);
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
