/*
 * Draws the layout's members in two views: cantilever slabs on the plan, and the grid, levels and
 * members of an elevation frame. Each member is mapped from grid codes to world coordinates, kept
 * only if it lies in the elevation frame, and projected with ElevationToScreen. Its pen is then
 * chosen in a fixed order of precedence: filtered out, selected, or plain, with the plain pen
 * stronger when its category is active. The foundation helpers return screen rectangles or lines,
 * or false when a member cannot be drawn, so callers can skip it without drawing partial shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    public partial class LayoutCanvas : Eto.Forms.Drawable
    {
        // =====================================================
        // Cantilever Slab (Plan)
        // =====================================================
        private void DrawPlanCantileverSlabs(Graphics g)
        {
            // Every brush, pen and font here is disposed when this paint ends, so none of them is
            // shared with other drawing methods.
            using (var morphBrush = new SolidBrush(new Color(0.8f, 1.0f, 0.8f, 0.4f)))
            using (var morphSelBrush = new SolidBrush(new Color(1.0f, 0.8f, 0.6f, 0.4f)))
            using (var voidBrush = new SolidBrush(new Color(0.8f, 0.8f, 0.8f, 0.3f)))
            using (var morphPen = new Pen(Colors.DarkGreen, 0.7f))
            using (var voidPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.7f))
            using (var multiOutline = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var labelFont = new Font(SystemFont.Default, DalviZo.UI.LayoutCanvas.MEMBER_LABEL_FONT_SIZE))
            {
                // Corner polygons of the cantilever slabs, computed once for this paint.
                Dictionary<LayoutCantileverSlab, (double x, double y)[]> cornersMap = BuildCantileverQuadCorners();

                // A null slab list is treated as empty, so nothing is drawn rather than throwing.
                foreach (var cs in _data.Layout_CantileverSlab ?? Enumerable.Empty<LayoutCantileverSlab>())
                {
                    if (!MatchesSelectedFloor(cs.Floor)) continue;

                    // Slabs with precomputed corners use the polygon path and end with continue,
                    // so only slabs missing from the map, or a null map, reach the rectangle
                    // fallback below.
                    if (cornersMap != null && cornersMap.TryGetValue(cs, out var corners))
                    {
                        // Polygon path: fill and outline the quad from its corners.
                        PointF[] pts = corners.Select(p => WorldToScreen(p.x, p.y)).ToArray();

                        // Filtered-out slabs get only the faint void look, with no selection
                        // highlight and no label.
                        if (!PassesFilter(cs))
                        {
                            FillQuad(g, voidBrush, pts);
                            DrawQuadOutline(g, voidPen, pts);
                            continue;
                        }
                        bool isSelected = (cs == _selectedItem);
                        bool isVoid = cs.Is_Void;
                        // Precedence is selected, then void, then plain, so a selected void slab
                        // is still shown with the selection fill.
                        FillQuad(g, isSelected ? morphSelBrush : isVoid ? voidBrush : morphBrush, pts);

                        // A void slab keeps the dark green outline while it is selected, so the
                        // selection stays visible against the grey fill.
                        var outline = (isVoid && !isSelected) ? voidPen : morphPen;
                        DrawQuadOutline(g, outline, pts);
                        // The multi-selection outline is drawn after the normal outline so the
                        // thicker cyan stroke sits on top.
                        if (_selectedItems.Contains(cs))
                        {
                            DrawQuadOutline(g, multiOutline, pts);
                        }

                        // Labels are skipped at very small zoom, where the text would cover the
                        // shape.
                        if (_zoom > 0.0005 && !string.IsNullOrEmpty(cs.Type_ID))
                        {
                            // The label point is the mean of the first four corners, so the corner
                            // array must hold at least four points. For example, corners at x = 0,
                            // 100, 100, 0 give cx = 50.
                            float cx = (pts[0].X + pts[1].X + pts[2].X + pts[3].X) / 4f;
                            float cy = (pts[0].Y + pts[1].Y + pts[2].Y + pts[3].Y) / 4f;
                            DrawLabelCentered(g, labelFont, isVoid ? Colors.Silver : Colors.DarkGreen, new PointF(cx, cy), cs.Type_ID);
                        }
                        continue;
                    }

                    // Fallback: axis-aligned rectangle from the base grid area extended by direction and length.
                    if (!TryParseAreaCode(cs.Base_Grid, out double minX, out double minY, out double maxX, out double maxY))
                        continue;
                    // The base area is grown toward the slab's direction by its length before it
                    // is projected.
                    ExtendByDirection(cs.Direction, cs.Length, ref minX, ref minY, ref maxX, ref maxY);

                    // Min/Max on both axes keeps the rectangle correct whichever way the extension
                    // left the bounds. The world top-left (max Y) and bottom-right (min Y) are
                    // projected, and Abs gives a non-negative width and height on screen.
                    PointF p1 = WorldToScreen(Math.Min(minX, maxX), Math.Max(minY, maxY));
                    PointF p2 = WorldToScreen(Math.Max(minX, maxX), Math.Min(minY, maxY));
                    var rect = new RectangleF(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y));

                    // Same filter handling as the polygon path: faint fill and outline, then the
                    // next slab.
                    if (!PassesFilter(cs))
                    {
                        g.FillRectangle(voidBrush, rect);
                        g.DrawRectangle(voidPen, rect);
                        continue;
                    }
                    bool sel = (cs == _selectedItem);
                    bool _isVoid = cs.Is_Void;
                    g.FillRectangle(sel ? morphSelBrush : _isVoid ? voidBrush : morphBrush, rect);
                    g.DrawRectangle((_isVoid && !sel) ? voidPen : morphPen, rect);
                    if (_selectedItems.Contains(cs)) g.DrawRectangle(multiOutline, rect);

                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(cs.Type_ID))
                    {
                        PointF c = new PointF(rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f);
                        DrawLabelCentered(g, labelFont, _isVoid ? Colors.Silver : Colors.DarkGreen, c, cs.Type_ID);
                    }
                }
            }
        }


        // --- プラン側: 立面図モードの内容を描画 ---
        private void DrawElevation(Graphics g)
        {
            // Order sets the layering: grid lines go underneath, members go over them, and
            // balloons and level names go last so they stay readable.
            DrawElevationGrid(g);
            DrawElevationMembers(g);
            DrawElevationGridBalloons(g);
        }

        private void DrawElevationGrid(Graphics g)
        {
            // The first and last entries are used as the extent of the frame, so both the grid
            // list and _levels are expected in ascending position order.
            var grids = GetElevationGrids();
            if (grids.Count == 0 || _levels.Count == 0) return;

            double minH = grids.First().Pos, maxH = grids.Last().Pos;
            double bottomZ = _levels.First().Pos, topZ = _levels.Last().Pos;

            using (var gridPen = new Pen(new Color(0.7f, 0.7f, 0.7f, 1f), 0.5f))
            {
                foreach (var gr in grids)
                {
                    double h = gr.Pos;
                    PointF a = ElevationToScreen(h, topZ);
                    PointF b = ElevationToScreen(h, bottomZ);
                    // Vertical grid lines overrun the level range by 60 px at each end. This
                    // leaves room for the balloons drawn past those ends.
                    g.DrawLine(gridPen, a.X, a.Y - 60f, b.X, b.Y + 60f);
                }
                foreach (var lv in _levels)
                {
                    double z = lv.Pos;
                    PointF a = ElevationToScreen(minH, z);
                    PointF b = ElevationToScreen(maxH, z);
                    // Level lines likewise extend 60 px beyond the outermost grids, and the level
                    // names are placed in that margin.
                    g.DrawLine(gridPen, a.X - 60f, a.Y, b.X + 60f, b.Y);
                }
            }
        }

        // 立面グリッド線の両端に符号のバルーンを描き、各レベルの左端にレベル名を表示する。
        private void DrawElevationGridBalloons(Graphics g)
        {
            var grids = GetElevationGrids();
            if (grids.Count == 0 || _levels.Count == 0) return;

            // Balloon centres are pushed out by one radius so the ring just touches the end of the
            // 60 px overrun.
            const float balloonRadiusPx = BALLOON_RADIUS;
            // Here topZ holds the first level and bottomZ the last, the reverse of
            // DrawElevationGrid. The point from bottomZ (last level) gets the balloon shifted up
            // on screen, and the point from topZ gets the one shifted down, so each balloon
            // matches the grid line end beside it.
            double topZ = _levels.First().Pos;
            double bottomZ = _levels.Last().Pos;
            double minH = grids.First().Pos;

            using (var font = new Font(SystemFont.Default, GRID_LABEL_FONT_SIZE))
            using (var ringPen = new Pen(Colors.DarkGray, 1f))
            {
                foreach (var gr in grids)
                {
                    var code = gr.Label;
                    double h = gr.Pos;

                    PointF topS = ElevationToScreen(h, bottomZ);
                    DrawBalloon(g, new PointF(topS.X, topS.Y - 60f - balloonRadiusPx), code, font, ringPen);

                    PointF botS = ElevationToScreen(h, topZ);
                    DrawBalloon(g, new PointF(botS.X, botS.Y + 60f + balloonRadiusPx), code, font, ringPen);
                }

                foreach (var lv in _levels)
                {
                    var label = lv.Label;
                    double z = lv.Pos;
                    PointF lp = ElevationToScreen(minH, z);
                    // Level names sit 100 px left of the first grid (60 px overrun plus 40 px for
                    // text), raised 7 px to roughly centre the text on the line.
                    g.DrawText(font, Colors.DimGray, lp.X - 60f - 40f, lp.Y - 7f, label);
                }
            }
        }

        private void DrawElevationMembers(Graphics g)
        {
            // The call order is also the paint order, so later categories such as foundations and
            // beam loads are drawn over columns, beams and walls where they overlap.
            DrawElevationColumns(g);     // 柱(軸線を通る立面)
            DrawElevationMainBeams(g);   // 大梁(立面グリッドの間)
            DrawElevationWalls(g);       // 壁(立面グリッドの間・当該階下端とその上階下端を繋ぐ矩形)
            DrawElevationBraces(g);      // ブレース(立面グリッドの間・斜め線を描く)
            DrawElevationPosts(g);       // 間柱(立面グリッドの間)
            DrawElevationCantileverBeams(g); // 片持ち梁(立面方向の梁のみ・水平線)
            DrawElevationIsolatedFoundations(g);
            DrawElevationPiles(g);
            DrawElevationMatFoundations(g);
            DrawElevationStripFoundations(g);
            DrawElevationBeamLoads(g);
        }

        private void DrawElevationColumns(Graphics g)
        {
            // Columns are also emphasised when the Post category is active, so posts and the
            // columns they sit between stand out together.
            bool isActive = (_selectedCategory == "Column" || _selectedCategory == "Post");
            // 立面図: 対象選択時は柱(間柱含む)を濃い黒で強調(非選択時は薄く表示)
            using (var plainPen = new Pen(isActive ? Colors.Black : new Color(0.7f, 0.7f, 0.7f, 1f), isActive ? 2f : 0.8f))
            using (var selPen = new Pen(Colors.OrangeRed, 3f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var noPassPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var col in _data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                {
                    // Columns whose intersection does not parse, or which lie outside the current
                    // frame, are skipped silently.
                    if (!TryParseIntersection(col.Grid_Intersection, out double cx, out double cy)) continue;
                    if (!IsInElevationFrame(cx, cy)) continue;
                    double horiz = GetElevationHorizCoord(cx, cy);
                    double bottomZ = GetFloorZ(col.Floor);
                    // A column spans from its own floor's Z to the Z of the floor above.
                    double topZ = GetFloorZ(GetUpperFloor(col.Floor));

                    PointF p1 = ElevationToScreen(horiz, bottomZ);
                    PointF p2 = ElevationToScreen(horiz, topZ);
                    // Filtered-out columns are drawn faintly, with no selection highlight and no
                    // label.
                    if (!PassesFilter(col))
                    {
                        g.DrawLine(noPassPen, p1, p2);
                        continue;
                    }
                    bool isSelected = (col == _selectedItem);
                    g.DrawLine(isSelected ? selPen : plainPen, p1, p2);
                    // The multi-selection line is drawn over whatever pen was used, so a member
                    // that is both selected and multi-selected shows the cyan stroke on top.
                    if (_selectedItems.Contains(col)) g.DrawLine(multiPen, p1, p2);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(col.Type_ID))
                    {
                        // The label is placed 4 px to the right of the column, at mid-height,
                        // raised 6 px.
                        g.DrawText(labelFont, Colors.DarkBlue, p1.X + 4, (p1.Y + p2.Y) / 2f - 6, col.Type_ID);
                    }
                }
            }
        }

        private void DrawElevationMainBeams(Graphics g)
        {
            bool isActive = (_selectedCategory == "MainBeam");
            // 立面図: 大梁カテゴリ選択時は配置済みの大梁を深緑の太線で強調(他は薄く表示)
            using (var plainPen = new Pen(isActive ? Colors.DarkGreen : new Color(0.7f, 0.7f, 0.7f, 1f), isActive ? 2f : 0.8f))
            using (var selPen = new Pen(Colors.OrangeRed, 3f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var noPassPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var mb in _data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
                {
                    if (!TryParseIntersection(mb.Start_Grid, out double sx, out double sy)) continue;
                    if (!TryParseIntersection(mb.End_Grid, out double ex, out double ey)) continue;
                    // A beam is drawn only when both ends lie in the frame. A beam that crosses
                    // the frame is therefore not shown.
                    if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) continue;
                    double sh = GetElevationHorizCoord(sx, sy);
                    double eh = GetElevationHorizCoord(ex, ey);
                    // Beams are drawn horizontally at their floor's Z. The start and end keep
                    // their order, so the line can run in either screen direction.
                    double z = GetFloorZ(mb.Floor);
                    PointF p1 = ElevationToScreen(sh, z);
                    PointF p2 = ElevationToScreen(eh, z);
                    if (!PassesFilter(mb))
                    {
                        g.DrawLine(noPassPen, p1, p2);
                        continue;
                    }
                    bool isSelected = (mb == _selectedItem);
                    g.DrawLine(isSelected ? selPen : plainPen, p1, p2);
                    if (_selectedItems.Contains(mb)) g.DrawLine(multiPen, p1, p2);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(mb.Type_ID))
                    {
                        // The label is centred 9 px above the midpoint so it sits clear of the
                        // line.
                        PointF mid = new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f - 9);
                        DrawLabelCentered(g, labelFont, Colors.DarkGreen, mid, mb.Type_ID);
                    }
                }
            }
        }

        // ブレース(立面モード): 立面グリッド上の線分を斜線で表示。カテゴリ選択時に強調
        private void DrawElevationBraces(Graphics g)
        {
            bool isActive = (_selectedCategory == "Brace");
            using (var plainPen = new Pen(isActive ? new Color(0.6f, 0.2f, 0.6f, 1f) : new Color(0.75f, 0.7f, 0.75f, 1f), isActive ? 1.5f : 0.7f))
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var noPassPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.7f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var brace in _data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
                {
                    if (!TryParseIntersection(brace.Start_Grid, out double sx, out double sy)) continue;
                    if (!TryParseIntersection(brace.End_Grid, out double ex, out double ey)) continue;
                    if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) continue;
                    double sh = GetElevationHorizCoord(sx, sy);
                    double eh = GetElevationHorizCoord(ex, ey);
                    double z0 = GetFloorZ(brace.Floor);
                    // Each diagonal starts at the start grid on the brace's floor and rises to the
                    // end grid on the floor above.
                    double z1 = GetFloorZ(GetUpperFloor(brace.Floor)); // 階高がブレースの高さ
                    PointF p1 = ElevationToScreen(sh, z0);
                    PointF p2 = ElevationToScreen(eh, z1);
                    bool pass = PassesFilter(brace);
                    bool dbl = LayoutBraceHelper.IsDouble(brace.Type);
                    if (!pass)
                    {
                        g.DrawLine(noPassPen, p1, p2);
                        // A double brace adds the opposite diagonal by swapping the X values: with
                        // p1 = (100, 300) and p2 = (200, 200), the second line runs from (200,
                        // 300) to (100, 200).
                        if (dbl) g.DrawLine(noPassPen, p2.X, p1.Y, p1.X, p2.Y);
                        continue;
                    }
                    bool isSelected = (brace == _selectedItem);
                    g.DrawLine(isSelected ? selPen : plainPen, p1, p2);
                    if (dbl) g.DrawLine(isSelected ? selPen : plainPen, p2.X, p1.Y, p1.X, p2.Y);
                    // The multi-selection stroke covers only the first diagonal, even for double
                    // braces.
                    if (_selectedItems.Contains(brace)) g.DrawLine(multiPen, p1, p2);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(brace.Type_ID))
                    {
                        // The label is placed two thirds of the way along the first diagonal, with
                        // a 14 px offset passed to LabelAlong, so it does not sit on the crossing
                        // point of a double brace.
                        PointF mid = LabelAlong(p1, p2, 0.66f, 14f);
                        DrawLabelCentered(g, labelFont, new Color(0.5f, 0.1f, 0.5f, 1f), mid, brace.Type_ID);
                    }
                }
            }
        }

        private void DrawElevationPosts(Graphics g)
        {
            bool isActive = (_selectedCategory == "Post");
            // The active pen is thinner than the column pen (1 px against 2 px), which keeps posts
            // visually secondary to columns.
            using (var plainPen = new Pen(isActive ? Colors.SlateBlue : new Color(0.7f, 0.7f, 0.75f, 1f), isActive ? 1f : 0.6f))
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var noPassPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.6f))
            {
                // Posts follow the same floor-to-upper-floor rule as columns but are drawn without
                // labels.
                foreach (var post in _data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
                {
                    if (!TryParseIntersection(post.Grid_Intersection, out double cx, out double cy)) continue;
                    if (!IsInElevationFrame(cx, cy)) continue;
                    double horiz = GetElevationHorizCoord(cx, cy);
                    double bottomZ = GetFloorZ(post.Floor);
                    double topZ = GetFloorZ(GetUpperFloor(post.Floor));
                    PointF p1 = ElevationToScreen(horiz, bottomZ);
                    PointF p2 = ElevationToScreen(horiz, topZ);
                    if (!PassesFilter(post))
                    {
                        g.DrawLine(noPassPen, p1, p2);
                        continue;
                    }
                    bool isSelected = (post == _selectedItem);
                    g.DrawLine(isSelected ? selPen : plainPen, p1, p2);
                    if (_selectedItems.Contains(post)) g.DrawLine(multiPen, p1, p2);
                }
            }
        }

        // 壁(立面図モードに表示。水平に延びる矩形)
        private void DrawElevationWalls(Graphics g)
        {
            // 立面図: 壁カテゴリ選択時は壁を水色で強調・他はグレー(他カテゴリ表示時は薄く)
            bool isActive = (_selectedCategory == "Wall");
            // The wall pens are created before the category colours are chosen, because the fill
            // and stroke colours depend on isActive.
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                Color plainFill = isActive ? new Color(0.6f, 0.8f, 1f, 0.35f) : new Color(0.78f, 0.78f, 0.82f, 0.25f);
                Color plainStroke = isActive ? new Color(0.2f, 0.4f, 0.8f, 1f) : new Color(0.6f, 0.6f, 0.65f, 1f);
                using (var plainPen = new Pen(plainStroke, 1f))
                {
                foreach (var wall in _data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
                {
                    if (!TryParseIntersection(wall.Start_Grid, out double sx, out double sy)) continue;
                    if (!TryParseIntersection(wall.End_Grid, out double ex, out double ey)) continue;
                    if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) continue;
                    double sh = GetElevationHorizCoord(sx, sy);
                    double eh = GetElevationHorizCoord(ex, ey);
                    double bottomZ = GetFloorZ(wall.Floor);
                    double topZ = GetFloorZ(GetUpperFloor(wall.Floor));
                    // The corners are taken from the lower horizontal coordinate at the upper
                    // floor and the higher one at the lower floor. Min/Max then makes the
                    // rectangle independent of the wall's start/end order.
                    PointF p1 = ElevationToScreen(Math.Min(sh, eh), topZ);
                    PointF p2 = ElevationToScreen(Math.Max(sh, eh), bottomZ);
                    float x = Math.Min(p1.X, p2.X);
                    float y = Math.Min(p1.Y, p2.Y);
                    float w = Math.Abs(p2.X - p1.X);
                    float h = Math.Abs(p2.Y - p1.Y);
                    var rect = new RectangleF(x, y, w, h);
                    // Unlike the other members, a wall that fails the filter keeps its normal fill
                    // and stroke. The filter result only suppresses the multi-selection outline.
                    bool pass = PassesFilter(wall);
                    bool isSelected = (wall == _selectedItem);
                    // The plain fill is translucent, so grid lines and members drawn earlier stay
                    // visible through the wall.
                    g.FillRectangle(plainFill, rect);
                    g.DrawRectangle(isSelected ? selPen : plainPen, rect);
                    if (pass && _selectedItems.Contains(wall)) g.DrawRectangle(multiPen, rect);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(wall.Type_ID))
                    {
                        PointF c = new PointF(x + w / 2f, y + h / 2f);
                        // The label uses the stroke colour, so it follows the active or inactive
                        // emphasis of the walls.
                        DrawLabelCentered(g, labelFont, plainStroke, c, wall.Type_ID);
                    }
                }
                }
            }
        }

        // 片持ち梁(立面方向の梁。立面モードに表示)
        private void DrawElevationCantileverBeams(Graphics g)
        {
            bool isActive = (_selectedCategory == "CantileverBeam");
            using (var plainPen = new Pen(isActive ? Colors.DarkOrange : new Color(0.7f, 0.6f, 0.5f, 1f), isActive ? 2f : 0.8f))
            using (var selPen = new Pen(Colors.OrangeRed, 3f))
            using (var multiPen = new Pen(new Color(0.0f, 0.8f, 0.9f, 1.0f), 3f))
            using (var noPassPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 0.8f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                // 選択グリッドと同じ方向へ伸びる片持ち梁は除外し、
                // Base_Grid の交点から Direction へ Length だけ伸びた線分を描く。
                string planGridDir = !string.IsNullOrEmpty(_selectedGrid) && _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? "X" : "Y";
                // planGridDir is "X" only when the selected grid starts with X. Any other value,
                // including an empty selection, counts as "Y".
                foreach (var cbm in _data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
                {
                    // Only cantilevers whose Type is exactly "Beam" are drawn here; the comparison
                    // is case-sensitive.
                    if (cbm.Type != "Beam") continue;
                    // A beam whose Direction starts with the selected grid's letter is skipped. A
                    // beam with an empty Direction is still drawn.
                    if (!string.IsNullOrEmpty(cbm.Direction) && cbm.Direction.StartsWith(planGridDir, StringComparison.OrdinalIgnoreCase)) continue; // 平面方向の梁は立面に出ない
                    if (!TryParseIntersection(cbm.Base_Grid, out double cx, out double cy)) continue;
                    if (!IsInElevationFrame(cx, cy)) continue;
                    double p0 = GetElevationHorizCoord(cx, cy);
                    // The free end's horizontal position is taken from the base point, the
                    // direction and the length. The line therefore runs from the base intersection
                    // to the tip at the beam's floor level.
                    double p1 = GetElevationHorizCoordFromDirection(cx, cy, cbm.Direction, cbm.Length);
                    double z = GetFloorZ(cbm.Floor);
                    PointF s = ElevationToScreen(p0, z);
                    PointF e = ElevationToScreen(p1, z);
                    if (!PassesFilter(cbm))
                    {
                        g.DrawLine(noPassPen, s, e);
                        continue;
                    }
                    bool isSelected = (cbm == _selectedItem);
                    g.DrawLine(isSelected ? selPen : plainPen, s, e);
                    if (_selectedItems.Contains(cbm)) g.DrawLine(multiPen, s, e);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(cbm.Type_ID))
                    {
                        PointF mid = new PointF((s.X + e.X) / 2f, (s.Y + e.Y) / 2f - 9);
                        DrawLabelCentered(g, labelFont, Colors.DarkOrange, mid, cbm.Type_ID);
                    }
                }
            }
        }

        // -----------------------------------------------------
        // 基礎配置の立面図表示(単独基礎 / 杭 / 連続基礎)
        // 幅は立面の横軸(X通り選択=Y幅、Y通り選択=X幅)、
        // 高さは縦軸(世界Z)
        // -----------------------------------------------------

        /// <summary>立面の横軸が世界Yか(X通り選択時)</summary>
        private bool ElevationHorizIsWorldY()
        {
            // Only a selected grid name starting with X (any case) counts; an empty or null
            // selection gives false.
            return !string.IsNullOrEmpty(_selectedGrid)
                && _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>単独基礎の矩形(画面座標)。描画不可なら false</summary>
        private bool TryGetIsoElevationRect(LayoutIsolatedFoundation iso, out RectangleF rect)
        {
            // rect is set before any early return, so callers get an empty rectangle whenever
            // false is returned.
            rect = new RectangleF();
            if (!TryParseIntersection(iso.Grid_Intersection, out double cx, out double cy)) return false;
            if (!IsInElevationFrame(cx, cy)) return false;
            // The foundation is skipped unless its Type_ID resolves to an isolated-foundation
            // catalog entry, since the width and depth come from that entry.
            if (!(_data.FindCatalog(iso.Type_ID, "IsolatedFoundation") is IsolatedFoundationCatalog cat)) return false;
            // The width along the elevation's horizontal axis is chosen: Width_Y when the axis is
            // world Y, otherwise Width_X.
            double halfW = (ElevationHorizIsWorldY() ? cat.Width_Y : cat.Width_X) / 2.0; // 半幅
            double depth = cat.Depth;
            // A zero or negative size gives false, so degenerate rectangles are never returned.
            if (halfW <= 0 || depth <= 0) return false;

            // The plan offsets move the centre before it is projected. For example, an offset in
            // the direction hidden by the view changes nothing on screen, while one along the
            // horizontal axis shifts the footing sideways.
            double px = cx + iso.Offset_X; // 平面オフセットも立面に反映
            double py = cy + iso.Offset_Y;
            double h = GetElevationHorizCoord(px, py);
            // The top is the floor Z plus Offset_Top, and the body extends downward by depth. For
            // example, with the floor at 0, Offset_Top −500, depth 800 and halfW 1000 about h =
            // 5000, the rectangle spans 4000–6000 horizontally and −500 to −1300 vertically.
            double topZ = GetFloorZ(iso.Floor) + iso.Offset_Top;
            PointF t1 = ElevationToScreen(h - halfW, topZ);           // 左上
            PointF t2 = ElevationToScreen(h + halfW, topZ - depth);   // 右下
            rect = new RectangleF(
                Math.Min(t1.X, t2.X), Math.Min(t1.Y, t2.Y),
                Math.Abs(t2.X - t1.X), Math.Abs(t2.Y - t1.Y));
            return true;
        }

        /// <summary>杭の縦線(画面上の上端→下端)と天端半径。描画不可なら false</summary>
        private bool TryGetPileElevationLine(LayoutPile pile, out PointF top, out PointF bottom, out float headRadiusPx)
        {
            // Both points and the radius are zeroed first, so callers can rely on defined values
            // even when false is returned.
            top = bottom = new PointF();
            headRadiusPx = 0f;
            if (!TryParseIntersection(pile.Grid_Intersection, out double cx, out double cy)) return false;
            if (!IsInElevationFrame(cx, cy)) return false;
            if (!(_data.FindCatalog(pile.Type_ID, "Pile") is PileCatalog cat)) return false;
            // A pile with a non-positive diameter or length in its catalog entry is not drawn.
            if (cat.Diameter <= 0 || cat.Length <= 0) return false;

            double h = GetElevationHorizCoord(cx, cy);
            double topZ = GetFloorZ(pile.Floor) + pile.Offset_Top;
            // The pile hangs straight down from its top by the catalog length.
            double bottomZ = topZ - cat.Length;
            top = ElevationToScreen(h, topZ);
            bottom = ElevationToScreen(h, bottomZ);
            // The head radius is half the diameter scaled by zoom, clamped to at least 2 px so the
            // head stays visible. For example, diameter 600 at zoom 0.01 gives 3 px, and at zoom
            // 0.005 gives 1.5 px, which is raised to 2.
            headRadiusPx = (float)Math.Max(2, cat.Diameter / 2.0 * _zoom);
            return true;
        }

        /// <summary>フーチング(連続基礎)の矩形(画面座標)。描画不可なら false</summary>
        private bool TryGetStripElevationRect(LayoutStripFoundation strip, out RectangleF rect)
        {
            rect = new RectangleF();
            if (!TryParseIntersection(strip.Start_Grid, out double sx, out double sy)) return false;
            if (!TryParseIntersection(strip.End_Grid, out double ex, out double ey)) return false;
            // Both ends must lie in the frame, as for main beams.
            if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) return false;
            if (!(_data.FindCatalog(strip.Type_ID, "StripFoundation") is StripFoundationCatalog cat)) return false;
            double depth = cat.Footing_Depth;
            if (depth <= 0) return false;

            double h0 = GetElevationHorizCoord(sx, sy);
            double h1 = GetElevationHorizCoord(ex, ey);
            // dir records which way the strip runs on the horizontal axis. The end offsets then
            // always trim inward from each end, whatever the start/end order.
            double dir = h1 >= h0 ? 1.0 : -1.0;
            h0 += dir * strip.Offset_Start;
            // Example: h0 = 0, h1 = 6000, Offset_Start 500 and Offset_End 300 give 500–5700.
            // Reversed (h0 = 6000, h1 = 0, dir −1), the same offsets give h0 = 5500 and h1 = 300.
            h1 -= dir * strip.Offset_End;
            // Multiplying by dir makes the test sign-independent. It rejects strips whose offsets
            // used up all of their length or reversed it, while negative offsets simply lengthen
            // the strip.
            if ((h1 - h0) * dir < 1e-6) return false; // 操作の結果長さがなくなったら描かない

            double topZ = GetFloorZ(strip.Floor) + strip.Offset_Top;
            // Min/Max make the rectangle independent of direction. The top is the floor Z plus
            // Offset_Top, and the body extends downward by the footing depth.
            PointF t1 = ElevationToScreen(Math.Min(h0, h1), topZ); // 左上
            PointF t2 = ElevationToScreen(Math.Max(h0, h1), topZ - depth); // 右下
            rect = new RectangleF(
                Math.Min(t1.X, t2.X), Math.Min(t1.Y, t2.Y),
                Math.Abs(t2.X - t1.X), Math.Abs(t2.Y - t1.Y));
            return true;
        }
    }
}
