/*
 * Draws the structural members of the plan view and hit-tests tertiary beams and their placement
 * slots. Members covered are tertiary beams inside secondary-beam strips, direction hatches,
 * walls, braces, slabs, posts and cantilever beams. Each member method skips other floors, turns
 * grid strings or area quads into world coordinates, and maps them to screen with WorldToScreen or
 * QuadToScreen. Pens are chosen from _selectedItem, _selectedItems, the member's Is_Void flag and,
 * for all but tertiary beams, PassesFilter. Labels appear only above a _zoom threshold. Pens,
 * brushes and fonts are created on each call and disposed when the method returns.
 */
#nullable enable
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using G = DalviZo.Core.MB_GridGeometry;

namespace DalviZo.UI
{
    /// <summary>
    /// 평면도 캔버스 - 구조 평면도 표현
    /// </summary>
    public partial class LayoutCanvas : Drawable
    {
        #region 小柱梁排布绘制

        /// <summary>
        /// Draws tertiary beams as evenly spaced division lines across the strip quad of their
        /// parent beam. Each beam gets type labels beside its lines and slab labels in the bays
        /// between them. In TertiaryBeam mode it also shades the auto-placement target strip
        /// (_tbTargetParent, _tbTargetSpan).
        /// </summary>
        private void DrawPlanTertiaryBeams(Graphics g)
        {
            // Both sources are checked with null-conditionals, so a missing _data still lets the
            // target highlight draw when a target parent is set.
            if (_data?.Layout_TertiaryBeam == null && _tbTargetParent == null) return;

            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            // 自动模式目标条带高亮
            if (_selectedCategory == "TertiaryBeam" && _tbTargetParent != null && MatchesSelectedFloor(_tbTargetParent.Floor)
                && TryGetTertiaryStripQuad(_tbTargetParent, _tbTargetSpan, out var targetQuad))
            {
                // The translucent target fill and outline are painted before the beams, so
                // existing beam lines lie on top of the highlight.
                var qs = QuadToScreen(targetQuad);
                using var targetFill = new SolidBrush(new Eto.Drawing.Color(0f, 0.6f, 1f, 0.12f));
                using var targetPen = new Pen(new Eto.Drawing.Color(0f, 0.6f, 1f, 0.7f), 1.2f);
                FillQuad(g, targetFill, qs);
                DrawQuadOutline(g, targetPen, qs);
            }

            foreach (var tb in _data?.Layout_TertiaryBeam ?? Enumerable.Empty<LayoutTertiaryBeam>())
            {
                if (tb == null || !MatchesSelectedFloor(tb.Floor)) continue;
                // A beam whose parent cannot be resolved, or whose span index yields no strip
                // quad, is silently not drawn.
                var parent = ResolveTbParent(tb);
                if (parent == null || !TryGetTertiaryStripQuad(parent, tb.Parent_Span_Index, out var quad)) continue;

                bool selected = tb == _selectedItem;
                bool isVoid = tb.Is_Void;
                // Division is clamped to at least 1, so a beam with Division 0 or a negative value
                // still draws one centre line.
                int div = Math.Max(1, tb.Division);
                // Only a Direction of "Y", compared case-insensitively, selects the Y layout; null
                // or any other value falls back to the X layout.
                bool isY = tb.Direction?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true;


                // A selected beam also gets an orange-red outline around its whole strip quad, not
                // only around its lines.
                if (selected)
                {
                    using var selFill = new Pen(Colors.OrangeRed, 1.2f);
                    DrawQuadOutline(g, selFill, QuadToScreen(quad));
                }

                // Colour priority is selected over void over normal, so a selected void beam draws
                // solid orange-red rather than grey.
                using var pen = new Pen(
                    selected ? Colors.OrangeRed :
                    isVoid ? new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.6f) :
                    new Eto.Drawing.Color(0.3f, 0.3f, 0.3f, 1f),
                    selected ? 1.6f : 1.1f);
                if (isVoid && !selected) pen.DashStyle = DashStyles.Dash;

                // 分隔线及其编号标签（标签沿方向偏移）
                string[] divIdTexts = tb.Spans?.Select(s => s.Type_ID ?? "").ToArray() ?? [];
                // divIdTexts holds one Type_ID per span; a null Spans list gives an empty array
                // and a null Type_ID gives "", so those lines go unlabelled.
                for (int i = 1; i <= div; i++)
                {
                    // The fraction t = i/(div+1) keeps lines strictly inside the strip. For div =
                    // 3, t is 0.25, 0.5 and 0.75, and no line ever lies on an edge.
                    double t = (double)i / (div + 1);
                    // For Y the line runs at fixed first quad coordinate t from 0 to 1 along the
                    // second; for X the roles of the two coordinates swap.
                    var sp = isY ? QuadPointToScreen(quad, t, 0) : QuadPointToScreen(quad, 0, t);
                    var ep = isY ? QuadPointToScreen(quad, t, 1) : QuadPointToScreen(quad, 1, t);
                    g.DrawLine(pen, sp, ep);

                    if (_zoom > 0.0003)
                    {
                        // Line i takes the label at index i-1. Lines beyond the array length get
                        // no label, and labels that are blank after trimming are skipped.
                        var dt = (i - 1) < divIdTexts.Length ? divIdTexts[i - 1].Trim() : "";
                        if (!string.IsNullOrEmpty(dt))
                        {
                            // The label sits 30% along the line and is shifted 14 px sideways
                            // (left for Y, up for X); void beams get a ⌀ prefix.
                            var lp = isY ? QuadPointToScreen(quad, t, 0.3) : QuadPointToScreen(quad, 0.3, t);
                            if (isY) lp.X -= 14f; else lp.Y -= 14f;
                            DrawLabelCentered(g, font, isVoid ? Colors.Silver : Colors.DarkGray, lp, isVoid ? $"⌀ {dt}" : dt);
                        }
                    }
                }

                if (_zoom > 0.0003)
                {
                    // Slab labels come from the spans including the trailing one, ordered by
                    // Span_Index; the loop expects div+1 entries, one per bay.
                    var slabIdTexts = (tb.GetSpansWithTrailing()
                        .OrderBy(s => s.Span_Index)
                        .Select(s => s.Slab_Type_ID ?? "")
                        .ToArray());
                    for (int i = 0; i <= div; i++)
                    {
                        string st = i < slabIdTexts.Length ? slabIdTexts[i].Trim() : "";
                        if (string.IsNullOrEmpty(st)) continue;
                        // Bay centres: mid = (2i+1)/(2(div+1)). For div = 3 this gives 0.125,
                        // 0.375, 0.625 and 0.875, the middles of the four bays.
                        double mid = (2 * i + 1.0) / (2.0 * (div + 1));
                        // Placed 70% along the strip, so slab labels stay apart from the division
                        // labels drawn at 30%.
                        var lp = isY ? QuadPointToScreen(quad, mid, 0.7) : QuadPointToScreen(quad, 0.7, mid);
                        DrawLabelCentered(g, font, isVoid ? Colors.Silver : Colors.SlateBlue, lp, isVoid ? $"⌀ {st}" : st);
                    }
                }
            }
        }

