/*
 * Holds one secondary beam run laid over an area code in one direction with a division count, its
 * per-span entries, end joints and releases, plus an optional trailing slab that
 * GetSpansWithTrailing turns into one extra span.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutSecondaryBeam
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }

    /// <summary>スパン情報リスト（複数スパン大梁対応・階内でスパン位置が統一）</summary>
    public List<SpanEntry> Spans { get; set; } = new List<SpanEntry>();

    public string Area_Code { get; set; }
    public string Direction { get; set; }
    public int Division { get; set; }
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
    /// Yields every stored span in order (none if Spans is null), then, only when
    /// Trailing_Slab_Type_ID is non-empty, one slab-only span; e.g. three spans plus a trailing
    /// slab yield four entries, the last with Span_Index 4, null Type_ID and zero end offsets and
    /// rotation.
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
