/*
 * Hit-testing for the layout canvas: each HitTest method walks one collection of layout items in
 * _data and returns the first item whose screen shape lies within HIT_THRESHOLD_PX of the point
 * (or contains it), else null. Plan and elevation views are tested separately: plan mostly checks
 * the selected floor and projects grid coordinates with WorldToScreen, while elevation places
 * items with GetElevationHorizCoord, GetFloorZ and ElevationToScreen. Most testers first call
 * PassesFilter, which reads the Type_ID and floor of any known item kind through GetItemTypeId and
 * GetItemFloor. The multi-selection methods change _selectedItems, raise MultiSelectionChanged and
 * repaint.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.UI
{
    public partial class LayoutCanvas : Drawable
    {
        // ------------------------------------------------------
        // Type 필터 판정
        // ------------------------------------------------------
        private bool PassesFilter(object item)
        {
            // With neither filter set every item passes, including kinds that GetItemTypeId and
            // GetItemFloor do not know.
            if (_filterTypeId == null && _filterFloor == null) return true;

            string itemType = GetItemTypeId(item);
            string itemFloor = GetItemFloor(item);

            bool pass = true;
            if (_filterTypeId != null)
            {
                // A composite Type_ID passes when any slash-separated part, once trimmed, equals
                // the filter exactly: "C1 / C2" passes for filter "C2" but not for "C". A null
                // itemType never equals the non-null filter, so it fails.
                if (itemType != null && itemType.Contains('/'))
                {
                    // '/'로 묶인 복합 Type_ID
                    pass = itemType.Split('/').Any(t => t.Trim() == _filterTypeId);
                }
                else
                {
                    // 단일 Type_ID: 정확 일치 비교.
                    pass = (itemType == _filterTypeId);
                }
            }
            // The floor filter is ANDed with the type result; an item whose floor is null fails
            // any floor filter.
            if (_filterFloor != null) pass &= (itemFloor == _filterFloor);
            return pass;
        }

        /// <summary>
        /// Returns null for kinds it does not list, such as beam loads and foundations, so those
        /// fail any type filter. A secondary beam with no spans yields an empty string rather than
        /// null.
        /// </summary>
        private static string GetItemTypeId(object item)
        {
            switch (item)
            {
                case LayoutColumn c: return c.Type_ID;
                case LayoutMainBeam b: return b.Type_ID;
                // 첫 Span의 Type_ID를 대표로 가짐
                case LayoutSecondaryBeam s: return s.Spans?.FirstOrDefault()?.Type_ID ?? "";
                case LayoutWall w: return w.Type_ID;
                case LayoutSlab sl: return sl.Type_ID;
                case LayoutBrace br: return br.Type_ID;
                case LayoutPost po: return po.Type_ID;
                case LayoutCantileverBeam cb: return cb.Type_ID;
                case LayoutCantileverSlab csl: return csl.Type_ID;
                default: return null;
            }
        }

        /// <summary>
        /// Unlike GetItemTypeId this also covers beam point and line loads, so loads can pass a
        /// floor-only filter.
        /// </summary>
        private static string GetItemFloor(object item)
        {
            switch (item)
            {
                case LayoutColumn c: return c.Floor;
                case LayoutMainBeam b: return b.Floor;
                case LayoutSecondaryBeam s: return s.Floor;
                case LayoutWall w: return w.Floor;
                case LayoutSlab sl: return sl.Floor;
                case LayoutBrace br: return br.Floor;
                case LayoutPost po: return po.Floor;
                case LayoutCantileverBeam cb: return cb.Floor;
                case LayoutCantileverSlab csl: return csl.Floor;
                case LayoutBeamPointLoad bpl: return bpl.Floor;
                case LayoutBeamLineLoad bll: return bll.Floor;
                default: return null;
            }
        }

        /// <summary>
        /// Skips void and null foundations and does not apply PassesFilter. Elevation tests
        /// containment in the rectangle from TryGetIsoElevationRect; plan tests distance to the
        /// intersection point.
        /// </summary>
        private object HitTestIsolatedFoundation(PointF sp)
        {
            // The elevation branch does not check the selected floor, so foundations of every
            // floor are candidates.
            if (_viewMode == ViewMode.Elevation)
            {
                foreach (var iso in _data.Layout_IsolatedFoundation ?? Enumerable.Empty<LayoutIsolatedFoundation>())
                {
                    if (iso == null || iso.Is_Void) continue;
                    if (TryGetIsoElevationRect(iso, out var rect) && rect.Contains(sp)) return iso;
                }
                return null;
            }
            foreach (var iso in _data.Layout_IsolatedFoundation ?? Enumerable.Empty<LayoutIsolatedFoundation>())
            {
                if (iso == null || iso.Is_Void) continue;
                if (!MatchesSelectedFloor(iso.Floor)) continue;
                // Foundations whose intersection cannot be parsed cannot be hit.
                if (!TryParseIntersectionActual(iso.Grid_Intersection, out double cx, out double cy)) continue;
                var sc = WorldToScreen(cx, cy);
                if (Distance(sp, sc) <= HIT_THRESHOLD_PX) return iso;
            }
            return null;
        }

        /// <summary>
        /// Skips void and null piles and does not apply PassesFilter. Elevation tests the pile
        /// line; plan tests only the tail of its arrow symbol.
        /// </summary>
        private object HitTestPile(PointF sp)
        {
            if (_viewMode == ViewMode.Elevation)
            {
                foreach (var p in _data.Layout_Pile ?? Enumerable.Empty<LayoutPile>())
                {
                    if (p == null || p.Is_Void) continue;
                    if (TryGetPileElevationLine(p, out var tipPt, out var topPt, out var halfPx))
                    {
                        // A pile hits near its shaft segment, or within max(halfPx,
                        // HIT_THRESHOLD_PX) of its tip, so a wide pile can be hit anywhere across
                        // its tip width.
                        if (DistanceToSegment(sp, tipPt, topPt) <= HIT_THRESHOLD_PX || Distance(sp, tipPt) <= Math.Max(halfPx, HIT_THRESHOLD_PX)) return p;
                    }
                }
                return null;
            }
            // Plan: spacing = clamp(150 × zoom × 1.4, 5, POINT_LOAD_ARROW_H), height = spacing × 1.2.
            var _pileArrowSpacing = (float)(150.0 * _zoom) * 1.4f;
            // Example: zoom 0.02 gives 150 × 0.02 × 1.4 = 4.2, which is clamped up to 5, so the
            // height is 6; large zooms are capped at POINT_LOAD_ARROW_H.
            _pileArrowSpacing = Math.Max(5f, Math.Min(_pileArrowSpacing, POINT_LOAD_ARROW_H));
            var _pileArrowHeight = _pileArrowSpacing * 1.2f;  // 화살표 꼬리의 X/Y 오프셋

            foreach (var pl in _data.Layout_Pile ?? Enumerable.Empty<LayoutPile>())
            {
                if (pl == null || pl.Is_Void) continue;
                if (!MatchesSelectedFloor(pl.Floor)) continue;
                if (TryParseIntersectionActual(pl.Grid_Intersection, out double x, out double y))
                {
                    var sc = WorldToScreen(x, y);
                    // The hit target sits away from the intersection by the arrow height on both
                    // screen axes, so clicking the intersection itself does not hit the pile
                    // unless the offset is within the threshold.
                    var arrowTail = new PointF(sc.X + _pileArrowHeight, sc.Y + _pileArrowHeight);
                    if (Distance(sp, arrowTail) <= HIT_THRESHOLD_PX) return pl;
                }
            }
            return null;
        }

        /// <summary>
        /// Plan hits a point at the column's intersection; elevation hits the vertical segment from
        /// the column's floor level up to the level of the floor above.
        /// </summary>
        private object HitTestColumn(PointF sp)
        {
            if (_viewMode == ViewMode.Plan)
            {
                foreach (var item in _data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                {
                    if (MatchesSelectedFloor(item.Floor) && PassesFilter(item) &&
                        TryParseIntersectionActual(item.Grid_Intersection, out double cx, out double cy))
                    {
                        var sc = WorldToScreen(cx, cy);
                        if (Distance(sp, sc) <= HIT_THRESHOLD_PX) return item;
                    }
                }
            }
            else
            {
                foreach (var item in _data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                {
                    if (!PassesFilter(item)) continue;
                    // Elevation uses TryParseIntersection and the elevation frame instead of the
                    // selected floor, so columns of every floor in the frame are candidates.
                    if (TryParseIntersection(item.Grid_Intersection, out double ix, out double iy) && IsInElevationFrame(ix, iy))
                    {
                        double hc = GetElevationHorizCoord(ix, iy);
                        double zBot = GetFloorZ(item.Floor);
                        // The top comes from GetUpperFloor, so a column spans exactly one storey
                        // in elevation.
                        double zTop = GetFloorZ(GetUpperFloor(item.Floor));
                        var pBot = ElevationToScreen(hc, zBot);
                        var pTop = ElevationToScreen(hc, zTop);

                        if (DistanceToSegment(sp, pBot, pTop) <= HIT_THRESHOLD_PX) return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A main beam is a segment: between offset node positions in plan, or at its floor level
        /// between its two horizontal coordinates in elevation.
        /// </summary>
        private object HitTestMainBeam(PointF sp)
        {
            foreach (var item in _data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
            {
                if (!PassesFilter(item)) continue;
                if (TryParseIntersection(item.Start_Grid, out double sx, out double sy) &&
                    TryParseIntersection(item.End_Grid, out double ex, out double ey))
                {
                    PointF p1, p2;
                    if (_viewMode == ViewMode.Plan)
                    {
                        if (!MatchesSelectedFloor(item.Floor)) continue;
                        // Node offsets are applied only in plan, after parsing, so both endpoints
                        // move with their shifted nodes.
                        ApplyNodeOffset(item.Start_Grid, ref sx, ref sy);
                        ApplyNodeOffset(item.End_Grid, ref ex, ref ey);
                        p1 = WorldToScreen(sx, sy); p2 = WorldToScreen(ex, ey);
                    }
                    else
                    {
                        if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) continue;
                        double start1 = GetElevationHorizCoord(sx, sy);
                        double start2 = GetElevationHorizCoord(ex, ey);
                        // A beam with an endpoint that has no horizontal coordinate in this
                        // elevation is skipped.
                        if (double.IsNaN(start1) || double.IsNaN(start2)) continue;
                        double z = GetFloorZ(item.Floor);
                        p1 = ElevationToScreen(start1, z);
                        p2 = ElevationToScreen(start2, z);
                    }
                    if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// A wall is a segment in plan, but in elevation a filled rectangle spanning its two
        /// horizontal coordinates and its storey height.
        /// </summary>
        private object HitTestWall(PointF sp)
        {
            foreach (var item in _data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
            {
                if (!PassesFilter(item)) continue;
                if (TryParseIntersection(item.Start_Grid, out double sx, out double sy) &&
                    TryParseIntersection(item.End_Grid, out double ex, out double ey))
                {
                    if (_viewMode == ViewMode.Plan)
                    {
                        if (!MatchesSelectedFloor(item.Floor)) continue;
                        ApplyNodeOffset(item.Start_Grid, ref sx, ref sy);
                        ApplyNodeOffset(item.End_Grid, ref ex, ref ey);
                        PointF p1 = WorldToScreen(sx, sy), p2 = WorldToScreen(ex, ey);
                        if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return item;
                    }
                    else
                    {
                        if (IsInElevationFrame(sx, sy) && IsInElevationFrame(ex, ey))
                        {
                            double hc1 = GetElevationHorizCoord(sx, sy);
                            double hc2 = GetElevationHorizCoord(ex, ey);
                            double zBot = GetFloorZ(item.Floor);
                            double zTop = GetFloorZ(GetUpperFloor(item.Floor));
                            // Min and Max make the rectangle valid for either endpoint order and
                            // either screen-axis direction: endpoints at 3000 and 0 still give a
                            // left edge at 0 and a positive width.
                            PointF pBL = ElevationToScreen(Math.Min(hc1, hc2), zTop);
                            PointF pTR = ElevationToScreen(Math.Max(hc1, hc2), zBot);
                            var rect = new RectangleF(
                                Math.Min(pBL.X, pTR.X), Math.Min(pBL.Y, pTR.Y),
                                Math.Abs(pTR.X - pBL.X), Math.Abs(pTR.Y - pBL.Y));
                            if (rect.Contains(sp)) return item;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// "Slab" selects slabs; any other category string selects secondary beams. The first item
        /// whose area contains the point wins.
        /// </summary>
        private object HitTestArea(PointF sp, string category)
        {
            // Slab 또는 SecondaryBeam 영역 히트 테스트
            IEnumerable<object> items = category == "Slab"
                ? (IEnumerable<object>)(_data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>()).Cast<object>()
                : (IEnumerable<object>)(_data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>()).Cast<object>();

            foreach (var item in items)
            {
                if (!PassesFilter(item)) continue;
                // The cast is sound because items holds only slabs or secondary beams.
                string floor = item is LayoutSlab sl ? sl.Floor : ((LayoutSecondaryBeam)item).Floor;
                string code = item is LayoutSlab sl2 ? sl2.Area_Code : ((LayoutSecondaryBeam)item).Area_Code;
                if (!MatchesSelectedFloor(floor)) continue;

                // The resolved quad is only tried after the area code parses; an unparseable code
                // means the item cannot be hit.
                if (TryParseAreaCode(code, out double x1, out double y1, out double x2, out double y2))
                {
                    // 실제 영역 quad 가 해석되면 PointInQuad 로 판정,
                    // 해석되지 않으면 격자 좌표 기준 bbox 로 판정한다.
                    if (TryGetAreaQuadActual(code, out var q))
                    {
                        if (PointInQuad(sp, QuadToScreen(q))) return item;
                    }
                    else
                    {
                        // Fallback box from the grid corners, normalized so it works for any
                        // corner order and for axis flips in WorldToScreen.
                        var tl = WorldToScreen(Math.Min(x1, x2), Math.Min(y1, y2));
                        var br = WorldToScreen(Math.Max(x1, x2), Math.Max(y1, y2));
                        var rect = new RectangleF(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y),
                            Math.Abs(br.X - tl.X), Math.Abs(br.Y - tl.Y));
                        if (rect.Contains(sp)) return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Posts are points: in plan at the offset node plus Position_X and Position_Y, in
        /// elevation at the node's horizontal coordinate and floor level.
        /// </summary>
        private object HitTestPost(PointF sp)
        {
            foreach (var item in _data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
            {
                if (!PassesFilter(item)) continue;
                // The floor check applies only in plan; elevation tests posts of every floor
                // without an elevation frame check, skipping only those with no horizontal
                // coordinate.
                if (_viewMode == ViewMode.Plan && !MatchesSelectedFloor(item.Floor)) continue;

                if (TryParseIntersection(item.Grid_Intersection, out double nx, out double ny))
                {
                    PointF sc;
                    if (_viewMode == ViewMode.Plan)
                    {
                        ApplyNodeOffset(item.Grid_Intersection, ref nx, ref ny);
                        sc = WorldToScreen(nx + item.Position_X, ny + item.Position_Y);
                    }
                    else
                    {
                        double hc = GetElevationHorizCoord(nx, ny);
                        if (double.IsNaN(hc)) continue;
                        double yz = GetFloorZ(item.Floor);
                        sc = ElevationToScreen(hc, yz);
                    }
                    if (Distance(sp, sc) <= HIT_THRESHOLD_PX) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// A brace is a segment: between offset nodes in plan, and in elevation a diagonal rising
        /// from its start at its floor level to its end at the floor above.
        /// </summary>
        private object HitTestBrace(PointF sp)
        {
            foreach (var item in _data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
            {
                if (!PassesFilter(item)) continue;
                if (TryParseIntersection(item.Start_Grid, out double sx, out double sy) &&
                    TryParseIntersection(item.End_Grid, out double ex, out double ey))
                {
                    PointF p1, p2;
                    if (_viewMode == ViewMode.Plan)
                    {
                        if (!MatchesSelectedFloor(item.Floor)) continue;
                        ApplyNodeOffset(item.Start_Grid, ref sx, ref sy);
                        ApplyNodeOffset(item.End_Grid, ref ex, ref ey);
                        p1 = WorldToScreen(sx, sy);
                        p2 = WorldToScreen(ex, ey);
                    }
                    else
                    {
                        if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) continue;
                        double h1 = GetElevationHorizCoord(sx, sy);
                        double h2 = GetElevationHorizCoord(ex, ey);
                        if (double.IsNaN(h1) || double.IsNaN(h2)) continue;
                        double zBot = GetFloorZ(item.Floor);
                        double zTop = GetFloorZ(GetUpperFloor(item.Floor));
                        // Start is paired with the lower level and end with the upper, so braces
                        // are always drawn rising from start to end.
                        p1 = ElevationToScreen(h1, zBot);
                        p2 = ElevationToScreen(h2, zTop);
                    }
                    if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Cantilever beams are tested by Type: in elevation only "Beam"; in plan "BeamNose" as a
        /// shifted grid line and every other type as a point at its base intersection.
        /// </summary>
        private object HitTestCantileverBeam(PointF sp)
        {
            foreach (var item in _data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
            {
                if (!PassesFilter(item)) continue;

                if (_viewMode == ViewMode.Elevation)
                {
                    if (item.Type != "Beam") continue;
                    // Example: selected grid "X2" gives axis "X", so a beam whose Direction starts
                    // with X (case-insensitive) runs along the view direction and is skipped; no
                    // selected grid gives axis "Y".
                    string axis = (!string.IsNullOrEmpty(_selectedGrid) && _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase)) ? "X" : "Y";
                    if (!string.IsNullOrEmpty(item.Direction) && item.Direction.StartsWith(axis, StringComparison.OrdinalIgnoreCase)) continue; // 선택 축과 같은 방향이면 제외
                    if (!TryParseIntersection(item.Base_Grid, out double bx, out double by) || !IsInElevationFrame(bx, by)) continue; // 배치 불가 시 힛 테스트 제외

                    double hc1 = GetElevationHorizCoord(bx, by);
                    // The free end's horizontal coordinate comes from the base point, direction
                    // and length, so the segment lies at the beam's floor level.
                    double hc2 = GetElevationHorizCoordFromDirection(bx, by, item.Direction, item.Length);
                    double z = GetFloorZ(item.Floor);
                    PointF p1 = ElevationToScreen(hc1, z);
                    PointF p2 = ElevationToScreen(hc2, z);
                    if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return item;
                }
                else
                {
                    if (!MatchesSelectedFloor(item.Floor)) continue;

                    if (item.Type == "BeamNose")
                    {
                        if (!TryParseBaseGridLine(item.Base_Grid, out double x1, out double y1, out double x2, out double y2)) continue;
                        ApplyNodeOffsetBaseGridLine(item.Base_Grid, ref x1, ref y1, ref x2, ref y2);
                        
                        // Both ends of the node-offset base grid line move by the same tip offset,
                        // so the hit segment stays parallel to the grid line.
                        var (dx, dy) = GetBeamNoseTipOffset(item);
                        var p1 = WorldToScreen(x1 + dx, y1 + dy);
                        var p2 = WorldToScreen(x2 + dx, y2 + dy);
                        
                        if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return item;
                    }
                    else // 그 외: 기준 교점으로 판정
                    {
                        // Other types use the base intersection without node offsets.
                        if (!TryParseIntersectionActual(item.Base_Grid, out double baseX, out double baseY)) continue;
                        var sc = WorldToScreen(baseX, baseY);
                        if (Distance(sp, sc) <= HIT_THRESHOLD_PX) return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A cantilever slab hits only near the diagonal from its first to its fourth corner, not
        /// anywhere inside its area. The quad corners are built once per call and shared by all
        /// slabs.
        /// </summary>
        private object HitTestCantileverSlab(PointF sp)
        {
            // 해석된 quad 꼭짓점 우선 (없으면 Base_Grid 좌표로 폴백).
            var pcQuads = BuildCantileverQuadCorners();
            foreach (var item in _data.Layout_CantileverSlab ?? Enumerable.Empty<LayoutCantileverSlab>())
            {
                if (!PassesFilter(item) || !MatchesSelectedFloor(item.Floor)) continue;

                // pcQuads may be null or lack this slab; then the parsed Base_Grid corners give
                // the diagonal, and if that also fails the slab cannot be hit.
                if (pcQuads != null && pcQuads.TryGetValue(item, out var qc))
                {
                    var tl = WorldToScreen(qc[0].Item1, qc[0].Item2);
                    var br = WorldToScreen(qc[3].Item1, qc[3].Item2);
                    if (DistanceToSegment(sp, tl, br) <= HIT_THRESHOLD_PX) return item;
                }
                else if (TryParseAreaCode(item.Base_Grid, out double x1, out double y1, out double x2, out double y2))
                {
                    var tl = WorldToScreen(x1, y1);
                    var br = WorldToScreen(x2, y2);
                    if (DistanceToSegment(sp, tl, br) <= HIT_THRESHOLD_PX) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Each mutation raises MultiSelectionChanged before Invalidate, so listeners see the new
        /// set before the repaint.
        /// </summary>
        public void AddToMultiSelection(object item)
        {
            _selectedItems.Add(item);
            MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        public void RemoveFromMultiSelection(object item)
        {
            // Removing raises the event and repaints whether or not the item was selected.
            _selectedItems.Remove(item);
            MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        public void ClearMultiSelection()
        {
            // Clearing always notifies and repaints, even when the selection was already empty.
            _selectedItems.Clear();
            MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }
    }
}