        #endregion

        #region 小柱梁点击

        /// <summary>
        /// Hit-tests a screen point in plan view only. Existing tertiary beams are checked first
        /// and returned directly. Otherwise the first empty strip slot of a secondary beam that
        /// contains the point is returned as a TertiaryPlacementHit, and null is returned when
        /// nothing matches.
        /// </summary>
        private object? HitTestTertiaryBeam(PointF sp)
        {
            if (_viewMode != ViewMode.Plan) return null;
            foreach (var tb in _data.Layout_TertiaryBeam ?? Enumerable.Empty<LayoutTertiaryBeam>())
            {
                if (tb == null || !MatchesSelectedFloor(tb.Floor)) continue;
                var parent = ResolveTbParent(tb);
                if (parent == null || !TryGetTertiaryStripQuad(parent, tb.Parent_Span_Index, out var quad)) continue;
                if (PointInQuad(sp, QuadToScreen(quad))) return tb;
            }
            // 放置预览：遍历次梁的所有槽位检测点击。
            foreach (var parent in _data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
            {
                // Void parents and parents on other floors offer no placement slots.
                if (parent == null || parent.Is_Void || !MatchesSelectedFloor(parent.Floor)) continue;
                bool hasSpans = parent.Spans != null && parent.Spans.Count > 0;
                // Slot count: with spans present it is Spans.Count + 1 (2 spans give 3 slots),
                // otherwise max(1, Division). Slots are numbered from 1, the same index
                // TryGetTertiaryStripQuad receives as Parent_Span_Index.
                int div = hasSpans ? parent.Spans!.Count : Math.Max(1, parent.Division);
                int slotCount = hasSpans ? div + 1 : div;
                for (int i = 1; i <= slotCount; i++)
                {
                    if (!TryGetTertiaryStripQuad(parent, i, out var quad)) continue;
                    // The first slot containing the point wins, so where quads overlap the
                    // lower-numbered slot takes the click.
                    if (PointInQuad(sp, QuadToScreen(quad))) return new TertiaryPlacementHit(parent, i);
                }
            }
            return null;
        }

