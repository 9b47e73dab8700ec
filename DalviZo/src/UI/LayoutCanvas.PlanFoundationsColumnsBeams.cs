/*
 * Draws the structural members of the currently selected floor onto the plan view of the layout
 * canvas: slabs, beams, walls, braces, columns, posts, cantilevers, foundations, piles and beam
 * loads. DrawPlanMembers makes sure a floor is chosen, then calls the category drawers in a fixed
 * order, so members drawn later are painted over earlier ones. Most drawers skip items whose floor
 * does not match or whose grid codes fail to parse, and turn world coordinates into pixels with
 * WorldToScreen. Pens depend on _selectedCategory, which emphasises a whole category, and on
 * _selectedItem, compared by reference, which gets an orange-red outline. Symbol sizes follow
 * _zoom but are clamped to pixel ranges, and labels appear only above a zoom threshold. The
 * tertiary-beam helpers find a parent secondary beam and compute the strip for one of its spans,
 * and the target setters store that choice and request a repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using DalviZo.Core;
using DalviZo.Data;
using Newtonsoft.Json;
using static DalviZo.Core.MB_GridGeometry;

namespace DalviZo.UI
{
    /// <summary>
    /// Eto.Drawable ベースのレイアウトキャンバス。
    /// 平面図上に構造部材を描画する。
    /// </summary>
    public partial class LayoutCanvas : Drawable
    {
        /// <summary>
        /// 平面図上に構造躯体（スラブ・梁・柱・杭・基礎など）を描画する。
        /// </summary>
        private void DrawPlanMembers(Graphics g)
        {
            // When no floor is selected yet, the first level becomes the selection, so
            // MatchesSelectedFloor has a floor to compare against. With no levels the selection
            // stays empty.
            if (string.IsNullOrEmpty(_selectedFloor) && _levels.Count > 0)
                _selectedFloor = _levels.First().Item1;

            // Drawing order matters because each call paints over the previous ones: slabs and
            // beams go first, and columns, foundations and beam loads are drawn on top of them.
            DrawPlanSlabs(g);
            DrawPlanSecondaryBeams(g);
            DrawPlanTertiaryBeams(g);
            DrawPlanMainBeams(g);
            DrawPlanWalls(g);
            DrawPlanBraces(g);
            DrawPlanColumns(g);
            DrawPlanPosts(g);
            DrawPlanCantileverSlabs(g);
            DrawPlanCantileverBeams(g);
            DrawPlanIsolatedFoundations(g);
            DrawPlanPiles(g);
            DrawPlanMatFoundations(g);
            DrawPlanStripFoundations(g);
            DrawPlanBeamLoads(g);
        }

        /// <summary>
        /// 平面図上にマットフーティングを描画する。
        /// 交点座標から1プレート分を囲む矩形領域を描画し、不要な線を排除する。
        /// </summary>
        private void DrawPlanMatFoundations(Graphics g)
        {
            // The null-conditional access means that missing data, or a missing mat list, just
            // draws nothing.
            var list = _data?.Layout_MatFoundation;
            if (list == null) return;

            // Selecting the category changes the colours and widths for every mat. The single
            // selected mat is marked separately by selectionPen.
            bool sel = _selectedCategory == "MatFoundation";
            using var strokePen = new Pen(sel ? new Color(0.3f, 0.2f, 0.1f, 1f) : new Color(0.40f, 0.30f, 0.20f, 1f), sel ? 2.0f : 1.2f);
            using var fillBrush = new SolidBrush(sel ? new Color(0.5f, 0.3f, 0.15f, 0.32f) : new Color(0.50f, 0.35f, 0.20f, 0.18f));
            using var hatchPen = new Pen(sel ? new Color(0.4f, 0.25f, 0.1f, 0.6f) : new Color(0.50f, 0.35f, 0.20f, 0.35f), 0.7f);
            using var selectionPen = new Pen(Colors.OrangeRed, 2.5f);
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);

            foreach (var mat in list)
            {
                if (mat == null || mat.Is_Void || !MatchesSelectedFloor(mat.Floor)) continue;
                // The area code must parse even when the quad path below is taken. If it fails the
                // mat is skipped, and if it succeeds its corner values feed the rectangle
                // fallback.
                if (!TryParseAreaCode(mat.Area_Code, out var x1, out var y1, out var x2, out var y2)) continue;

                // When an actual quadrilateral exists for the area, the mat is drawn as that quad
                // and the loop continues, so the axis-aligned rectangle code below runs only when
                // no quad is available.
                if (TryGetAreaQuadActual(mat.Area_Code, out var matQuad))
                {
                    var matPoints = QuadToScreen(matQuad);
                    bool isSelMat = (object)mat == _selectedItem;
                    FillQuad(g, fillBrush, matPoints);
                    // Hatch spacing is 2000 world units times the zoom, clamped to 8–40 px. For
                    // example, zoom 0.01 gives 20 px, while zoom 0.001 gives 2 px, which is raised
                    // to 8.
                    float matHatchSize = Math.Max(8f, Math.Min(40f, (float)(2000 * _zoom)));
                    DrawDiagonalHatchQuad(g, hatchPen, matPoints, matHatchSize, false);
                    DrawQuadOutline(g, isSelMat ? selectionPen : strokePen, matPoints);
                    // Labels are suppressed at very small zoom so that text does not pile up over
                    // tiny shapes.
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(mat.Type_ID))
                        DrawLabelCentered(g, labelFont, new Color(0.3f, 0.2f, 0.1f, 1f),
                            QuadPointToScreen(matQuad, 0.5, 0.5), "MF: " + mat.Type_ID);
                    continue;
                }

                PointF p1 = WorldToScreen(x1, y1);
                PointF p2 = WorldToScreen(x2, y2);

                // The corners are normalised to a minimum corner and absolute sizes, so width and
                // height come out positive whatever order the area code gives and however
                // WorldToScreen flips the axes.
                float x = Math.Min(p1.X, p2.X);
                float y = Math.Min(p1.Y, p2.Y);
                float w = Math.Abs(p2.X - p1.X);
                float h = Math.Abs(p2.Y - p1.Y);

                bool isSel = (object)mat == _selectedItem;
                g.FillRectangle(fillBrush, x, y, w, h);
                
                // 矩形制限付きの下がり線ハッチング描画
                float hatchSize = Math.Max(8f, Math.Min(40f, (float)(2000 * _zoom)));
                // Each hatch line is the 45° line through (x + startDist + t, y + h − t). Sweeping
                // startDist from −h up to w covers every diagonal that can cross the rectangle.
                float startDist = -h;
                while (startDist < w)
                {
                    // The parameter t is clipped so that x stays inside [x, x + w], with t already
                    // limited to 0..h. For example, with w=100, h=50 and startDist=−30, t runs
                    // from 30 to 50, giving a segment from (x, y+20) to (x+20, y).
                    float x_start = Math.Max(0, -startDist);
                    float x_end = Math.Min(h, w - startDist);
                    // Corner diagonals whose clipped interval is empty are skipped. For example,
                    // startDist=−h gives x_start = x_end = h.
                    if (x_start < x_end)
                    {
                        g.DrawLine(hatchPen, x + startDist + x_start, y + h - x_start, x + startDist + x_end, y + h - x_end);
                    }
                    startDist += hatchSize;
                }

                // The outline is drawn after the fill and hatch so the border stays on top of
                // them.
                g.DrawRectangle(isSel ? selectionPen : strokePen, x, y, w, h);

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(mat.Type_ID))
                {
                    string label = $"MF: {mat.Type_ID}";
                    var sz = g.MeasureString(labelFont, label);
                    // The label is measured first so that its box can be centred inside the
                    // rectangle.
                    g.DrawText(labelFont, new Color(0.3f, 0.2f, 0.1f, 1f), x + (w - sz.Width) / 2, y + (h - sz.Height) / 2, label);
                }
            }
        }

        /// <summary>
        /// 平面図上に帯基礎を描画する。
        /// 太実線で表示する。
        /// </summary>
        private void DrawPlanStripFoundations(Graphics g)
        {
            var list = _data?.Layout_StripFoundation;
            if (list == null) return;

            // As with mats, selecting the category switches every strip footing to a thicker brown
            // pen, while unselected categories use a thin grey line.
            bool sel = _selectedCategory == "StripFoundation";
            using var strokePen = new Pen(sel ? new Color(0.40f, 0.25f, 0.10f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 3.0f : 1.2f);
            using var selectionPen = new Pen(Colors.OrangeRed, 4.0f);
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);

            foreach (var strip in list)
            {
                if (strip == null || strip.Is_Void || !MatchesSelectedFloor(strip.Floor)) continue;
                // Both ends must resolve to grid intersections, otherwise the strip is skipped.
                if (!TryParseIntersectionActual(strip.Start_Grid, out var x1, out var y1)) continue;
                if (!TryParseIntersectionActual(strip.End_Grid, out var x2, out var y2)) continue;

                PointF p1 = WorldToScreen(x1, y1);
                PointF p2 = WorldToScreen(x2, y2);

                bool isSel = (object)strip == _selectedItem;
                g.DrawLine(isSel ? selectionPen : strokePen, p1, p2);

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(strip.Type_ID))
                {
                    // The label is placed halfway along the line with an offset of 28. Main beams
                    // pass −14 instead, so labels on the two kinds of member are positioned
                    // differently.
                    PointF mid = LabelAlong(p1, p2, 0.5f, 28f);
                    DrawLabelCentered(g, labelFont, new Color(0.40f, 0.25f, 0.10f, 1f), mid, $"SF:{strip.Type_ID}");
                }
            }
        }

        /// <summary>
        /// 平面図上に独立基礎を描画する。
        /// </summary>
        private void DrawPlanIsolatedFoundations(Graphics g)
        {
            var list = _data?.Layout_IsolatedFoundation;
            if (list == null) return;

            bool sel = _selectedCategory == "IsolatedFoundation";
            using var strokePen = new Pen(sel ? new Color(0.40f, 0.20f, 0.10f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.5f : 0.7f);
            using var fillBrush = new SolidBrush(sel ? new Color(0.6f, 0.4f, 0.2f, 0.18f) : new Color(0.7f, 0.7f, 0.7f, 0.08f));
            using var selectionPen = new Pen(Colors.OrangeRed, 2.0f);
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);

            // The half-size is 150 world units × zoom × 1.6, clamped to 5–22 px. For example, zoom
            // 0.05 gives 12 px, which makes a 24 px square centred on the intersection.
            float half = (float)(150 * _zoom) * 1.6f;
            half = Math.Max(5f, Math.Min(half, 22f));

            foreach (var item in list)
            {
                if (item == null || item.Is_Void || !MatchesSelectedFloor(item.Floor)) continue;
                if (!TryParseIntersectionActual(item.Grid_Intersection, out var x, out var y)) continue;

                PointF p = WorldToScreen(x, y);
                bool isSel = (object)item == _selectedItem;

                g.FillRectangle(fillBrush, p.X - half, p.Y - half, half * 2, half * 2);
                g.DrawRectangle(isSel ? selectionPen : strokePen, p.X - half, p.Y - half, half * 2, half * 2);

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(item.Type_ID))
                {
                    // The type label starts just below and to the right of the square's
                    // lower-right corner.
                    g.DrawText(labelFont, new Color(0.40f, 0.20f, 0.10f, 1f), p.X + half + 2, p.Y + half + 2, item.Type_ID);
                }
            }
        }

        /// <summary>
        /// 平面図上に杭を描画する。
        /// </summary>
        private void DrawPlanPiles(Graphics g)
        {
            var list = _data?.Layout_Pile;
            if (list == null) return;

            bool sel = _selectedCategory == "Pile";
            using var strokePen = new Pen(sel ? new Color(0.1f, 0.3f, 0.5f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.2f : 0.6f);
            using var innerPen = new Pen(sel ? new Color(0.1f, 0.3f, 0.5f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.0f : 0.5f);
            using var fillBrush = new SolidBrush(sel ? new Color(0.2f, 0.4f, 0.6f, 0.12f) : new Color(0.7f, 0.7f, 0.7f, 0.05f));
            using var selectionPen = new Pen(Colors.OrangeRed, 2.0f);
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);

            // The pile radius is 150 × zoom × 1.4, clamped to 5–18 px. The inner ring is 55% of
            // it, and the symbol centre is shifted by 1.2 radii along both axes. For example, zoom
            // 0.1 gives 21, which is clamped to 18, so the inner radius is 9.9 and the offset is
            // 21.6 px.
            float pileR = (float)(150 * _zoom) * 1.4f;
            pileR = Math.Max(5f, Math.Min(pileR, 18f));
            float innerR = pileR * 0.55f;
            float offset = pileR * 1.2f;

            foreach (var item in list)
            {
                if (item == null || item.Is_Void || !MatchesSelectedFloor(item.Floor)) continue;
                if (!TryParseIntersectionActual(item.Grid_Intersection, out var x, out var y)) continue;

                PointF pGrid = WorldToScreen(x, y);
                // The circle sits diagonally down and to the right of the grid intersection rather
                // than on it, and the leader line below links it back to the grid point.
                PointF pCenter = new PointF(pGrid.X + offset, pGrid.Y + offset);
                bool isSel = (object)item == _selectedItem;

                // 引出線
                using var leaderPen = new Pen(new Color(0.1f, 0.3f, 0.5f, 0.5f), 0.6f);
                g.DrawLine(leaderPen, pGrid, pCenter);

                // 外周と塗りつぶし
                g.FillEllipse(fillBrush, pCenter.X - pileR, pCenter.Y - pileR, pileR * 2, pileR * 2);
                g.DrawEllipse(isSel ? selectionPen : strokePen, pCenter.X - pileR, pCenter.Y - pileR, pileR * 2, pileR * 2);

                // 内周
                g.DrawEllipse(innerPen, pCenter.X - innerR, pCenter.Y - innerR, innerR * 2, innerR * 2);

                if (_zoom > 0.0005)
                {
                    // The label is "Type/Arrangement" when an arrangement is present, for example
                    // "P1/A", and otherwise the type alone. A null type becomes an empty string,
                    // and whitespace-only results are not drawn.
                    string label = !string.IsNullOrEmpty(item.Arrangement)
                        ? $"{item.Type_ID}/{item.Arrangement}"
                        : (item.Type_ID ?? "");
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        g.DrawText(labelFont, new Color(0.1f, 0.3f, 0.5f, 1f), pCenter.X + pileR + 2, pCenter.Y - 6, label);
                    }
                }
            }
        }

        /// <summary>
        /// 平面図上に柱 (Column) を円で描画する。
        /// </summary>
        private void DrawPlanColumns(Graphics g)
        {
            bool isCatSel = _selectedCategory == "Column";
            using var strokePen = new Pen(isCatSel ? Colors.Black : new Color(0.7f, 0.7f, 0.7f, 1), isCatSel ? 1.5f : 0.7f);
            using var fillBrush = new SolidBrush(isCatSel ? new Color(0.2f, 0.2f, 0.8f, 0.15f) : new Color(0.7f, 0.7f, 0.7f, 0.08f));
            using var selectionPen = new Pen(Colors.OrangeRed, 2);
            using var highlightPen = new Pen(new Color(0f, 0.8f, 0.9f, 1), 3);
            using var stripPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.7f);
            using var crossSystemFill = new SolidBrush(new Color(0.8f, 0.8f, 0.8f, 0.3f));
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);
            
            // The column radius comes from COLUMN_RADIUS_WORLD scaled by the zoom, clamped to 3–15
            // px so columns stay visible when zoomed out and small when zoomed in.
            float r = (float)(COLUMN_RADIUS_WORLD * _zoom);
            r = Math.Max(3f, Math.Min(r, 15f));

            foreach (var item in _data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
            {
                if (!MatchesSelectedFloor(item.Floor)) continue;
                if (!TryParseIntersectionActual(item.Grid_Intersection, out var x, out var y)) continue;
                PointF p = WorldToScreen(x, y);

                // Columns rejected by the filter still appear as faint grey circles, but they get
                // no selection outline, highlight or label.
                if (!PassesFilter(item))
                {
                    g.FillEllipse(crossSystemFill, p.X - r, p.Y - r, r * 2, r * 2);
                    g.DrawEllipse(stripPen, p.X - r, p.Y - r, r * 2, r * 2);
                    continue;
                }

                bool isSel = (object)item == _selectedItem;
                // Void columns are drawn and labelled, but in grey fill, the strip pen and silver
                // text.
                bool isVoid = item.Is_Void;

                g.FillEllipse(isVoid ? crossSystemFill : fillBrush, p.X - r, p.Y - r, r * 2, r * 2);
                // Pen precedence is: the selected item first, then void, then the normal stroke.
                g.DrawEllipse(isSel ? selectionPen : (isVoid ? stripPen : strokePen), p.X - r, p.Y - r, r * 2, r * 2);
                
                // Highlight selected members
                if (_selectedItems.Contains(item))
                {
                    float hr = r + 3;
                    g.DrawEllipse(highlightPen, p.X - hr, p.Y - hr, hr * 2, hr * 2);
                }

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(item.Type_ID))
                {
                    g.DrawText(labelFont, isVoid ? Colors.Silver : Colors.DarkBlue, p.X + r + 2, p.Y - 6, item.Type_ID);
                }
            }
        }

        /// <summary>
        /// 平面図上に大梁 (MainBeam) を実線で描画する。
        /// </summary>
        private void DrawPlanMainBeams(Graphics g)
        {
            bool isCatSel = _selectedCategory == "MainBeam";
            using var strokePen = new Pen(isCatSel ? Colors.Black : new Color(0.7f, 0.7f, 0.7f, 1), isCatSel ? 2f : 0.8f);
            using var selectionPen = new Pen(Colors.OrangeRed, 3f);
            using var highlightPen = new Pen(new Color(0f, 0.8f, 0.9f, 1), 3);
            using var stripPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f);
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);

            foreach (var item in _data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
            {
                if (!MatchesSelectedFloor(item.Floor)) continue;
                if (!TryParseIntersectionActual(item.Start_Grid, out var x1, out var y1)) continue;
                if (!TryParseIntersectionActual(item.End_Grid, out var x2, out var y2)) continue;
                
                PointF p1 = WorldToScreen(x1, y1);
                PointF p2 = WorldToScreen(x2, y2);
                
                // Beams rejected by the filter are drawn only as a faint line, with no highlight
                // or label.
                if (!PassesFilter(item))
                {
                    g.DrawLine(stripPen, p1, p2);
                    continue;
                }

                bool isSel = (object)item == _selectedItem;
                bool isVoid = item.Is_Void;

                // The selection pen wins over the void styling, and the void styling wins over the
                // category stroke.
                g.DrawLine(isSel ? selectionPen : (isVoid ? stripPen : strokePen), p1, p2);
                if (_selectedItems.Contains(item))
                {
                    // The highlight is drawn over the member line itself, so it replaces that line
                    // visually while the item is in the multi-selection.
                    g.DrawLine(highlightPen, p1, p2);
                }

                if (_zoom > 0.0005 && !string.IsNullOrEmpty(item.Type_ID))
                {
                    PointF mid = LabelAlong(p1, p2, 0.5f, -14f);
                    DrawLabelCentered(g, labelFont, isVoid ? Colors.Silver : Colors.DarkGreen, mid, item.Type_ID);
                }
            }
        }

        /// <summary>
        /// 平面図上に小梁 (SecondaryBeam + Spans) を描画する。
        /// </summary>
        private void DrawPlanSecondaryBeams(Graphics g)
        {
            using var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE, FontDecoration.None);
            using var highlightPen = new Pen(new Color(0f, 0.8f, 0.9f, 1), 3);
            // The tertiary coverage map is built once per draw pass and used below to drop slab
            // labels on spans that tertiary beams cover.
            var tertiaryCoverage = TertiarySpanCoverageMap.Build(_data);

            foreach (var item in _data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
            {
                if (!MatchesSelectedFloor(item.Floor)) continue;
                if (!TryParseAreaCode(item.Area_Code, out var idX1, out var idY1, out var idX2, out var idY2)) continue;

                // This stays null when no actual quad exists, and DrawAreaHatch and the label code
                // then fall back to the rectangle built from the grid values.
                GridQuad? hatchArea = null;
                if (TryGetAreaQuadActual(item.Area_Code, out var sbActQuad))
                    hatchArea = sbActQuad;

                bool filtered = PassesFilter(item);
                bool isSel = (object)item == _selectedItem;
                bool isVoid = item.Is_Void;
                // The selected styling is passed only for filtered-in beams, and !filtered tells
                // DrawAreaHatch to draw the area dimmed.
                DrawAreaHatch(g, idX1, idY1, idX2, idY2, isSel && filtered, item.Direction, item.Division, !filtered, isVoid, hatchArea);
                
                // Highlight selected members
                if (filtered && _selectedItems.Contains(item))
                {
                    if (hatchArea.HasValue)
                        DrawQuadOutline(g, highlightPen, QuadToScreen(hatchArea.Value));
                    else
                    {
                        // The fallback highlight runs from the minimum X with the maximum Y to the
                        // maximum X with the minimum Y, so it covers the whole grid rectangle
                        // whatever order the area code lists its corners.
                        PointF p1 = WorldToScreen(Math.Min(idX1, idX2), Math.Max(idY1, idY2));
                        PointF p2 = WorldToScreen(Math.Max(idX1, idX2), Math.Min(idY1, idY2));
                        float rx = Math.Min(p1.X, p2.X), ry = Math.Min(p1.Y, p2.Y), rw = Math.Abs(p2.X - p1.X), rh = Math.Abs(p2.Y - p1.Y);
                        RectangleF sbRect = new RectangleF(rx, ry, rw, rh);
                        g.DrawRectangle(highlightPen, sbRect);
                    }
                }

                // Filtered-out beams keep their hatch but get no labels.
                if (!filtered) continue;

                // スパンごとの Type_ID ラベル（Spans）
                if (_zoom <= 0.0003) continue;

                // A Division of zero or less is treated as 1, so the fractions below never divide
                // by zero.
                int span = Math.Max(1, item.Division);

                List<SpanEntry> spanSources = item.Spans;
                // Beam names come from Spans in list order, while slab names come from
                // GetSpansWithTrailing sorted by Span_Index. Both are trimmed, and null names
                // become empty strings, which are then skipped.
                string[] slabNames = (spanSources?.Select(s => s.Type_ID) ?? Enumerable.Empty<string>())
                    .Select(s => (s ?? "").Trim()).ToArray() ?? new string[0];
                string[] slabNamesStrip = item.GetSpansWithTrailing()
                    .OrderBy(s => s.Span_Index)
                    .Select(s => (s.Slab_Type_ID ?? "").Trim()).ToArray() ?? new string[0];

                // Only "Y", in any case, selects the Y layout. Any other value, including null,
                // uses the X layout.
                bool isYDir = item.Direction?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
                double sx1 = Math.Min(idX1, idX2), sx2 = Math.Max(idX1, idX2);
                double sy1 = Math.Min(idY1, idY2), sy2 = Math.Max(idY1, idY2);
                PointF sp1 = WorldToScreen(sx1, sy2), sp2 = WorldToScreen(sx2, sy1);
                float ax1 = Math.Min(sp1.X, sp2.X), ay1 = Math.Min(sp1.Y, sp2.Y);
                float awW = Math.Abs(sp2.X - sp1.X), awH = Math.Abs(sp2.Y - sp1.Y);

                // Beam labels sit on the Division interior lines at fractions (i+1)/(span+1). For
                // example, Division 3 puts them at 1/4, 2/4 and 3/4 across the area.
                for (int i = 0; i < span; i++)
                {
                    string name = (i < slabNames.Length) ? slabNames[i] : "";
                    if (string.IsNullOrEmpty(name)) continue;

                    PointF pt;
                    if (hatchArea.HasValue)
                    {
                        // In the Y layout the fraction runs along the quad's first parameter at
                        // 0.70 on the other. In the X layout it runs along the second parameter at
                        // 0.30.
                        pt = isYDir
                            ? QuadPointToScreen(hatchArea.Value, (i + 1.0) / (span + 1), 0.70)
                            : QuadPointToScreen(hatchArea.Value, 0.30, (i + 1.0) / (span + 1));
                    }
                    else if (isYDir)
                        pt = new PointF(ax1 + awW * (i + 1) / (span + 1), ay1 + awH * 0.30f);
                    else
                        pt = new PointF(ax1 + awW * 0.30f, ay1 + awH * (span - i) / (span + 1));

                    // 境界線上から数pt外側にオフセットして実線と重なりを回避
                    if (isYDir) pt = new PointF(pt.X - 14, pt.Y);
                    else pt = new PointF(pt.X, pt.Y - 14);
                    
                    DrawLabelCentered(g, labelFont, isVoid ? Colors.Silver : Colors.DarkGray, pt, name);
                }

                // スラブ Type_ID ラベル（GetSpansWithTrailing: 末尾 trailing 含む）。3次梁で覆われたスパンは除く。
                for (int i = 0; i <= span; i++)
                {
                    // Span numbers passed to the coverage map are one-based, hence i + 1.
                    if (tertiaryCoverage.IsCoveredByTertiary(item, i + 1)) continue;

                    string name = (i < slabNamesStrip.Length) ? slabNamesStrip[i] : "";
                    if (string.IsNullOrEmpty(name)) continue;

                    PointF pos;
                    if (hatchArea.HasValue)
                    {
                        pos = isYDir
                            ? QuadPointToScreen(hatchArea.Value, (2 * i + 1.0) / (2.0 * (span + 1)), 0.30)
                            : QuadPointToScreen(hatchArea.Value, 0.70, (2 * i + 1.0) / (2.0 * (span + 1)));
                    }
                    else if (isYDir)
                        pos = new PointF(ax1 + awW * (2 * i + 1) / (2 * (span + 1)), ay1 + awH * 0.70f);
                    else
                        pos = new PointF(ax1 + awW * 0.70f, ay1 + awH * (2 * (span - i) + 1) / (2 * (span + 1)));

                    DrawLabelCentered(g, labelFont, isVoid ? Colors.Silver : Colors.SlateBlue, pos, name);
                }
            }
        }

        /// <summary>
        /// Finds the secondary beam that owns a tertiary beam, or returns null. It first looks for
        /// an Instance_ID matching Parent_Instance_ID, ignoring case and floor. Failing that, it
        /// takes the first secondary beam with the same floor, parent area code and parent
        /// direction, all compared without case.
        /// </summary>
        private LayoutSecondaryBeam ResolveTbParent(LayoutTertiaryBeam tb)
        {
            if (tb == null || _data?.Layout_SecondaryBeam == null) return null;
            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID))
            {
                var byInstance = _data.Layout_SecondaryBeam.FirstOrDefault(
                    sb => sb != null && string.Equals(sb.Instance_ID, tb.Parent_Instance_ID,
                        StringComparison.OrdinalIgnoreCase));
                if (byInstance != null) return byInstance;
            }
            return _data.Layout_SecondaryBeam.FirstOrDefault(
                sb => sb != null
                      && string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives the strip of a parent secondary beam's area for a one-based span number. The
        /// actual quad is split when it is available, and otherwise a rectangle built from the
        /// normalised grid values is split and converted to a quad. Span numbers below 1, a null
        /// parent or an unparsable area code return false with a default strip.
        /// </summary>
        private bool TryGetTertiaryStripQuad(LayoutSecondaryBeam parent, int spanIndex, out GridQuad strip)
        {
            strip = default;
            if (parent == null || spanIndex < 1) return false;
            if (!TryParseAreaCode(parent.Area_Code, out var idX1, out var idY1, out var idX2, out var idY2))
                return false;
            // The division is clamped to at least 1, matching the drawing code above, so a parent
            // with Division 0 is split as if it had one line.
            int division = Math.Max(1, parent.Division);
            if (TryGetAreaQuadActual(parent.Area_Code, out var parentQuad))
            {
                strip = TertiaryQuantityGeometry.ComputeParentSubQuad(parentQuad, parent.Direction, division, spanIndex);
                return true;
            }
            double minId1 = Math.Min(idX1, idX2), maxId1 = Math.Max(idX1, idX2);
            double minId2 = Math.Min(idY1, idY2), maxId2 = Math.Max(idY1, idY2);
            var sub = TertiaryQuantityGeometry.ComputeSubRect(minId1, maxId1, minId2, maxId2, parent.Direction, division, spanIndex);
            strip = GridQuad.FromRect(sub.XMin, sub.XMax, sub.YMin, sub.YMax);
            return true;
        }

        /// <summary>3次梁の対象となる親小梁とスパン番号を設定し、再描画する。</summary>
        public void SetTertiaryTargetStrip(LayoutSecondaryBeam parent, int spanIndex)
        {
            // Both fields are replaced together, and the canvas is invalidated so it repaints with
            // the new target.
            _tbTargetParent = parent;
            _tbTargetSpan = spanIndex;
            Invalidate();
        }

        public void ClearTertiaryTargetStrip()
        {
            _tbTargetParent = null;
            // A span of 0 is below the minimum of 1 that TryGetTertiaryStripQuad accepts, so the
            // cleared state gives no strip when passed to it.
            _tbTargetSpan = 0;
            Invalidate();
        }
    }
}
