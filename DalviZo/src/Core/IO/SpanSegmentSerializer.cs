/*
 * Converts between lists of SpanEntry records and slash-delimited column strings, in both
 * directions. Deserialize cuts each column into one cell per span, but the slab columns carry one
 * extra trailing cell beyond the last span; DeserializeWithTrailing reads that cell out, and
 * Serialize writes it back. Short columns are padded by repeating their last cell, and long ones
 * are truncated. A separate helper fills missing parent instance ids on tertiary beams by matching
 * them to secondary beams.
 */
using DalviZo.Data;

namespace DalviZo.Core.IO;

/// <summary>
/// Splits slash-joined span-column values back into per-segment SpanEntry items,
/// and joins per-segment SpanEntry items into the slash-joined form those columns expect.
/// Pure mapping; no Grasshopper dependency.
/// </summary>
public static class SpanSegmentSerializer
{
    public static List<SpanEntry> Deserialize(
        int division, string typeIds, string slabTypeIds,
        string offsetStartZs, string offsetEndZs, string offsetSlabZs,
        string rotations = "", string justifications = "")
    {
        // Zero or negative division yields an empty list, so a column's contents are ignored
        // unless at least one span exists.
        if (division <= 0) return new List<SpanEntry>();

        var typeIdArr    = SplitOrDefault(typeIds, division, "");
        var startZArr    = SplitDouble(offsetStartZs, division, 0.0);
        var endZArr      = SplitDouble(offsetEndZs, division, 0.0);
        var rotationArr  = SplitDouble(rotations, division, 0.0);
        var justifArr    = SplitOrDefault(justifications, division, "Top");

        // Slab columns are read with division + 1 cells; only the first division cells reach
        // SpanEntry items here, and the last one is dropped unless DeserializeWithTrailing is
        // used.
        var slabTypeIdArr = SplitOrDefault(slabTypeIds, division + 1, "");
        var slabOffsetArr = SplitDouble(offsetSlabZs, division + 1, 0.0);

        var result = new List<SpanEntry>();
        for (int i = 0; i < division; i++)
        {
            result.Add(new SpanEntry
            {
                Span_Index       = i + 1,
                Type_ID          = typeIdArr[i],
                Slab_Type_ID     = slabTypeIdArr[i],
                Offset_Start_Z   = startZArr[i],
                Offset_End_Z     = endZArr[i],
                Offset_Slab_Z    = slabOffsetArr[i],
                Rotation         = rotationArr[i],
                Justification    = string.IsNullOrWhiteSpace(justifArr[i]) ? "Top" : justifArr[i],
            });
        }
        return result;
    }

    /// <summary>
    /// Same as Deserialize, but exposes the trailing slab segment (index Division) that has no
    /// matching SpanEntry counterpart. The caller decides what to do with those slab values.
    /// </summary>
    public static List<SpanEntry> DeserializeWithTrailing(
        int division, string typeIds, string slabTypeIds,
        string offsetStartZs, string offsetEndZs, string offsetSlabZs,
        string rotations,
        out string trailingSlabTypeId, out double trailingOffsetSlabZ,
        string justifications = "")
    {
        // The out values are assigned before the early return so callers get "" and 0 when
        // division is zero or negative.
        trailingSlabTypeId = "";
        trailingOffsetSlabZ = 0;

        if (division <= 0) return new List<SpanEntry>();

        var slabTypeIdRaw = SplitOrDefault(slabTypeIds, division + 1, "");
        var slabOffsetArr = SplitDouble(offsetSlabZs, division + 1, 0.0);

        trailingSlabTypeId  = slabTypeIdRaw[division];
        trailingOffsetSlabZ = slabOffsetArr[division];

        // The slab columns are split again inside Deserialize, so the trailing values and the
        // per-span values come from the same padding rules.
        return Deserialize(division, typeIds, slabTypeIds, offsetStartZs, offsetEndZs, offsetSlabZs, rotations, justifications);
    }

    /// <summary>
    /// Joins the spans into slash-joined columns, with an empty trailing slab cell.
    /// </summary>
    public static ExcelSpanColumns Serialize(List<SpanEntry> spans)
    {
        return Serialize(spans, "", 0.0);
    }