        #endregion

        #region 区域填充

        /// <summary>
        /// Draws division evenly spaced direction lines and an outline over an area. It uses the
        /// quad when one is given and otherwise the axis-aligned rectangle spanned by the two world
        /// corners. A filtered area draws only a faint outline; a voided area turns grey unless it
        /// is selected.
        /// </summary>
        private void DrawAreaHatch(Graphics g, double x1, double y1, double x2, double y2, bool selected, string direction, int division, bool filtered = false, bool voided = false, G.GridQuad? quad = null)
        {
            // 방향선 해치: 영역을 따라 division개의 선을 균등하게 그린다. quad가 있으면 사변형 기준, 없으면 사각형 기준.
            if (quad != null)
            {
                var qs = QuadToScreen(quad.Value);
                if (filtered) { using var fp = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f); DrawQuadOutline(g, fp, qs); }
                else
                {
                    bool isVd = voided && !selected;
                    using var lp = new Eto.Drawing.Pen(
                        selected ? Eto.Drawing.Colors.OrangeRed : isVd ? new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f) : new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1f),
                        0.5f);
                    int d = Math.Max(1, division);
                    bool isY = direction?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
                    // Lines sit at t = i/(d+1) for i = 1..d. SpanLineAtU is used for Y and
                    // SpanLineAtV otherwise, each returning world endpoint tuples that are
                    // converted to screen here.
                    for (int i = 1; i < d + 1; i++)
                    {
                        double t = (double)i / (d + 1);
                        var (a, c) = isY ? quad.Value.SpanLineAtU(t) : quad.Value.SpanLineAtV(t);
                        g.DrawLine(lp, WorldToScreen(a.Item1, a.Item2), WorldToScreen(c.Item1, c.Item2));
                    }
                    using var op = new Eto.Drawing.Pen(selected ? Eto.Drawing.Colors.OrangeRed : isVd ? new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f) : Eto.Drawing.Colors.DimGray, 0.8f);
                    DrawQuadOutline(g, op, qs);
                }
            }
            else
            {
                // Min/Max on the corners and Min/Abs on the screen points give a rectangle with
                // nonnegative size whatever order the corners arrive in.
                var lt = WorldToScreen(Math.Min(x1, x2), Math.Max(y1, y2));
                var rb = WorldToScreen(Math.Max(x1, x2), Math.Min(y1, y2));
                var rect = new RectangleF(Math.Min(lt.X, rb.X), Math.Min(lt.Y, rb.Y), Math.Abs(rb.X - lt.X), Math.Abs(rb.Y - lt.Y));

                // A filtered area draws only its faint border and returns early without hatch
                // lines.
                if (filtered)
                {
                    using var fillPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.5f);
                    using var borderPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f);
                    g.DrawRectangle(borderPen, rect);
                    return;
                }

                bool isV = voided && !selected;

                using var fillPen2 = new Pen(selected ? Eto.Drawing.Colors.OrangeRed : isV ? new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f) : new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1f), 0.5f);
                int div = Math.Max(1, division);
                if (direction?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // Y direction draws vertical lines at Left + Width*i/(div+1); for a width of
                    // 100 and div = 1 that is one line at Left + 50.
                    for (int i = 1; i < div + 1; i++)
                    {
                        float x = rect.Left + (rect.Width * i / (div + 1));
                        g.DrawLine(fillPen2, x, rect.Top, x, rect.Bottom);
                    }
                }
                else
                {
                    for (int i = 1; i < div + 1; i++)
                    {
                        float y = rect.Top + (rect.Height * i / (div + 1));
                        g.DrawLine(fillPen2, rect.Left, y, rect.Right, y);
                    }
                }

                using var borderPen2 = new Pen(selected ? Eto.Drawing.Colors.OrangeRed : isV ? new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f) : Eto.Drawing.Colors.DimGray, 0.8f);
                g.DrawRectangle(borderPen2, rect);
            }
        }

        #endregion

        #region 벽체/브레이스绘制

        /// <summary>
        /// Draws walls as dotted lines between two grid intersections, with a type label a third of
        /// the way along. When the Wall category is active the normal pen becomes darker and
        /// thicker.
        /// </summary>
        private void DrawPlanWalls(Graphics g)
        {
            // 平时为淡色点线，选中该类别时加深加粗。
            bool catActive = _selectedCategory == "Wall";
            using var normalPen = new Pen(catActive ? new Eto.Drawing.Color(0.5f, 0.3f, 0.1f, 1f) : new Eto.Drawing.Color(0.75f, 0.72f, 0.68f, 1f),
                catActive ? 3f : 1f) { DashStyle = DashStyles.Dot };
            using var selectedPen = new Pen(Colors.OrangeRed, 4f) { DashStyle = DashStyles.Dot };
            using var multiPen = new Pen(new Eto.Drawing.Color(0f, 0.8f, 0.9f, 1f), 3f) { DashStyle = DashStyles.Dot };
            using var ghostPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 1f) { DashStyle = DashStyles.Dot };
            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            foreach (var w in _data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
            {
                // A wall is skipped entirely if it is on another floor or either grid intersection
                // fails to parse.
                if (!MatchesSelectedFloor(w.Floor) || !TryParseIntersectionActual(w.Start_Grid, out double sx, out double sy) ||
                    !TryParseIntersectionActual(w.End_Grid, out double ex, out double ey)) continue;

                var spt = WorldToScreen(sx, sy);
                var ept = WorldToScreen(ex, ey);

                // Walls that fail the filter are drawn as ghost lines with no label and no
                // selection styling.
                if (!PassesFilter(w))
                {
                    g.DrawLine(ghostPen, spt, ept);
                    continue;
                }

                bool isSel = w == _selectedItem;
                bool isV = w.Is_Void;
                g.DrawLine(isSel ? selectedPen : isV ? ghostPen : normalPen, spt, ept);
                // The cyan multi-selection line is drawn over the ordinary line rather than
                // replacing it.
                if (_selectedItems.Contains(w))
                    g.DrawLine(multiPen, spt, ept);

                // 墙体编号标签
                if (_zoom > 0.0005 && !string.IsNullOrEmpty(w.Type_ID))
                {
                    // Walls put labels at one third and braces at two thirds, so a wall and a
                    // brace on the same grid pair are labelled at different points.
                    var labelPos = LabelAlong(spt, ept, 0.33f, 14f);
                    DrawLabelCentered(g, font, isV ? Colors.Silver : new Eto.Drawing.Color(0.5f, 0.3f, 0.1f, 1f), labelPos, w.Type_ID);
                }
            }
        }

        /// <summary>
        /// Draws braces as dashed lines between two grid intersections. A double-type brace adds
        /// the crossing diagonal of the same bounding box, forming an X.
        /// </summary>
        private void DrawPlanBraces(Graphics g)
        {
            // 平时为淡紫色虚线，选中该类别时加深加粗。
            bool catActive = _selectedCategory == "Brace";
            using var normalPen = new Pen(catActive ? new Eto.Drawing.Color(0.6f, 0.2f, 0.6f, 1f) : new Eto.Drawing.Color(0.78f, 0.72f, 0.78f, 1f),
                catActive ? 1.5f : 0.7f) { DashStyle = DashStyles.Dash };
            using var selectedPen = new Pen(Colors.OrangeRed, 2f) { DashStyle = DashStyles.Dash };
            using var multiPen = new Pen(new Eto.Drawing.Color(0f, 0.8f, 0.9f, 1f), 3f) { DashStyle = DashStyles.Dash };
            using var ghostPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.7f) { DashStyle = DashStyles.Dash };
            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            foreach (var b in _data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
            {
                if (!MatchesSelectedFloor(b.Floor) || !TryParseIntersectionActual(b.Start_Grid, out double sx, out double sy) ||
                    !TryParseIntersectionActual(b.End_Grid, out double ex, out double ey)) continue;

                var spt = WorldToScreen(sx, sy);
                var ept = WorldToScreen(ex, ey);
                bool passes = PassesFilter(b);
                bool isDouble = LayoutBraceHelper.IsDouble(b.Type);

                if (!passes)
                {
                    g.DrawLine(ghostPen, spt, ept);
                    // The second diagonal joins (start X, end Y) to (end X, start Y), the opposite
                    // corners of the box spanned by the two points.
                    if (isDouble) g.DrawLine(ghostPen, new PointF(spt.X, ept.Y), new PointF(ept.X, spt.Y));
                    continue;
                }

                bool isSel = b == _selectedItem;
                bool isV = b.Is_Void;
                var pen = isSel ? selectedPen : isV ? ghostPen : normalPen;
                g.DrawLine(pen, spt, ept);
                if (isDouble) g.DrawLine(pen, new PointF(spt.X, ept.Y), new PointF(ept.X, spt.Y));
                // The multi-selection overlay covers only the primary diagonal, even for double
                // braces.
                if (_selectedItems.Contains(b))
                    g.DrawLine(multiPen, spt, ept);

                // 斜撑编号标签（起止点连线约 ⅔ 处）
                if (_zoom > 0.0005 && !string.IsNullOrEmpty(b.Type_ID))
                {
                    var labelPos = LabelAlong(spt, ept, 0.66f, 14f);
                    DrawLabelCentered(g, font, isV ? Colors.Silver : new Eto.Drawing.Color(0.5f, 0.1f, 0.5f, 1f), labelPos, b.Type_ID);
                }
            }
        }

        #endregion

        #region 슬래브/柱/캔틸레버绘制

        /// <summary>
        /// Draws slabs as filled areas with an outline and a centred type label. A quad from the
        /// area code is used when available, otherwise an axis-aligned rectangle.
        /// </summary>
        private void DrawPlanSlabs(Graphics g)
        {
            using var normalFill = new SolidBrush(new Eto.Drawing.Color(0.9f, 0.95f, 1f, 0.5f));
            using var selectedFill = new SolidBrush(new Eto.Drawing.Color(1f, 0.8f, 0.6f, 0.4f));
            using var ghostFill = new SolidBrush(new Eto.Drawing.Color(0.8f, 0.8f, 0.8f, 0.3f));
            using var normalPen = new Pen(Colors.SlateGray, 0.5f);
            using var ghostPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.5f);
            using var multiPen = new Pen(new Eto.Drawing.Color(0f, 0.8f, 0.9f, 1f), 3f);
            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            foreach (var s in _data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
            {
                // TryParseAreaCode must succeed even when the quad path is taken, so a slab whose
                // code fails it is never drawn.
                if (!MatchesSelectedFloor(s.Floor) || !TryParseAreaCode(s.Area_Code, out double x1, out double y1, out double x2, out double y2)) continue;

                // 사변형 영역을 얻으면 사변형 기준으로 그린다.
                if (TryGetAreaQuadActual(s.Area_Code, out var uq))
                {
                    var qs = QuadToScreen(uq);
                    if (!PassesFilter(s)) { FillQuad(g, ghostFill, qs); DrawQuadOutline(g, ghostPen, qs); continue; }
                    bool isSel = s == _selectedItem;
                    bool isV = s.Is_Void;
                    FillQuad(g, isSel ? selectedFill : isV ? ghostFill : normalFill, qs);
                    // A selected void slab uses the selected fill and the normal outline; only an
                    // unselected void slab gets the ghost outline.
                    DrawQuadOutline(g, isV && !isSel ? ghostPen : normalPen, qs);
                    if (_selectedItems.Contains(s))
                        DrawQuadOutline(g, multiPen, qs);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(s.Type_ID))
                        DrawLabelCentered(g, font, isV ? Colors.Silver : Colors.SlateGray, QuadPointToScreen(uq, 0.5, 0.5), s.Type_ID);
                    continue;
                }

                var lt = WorldToScreen(Math.Min(x1, x2), Math.Max(y1, y2));
                var rb = WorldToScreen(Math.Max(x1, x2), Math.Min(y1, y2));
                var rect = new RectangleF(Math.Min(lt.X, rb.X), Math.Min(lt.Y, rb.Y), Math.Abs(rb.X - lt.X), Math.Abs(rb.Y - lt.Y));

                if (!PassesFilter(s))
                {
                    g.FillRectangle(ghostFill, rect);
                    g.DrawRectangle(ghostPen, rect);
                    continue;
                }

                bool isSelR = s == _selectedItem;
                bool isVoid = s.Is_Void;
                g.FillRectangle(isSelR ? selectedFill : isVoid ? ghostFill : normalFill, rect);
                g.DrawRectangle(isVoid && !isSelR ? ghostPen : normalPen, rect);
                if (_selectedItems.Contains(s))
                    g.DrawRectangle(multiPen, rect);

                // 슬래브编号标签（中心）
                if (_zoom > 0.0005 && !string.IsNullOrEmpty(s.Type_ID))
                {
                    var center = new PointF(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
                    DrawLabelCentered(g, font, isVoid ? Colors.Silver : Colors.SlateGray, center, s.Type_ID);
                }
            }
        }

        /// <summary>
        /// Draws posts as squares centred on a grid intersection plus a per-post offset, with the
        /// type label to the right.
        /// </summary>
        private void DrawPlanPosts(Graphics g)
        {
            using var normalPen = new Pen(Colors.SlateBlue, 1f);
            using var selectedPen = new Pen(Colors.OrangeRed, 2f);
            using var multiPen = new Pen(new Eto.Drawing.Color(0f, 0.8f, 0.9f, 1f), 3f);
            using var ghostPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 0.7f);
            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            // 标记大小随缩放变化，限制在 2~8 像素之间。
            float size = Math.Max(2f, (float)(80.0 * _zoom));
            // size is a half-width: at _zoom 0.05 it is 80*0.05 = 4, giving an 8 px square; the
            // clamp holds squares between 4 and 16 px across.
            size = Math.Min(size, 8f);  // 上限不超过 8 像素

            foreach (var p in _data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
            {
                if (!MatchesSelectedFloor(p.Floor) || !TryParseIntersectionActual(p.Grid_Intersection, out double gx, out double gy)) continue;
                // Position_X and Position_Y are added in world units before conversion, so the
                // offset scales with zoom.
                var pos = WorldToScreen(gx + p.Position_X, gy + p.Position_Y);

                if (!PassesFilter(p))
                {
                    g.DrawRectangle(ghostPen, pos.X - size, pos.Y - size, size * 2, size * 2);
                    continue;
                }

                bool isSel = p == _selectedItem;
                bool isV = p.Is_Void;
                g.DrawRectangle(isSel ? selectedPen : isV ? ghostPen : normalPen, pos.X - size, pos.Y - size, size * 2, size * 2);
                if (_selectedItems.Contains(p))
                    g.DrawRectangle(multiPen, pos.X - size - 2, pos.Y - size - 2, (size + 2) * 2, (size + 2) * 2);

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(p.Type_ID))
                    g.DrawText(font, isV ? Colors.Silver : Colors.SlateBlue, pos.X + size + 2, pos.Y - 6, p.Type_ID);
            }
        }

        /// <summary>
        /// Draws cantilever beams in two forms. A Type exactly equal to "BeamNose" (case-sensitive)
        /// is drawn along its base grid line shifted by a tip offset. Any other type is drawn from
        /// a grid intersection out to a tip computed from Direction and Length.
        /// </summary>
        private void DrawPlanCantileverBeams(Graphics g)
        {
            using var normalPen = new Pen(Colors.DarkCyan, 1.5f);
            using var selectedPen = new Pen(Colors.OrangeRed, 2f);
            using var multiPen = new Pen(new Eto.Drawing.Color(0f, 0.8f, 0.9f, 1f), 3f);
            using var ghostPen = new Pen(new Eto.Drawing.Color(0.75f, 0.75f, 0.75f, 0.4f), 1.5f);
            using var font = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE);

            foreach (var c in _data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
            {
                if (!MatchesSelectedFloor(c.Floor)) continue;
                bool passes = PassesFilter(c);

                if (c.Type == "BeamNose")
                {
                    // Node offsets move the grid-line endpoints first, and the beam-nose tip
                    // offset is then added to both ends, keeping the drawn segment parallel to the
                    // shifted line.
                    if (!TryParseBaseGridLine(c.Base_Grid, out double bsx, out double bsy, out double bex, out double bey)) continue;
                    // 基准轴线端点应用节点偏移
                    ApplyNodeOffsetBaseGridLine(c.Base_Grid, ref bsx, ref bsy, ref bex, ref bey);
                    var beamOffset = GetBeamNoseTipOffset(c);
                    var sp = WorldToScreen(bsx + beamOffset.Item1, bsy + beamOffset.Item2);
                    var ep = WorldToScreen(bex + beamOffset.Item1, bey + beamOffset.Item2);

                    if (!passes) { g.DrawLine(ghostPen, sp, ep); continue; }

                    bool isSel = c == _selectedItem;
                    bool isV = c.Is_Void;
                    g.DrawLine(isSel ? selectedPen : isV ? ghostPen : normalPen, sp, ep);
                    if (_selectedItems.Contains(c))
                        g.DrawLine(multiPen, sp, ep);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(c.Type_ID))
                        DrawLabelCentered(g, font, isV ? Colors.Silver : Colors.DarkCyan, new PointF((sp.X + ep.X) / 2, (sp.Y + ep.Y) / 2 - 9), c.Type_ID);
                }
                else
                {
                    if (!TryParseIntersectionActual(c.Base_Grid, out double sx, out double sy)) continue;
                    var sp = WorldToScreen(sx, sy);
                    // GetCantileverTip returns a screen point, which is used directly alongside
                    // the converted start point.
                    var ep = GetCantileverTip(sx, sy, c.Direction, c.Length);

                    if (!passes) { g.DrawLine(ghostPen, sp, ep); continue; }

                    bool isSel = c == _selectedItem;
                    bool isV = c.Is_Void;
                    g.DrawLine(isSel ? selectedPen : isV ? ghostPen : normalPen, sp, ep);
                    if (_selectedItems.Contains(c))
                        g.DrawLine(multiPen, sp, ep);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(c.Type_ID))
                        DrawLabelCentered(g, font, isV ? Colors.Silver : Colors.DarkCyan, new PointF((sp.X + ep.X) / 2, (sp.Y + ep.Y) / 2 - 9), c.Type_ID);
                }
            }
        }

        #endregion
    }
}
