using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.IO;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Secondary beam span data with Division-driven resize and "/"-string round-trip.
    /// </summary>
    public class SecondaryBeamSpanModel
    {
        /// <summary>One span row of the secondary beam layout.</summary>
        public class SpanRow
        {
            public string TypeId { get; set; } = "";
            public double OffsetStartZ { get; set; }
            public double OffsetEndZ { get; set; }
            public double Rotation { get; set; }
            public string Justification { get; set; } = "Top";
            public string SlabTypeId { get; set; } = "";
            public double OffsetSlabZ { get; set; }

            /// <summary>
            /// A shallow copy is enough because every field is a string or a double, so the clone
            /// can be edited without changing the source row.
            /// </summary>
            public SpanRow Clone() => (SpanRow)MemberwiseClone();
        }

        // Rows the user may edit / that are committed. Always >= 1.
        private readonly List<SpanRow> _allRows = new();
        /// <summary>
        /// Invariant: 1 &lt;= _division &lt;= _allRows.Count. Rows beyond _division are kept but
        /// hidden.
        /// </summary>
        private int _division;

        /// <summary>Trailing slab type id, stacked after the last span's slab type.</summary>
        public string TrailingSlabTypeId { get; set; } = "";

        /// <summary>Trailing slab Z offset, stacked after the last span's slab offset.</summary>
        public double TrailingOffsetSlabZ { get; set; }

        /// <summary>
        /// Initializes a span model with a minimum of division 1.
        /// </summary>
        public SecondaryBeamSpanModel(int division, string defaultTypeId = "", string defaultSlabTypeId = "")
        {
            // Division is clamped to at least 1, so the model never has zero rows.
            if (division < 1) division = 1;
            for (int i = 0; i < division; i++)
            {
                _allRows.Add(new SpanRow { TypeId = defaultTypeId ?? "", SlabTypeId = defaultSlabTypeId ?? "" });
            }
            _division = division;
            TrailingSlabTypeId = defaultSlabTypeId ?? "";
        }

        public int Division => _division;

        /// <summary>The active rows, length == Division. (Trailing rows above Division are hidden, retained.)</summary>
        public IReadOnlyList<SpanRow> Rows => _allRows.GetRange(0, _division);

        /// <summary>Seed from an existing secondary beam layout.</summary>
        public static SecondaryBeamSpanModel FromLayout(LayoutSecondaryBeam layout)
        {
            if (layout == null) throw new System.ArgumentNullException(nameof(layout));

            var model = new SecondaryBeamSpanModel(1);
            // The placeholder row from the constructor is removed so that only the layout's spans
            // are seeded.
            model._allRows.Clear();

            var ordered = (layout.Spans ?? new List<SpanEntry>())
                .Where(s => s != null)
                .OrderBy(s => s.Span_Index)
                .ToList();

            foreach (var s in ordered)
            {
                model._allRows.Add(new SpanRow
                {
                    TypeId = s.Type_ID ?? "",
                    OffsetStartZ = s.Offset_Start_Z,
                    OffsetEndZ = s.Offset_End_Z,
                    Rotation = s.Rotation,
                    Justification = string.IsNullOrWhiteSpace(s.Justification) ? "Top" : s.Justification,
                    SlabTypeId = s.Slab_Type_ID ?? "",
                    OffsetSlabZ = s.Offset_Slab_Z
                });
            }

            // A positive layout Division wins over the span count. Missing spans are filled by
            // cloning the last one. Extra spans beyond Division stay hidden and can reappear on
            // Resize.
            int division = layout.Division > 0 ? layout.Division : ordered.Count;
            if (division < 1) division = 1;
            while (model._allRows.Count < division)
            {
                // With no spans at all, a default row (Justification "Top") is added so the
                // invariant of at least one row holds.
                var clone = model._allRows.Count > 0
                    ? model._allRows[model._allRows.Count - 1].Clone()
                    : new SpanRow();
                model._allRows.Add(clone);
            }
            model._division = division;
            model.TrailingSlabTypeId = layout.Trailing_Slab_Type_ID ?? "";
            model.TrailingOffsetSlabZ = layout.Trailing_Offset_Slab_Z;

            return model;
        }

        /// <summary>
        /// Apply back to the single LayoutSecondaryBeam (updates both Spans list and Division).
        /// </summary>
        public void ApplyTo(LayoutSecondaryBeam layout)
        {
            if (layout == null) throw new System.ArgumentNullException(nameof(layout));

            // Only the active rows are written back. Hidden rows stay in the model but never reach
            // the layout.
            List<SpanRow> active = _allRows.GetRange(0, _division);

            string typeIds = string.Join("/", active.Select(r => r.TypeId ?? ""));
            // The trailing values are appended after the last span's slab type and slab offset.
            string slabTypes = string.Join("/", active.Select(r => r.SlabTypeId ?? "").Concat(new[] { TrailingSlabTypeId ?? "" }));
            string offsets = string.Join("/", active.Select(r => Fmt(r.OffsetStartZ)));
            string offsetEnds = string.Join("/", active.Select(r => Fmt(r.OffsetEndZ)));
            string offsetSlabs = string.Join("/", active.Select(r => Fmt(r.OffsetSlabZ)).Concat(new[] { Fmt(TrailingOffsetSlabZ) }));
            string rotations = string.Join("/", active.Select(r => Fmt(r.Rotation)));
            string justifications = string.Join("/", active.Select(r => string.IsNullOrWhiteSpace(r.Justification) ? "Top" : r.Justification));

            layout.Spans = SpanSegmentSerializer.DeserializeWithTrailing(
                _division, typeIds, slabTypes, offsets, offsetEnds, offsetSlabs, rotations, out string trailingSlab, out double trailingOffset, justifications);
            // Division is set together with Spans, so the two always describe the same number of
            // active rows.
            layout.Division = _division;
            layout.Trailing_Slab_Type_ID = trailingSlab;
            layout.Trailing_Offset_Slab_Z = trailingOffset;
        }

        /// <summary>
        /// Adopts a new division. Growth clones the last existing row (all fields are replicated).
        /// Rows beyond a smaller division are retained and reappear on growth.
        /// </summary>
        public void Resize(int newDivision)
        {
            if (newDivision < 1) newDivision = 1;
            // Cloning the last row relies on _allRows never being empty, which the constructor and
            // FromLayout guarantee.
            while (_allRows.Count < newDivision)
            {
                _allRows.Add(_allRows[_allRows.Count - 1].Clone());
            }
            _division = newDivision;
        }

        /// <summary>
        /// The shared type_id when all visible rows agree; (null, true) when rows differ (mixed).
        /// </summary>
        public (string? value, bool isMixed) GetCommonTypeId()
        {
            return GetCommon(Rows.Select(r => r.TypeId ?? ""));
        }

        public void ApplyCommonTypeId(string typeId)
        {
            foreach (var r in Rows) r.TypeId = typeId ?? "";
        }

        public (string? value, bool isMixed) GetCommonSlabTypeId()
        {
            return GetCommon(SlabTypeIdPopulation());
        }

        public void ApplyCommonSlabTypeId(string slabTypeId)
        {
            foreach (var r in Rows) r.SlabTypeId = slabTypeId ?? "";
            // The trailing slab type is updated too, so GetCommonSlabTypeId reports a single
            // common value afterwards.
            TrailingSlabTypeId = slabTypeId ?? "";
        }

        /// <summary>Values grouped with their counts, most frequent first: "v1 ×2, v2 ×1".</summary>
        public string DescribeTypeIds()
        {
            return Describe(Rows.Select(r => r.TypeId ?? ""));
        }

        public string DescribeSlabTypeIds()
        {
            return Describe(SlabTypeIdPopulation());
        }

        private IEnumerable<string> SlabTypeIdPopulation()
        {
            // The trailing slab type counts as one more value. For example, 2 rows of "A" with a
            // trailing "B" is reported as mixed.
            return Rows.Select(r => r.SlabTypeId ?? "").Concat(new[] { TrailingSlabTypeId ?? "" });
        }

        private static (string? value, bool isMixed) GetCommon(IEnumerable<string> values)
        {
            // Comparison is ordinal, so "a" and "A" count as different values. An empty input
            // would give ("", false).
            var distinct = values.Distinct(System.StringComparer.Ordinal).ToList();
            if (distinct.Count > 1) return (null, true);
            return (distinct.Count == 1 ? distinct[0] : "", false);
        }

        private static string Describe(IEnumerable<string> values)
        {
            // Empty ids are shown as "—". Ties are ordered by key, so ["B","A","B"] gives "B ×2, A
            // ×1".
            var ordered = values
                .GroupBy(v => v, System.StringComparer.Ordinal)
                .Select(g => (key: string.IsNullOrEmpty(g.Key) ? "—" : g.Key, count: g.Count()))
                .OrderByDescending(g => g.count)
                .ThenBy(g => g.key, System.StringComparer.Ordinal)
                .Select(g => $"{g.key} ×{g.count}");

            return string.Join(", ", ordered);
        }

        /// <summary>
        /// Uses the current culture's number format, so the decimal separator in the joined strings
        /// follows the machine settings.
        /// </summary>
        private static string Fmt(double value) => value.ToString();
    }
}