    /// <summary>
    /// Same as Serialize(spans), but appends the given trailing slab cell.
    /// </summary>
    public static ExcelSpanColumns Serialize(List<SpanEntry> spans, string trailingSlabTypeId, double trailingOffsetSlabZ)
    {
        // Returns an ExcelSpanColumns whose properties are all "" for a null or empty list, with
        // no trailing slab cell written.
        if (spans == null || spans.Count == 0) return new ExcelSpanColumns();

        // Sorting by Span_Index makes cell order follow the index rather than list order. Index
        // gaps are not kept; spans 1 and 3 become two adjacent cells.
        var ordered = spans.OrderBy(s => s.Span_Index).ToList();

        var slabTypeIds = ordered.Select(s => s.Slab_Type_ID ?? "").ToList();
        // The extra cell keeps the slab columns one cell longer than the span columns, matching
        // what Deserialize expects.
        slabTypeIds.Add(trailingSlabTypeId ?? "");

        var slabOffsets = ordered.Select(s => FormatDouble(s.Offset_Slab_Z)).ToList();
        slabOffsets.Add(FormatDouble(trailingOffsetSlabZ));

        return new ExcelSpanColumns
        {
            Type_ID           = string.Join("/", ordered.Select(s => s.Type_ID ?? "")),
            Slab_Type_ID      = string.Join("/", slabTypeIds),
            Offset_Start_Z    = string.Join("/", ordered.Select(s => FormatDouble(s.Offset_Start_Z))),
            Offset_End_Z      = string.Join("/", ordered.Select(s => FormatDouble(s.Offset_End_Z))),
            Offset_Slab_Z     = string.Join("/", slabOffsets),
            Rotation          = string.Join("/", ordered.Select(s => FormatDouble(s.Rotation))),
            Justification     = string.Join("/", ordered.Select(s => string.IsNullOrWhiteSpace(s.Justification) ? "Top" : s.Justification)),
        };
    }

    /// <summary>
    /// Mutates tertiaryBeams in place: for each tertiary with a null/empty Parent_Instance_ID,
    /// looks up the secondary beam at (floor, Parent_Area_Code, Parent_Direction) whose Instance_ID
    /// is set and writes it back. Returns the count of tertiaries that could not be resolved.
    /// </summary>
    public static int ResolveParentInstanceIds(IList<LayoutTertiaryBeam> tertiaryBeams, IList<LayoutSecondaryBeam> secondaryBeams)
    {
        if (tertiaryBeams == null || secondaryBeams == null) return 0;

        // ToDictionary throws on a duplicate (floor, area, direction) key, so two secondary beams
        // with a non-null Instance_ID at the same key stop the whole call. Null keys parts are
        // treated as "".
        var lookup = secondaryBeams
            .Where(sb => sb.Instance_ID != null)
            .ToDictionary(
                sb => (floor: sb.Floor ?? "", area: sb.Area_Code ?? "", direction: sb.Direction ?? ""),
                sb => sb);

        int unresolved = 0;
        foreach (var ft in tertiaryBeams)
        {
            // Tertiaries that already have a parent are skipped and are not counted as unresolved.
            if (!string.IsNullOrEmpty(ft.Parent_Instance_ID)) continue;

            var key = (floor: ft.Floor ?? "", area: ft.Parent_Area_Code ?? "", direction: ft.Parent_Direction ?? "");
            if (lookup.TryGetValue(key, out var parent))
                ft.Parent_Instance_ID = parent.Instance_ID;
            else
                unresolved++;
        }

        return unresolved;
    }

    /// <summary>
    /// Pads by repeating the last part: "A/B" with expectedCount 4 gives A, B, B, B. A blank value
    /// gives expectedCount copies of defaultValue.
    /// </summary>
    private static string[] SplitOrDefault(string value, int expectedCount, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Enumerable.Repeat(defaultValue, expectedCount).ToArray();

        var parts = value.Split('/');
        if (parts.Length >= expectedCount)
            return parts.Take(expectedCount).ToArray();

        var pad = parts.Length > 0 ? parts[^1] : defaultValue;
        return parts.Concat(Enumerable.Repeat(pad, expectedCount - parts.Length)).ToArray();
    }

    /// <summary>
    /// Each index falls back to the last part when it is missing or unparsable, and to defaultValue
    /// if the last part is unparsable as well. "2/x" with expectedCount 3 gives 2, 0, 0 with
    /// default 0. "2/3" gives 2, 3, 3. Parsing uses the current culture.
    /// </summary>
    private static double[] SplitDouble(string value, int expectedCount, double defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Enumerable.Repeat(defaultValue, expectedCount).ToArray();

        var parts = value.Split('/');
        var result = new double[expectedCount];
        for (int i = 0; i < expectedCount; i++)
        {
            if (i < parts.Length && double.TryParse(parts[i], out var v))
                result[i] = v;
            else
                result[i] = parts.Length > 0 && double.TryParse(parts[^1], out var last) ? last : defaultValue;
        }
        return result;
    }

    private static string FormatDouble(double value)
    {
        // Whole values are written without a decimal part, so 3.0 becomes "3", while 2.5 goes
        // through "G" and becomes "2.5" in the current culture.
        if (value == Math.Floor(value))
            return ((long)value).ToString();
        return value.ToString("G");
    }
}

/// <summary>
/// Holds one slash-joined string per span column. Each property starts as "", so an unset column
/// serializes as empty.
/// </summary>
public class ExcelSpanColumns
{
    public string Type_ID { get; set; } = "";
    public string Slab_Type_ID { get; set; } = "";
    public string Offset_Start_Z { get; set; } = "";
    public string Offset_End_Z { get; set; } = "";
    public string Offset_Slab_Z { get; set; } = "";
    public string Rotation { get; set; } = "";
    public string Justification { get; set; } = "";
}
