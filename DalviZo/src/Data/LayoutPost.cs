/*
 * Holds one post on a floor, located by a grid intersection plus an explicit X/Y position, with
 * rotation, base and top offsets, and separate joint and end-release settings for the bottom and
 * the top.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
public class LayoutPost
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    /// <summary>
    /// Grid_Intersection and Type_ID have no default and stay null until assigned, while both joint
    /// strings start as "Pin".
    /// </summary>
    public string Grid_Intersection { get; set; }
    public string Type_ID { get; set; }

    // XY座標
    public double Position_X { get; set; }
    public double Position_Y { get; set; }

    // Z回転（度）
    public double Rotation { get; set; }

    // 高さ
    public double Offset_Base { get; set; }
    public double Offset_Top { get; set; }

    // 接合設定
    public string Post_Base_Type { get; set; } = "";
    public string Restraint_Code { get; set; } = "";
    public string Post_Base_Joint { get; set; } = "Pin";    // 下端接合: "Pin" / "Rigid"
    public string Base_End_Release_Code { get; set; } = "";
    public string Post_Top_Joint { get; set; } = "Pin";    // 上端接合: "Pin" / "Rigid"
    public string Top_End_Release_Code { get; set; } = "";

    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";

    public Dictionary<string, object> CustomProperties { get; set; } = new();
}
