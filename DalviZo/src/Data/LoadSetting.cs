/*
 * Defines three row shapes for load settings, each keyed by Load_ID with dead and live load
 * values; they differ in how live load is split and in the extra fields they carry for roof, snow
 * zone and load case names.
 */
namespace DalviZo.Data;

using CsvHelper.Configuration.Attributes;
using System.Collections.Generic;
/// <summary>Legacy: MB_DC_Load_Linear_Assign 用（Etabs_LoadSetting.csv）</summary>
public class LoadSetting
{
    /// <summary>
    /// Unlike the other two classes, this one has no CustomProperties, and its Notes has no
    /// default, so it starts as null.
    /// </summary>
    public string Load_ID { get; set; }
    public string Room_Name { get; set; }
    public double DL { get; set; }
    public double LL_Floor { get; set; }
    public double LL_Frame { get; set; }
    public double LL_Seismic { get; set; }
    public string Notes { get; set; }
}

/// <summary>Intergraph/SAP2000: MB_INT_LoadSet 用（LoadSetting.csv）</summary>
public class LoadSettingINT
{
    public string Load_ID { get; set; }
    public string Description { get; set; } = "";
    public double DL { get; set; }
    public double SDL { get; set; }
    public double LL { get; set; }
    /// <summary>
    /// LoadSettingINT and LoadSettingJPN both carry Is_Roof and Snow_Zone_ID; here the three
    /// Load_Case_* strings pair case names with the DL, SDL and LL values.
    /// </summary>
    public bool Is_Roof { get; set; }
    public string Load_Case_DL { get; set; } = "";
    public string Load_Case_SDL { get; set; } = "";
    public string Load_Case_LL { get; set; } = "";
    public string Snow_Zone_ID { get; set; } = "";
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}

/// <summary>Etabs: MB_JPN_LoadSet 用（LoadSetting_JPN.csv）</summary>
public class LoadSettingJPN
{
    public string Load_ID { get; set; }
    public string Room_Name { get; set; } = "";
    public double DL { get; set; }
    public double LL_Floor { get; set; }
    public double LL_Frame { get; set; }
    public double LL_Seismic { get; set; }
    public bool Is_Roof { get; set; }
    public string Snow_Zone_ID { get; set; } = "";
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
