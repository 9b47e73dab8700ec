/*
 * Holds the per-span settings of one tertiary beam layout while it is edited: rows are read from a
 * LayoutTertiaryBeam, changed in bulk or resized, then written back. The row list can be longer
 * than the active division. Only the first Division rows are visible, edited or written, so rows
 * hidden by a smaller division come back when it grows again. Slab values have one more entry than
 * there are spans, and the extra one lives in the trailing properties. ApplyTo joins the rows into
 * slash-separated strings and hands them to SpanSegmentSerializer, whose result replaces
 * layout.Spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;

namespace DalviZo.Core
{
    public class TertiaryBeamSpanModel
    {
        public class SpanRow
        {
            public string TypeId { get; set; } = "";
            public double OffsetStartZ { get; set; }
            public double OffsetEndZ { get; set; }
            public double Rotation { get; set; }
            public string Justification { get; set; } = "Top";
            public string SlabTypeId { get; set; } = "";        // per-span Slab_Type_ID
            public double OffsetSlabZ { get; set; }

            /// <summary>
            /// Shallow copy; every member is a string or a double, so setting a property on the
            /// copy never changes the original row.
            /// </summary>
            public SpanRow Clone() => (SpanRow)MemberwiseClone();
        }

        /// <summary>
        /// May hold more rows than _division; the extra rows are kept so they reappear when the
        /// division grows.
        /// </summary>
        private readonly List<SpanRow> _allRows = new List<SpanRow>();
        private int _division;

        /// <summary>
        /// A division below 1 becomes 1, and null defaults become empty strings. The trailing slab
        /// ID starts at the slab default while its Z offset stays 0.
        /// </summary>
        public TertiaryBeamSpanModel(int division, string defaultTypeId = "", string defaultSlabTypeId = "")
        {
            if (division < 1) division = 1;
            for (int i = 0; i < division; i++)
                _allRows.Add(new SpanRow { TypeId = defaultTypeId ?? "", SlabTypeId = defaultSlabTypeId ?? "" });
            _division = division;
            TrailingSlabTypeId = defaultSlabTypeId ?? "";
        }

        public static TertiaryBeamSpanModel FromLayout(LayoutTertiaryBeam layout)
        {
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            var model = new TertiaryBeamSpanModel(1, "", "");
            model._allRows.Clear();

            // Null entries are dropped and the rest are sorted by Span_Index; the index values
            // only set the order, so indices 1 and 3 still give two consecutive rows.
            var entries = (layout.Spans ?? new List<SpanEntry>())
                          .Where(s => s != null)
                          .OrderBy(s => s.Span_Index)
                          .ToList();
            foreach (var e in entries)
            {
                model._allRows.Add(new SpanRow
                {
                    TypeId = e.Type_ID ?? "",
                    OffsetStartZ = e.Offset_Start_Z,
                    OffsetEndZ = e.Offset_End_Z,
                    Rotation = e.Rotation,
                    Justification = string.IsNullOrWhiteSpace(e.Justification) ? "Top" : e.Justification,
                    SlabTypeId = e.Slab_Type_ID ?? "",
                    OffsetSlabZ = e.Offset_Slab_Z
                });
            }
            // Example: 2 entries with Division 4 gives rows 3 and 4 as copies of entry 2, while
            // Division 0 with no entries gives one default row. Entries beyond Division stay as
            // hidden rows.
            int division = layout.Division > 0 ? layout.Division : entries.Count;
            if (division < 1) division = 1;
            while (model._allRows.Count < division)
                model._allRows.Add(model._allRows.Count > 0 ? model._allRows[model._allRows.Count - 1].Clone() : new SpanRow());
            model._division = division;
            model.TrailingSlabTypeId = layout.Trailing_Slab_Type_ID ?? "";
            model.TrailingOffsetSlabZ = layout.Trailing_Offset_Slab_Z;
            return model;
        }

        public void ApplyTo(LayoutTertiaryBeam layout)
        {
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            // Only active rows are written; the slab type and slab Z strings get one extra element
            // from the trailing values, so 3 spans give 4 slab entries such as "S1/S1/S2/S2".
            var rows = _allRows.GetRange(0, _division);
            string typeIds = string.Join("/", rows.Select(r => r.TypeId ?? ""));
            string slabTypeIds = string.Join("/", rows.Select(r => r.SlabTypeId ?? "").Concat(new[] { TrailingSlabTypeId ?? "" }));
            string starts = string.Join("/", rows.Select(r => Fmt(r.OffsetStartZ)));
            string ends = string.Join("/", rows.Select(r => Fmt(r.OffsetEndZ)));
            string slabZs = string.Join("/", rows.Select(r => Fmt(r.OffsetSlabZ)).Concat(new[] { Fmt(TrailingOffsetSlabZ) }));
            string rots = string.Join("/", rows.Select(r => Fmt(r.Rotation)));
            string justifications = string.Join("/", rows.Select(r => string.IsNullOrWhiteSpace(r.Justification) ? "Top" : r.Justification));

            string trailingSlabTypeId;
            double trailingOffsetSlabZ;
            // The layout's spans and trailing slab fields come from what the serializer returns,
            // not straight from the rows.
            layout.Spans = Core.IO.SpanSegmentSerializer.DeserializeWithTrailing(
                _division, typeIds, slabTypeIds, starts, ends, slabZs, rots,
                out trailingSlabTypeId, out trailingOffsetSlabZ, justifications);
            layout.Division = _division;
            layout.Trailing_Slab_Type_ID = trailingSlabTypeId;
            layout.Trailing_Offset_Slab_Z = trailingOffsetSlabZ;
        }

        public int Division => _division;
        /// <summary>
        /// Never removes rows: shrinking only lowers _division, and growing reuses hidden rows
        /// first and then clones the last row. It needs at least one row, which both ways of
        /// creating the model ensure.
        /// </summary>
        public void Resize(int newDivision)
        {
            if (newDivision < 1) newDivision = 1;
            while (_allRows.Count < newDivision) _allRows.Add(_allRows[_allRows.Count - 1].Clone());
            _division = newDivision;
        }

        /// <summary>
        /// GetRange builds a new list on each call, but it holds the same SpanRow objects, so edits
        /// made through Rows change the model.
        /// </summary>
        public IReadOnlyList<SpanRow> Rows => _allRows.GetRange(0, _division);

        public double TrailingOffsetSlabZ { get; set; }
        public string TrailingSlabTypeId { get; set; } = "";

        public (string value, bool mixed) GetCommonTypeId() => GetCommon(Rows.Select(r => r.TypeId ?? ""));
        public void ApplyCommonTypeId(string typeId)
        {
            foreach (var r in Rows) r.TypeId = typeId ?? "";
        }

        /// <summary>
        /// Includes the trailing slab ID, so a trailing value that differs from the spans is
        /// reported as mixed.
        /// </summary>
        public (string value, bool mixed) GetCommonSlabTypeId() => GetCommon(SlabTypeIdPopulation());
        public void ApplyCommonSlabTypeId(string slabTypeId)
        {
            foreach (var r in Rows) r.SlabTypeId = slabTypeId ?? "";
            // Setting the trailing value as well keeps GetCommonSlabTypeId from reporting mixed
            // right afterwards.
            TrailingSlabTypeId = slabTypeId ?? "";
        }

        /// <summary>
        /// Grouped per-span breakdown (e.g. "A ×2, B ×1") for the head summary.
        /// </summary>
        public string DescribeTypeIds() => Describe(Rows.Select(r => r.TypeId ?? ""));
        public string DescribeSlabTypeIds() => Describe(SlabTypeIdPopulation());

        private IEnumerable<string> SlabTypeIdPopulation()
            => Rows.Select(r => r.SlabTypeId ?? "").Concat(new[] { TrailingSlabTypeId ?? "" });

        /// <summary>
        /// Uses ordinal, case-sensitive comparison: more than one distinct value gives (null,
        /// true), exactly one gives that value, and none gives an empty string that is not mixed.
        /// </summary>
        private static (string value, bool mixed) GetCommon(IEnumerable<string> values)
        {
            var list = values.Distinct(StringComparer.Ordinal).ToList();
            if (list.Count > 1) return (null, true);
            return (list.Count == 1 ? list[0] : "", false);
        }

        private static string Describe(IEnumerable<string> values)
        {
            // Empty IDs are labelled "—", and groups sort by count descending, then by label in
            // ordinal order. For example, [B, A, B, ""] gives "B ×2, A ×1, — ×1".
            var groups = values.GroupBy(v => v, StringComparer.Ordinal)
                               .Select(g => (label: string.IsNullOrEmpty(g.Key) ? "—" : g.Key, count: g.Count()))
                               .OrderByDescending(g => g.count)
                               .ThenBy(g => g.label, StringComparer.Ordinal);
            return string.Join(", ", groups.Select(g => $"{g.label} ×{g.count}"));
        }

        /// <summary>
        /// Formats with the current culture's default number format.
        /// </summary>
        private static string Fmt(double value) => value.ToString();
    }
}
