using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using DalviZo.Helpers;
using DalviZo.Core;

namespace DalviZo.Data
{
    // ============================================================
    // 片持ち構造レイアウト
    // ============================================================

	/// <summary>
    /// 片持ち梁レイアウト
    /// </summary>
    public class LayoutCantileverBeam
    {
        /// <summary>インスタンスID（一意識別子）</summary>
        public string Instance_ID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>タイプ</summary>
        public string Type { get; set; }

        /// <summary>フロアレベル名</summary>
        public string Floor { get; set; }

        /// <summary>基準グリッド</summary>
        public string Base_Grid { get; set; }

        /// <summary>突出方向（X/Y）</summary>
        public string Direction { get; set; }

        /// <summary>突出長さ（m）</summary>
        public double Length { get; set; }

        /// <summary>カタログのType_ID</summary>
        public string Type_ID { get; set; }

        /// <summary>始点（End_I）のX方向オフセット [m]</summary>
        public double Offset_Start_X { get; set; }

        /// <summary>始点（End_I）のY方向オフセット [m]</summary>
        public double Offset_Start_Y { get; set; }

        /// <summary>始点（End_I）の上下方向(Z)オフセット [m]</summary>
        public double Offset_Start_Z { get; set; }

        /// <summary>終点（End_J）のX方向オフセット [m]</summary>
        public double Offset_End_X { get; set; }

        /// <summary>終点（End_J）のY方向オフセット [m]</summary>
        public double Offset_End_Y { get; set; }

        /// <summary>終点（End_J）の上下方向(Z)オフセット [m]</summary>
        public double Offset_End_Z { get; set; }

        /// <summary>回転角度（度）</summary>
        public double Rotation { get; set; }

        /// <summary>始点側（Start）の接合部分類（Rigid/Pin/Others）</summary>
        public string Joint_Start { get; set; } = "Rigid";

        /// <summary>終点側（End）の接合部分類（Rigid/Pin/Others）</summary>
        public string Joint_End { get; set; } = "Rigid";

        /// <summary>配置基準（Justification）</summary>
        public string Justification { get; set; } = "Top";

        /// <summary>始点側の端部解放コード</summary>
        public string End_Release_Start_Code { get; set; } = "";

        /// <summary>終点側の端部解放コード</summary>
        public string End_Release_End_Code { get; set; } = "";

        /// <summary>削除フラグ</summary>
        public bool Is_Void { get; set; }

        /// <summary>備考</summary>
        public string Notes { get; set; } = "";

        /// <summary>カスタムプロパティ</summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// 片持ちスラブレイアウト
    /// </summary>
    public class LayoutCantileverSlab
    {
        /// <summary>インスタンスID（一意識別子）</summary>
        public string Instance_ID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>フロア名</summary>
        public string Floor { get; set; }

        /// <summary>基準グリッド</summary>
        public string Base_Grid { get; set; }

        /// <summary>突出方向（X/Y）</summary>
        public string Direction { get; set; }

        /// <summary>突出長さ（m）</summary>
        public double Length { get; set; }

        /// <summary>スラブカタログのType_ID</summary>
        public string Type_ID { get; set; }

        /// <summary>Z方向オフセット（m）</summary>
        public double Offset_Z { get; set; }

        /// <summary>削除フラグ</summary>
        public bool Is_Void { get; set; }

        /// <summary>備考</summary>
        public string Notes { get; set; } = "";

        /// <summary>カスタムプロパティ</summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
