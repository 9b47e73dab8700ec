/*
 * Holds one tertiary beam run placed under a parent beam, identified by parent instance, area
 * code, direction and span index, with its own direction, division count, spans, joints and an
 * optional trailing slab span.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutTertiaryBeam
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Parent_Instance_ID { get; set; } = "";
    public string Parent_Area_Code { get; set; } = "";
    public string Parent_Direction { get; set; } = "";
    public string Direction { get; set; } = "";
    public int Parent_Span_Index { get; set; }
    public int Division { get; set; }

    /// <summary>スパン情報リスト（小梁スパン対応）</summary>
    public List<SpanEntry> Spans { get; set; } = new List<SpanEntry>();

    public string Joint_Start { get; set; } = "Pin";
    public string Joint_End { get; set; } = "Pin";
    public string End_Release_Start_Code { get; set; } = "";
    public string End_Release_End_Code { get; set; } = "";
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();

    public string Trailing_Slab_Type_ID { get; set; } = "";
    public double Trailing_Offset_Slab_Z { get; set; }

    /// <summary>
    /// Same sequence as in LayoutSecondaryBeam: stored spans first, then, if Trailing_Slab_Type_ID
    /// is set, one extra entry indexed Count + 1; with Spans null and a trailing slab, the only
    /// entry yielded has Span_Index 1. The iterator is lazy, so Spans is read when enumeration
    /// runs, not when the method is called.
    /// </summary>
    public IEnumerable<SpanEntry> GetSpansWithTrailing() {
        if (Spans != null) foreach (var s in Spans) yield return s;
        if (!string.IsNullOrEmpty(Trailing_Slab_Type_ID)) {
            var idx = (Spans?.Count ?? 0) + 1;
            yield return new SpanEntry {
                Span_Index = idx, Type_ID = null,
                Slab_Type_ID = Trailing_Slab_Type_ID,
                Offset_Start_Z = 0, Offset_End_Z = 0,
                Offset_Slab_Z = Trailing_Offset_Slab_Z,
                Rotation = 0
            };
        }
    }
}
