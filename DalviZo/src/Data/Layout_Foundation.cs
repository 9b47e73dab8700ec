/*
 * Places foundations by grid and floor: isolated footings and piles at a grid intersection, strip
 * footings between a start and an end grid, and mat foundations per floor. Each one points to its
 * catalog by Type_ID. Every mapped property carries a CsvHelper Name equal to its own name, which
 * fixes the CSV header text so that renaming a property does not change the file format. None of
 * these classes has an Instance_ID, unlike the beam, brace and column layouts.
 */
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// 独立基礎のレイアウト（配置情報）
    /// </summary>
    public class LayoutIsolatedFoundation
    {
        /// <summary>
        /// 通芯交点キー
        /// </summary>
        [Name("Grid_Intersection")]
        public string Grid_Intersection { get; set; }

        /// <summary>
        /// フロア名
        /// </summary>
        [Name("Floor")]
        public string Floor { get; set; }

        /// <summary>
        /// 独立基礎カタログのType_ID
        /// </summary>
        [Name("Type_ID")]
        public string Type_ID { get; set; }

        /// <summary>
        /// 基礎天端のオフセット (m)
        /// </summary>
        [Name("Offset_Z")]
        public double Offset_Z { get; set; }

        /// <summary>
        /// 回転角度 (度)
        /// </summary>
        [Name("Rotation")]
        public double Rotation { get; set; }

        /// <summary>
        /// 削除フラグ
        /// </summary>
        [Name("Is_Void")]
        public bool Is_Void { get; set; }

        /// <summary>
        /// カスタムプロパティ
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    /// <summary>
    /// 布基礎のレイアウト
    /// </summary>
    public class LayoutStripFoundation
    {
        /// <summary>
        /// The fields are located by floor and a start and end grid, with no instance ID.
        /// </summary>
        [Name("Floor")]
        public string Floor { get; set; }
        [Name("Start_Grid")]
        public string Start_Grid { get; set; }
        [Name("End_Grid")]
        public string End_Grid { get; set; }
        [Name("Type_ID")]
        public string Type_ID { get; set; }
        /// <summary>
        /// A single vertical offset applies to the whole run, while the plan offsets below are
        /// given separately for the start and end.
        /// </summary>
        [Name("Offset_Z")]
        public double Offset_Z { get; set; }
        [Name("Offset_Start_X")]
        public double Offset_Start_X { get; set; }
        [Name("Offset_Start_Y")]
        public double Offset_Start_Y { get; set; }
        [Name("Offset_End_X")]
        public double Offset_End_X { get; set; }
        [Name("Offset_End_Y")]
        public double Offset_End_Y { get; set; }
        /// <summary>
        /// Defaults to false.
        /// </summary>
        [Name("Is_Void")]
        public bool Is_Void { get; set; }
        /// <summary>
        /// Kept out of CSV; new() creates an empty dictionary of the declared type.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    /// <summary>
    /// マット基礎のレイアウト
    /// </summary>
    public class LayoutMatFoundation
    {
        /// <summary>
        /// Located by floor alone, with no grid reference.
        /// </summary>
        [Name("Floor")]
        public string Floor { get; set; }
        [Name("Type_ID")]
        public string Type_ID { get; set; }
        /// <summary>
        /// This is the only placement value besides the floor, so a mat foundation has no plan
        /// offset or rotation.
        /// </summary>
        [Name("Offset_Z")]
        public double Offset_Z { get; set; }
        [Name("Is_Void")]
        public bool Is_Void { get; set; }
        /// <summary>
        /// Kept out of CSV mapping and starts empty.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    /// <summary>
    /// 杭のレイアウト
    /// </summary>
    public class LayoutPile
    {
        /// <summary>
        /// 通芯交点キー
        /// </summary>
        [Name("Grid_Intersection")]
        public string Grid_Intersection { get; set; }

        /// <summary>
        /// フロア名
        /// </summary>
        [Name("Floor")]
        public string Floor { get; set; }

        /// <summary>
        /// 杭カタログのType_ID
        /// </summary>
        [Name("Type_ID")]
        public string Type_ID { get; set; }

        /// <summary>
        /// 回転角度 (度)
        /// </summary>
        [Name("Rotation")]
        public double Rotation { get; set; }

        /// <summary>
        /// X方向オフセット (m)
        /// </summary>
        [Name("Offset_X")]
        public double Offset_X { get; set; }

        /// <summary>
        /// Y方向オフセット (m)
        /// </summary>
        [Name("Offset_Y")]
        public double Offset_Y { get; set; }

        /// <summary>
        /// 天端高さに対するオフセット (m) - 負値で下方
        /// </summary>
        [Name("Offset_Top")]
        public double Offset_Top { get; set; } = 0.0;

        /// <summary>
        /// 削除フラグ
        /// </summary>
        [Name("Is_Void")]
        public bool Is_Void { get; set; }

        /// <summary>
        /// カスタムプロパティ
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }
}
