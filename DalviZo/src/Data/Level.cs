namespace DalviZo.Data;

using System.ComponentModel;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
/// <summary>
/// Storey definition; Height is relative to the storey below, and Distance holds the derived
/// absolute Z.
/// </summary>
public class Level
{
    public string Name { get; set; }           // 後方互換: = Label
    public string Label { get; set; }          // CSV / ParamSet に出力される名前
    public double Height { get; set; }          // 1つ下の階との高さ（ユーザー入力）
    /// <summary>
    /// Computed at runtime and never saved to CSV or JSON, so it must be recalculated after every
    /// load.
    /// </summary>
    [Ignore] [JsonIgnore] [Browsable(false)] public double Distance { get; set; } // GLからの絶対Z
    public double Top_of_Beam_Offset { get; set; }
    public string Level_Type { get; set; } = "Standard"; // "Standard" | "Buried" | "Sub_Basement"
    public double SL_Offset { get; set; } // Slab on Beam 指定時のオフセット
    public bool Is_GL { get; set; }
    public bool Slab_On_Beam { get; set; }
}
