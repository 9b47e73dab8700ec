/*
 * Holds one main beam spanning from a start grid to an end grid on a floor, with per-end joint
 * types, end-release codes, XYZ offsets at each end, rotation and justification.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutMainBeam
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Start_Grid { get; set; }
    public string End_Grid { get; set; }
    public string Type_ID { get; set; }
    /// <summary>
    /// Both ends start as "Rigid", whereas the secondary and tertiary beam rows start as "Pin".
    /// </summary>
    public string Joint_Start { get; set; } = "Rigid";
    public string Joint_End { get; set; } = "Rigid";
    public string Justification { get; set; } = "Top";
    public double Offset_Start_X { get; set; }
    public double Offset_Start_Y { get; set; }
    public double Offset_Start_Z { get; set; }
    public double Offset_End_X { get; set; }
    public double Offset_End_Y { get; set; }
    public double Offset_End_Z { get; set; }
    public double Rotation { get; set; }
    public bool Is_Void { get; set; }
    public string End_Release_Start_Code { get; set; } = "";
    public string End_Release_End_Code { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// The CsvHelper [Ignore] attribute keeps this dictionary out of CSV reading and writing, so it
    /// holds in-memory extras only.
    /// </summary>
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
