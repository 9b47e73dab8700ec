/*
 * Places point and line loads on beam spans. Each entry names the parent member type, the floor,
 * the grid pair of the span and an optional span index, and points to a load catalog entry by
 * Load_ID. The two classes match apart from Position in one versus Range_Start and Range_End in
 * the other.
 */
using System;
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// 梁上集中荷重のレイアウト
    /// </summary>
    public class LayoutBeamPointLoad
    {
        /// <summary>
        /// Each constructed object gets a new GUID, which a value read from input replaces through
        /// the setter.
        /// </summary>
        public string Instance_ID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>載荷する部材の種別</summary>
        public string Parent_Member_Type { get; set; } = "MainBeam";

        public string Floor { get; set; }
        public string Start_Grid { get; set; } = "";
        /// <summary>
        /// The grid pair defaults to empty strings while Floor starts as null.
        /// </summary>
        public string End_Grid { get; set; } = "";

        /// <summary>載荷するスパンの番号</summary>
        public int? Parent_Span_Index { get; set; }

        /// <summary>荷重位置</summary>
        public double Position { get; set; }

        /// <summary>荷重カタログのID</summary>
        public string Load_ID { get; set; } = "";

        public string Notes { get; set; } = "";

        /// <summary>
        /// Kept out of CSV mapping and starts empty.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// 梁上線荷重のレイアウト
    /// </summary>
    public class LayoutBeamLineLoad
    {
        /// <summary>
        /// Gets a new GUID per object in the same way as the point load.
        /// </summary>
        public string Instance_ID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>載荷する部材の種別</summary>
        public string Parent_Member_Type { get; set; } = "MainBeam";

        public string Floor { get; set; }
        public string Start_Grid { get; set; } = "";
        public string End_Grid { get; set; } = "";

        /// <summary>載荷するスパンの番号</summary>
        public int? Parent_Span_Index { get; set; }

        /// <summary>載荷範囲の始点</summary>
        public double Range_Start { get; set; }

        /// <summary>載荷範囲の終点</summary>
        public double Range_End { get; set; }

        /// <summary>荷重カタログのID</summary>
        public string Load_ID { get; set; } = "";

        public string Notes { get; set; } = "";

        /// <summary>
        /// Kept out of CSV mapping and starts empty.
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
