/*
 * Finds and rewrites references inside a BuildingData's Layout lists by three keys: type ID, grid
 * label and floor (level) name. Each Find method walks the lists and returns LayoutRef records
 * that hold a category string, a floor, a readable position and the matched item itself.
 * ReplaceTypeId edits the items carried in such records. ReplaceGridLabel and ReplaceLevelName
 * scan the data again and write into its items directly. Type IDs match exactly and
 * case-sensitively, on the whole value or on each '/' segment; grid labels match
 * case-insensitively per '-' or '/' segment, with joined "X…Y…" segments split; floor names match
 * ordinally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// 全 Layout 項目の型を走査し、指定された Type_ID を参照しているものを検出する。
    /// 型設定タブの削除・ 置換前チェックに使用する。
    /// </summary>
    internal static class LayoutReferenceScanner
    {
        /// <summary>
        /// 指定した Type_ID（カラム/梁/スラブ/壁/ブレース/ポスト/片持ち梁/片持ちスラブ）を使用している
        /// Layout 項目の情報リストを返す。
        /// </summary>
        public static List<LayoutRef> FindUsages(BuildingData data, string typeId)
        {
            // Null data or a null typeId yields an empty list rather than null, so callers can
            // iterate the result without checking it.
            if (data == null || typeId == null) return new List<LayoutRef>();

            // Results are appended category by category in a fixed order: Column, MainBeam,
            // SecondaryBeam, TertiaryBeam, Wall, Slab, Brace, Post, CantileverBeam,
            // CantileverSlab. Each item is added at most once.
            var refs = new List<LayoutRef>();

            // Any Layout list may be null; a null list is skipped and not treated as an error.
            if (data.Layout_Column != null)
            {
                foreach (var item in data.Layout_Column)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("Column", item.Floor, item.Grid_Intersection, item));
                }
            }

            if (data.Layout_MainBeam != null)
            {
                foreach (var item in data.Layout_MainBeam)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("MainBeam", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
                }
            }

            if (data.Layout_SecondaryBeam != null)
            {
                foreach (var item in data.Layout_SecondaryBeam)
                {
                    // Secondary beams are matched on their spans and trailing slab, not on an
                    // item-level Type_ID. A hit can come from any span's beam Type_ID, any span's
                    // Slab_Type_ID, or the trailing slab type. The "?.Any(...) == true" form turns
                    // a null Spans list into false.
                    bool typeIdInSpans = item.Spans?.Any(s => MatchesTypeId(s.Type_ID, typeId)) == true;
                    bool deckInSpans = item.Spans?.Any(s => MatchesTypeId(s.Slab_Type_ID, typeId)) == true;
                    bool deckInTrailing = MatchesTypeId(item.Trailing_Slab_Type_ID, typeId);
                    bool slabHit = deckInSpans || deckInTrailing;
                    if (typeIdInSpans || slabHit)
                    {
                        // The bracketed tag in Position shows which field matched. For example, a
                        // beam-type hit in a span only gives "A1 [Type_ID]", and a beam-type hit
                        // plus a trailing-slab hit gives "A1 [Type_ID+Slab_Type_ID]".
                        string matched = typeIdInSpans && slabHit
                            ? "Type_ID+Slab_Type_ID"
                            : typeIdInSpans ? "Type_ID" : "Slab_Type_ID";
                        refs.Add(new LayoutRef("SecondaryBeam", item.Floor, item.Area_Code + " [" + matched + "]", item));
                    }
                }
            }

            if (data.Layout_TertiaryBeam != null)
            {
                foreach (var item in data.Layout_TertiaryBeam)
                {
                    // This is the same three-way check as for secondary beams. The position is
                    // built from the parent area code and span index rather than an area code of
                    // the beam's own.
                    bool typeIdInSpans = item.Spans?.Any(s => MatchesTypeId(s.Type_ID, typeId)) == true;
                    bool deckInSpans = item.Spans?.Any(s => MatchesTypeId(s.Slab_Type_ID, typeId)) == true;
                    bool deckInTrailing = MatchesTypeId(item.Trailing_Slab_Type_ID, typeId);
                    bool slabHit = deckInSpans || deckInTrailing;
                    if (typeIdInSpans || slabHit)
                    {
                        string matched = typeIdInSpans && slabHit
                            ? "Type_ID+Slab_Type_ID"
                            : typeIdInSpans ? "Type_ID" : "Slab_Type_ID";
                        refs.Add(new LayoutRef("TertiaryBeam", item.Floor,
                            $"parent={item.Parent_Area_Code} span={item.Parent_Span_Index} [{matched}]", item));
                    }
                }
            }

            if (data.Layout_Wall != null)
            {
                foreach (var item in data.Layout_Wall)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("Wall", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
                }
            }

            // Slabs use Area_Code as their position, while CantileverBeam and CantileverSlab below
            // use Base_Grid.
            if (data.Layout_Slab != null)
            {
                foreach (var item in data.Layout_Slab)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("Slab", item.Floor, item.Area_Code, item));
                }
            }

            if (data.Layout_Brace != null)
            {
                foreach (var item in data.Layout_Brace)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("Brace", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
                }
            }

            if (data.Layout_Post != null)
            {
                foreach (var item in data.Layout_Post)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("Post", item.Floor, item.Grid_Intersection, item));
                }
            }

            if (data.Layout_CantileverBeam != null)
            {
                foreach (var item in data.Layout_CantileverBeam)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("CantileverBeam", item.Floor, item.Base_Grid, item));
                }
            }

            if (data.Layout_CantileverSlab != null)
            {
                foreach (var item in data.Layout_CantileverSlab)
                {
                    if (MatchesTypeId(item.Type_ID, typeId))
                        refs.Add(new LayoutRef("CantileverSlab", item.Floor, item.Base_Grid, item));
                }
            }

            return refs;
        }

        /// <summary>
        /// 指定した参照リスト（FindUsages の返値）の Type_ID を新しい値で上書きする。
        /// </summary>
        public static void ReplaceTypeId(List<LayoutRef> refs, string oldTypeId, string newTypeId)
        {
            // Any null argument makes this a no-op. Because a null newTypeId is rejected as well,
            // a reference cannot be cleared through this method.
            if (refs == null || oldTypeId == null || newTypeId == null) return;

            // refs is meant to come from FindUsages with the same oldTypeId. Only each record's
            // Item is used; Category, Floor and Position are ignored. Edits land on the items the
            // records carry.
            foreach (var r in refs)
            {
                // Records without an item are skipped.
                if (r.Item == null) continue;

                // Span-based beams have no single Type_ID, so every span and the trailing slab
                // type are rewritten instead. Only values or slash segments equal to oldTypeId change.
                if (r.Item is LayoutSecondaryBeam secondary)
                {
                    ReplaceInSpans(secondary.Spans, oldTypeId, newTypeId);
                    // The trailing slab type is one string per beam and is rewritten segment by
                    // segment, like the span fields.
                    secondary.Trailing_Slab_Type_ID = ReplaceTypeIdSegments(secondary.Trailing_Slab_Type_ID, oldTypeId, newTypeId);
                }
                else if (r.Item is LayoutTertiaryBeam tertiary)
                {
                    ReplaceInSpans(tertiary.Spans, oldTypeId, newTypeId);
                    tertiary.Trailing_Slab_Type_ID = ReplaceTypeIdSegments(tertiary.Trailing_Slab_Type_ID, oldTypeId, newTypeId);
                }
                else
                {
                    // All other item kinds go through reflection on a public instance Type_ID
                    // property. A type without one, or with a read-only one, is left untouched.
                    var prop = r.Item.GetType().GetProperty("Type_ID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (prop != null && prop.CanWrite)
                    {
                        // A non-string Type_ID reads as null here, so ReplaceTypeIdSegments
                        // returns null and the equality test below skips the write.
                        var val = prop.GetValue(r.Item) as string;
                        // The whole value or any slash segment equal to oldTypeId is replaced,
                        // matching how FindUsages detects references.
                        var newVal = ReplaceTypeIdSegments(val, oldTypeId, newTypeId);
                        // The property is written only when its value actually contained
                        // oldTypeId, so items whose value did not change are not touched.
                        if (newVal != val)
                            prop.SetValue(r.Item, newVal);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites both the beam Type_ID and the Slab_Type_ID of every span. If one ID is used as
        /// both the beam type and the deck type in the same span, it is replaced in both places. A
        /// null list and null entries are skipped.
        /// </summary>
        private static void ReplaceInSpans(List<SpanEntry> spans, string oldTypeId, string newTypeId)
        {
            if (spans == null) return;
            foreach (var s in spans)
            {
                if (s == null) continue;
                s.Type_ID = ReplaceTypeIdSegments(s.Type_ID, oldTypeId, newTypeId);
                s.Slab_Type_ID = ReplaceTypeIdSegments(s.Slab_Type_ID, oldTypeId, newTypeId);
            }
        }

        /// <summary>
        /// Mirrors MatchesTypeId. A value without '/' is replaced only on exact, case-sensitive
        /// equality. A slash list is split and each equal segment is swapped, so "C1/C2/C1" with
        /// old "C1" and new "C9" becomes "C9/C2/C9". Segment order and count are kept, and a null
        /// value stays null.
        /// </summary>
        private static string ReplaceTypeIdSegments(string stored, string oldTypeId, string newTypeId)
        {
            if (stored == null) return null;
            if (!stored.Contains('/')) return stored == oldTypeId ? newTypeId : stored;
            return string.Join("/", stored.Split('/').Select(s => s == oldTypeId ? newTypeId : s));
        }

        /// <summary>
        /// Layout項目から Type_ID を取得する。
        /// SecondaryBeam/TertiaryBeam は Spans リストの最初の要素から取得する（主たる用途）。
        /// null = 取得不可（型判定不能）。
        /// </summary>
        public static string GetTypeId(object item) =>
            item switch
            {
                LayoutColumn c => c.Type_ID,
                LayoutMainBeam mb => mb.Type_ID,
                LayoutSecondaryBeam sb => sb.Spans?.FirstOrDefault()?.Type_ID,
                LayoutTertiaryBeam tb => tb.Spans?.FirstOrDefault()?.Type_ID,
                LayoutWall w => w.Type_ID,
                LayoutSlab sl => sl.Type_ID,
                LayoutBrace b => b.Type_ID,
                LayoutPost p => p.Type_ID,
                LayoutCantileverBeam cb => cb.Type_ID,
                LayoutCantileverSlab cs => cs.Type_ID,
                _ => null
            };

        /// <summary>
        /// Layout 項目の Floor を取得する（どの項目型でも文字列同士で比較できるようにするため）。
        /// 未対応型は null。
        /// </summary>
        public static string GetFloor(object item) =>
            item switch
            {
                LayoutColumn c => c.Floor,
                LayoutMainBeam mb => mb.Floor,
                LayoutSecondaryBeam sb => sb.Floor,
                LayoutTertiaryBeam tb => tb.Floor,
                LayoutWall w => w.Floor,
                LayoutSlab sl => sl.Floor,
                LayoutBrace b => b.Floor,
                LayoutPost p => p.Floor,
                LayoutCantileverBeam cb => cb.Floor,
                LayoutCantileverSlab cs => cs.Floor,
                _ => null
            };

        /// <summary>
        /// Grid_Intersection / Start_Grid / End_Grid / Area_Code / Base_Grid の文字列に gridLabel が含まれる
        /// Layout項目と、gridLabel を X_Label / Y_Label に持つグリッドノードを列挙する。
        /// "-" / "/" 区切りのセグメントごとに照合し、"X1Y2" 形式の結合セグメントは
        /// X 部分と Y 部分に分解して照合する。
        /// </summary>
        public static List<LayoutRef> FindGridUsages(BuildingData data, string gridLabel)
        {
            // The list is created before the guard, so null data or an empty label returns an
            // empty list.
            var refs = new List<LayoutRef>();
            if (data == null || string.IsNullOrEmpty(gridLabel)) return refs;

            // Point elements (Column, Post, CantileverBeam) are checked against one grid string.
            // Linear ones (MainBeam, Wall, Brace) hit when either end contains the label.
            // Area-based ones (SecondaryBeam, Slab, CantileverSlab) test Area_Code or Base_Grid
            // with the same segment matching.
            foreach (var item in data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                if (GridIntersectionContains(item.Grid_Intersection, gridLabel))
                    refs.Add(new LayoutRef("Column", item.Floor, item.Grid_Intersection, item));

            foreach (var item in data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
                if (GridIntersectionContains(item.Grid_Intersection, gridLabel))
                    refs.Add(new LayoutRef("Post", item.Floor, item.Grid_Intersection, item));

            foreach (var item in data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
            {
                // Both ends are evaluated, but the item is still added only once. For example, a
                // beam "X1Y1"→"X1Y2" searched for "X1" yields a single entry.
                bool s = GridIntersectionContains(item.Start_Grid, gridLabel);
                bool e = GridIntersectionContains(item.End_Grid, gridLabel);
                if (s || e)
                    refs.Add(new LayoutRef("MainBeam", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
            }

            foreach (var item in data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
                if (AreaCodeContains(item.Area_Code, gridLabel))
                    refs.Add(new LayoutRef("SecondaryBeam", item.Floor, item.Area_Code, item));

            foreach (var item in data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
                if (AreaCodeContains(item.Area_Code, gridLabel))
                    refs.Add(new LayoutRef("Slab", item.Floor, item.Area_Code, item));

            // CantileverSlab's Base_Grid goes through AreaCodeContains and CantileverBeam's
            // through GridIntersectionContains. Both end in the same segment check.
            foreach (var item in data.Layout_CantileverSlab ?? Enumerable.Empty<LayoutCantileverSlab>())
                if (AreaCodeContains(item.Base_Grid, gridLabel))
                    refs.Add(new LayoutRef("CantileverSlab", item.Floor, item.Base_Grid, item));

            foreach (var item in data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
            {
                bool s = GridIntersectionContains(item.Start_Grid, gridLabel);
                bool e = GridIntersectionContains(item.End_Grid, gridLabel);
                if (s || e)
                    refs.Add(new LayoutRef("Wall", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
            }

            foreach (var item in data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
            {
                bool s = GridIntersectionContains(item.Start_Grid, gridLabel);
                bool e = GridIntersectionContains(item.End_Grid, gridLabel);
                if (s || e)
                    refs.Add(new LayoutRef("Brace", item.Floor, item.Start_Grid + "→" + item.End_Grid, item));
            }

            foreach (var item in data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
                if (GridIntersectionContains(item.Base_Grid, gridLabel))
                    refs.Add(new LayoutRef("CantileverBeam", item.Floor, item.Base_Grid, item));

            // グリッドノード本体を参照しているレコードも削除対象として報告する
            foreach (var item in data.Grid_Nodes ?? Enumerable.Empty<GridNode>())
            {
                // Null nodes are skipped. A node matches when either its X or its Y label equals
                // gridLabel after trimming and ignoring case.
                if (item == null) continue;
                if (!LabelEquals(item.X_Label, gridLabel) && !LabelEquals(item.Y_Label, gridLabel))
                    continue;
                // Grid nodes carry no floor, so Floor is the empty string. The position shows the
                // labels and both offsets; for example X1, Y2, 1.5 and -2 give "X1-Y2 (+1.5, -2)".
                refs.Add(new LayoutRef(
                    "GridNode",
                    "",
                    $"{item.X_Label}-{item.Y_Label} ({FormatNodeOffset(item.Offset_X)}, {FormatNodeOffset(item.Offset_Y)})",
                    item));
            }

            return refs;
        }

        /// <summary>
        /// 2つのラベル文字列が（前後の空白を除いて）等しいか比較する。
        /// </summary>
        private static bool LabelEquals(string label, string target) =>
            !string.IsNullOrWhiteSpace(label) && string.Equals(label.Trim(), target?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Positive values get an explicit '+', negatives keep their own '-', and zero prints as
        /// "0". The "0.###" format keeps at most three decimals, so 0.12345 prints as "+0.123".
        /// </summary>
        private static string FormatNodeOffset(double v) => v > 0 ? $"+{v:0.###}" : $"{v:0.###}";

        /// <summary>
        /// BuildingData 内の gridLabel を newLabel に置換する。
        /// Grid_Intersection / Start_Grid / End_Grid / Area_Code / Base_Grid は該当するセグメントを、
        /// グリッドノードは一致する X_Label / Y_Label を置き換える。
        /// </summary>
        public static void ReplaceGridLabel(BuildingData data, string oldLabel, string newLabel)
        {
            // A null or empty oldLabel makes this a no-op; newLabel is written as given without
            // checks.
            if (data == null || string.IsNullOrEmpty(oldLabel)) return;

            // This local helper looks up a public property by name through reflection and rewrites
            // its grid string segment by segment. Empty values are skipped, and the property is
            // set only when the string changed. The nameof arguments below keep the names tied to
            // the real properties.
            void ReplaceIntersection(object item, string propName)
            {
                var prop = item.GetType().GetProperty(propName);
                if (prop == null) return;
                var val = prop.GetValue(item) as string;
                if (string.IsNullOrEmpty(val)) return;
                var newVal = ReplaceGridSegment(val, oldLabel, newLabel);
                if (newVal != val) prop.SetValue(item, newVal);
            }

            // The element kinds and fields here are the same ones FindGridUsages checks, so a
            // rename touches what that scan reports.
            foreach (var item in data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                ReplaceIntersection(item, nameof(LayoutColumn.Grid_Intersection));
            foreach (var item in data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
                ReplaceIntersection(item, nameof(LayoutPost.Grid_Intersection));

            foreach (var item in data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
            {
                ReplaceIntersection(item, nameof(LayoutMainBeam.Start_Grid));
                ReplaceIntersection(item, nameof(LayoutMainBeam.End_Grid));
            }

            foreach (var item in data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
                ReplaceIntersection(item, nameof(LayoutSecondaryBeam.Area_Code));
            foreach (var item in data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
                ReplaceIntersection(item, nameof(LayoutSlab.Area_Code));
            foreach (var item in data.Layout_CantileverSlab ?? Enumerable.Empty<LayoutCantileverSlab>())
                ReplaceIntersection(item, nameof(LayoutCantileverSlab.Base_Grid));

            foreach (var item in data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
            {
                ReplaceIntersection(item, nameof(LayoutWall.Start_Grid));
                ReplaceIntersection(item, nameof(LayoutWall.End_Grid));
            }

            foreach (var item in data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
            {
                ReplaceIntersection(item, nameof(LayoutBrace.Start_Grid));
                ReplaceIntersection(item, nameof(LayoutBrace.End_Grid));
            }

            foreach (var item in data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
                ReplaceIntersection(item, nameof(LayoutCantileverBeam.Base_Grid));

            // グリッドノード本体のラベル（X_Label / Y_Label）も置き換える
            foreach (var item in data.Grid_Nodes ?? Enumerable.Empty<GridNode>())
            {
                // Node labels are compared trimmed and ignoring case, but are replaced whole with
                // newLabel. So " x1 " renamed from "X1" to "X9" becomes exactly "X9". The X and Y
                // labels are checked independently.
                if (item == null) continue;
                if (LabelEquals(item.X_Label, oldLabel)) item.X_Label = newLabel;
                if (LabelEquals(item.Y_Label, oldLabel)) item.Y_Label = newLabel;
            }
        }

        /// <summary>
        /// 指定したレベル名(Floor 値)を参照している Layout 項目レコードを返す
        /// （Column / Post / MainBeam / SecondaryBeam / Slab / CantileverSlab / Wall /
        /// Brace / CantileverBeam）。
        /// </summary>
        public static List<LayoutRef> FindLevelUsages(BuildingData data, string levelName)
        {
            // Unlike the grid search, floor names are compared ordinally: exact, case-sensitive
            // and untrimmed. For example, "1F" does not match "1f".
            var refs = new List<LayoutRef>();
            if (data == null || string.IsNullOrEmpty(levelName)) return refs;

            // The caller supplies how to read the floor and how to format the position for each
            // element kind. Matches are appended to the captured refs list in the order of the
            // calls below.
            void Add<T>(IEnumerable<T> items, Func<T, string> getFloor, Func<T, string> getPos, string cat)
            {
                foreach (var item in items ?? Enumerable.Empty<T>())
                {
                    if (string.Equals(getFloor(item), levelName, StringComparison.Ordinal))
                        refs.Add(new LayoutRef(cat, getFloor(item), getPos(item), item));
                }
            }

            Add(data.Layout_Column, x => x.Floor, x => x.Grid_Intersection, "Column");
            Add(data.Layout_Post, x => x.Floor, x => x.Grid_Intersection, "Post");
            Add(data.Layout_MainBeam, x => x.Floor, x => x.Start_Grid + "→" + x.End_Grid, "MainBeam");
            Add(data.Layout_SecondaryBeam, x => x.Floor, x => x.Area_Code, "SecondaryBeam");
            // The tertiary-beam position uses the parent area code and span index, as in
            // FindUsages, but without the match tag.
            Add(data.Layout_TertiaryBeam, x => x.Floor, x => $"parent={x.Parent_Area_Code} span={x.Parent_Span_Index}", "TertiaryBeam");
            Add(data.Layout_Slab, x => x.Floor, x => x.Area_Code, "Slab");
            Add(data.Layout_CantileverSlab, x => x.Floor, x => x.Base_Grid, "CantileverSlab");
            Add(data.Layout_Wall, x => x.Floor, x => x.Start_Grid + "→" + x.End_Grid, "Wall");
            Add(data.Layout_Brace, x => x.Floor, x => x.Start_Grid + "→" + x.End_Grid, "Brace");
            Add(data.Layout_CantileverBeam, x => x.Floor, x => x.Base_Grid, "CantileverBeam");

            return refs;
        }

        /// <summary>
        /// 指定したレベル名(Floor 値)を参照している Layout 項目の Floor 値を newName に
        /// 置き換える（LevelData の Name 変更に追随させる）。
        /// </summary>
        public static void ReplaceLevelName(BuildingData data, string oldName, string newName)
        {
            // The same ordinal comparison as FindLevelUsages is used, so this rewrites exactly the
            // items that method would report for oldName.
            if (data == null || string.IsNullOrEmpty(oldName)) return;

            // Floor is assigned through the setter delegate, and newName is written exactly as
            // given.
            void Replace<T>(IEnumerable<T> items, Func<T, string> getFloor, Action<T, string> setFloor)
            {
                foreach (var item in items ?? Enumerable.Empty<T>())
                {
                    if (string.Equals(getFloor(item), oldName, StringComparison.Ordinal))
                        setFloor(item, newName);
                }
            }

            Replace(data.Layout_Column, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_Post, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_MainBeam, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_SecondaryBeam, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_TertiaryBeam, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_Slab, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_CantileverSlab, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_Wall, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_Brace, x => x.Floor, (x, v) => x.Floor = v);
            Replace(data.Layout_CantileverBeam, x => x.Floor, (x, v) => x.Floor = v);
        }

        /// <summary>
        /// Splits on '-' and '/', dropping empty pieces, and returns true at the first segment
        /// equal to the label ignoring case; for example "X1-Y2" contains "y2". A segment such as
        /// "X1Y2" is not equal to "X1", so it is also tried as a joined X/Y pair.
        /// </summary>
        private static bool GridIntersectionContains(string gridStr, string gridLabel)
        {
            if (string.IsNullOrEmpty(gridStr) || string.IsNullOrEmpty(gridLabel))
                return false;
            foreach (var part in gridStr.Split(new[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(part, gridLabel, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The pattern needs an X followed by digits, then a Y followed by digits. "X1Y2"
                // splits into "X1" and "Y2", and "X1aY2b" into "X1a" and "Y2b". A segment that
                // fails the pattern can only match by whole equality.
                var m = Regex.Match(part, @"^(X\d+\w*)(Y\d+\w*)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    if (string.Equals(m.Groups[1].Value, gridLabel, StringComparison.OrdinalIgnoreCase)) return true;
                    if (string.Equals(m.Groups[2].Value, gridLabel, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Area codes follow exactly the same segment rules as grid intersections.
        /// </summary>
        private static bool AreaCodeContains(string areaCode, string gridLabel) =>
            GridIntersectionContains(areaCode, gridLabel);
        /// <summary>
        /// This is the rewriting counterpart of GridIntersectionContains. It splits on '-' first
        /// and rejoins with '-', so the result keeps the original shape. For example, "X1Y2-X2Y2"
        /// with old "Y2" and new "Y3" gives "X1Y3-X2Y3".
        /// </summary>
        private static string ReplaceGridSegment(string gridStr, string oldLabel, string newLabel)
        {
            if (string.IsNullOrEmpty(gridStr)) return gridStr;
            var parts = gridStr.Split('-');
            for (int i = 0; i < parts.Length; i++)
            {
                // Inside a '/'-joined part, each sub-segment is compared whole, ignoring case.
                // Joined X/Y forms inside such a part are not split here.
                if (parts[i].Contains('/'))
                {
                    var sub = parts[i].Split('/');
                    for (int j = 0; j < sub.Length; j++)
                        if (string.Equals(sub[j], oldLabel, StringComparison.OrdinalIgnoreCase))
                            sub[j] = newLabel;
                    parts[i] = string.Join("/", sub);
                }
                else if (string.Equals(parts[i], oldLabel, StringComparison.OrdinalIgnoreCase))
                    parts[i] = newLabel;
                else
                {
                    // A part without '/' that does not equal the label is tried as a joined X/Y
                    // pair. Each half is replaced independently and the two are concatenated
                    // again.
                    var m = Regex.Match(parts[i], @"^(X\d+\w*)(Y\d+\w*)$", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        var x = m.Groups[1].Value; var y = m.Groups[2].Value;
                        if (string.Equals(x, oldLabel, StringComparison.OrdinalIgnoreCase)) x = newLabel;
                        if (string.Equals(y, oldLabel, StringComparison.OrdinalIgnoreCase)) y = newLabel;
                        parts[i] = x + y;
                    }
                }
            }
            return string.Join("-", parts);
        }

        /// <summary>
        /// Matches exactly and case-sensitively, on the whole value or on any '/'-separated
        /// segment. For example, stored "C1/C2" matches "C2" but not "C" or "c2". A null stored
        /// value never matches.
        /// </summary>
        private static bool MatchesTypeId(string storedTypeId, string typeId)
        {
            if (storedTypeId == null) return false;
            if (!storedTypeId.Contains('/')) return storedTypeId == typeId;
            return storedTypeId.Split('/').Any(s => s == typeId);
        }

        /// <summary>
        /// Layout項目への参照情報。
        /// </summary>
        public record LayoutRef(string Category, string Floor, string Position, object Item);
    }
}
