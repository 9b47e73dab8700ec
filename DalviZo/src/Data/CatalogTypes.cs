 /*
  * Defines catalog row types that layouts reference by Type_ID; each one implements ICatalog so
  * that BuildingData can key them all in one lookup. ColumnCatalog stores separate profile, shape
  * and material fields for steel, RC and timber, and its computed properties choose among them by
  * Member_Type. Those computed properties are skipped by both JSON and CsvHelper, so only the
  * stored fields are read and written. CustomProperties is likewise kept out of CSV mapping.
  */
 using DalviZo.Data;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using DalviZo.Helpers;
using DalviZo.Core;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    public class SnowLoadCoeffs
    {
        /// <summary>
        /// Both coefficients are excluded from CSV mapping; IgnoreAttribute and Ignore name the
        /// same CsvHelper attribute.
        /// </summary>
        [IgnoreAttribute]
        public double beta { get; set; } = 0.0;
        [IgnoreAttribute]
        public double H { get; set; } = 0.0;
    }

    /// <summary>
    /// 柱カタログ
    /// </summary>
    public class ColumnCatalog : ICatalog
    {
        /// <summary>
        /// BuildingData's Type_ID lookup uses this value as its key, and it leaves out entries
        /// where it is null.
        /// </summary>
        public string Type_ID { get; set; }

        /// <summary>部材種別（S / RC / SRC / W）</summary>
        public string Member_Type { get; set; }

        // 鉄骨
        public string ShapeType_S { get; set; }
        /// <summary>
        /// These fields are used when Member_Type is S, and Material_S also serves as Material2 for
        /// SRC.
        /// </summary>
        public string Section_Profile_S_Start { get; set; }
        public string Material_S { get; set; }

        // RC
        public string ShapeType_RC { get; set; }
        /// <summary>
        /// RC and SRC share these fields; for an SRC column Material1 is Material_RC and Material2
        /// is Material_S.
        /// </summary>
        public string Section_Profile_RC_Start { get; set; }
        public string Material_RC { get; set; }
        public string Rebar_Main_X { get; set; }
        public string Rebar_Main_Y { get; set; }
        public string Rebar_Hoop { get; set; }

        // 木造
        public string ShapeType_W { get; set; }
        /// <summary>
        /// These fields are used when Member_Type is W. Any other Member_Type than S, RC, SRC or W,
        /// compared case-sensitively, gives a null profile, shape and material, and Width and Depth
        /// then return 0.0 without parsing.
        /// </summary>
        public string Section_Profile_W_Start { get; set; }
        public string Material_W { get; set; }

        public string Revit_Family { get; set; }

        // 断面性能
        public double? A_S { get; set; }
        /// <summary>
        /// These section properties are nullable, so a missing value stays distinct from zero.
        /// </summary>
        public double? Ix_S { get; set; }
        public double? Iy_S { get; set; }
        public double? Zx_S { get; set; }
        public double? Weight_Per_M { get; set; }

        /// <summary>部材種別に応じた断面</summary>
        [JsonIgnore]
        [Ignore]
        public string Section_Profile => Member_Type switch
        {
            "S" => Section_Profile_S_Start,
            "RC" or "SRC" => Section_Profile_RC_Start,
            "W" => Section_Profile_W_Start,
            _ => null
        };

        /// <summary>部材種別に応じた断面形状</summary>
        [JsonIgnore]
        [Ignore]
        public string ShapeType => Member_Type switch
        {
            "S" => ShapeType_S,
            "RC" or "SRC" => ShapeType_RC,
            "W" => ShapeType_W,
            _ => null
        };

        /// <summary>断面幅</summary>
        [JsonIgnore]
        [Ignore]
        public double Width => string.IsNullOrWhiteSpace(Section_Profile)
            ? 0.0
            : MB_CatalogHelper.ParseWidth(Section_Profile, ShapeType);

        /// <summary>断面せい</summary>
        [JsonIgnore]
        [Ignore]
        public double Depth => string.IsNullOrWhiteSpace(Section_Profile)
            ? 0.0
            : MB_CatalogHelper.ParseDepth(Section_Profile, ShapeType);

        /// <summary>主材料</summary>
        [JsonIgnore]
        [Ignore]
        public string Material1 => Member_Type switch
        {
            "S" => Material_S,
            "RC" or "SRC" => Material_RC,
            "W" => Material_W,
            _ => null
        };

        /// <summary>副材料（SRCの鉄骨）</summary>
        [JsonIgnore]
        [Ignore]
        public string Material2 => Member_Type == "SRC" ? Material_S : null;

        /// <summary>
        /// Stored as text with a default of "1" rather than as a number.
        /// </summary>
        public string Number_Of_Sections { get; set; } = "1";
        public string Revit_Family_Type { get; set; } = "";
        public string Mark { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Width_Thickness_Class { get; set; } = "";

        /// <summary>
        /// Kept out of CSV mapping and starts as an empty dictionary rather than null.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// 接合部カタログ
    /// </summary>
    public class ConnectionCatalog : ICatalog
    {
        /// <summary>
        /// BuildingData caches connections last, yet GetCatalogByCategory has no Connection case.
        /// </summary>
        public string Type_ID { get; set; }
        public string Mark { get; set; } = "";
        /// <summary>
        /// Defaults to S; no property of this class branches on it.
        /// </summary>
        public string Member_Type { get; set; } = "S";
        public string Revit_Family { get; set; } = "";
        public string Revit_Family_Type { get; set; } = "";
        public string Connection_Type { get; set; } = "";
        public string Bolt_Grade { get; set; } = "";
        public string Weld_Type { get; set; } = "";
        public string Notes { get; set; } = "";

        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// 独立基礎カタログ
    /// </summary>
    public class IsolatedFoundationCatalog : ICatalog
    {
        public string Type_ID { get; set; }
        public string Mark { get; set; } = "";
        /// <summary>
        /// Defaults to RC, while the text fields below default to empty strings.
        /// </summary>
        public string Member_Type { get; set; } = "RC";
        public string Revit_Family { get; set; } = "";
        public string Revit_Family_Type { get; set; } = "";
        public string Shape { get; set; } = "";

        // 寸法
        public double Width_X { get; set; }
        public double Width_Y { get; set; }
        public double Depth { get; set; }
        /// <summary>
        /// Optional dimensions are nullable so that absence differs from zero, while the required
        /// ones default to 0.
        /// </summary>
        public double? Depth_Step1 { get; set; }
        public double Embed_Depth { get; set; }

        // 基礎柱
        public double? Pedestal_Width_X { get; set; }
        public double? Pedestal_Width_Y { get; set; }
        public double? Pedestal_Height { get; set; }

        public double? Cover_Bottom { get; set; }
        public double? Bearing_Capacity { get; set; }

        // 配筋
        public string Material_RC { get; set; } = "";
        public string Rebar_Bottom_X { get; set; } = "";
        public string Rebar_Bottom_Y { get; set; } = "";
        public string Rebar_Top_X { get; set; } = "";
        public string Rebar_Top_Y { get; set; } = "";

        public string Notes { get; set; } = "";

        /// <summary>
        /// Kept out of CSV mapping and starts empty.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
