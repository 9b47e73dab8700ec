/*
 * Hit-testing, right-click snapping and painting for the layout canvas, driven by shared state:
 * the loaded `_data`, the `_selectedCategory`, `_viewMode`, the grid lists `_xGrids`/`_yGrids`
 * with their node offsets, and the mouse fields set elsewhere (`_isRectSelecting`, `_mouseDownPt`,
 * `_rectCurrent`, `_hoverSnap`, `_firstClickAddress`). `GetItemsInScreenRect` turns each member of
 * the selected category into one representative screen point and keeps those inside a dragged
 * rectangle. `OnPaint` draws either the plan or the elevation, then three overlays in a fixed
 * order so the transient cues sit above the model. The plan pass draws grid lines, hatches void
 * cells, draws members, and draws label balloons last. Nodes that carry offsets make grid lines
 * draw as polylines and void cells draw as warped quadrilaterals.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using static DalviZo.Core.MB_GridGeometry;

namespace DalviZo.UI
{
    public partial class LayoutCanvas
    {
        #region Rectangular selection

        //The GetItemsInScreenRect method: enumerates the members of the currently selected category to obtain their "screen center points", then filters them by whether each point falls inside the rubber-band rectangle.

        private List<object> GetItemsInScreenRect(Eto.Drawing.PointF p1, Eto.Drawing.PointF p2)
        {
            // The result is an empty list, not null, when nothing is loaded or no category is
            // selected, so callers can iterate it directly.
            var items = new List<object>();
            if (_data == null || string.IsNullOrEmpty(_selectedCategory)) return items;

            // Normalises the two drag corners so any drag direction works, e.g. p1=(100,50) and
            // p2=(40,80) give a rectangle at (40,50) with width 60 and height 30.
            float minX = Math.Min(p1.X, p2.X);
            float minY = Math.Min(p1.Y, p2.Y);
            float w = Math.Abs(p2.X - p1.X);
            float h = Math.Abs(p2.Y - p1.Y);
            var rect = new Eto.Drawing.RectangleF(minX, minY, w, h);

            // Each case reduces a member to a single screen point, and the member is selected only
            // if that point is inside the rectangle. A category without a case here, such as
            // "CantileverSlab", yields an empty list.
            switch (_selectedCategory)
            {
                // A column is hit-tested at its grid node. In plan the node offset is applied so
                // the point matches the drawn node; in elevation the column must lie in the
                // current frame.
                case "Column":
                    foreach (var col in _data.Layout_Column ?? Enumerable.Empty<LayoutColumn>())
                    {
                        if (!PassesFilter(col)) continue;
                        if (!TryParseIntersection(col.Grid_Intersection, out double x, out double y)) continue;
                        Eto.Drawing.PointF pt;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            if (!IsInElevationFrame(x, y)) continue;
                            double hc = GetElevationHorizCoord(x, y);
                            double zLow = GetFloorZ(col.Floor);
                            double zHigh = GetFloorZ(GetUpperFloor(col.Floor));
                            // The elevation point is mid-height between this floor and the one
                            // above, e.g. zLow=0 and zHigh=3.5 give 1.75.
                            pt = ElevationToScreen(hc, (zLow + zHigh) / 2.0);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(col.Floor)) continue;
                            ApplyNodeOffset(col.Grid_Intersection, ref x, ref y);
                            pt = WorldToScreen(x, y);
                        }
                        if (rect.Contains(pt)) items.Add(col);
                    }
                    break;

                // A main beam is hit-tested at the midpoint of its two ends. In elevation both
                // ends must be in the frame and have a real horizontal coordinate, and the beam
                // sits at its own floor level.
                case "MainBeam":
                    foreach (var beam in _data.Layout_MainBeam ?? Enumerable.Empty<LayoutMainBeam>())
                    {
                        if (!PassesFilter(beam)) continue;
                        if (!TryParseIntersection(beam.Start_Grid, out double x1, out double y1)) continue;
                        if (!TryParseIntersection(beam.End_Grid, out double x2, out double y2)) continue;
                        Eto.Drawing.PointF pt1, pt2;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            if (!IsInElevationFrame(x1, y1) || !IsInElevationFrame(x2, y2)) continue;
                            double h1 = GetElevationHorizCoord(x1, y1);
                            double h2 = GetElevationHorizCoord(x2, y2);
                            // A NaN horizontal coordinate means the node cannot be placed in this
                            // elevation, so the beam is skipped rather than given a NaN screen
                            // point that no rectangle contains predictably.
                            if (double.IsNaN(h1) || double.IsNaN(h2)) continue;
                            double z = GetFloorZ(beam.Floor);
                            pt1 = ElevationToScreen(h1, z);
                            pt2 = ElevationToScreen(h2, z);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(beam.Floor)) continue;
                            ApplyNodeOffset(beam.Start_Grid, ref x1, ref y1);
                            ApplyNodeOffset(beam.End_Grid, ref x2, ref y2);
                            pt1 = WorldToScreen(x1, y1);
                            pt2 = WorldToScreen(x2, y2);
                        }
                        // Midpoint in screen space, e.g. ends at (100,200) and (300,200) give
                        // (200,200).
                        var midPt = new Eto.Drawing.PointF((pt1.X + pt2.X) / 2f, (pt1.Y + pt2.Y) / 2f);
                        if (rect.Contains(midPt)) items.Add(beam);
                    }
                    break;

                // In elevation a wall is treated as a vertical segment at the mean horizontal
                // coordinate of its ends, running from its floor to the floor above, so the
                // midpoint test lands at the wall's centre.
                case "Wall":
                    foreach (var wall in _data.Layout_Wall ?? Enumerable.Empty<LayoutWall>())
                    {
                        if (!PassesFilter(wall)) continue;
                        if (!TryParseIntersection(wall.Start_Grid, out double x1, out double y1)) continue;
                        if (!TryParseIntersection(wall.End_Grid, out double x2, out double y2)) continue;
                        Eto.Drawing.PointF pt1, pt2;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            if (!IsInElevationFrame(x1, y1) || !IsInElevationFrame(x2, y2)) continue;
                            double hc1 = GetElevationHorizCoord(x1, y1);
                            double hc2 = GetElevationHorizCoord(x2, y2);
                            double zBot = GetFloorZ(wall.Floor);
                            double zTop = GetFloorZ(GetUpperFloor(wall.Floor));
                            pt1 = ElevationToScreen((hc1 + hc2) / 2, zBot);
                            pt2 = ElevationToScreen((hc1 + hc2) / 2, zTop);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(wall.Floor)) continue;
                            ApplyNodeOffset(wall.Start_Grid, ref x1, ref y1);
                            ApplyNodeOffset(wall.End_Grid, ref x2, ref y2);
                            pt1 = WorldToScreen(x1, y1);
                            pt2 = WorldToScreen(x2, y2);
                        }
                        var midPt = new Eto.Drawing.PointF((pt1.X + pt2.X) / 2f, (pt1.Y + pt2.Y) / 2f);
                        if (rect.Contains(midPt)) items.Add(wall);
                    }
                    break;

                // A brace is a diagonal: in elevation its start sits at its own floor and its end
                // at the floor above, and the midpoint of that slanted segment is tested.
                case "Brace":
                    foreach (var brace in _data.Layout_Brace ?? Enumerable.Empty<LayoutBrace>())
                    {
                        if (!PassesFilter(brace)) continue;
                        if (!TryParseIntersection(brace.Start_Grid, out double x1, out double y1)) continue;
                        if (!TryParseIntersection(brace.End_Grid, out double x2, out double y2)) continue;
                        Eto.Drawing.PointF pt1, pt2;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            if (!IsInElevationFrame(x1, y1) || !IsInElevationFrame(x2, y2)) continue;
                            double h1 = GetElevationHorizCoord(x1, y1);
                            double h2 = GetElevationHorizCoord(x2, y2);
                            if (double.IsNaN(h1) || double.IsNaN(h2)) continue;
                            double z1 = GetFloorZ(brace.Floor);
                            double z2 = GetFloorZ(GetUpperFloor(brace.Floor));
                            pt1 = ElevationToScreen(h1, z1);
                            pt2 = ElevationToScreen(h2, z2);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(brace.Floor)) continue;
                            ApplyNodeOffset(brace.Start_Grid, ref x1, ref y1);
                            ApplyNodeOffset(brace.End_Grid, ref x2, ref y2);
                            pt1 = WorldToScreen(x1, y1);
                            pt2 = WorldToScreen(x2, y2);
                        }
                        var midPt = new Eto.Drawing.PointF((pt1.X + pt2.X) / 2f, (pt1.Y + pt2.Y) / 2f);
                        if (rect.Contains(midPt)) items.Add(brace);
                    }
                    break;

                // In plan a post is placed at its offset node plus its own Position_X/Position_Y.
                // In elevation it is skipped only when its horizontal coordinate is NaN, and it
                // sits at its floor level.
                case "Post":
                    foreach (var post in _data.Layout_Post ?? Enumerable.Empty<LayoutPost>())
                    {
                        if (!PassesFilter(post)) continue;
                        if (!TryParseIntersection(post.Grid_Intersection, out double x, out double y)) continue;
                        Eto.Drawing.PointF pt;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            double hc = GetElevationHorizCoord(x, y);
                            if (double.IsNaN(hc)) continue;
                            double z = GetFloorZ(post.Floor);
                            pt = ElevationToScreen(hc, z);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(post.Floor)) continue;
                            ApplyNodeOffset(post.Grid_Intersection, ref x, ref y);
                            pt = WorldToScreen(x + post.Position_X, y + post.Position_Y);
                        }
                        if (rect.Contains(pt)) items.Add(post);
                    }
                    break;

                // Cantilever beams are parsed per view: elevation shows only entries whose Type is
                // "Beam" and derives the free end from Direction and Length. Plan uses the actual
                // base-grid position without a separate node-offset step.
                case "CantileverBeam":
                    foreach (var cb in _data.Layout_CantileverBeam ?? Enumerable.Empty<LayoutCantileverBeam>())
                    {
                        if (!PassesFilter(cb)) continue;
                        Eto.Drawing.PointF pt;
                        if (_viewMode == ViewMode.Elevation)
                        {
                            if (cb.Type != "Beam") continue;
                            if (!TryParseIntersection(cb.Base_Grid, out double x0, out double y0)) continue;
                            if (!IsInElevationFrame(x0, y0)) continue;
                            double h1 = GetElevationHorizCoord(x0, y0);
                            double h2 = GetElevationHorizCoordFromDirection(x0, y0, cb.Direction, cb.Length);
                            double z = GetFloorZ(cb.Floor);
                            var ep1 = ElevationToScreen(h1, z);
                            var ep2 = ElevationToScreen(h2, z);
                            // The elevation hit point is the midpoint between the base and the
                            // computed free end.
                            pt = new Eto.Drawing.PointF((ep1.X + ep2.X) / 2f, (ep1.Y + ep2.Y) / 2f);
                        }
                        else
                        {
                            if (!MatchesSelectedFloor(cb.Floor)) continue;
                            if (!TryParseIntersectionActual(cb.Base_Grid, out double x, out double y)) continue;
                            pt = WorldToScreen(x, y);
                        }
                        if (rect.Contains(pt)) items.Add(cb);
                    }
                    break;

                // Secondary beams and slabs do not branch on view mode; the floor match is checked
                // first and the area code must parse, otherwise the entry is skipped.
                case "SecondaryBeam":
                    foreach (var sb in _data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
                    {
                        if (!MatchesSelectedFloor(sb.Floor)) continue;
                        if (!PassesFilter(sb)) continue;
                        if (!TryParseAreaCode(sb.Area_Code, out double centerX1, out double centerY1, out double centerX2, out double centerY2)) continue;
                        Eto.Drawing.PointF pt;
                        // When the area's actual (possibly warped) quadrilateral is available, its
                        // parametric centre (0.5, 0.5) is used; otherwise the midpoint of the
                        // parsed corner coordinates is used.
                        if (TryGetAreaQuadActual(sb.Area_Code, out var sbq))
                            pt = QuadPointToScreen(sbq, 0.5, 0.5);
                        else
                            pt = WorldToScreen((centerX1 + centerX2) / 2.0, (centerY1 + centerY2) / 2.0);
                        if (rect.Contains(pt)) items.Add(sb);
                    }
                    break;

                case "Slab":
                    foreach (var slab in _data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
                    {
                        if (!MatchesSelectedFloor(slab.Floor)) continue;
                        if (!PassesFilter(slab)) continue;
                        if (!TryParseAreaCode(slab.Area_Code, out double sMinX, out double sMinY, out double sMaxX, out double sMaxY)) continue;
                        Eto.Drawing.PointF pt;
                        // Same centre choice as for secondary beams: the warped quad centre when
                        // available, otherwise the middle of the parsed bounds.
                        if (TryGetAreaQuadActual(slab.Area_Code, out var sq))
                            pt = QuadPointToScreen(sq, 0.5, 0.5);
                        else
                            pt = WorldToScreen((sMinX + sMaxX) / 2.0, (sMinY + sMaxY) / 2.0);
                        if (rect.Contains(pt)) items.Add(slab);
                    }
                    break;
            }

            return items;
        }
        #endregion

        #region Right-click snap

        //Get current snap for right-click menu

        private string GetSnapForContextMenu(Eto.Drawing.PointF pt)
        {
            // No category means no snap target, and null is returned.
            if (string.IsNullOrEmpty(_selectedCategory)) return null;

            // Point-based members snap to the nearest grid intersection, area-based members to the
            // nearest area code, and any other category returns null.
            switch (_selectedCategory)
            {
                case "Column":
                case "Post":
                case "Wall":
                case "MainBeam":
                case "Brace":
                case "CantileverBeam":
                    // Only the intersection's address string is needed here; its coordinates are
                    // discarded.
                    return GetNearestGridIntersection(pt, out _, out _);

                case "Slab":
                case "CantileverSlab":
                case "SecondaryBeam":
                    return GetNearestAreaCode(pt);

                default:
                    return null;
            }
        }
        #endregion

        /// <summary>
        /// Overlays are drawn after the view so they appear on top, with the rubber band last so it
        /// stays visible over every highlight.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.AntiAlias = true;

            // With no data, only the placeholder text is drawn and no overlay is painted.
            if (_data == null) { DrawNoData(g); return; }

            if (_viewMode == ViewMode.Plan)
                DrawPlan(g);
            else
                DrawElevation(g);

            DrawHoverSnap(g);
            DrawFirstClickHighlight(g);
            DrawRubberBand(g);
        }

        /// <summary>
        /// Draws nothing unless a rectangle selection is in progress.
        /// </summary>
        private void DrawRubberBand(Eto.Drawing.Graphics g)
        {
            if (!_isRectSelecting) return;
            // Same corner normalisation as the hit-test, so the drawn band matches the area used
            // to select.
            float x = Math.Min(_mouseDownPt.X, _rectCurrent.X);
            float y = Math.Min(_mouseDownPt.Y, _rectCurrent.Y);
            float w = Math.Abs(_rectCurrent.X - _mouseDownPt.X);
            float h = Math.Abs(_rectCurrent.Y - _mouseDownPt.Y);

            // Translucent fill with a stronger outline of the same blue, so members under the band
            // stay visible.
            using (var brush = new Eto.Drawing.SolidBrush(new Eto.Drawing.Color(0.0f, 0.5f, 1.0f, 0.12f)))
            using (var pen = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.0f, 0.5f, 1.0f, 0.8f), 1.0f))
            {
                g.FillRectangle(brush, x, y, w, h);
                g.DrawRectangle(pen, x, y, w, h);
            }
        }

        #region Hover snap highlights

        //Draw hover highlight

        private void DrawHoverSnap(Eto.Drawing.Graphics g)
        {
            // Nothing is drawn when no snap is currently valid.
            if (!_hoverSnap.IsValid) return;

            // An intersection snap draws a 10 px ring with a cross whose arms reach 1.6 × r, i.e.
            // 16 px either side of the node.
            if (_hoverSnap.Kind == SnapKind.Intersection)
            {
                using (var pen = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.0f, 0.6f, 1.0f, 0.85f), 1.5f))
                using (var brush = new Eto.Drawing.SolidBrush(new Eto.Drawing.Color(0.0f, 0.6f, 1.0f, 0.25f)))
                {
                    float r = 10f;
                    g.FillEllipse(brush, _hoverSnap.Pt1.X - r, _hoverSnap.Pt1.Y - r, r * 2, r * 2);
                    g.DrawEllipse(pen, _hoverSnap.Pt1.X - r, _hoverSnap.Pt1.Y - r, r * 2, r * 2);
                    g.DrawLine(pen, _hoverSnap.Pt1.X - r * 1.6f, _hoverSnap.Pt1.Y, _hoverSnap.Pt1.X + r * 1.6f, _hoverSnap.Pt1.Y);
                    g.DrawLine(pen, _hoverSnap.Pt1.X, _hoverSnap.Pt1.Y - r * 1.6f, _hoverSnap.Pt1.X, _hoverSnap.Pt1.Y + r * 1.6f);
                }
            }
            else if (_hoverSnap.Kind == SnapKind.Area)
            {
                using (var pen = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.0f, 0.6f, 1.0f, 0.85f), 1.5f))
                using (var brush = new Eto.Drawing.SolidBrush(new Eto.Drawing.Color(0.0f, 0.6f, 1.0f, 0.15f)))
                {
                    if (_hoverSnap.QuadPts != null)
                    {
                        FillQuad(g, brush, _hoverSnap.QuadPts);
                        DrawQuadOutline(g, pen, _hoverSnap.QuadPts);
                    }
                    else
                    {
                        // Normalised like the rubber band so either corner order gives a positive
                        // width and height.
                        float x = Math.Min(_hoverSnap.Pt1.X, _hoverSnap.Pt2.X);
                        float y = Math.Min(_hoverSnap.Pt1.Y, _hoverSnap.Pt2.Y);
                        float w = Math.Abs(_hoverSnap.Pt2.X - _hoverSnap.Pt1.X);
                        float h = Math.Abs(_hoverSnap.Pt2.Y - _hoverSnap.Pt1.Y);
                        g.FillRectangle(brush, x, y, w, h);
                        g.DrawRectangle(pen, x, y, w, h);
                    }
                }
            }
        }
        #endregion

        #region Draw first-click highlight

        //The DrawFirstClickHighlight method: highlights the first clicked element when waiting for the second click, giving the user a visual cue.

        private void DrawFirstClickHighlight(Eto.Drawing.Graphics g)
        {
            // The highlight appears only while a first click is recorded and its address parses as
            // an intersection.
            if (string.IsNullOrEmpty(_firstClickAddress)) return;

            if (!TryParseIntersection(_firstClickAddress, out double x, out double y)) return;
            //TryParseIntersection returns the geometric location, but the plan DP node is x+nodeOffsets; 
            //the highlight point should be located at the same place, otherwise the highlight will be a little offset from the real node.
            if (_viewMode == ViewMode.Plan)
                ApplyNodeOffset(_firstClickAddress, ref x, ref y);
            // In elevation the highlight is placed at height 0 at the node's horizontal
            // coordinate.
            Eto.Drawing.PointF pt = _viewMode == ViewMode.Plan
                ? WorldToScreen(x, y)
                : ElevationToScreen(GetElevationHorizCoord(x, y), 0);

            using (var pen = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.0f, 0.8f, 0.2f, 0.9f), 2f))
            using (var brush = new Eto.Drawing.SolidBrush(new Eto.Drawing.Color(0.0f, 0.8f, 0.2f, 0.3f)))
            {
                // The circle radius reuses the member label font size constant.
                float r = MEMBER_LABEL_FONT_SIZE;
                g.FillEllipse(brush, pt.X - r, pt.Y - r, r * 2, r * 2);
                g.DrawEllipse(pen, pt.X - r, pt.Y - r, r * 2, r * 2);
            }
        }

        #endregion

        /// <summary>
        /// The text is placed 80 px left of the centre so the message sits roughly centred.
        /// </summary>
        private void DrawNoData(Eto.Drawing.Graphics g)
        {
            using (var font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
                g.DrawText(font, Eto.Drawing.Colors.Gray, Width / 2f - 80, Height / 2f, "No data loaded");
        }

        /// <summary>
        /// Order matters: the grid is the bottom layer, void hatching goes beneath members, and
        /// balloons are drawn last so labels are not covered.
        /// </summary>
        private void DrawPlan(Eto.Drawing.Graphics g)
        {
            DrawPlanGrid(g);
            DrawPlanVoidCells(g);
            DrawPlanMembers(g);
            DrawPlanGridBalloons(g);
        }

        //Shade void slab/secondary beam cells with diagonal hatch on the plan view.
        private void DrawPlanVoidCells(Eto.Drawing.Graphics g)
        {
            // At least two lines in each direction are needed to form one cell.
            if (_data == null || _xGrids.Count < 2 || _yGrids.Count < 2) return;

            // Cells lie between neighbouring grid lines, e.g. 4 X lines and 3 Y lines give a 3 × 2
            // cell array.
            int cellCountX = _xGrids.Count - 1;
            int cellCountY = _yGrids.Count - 1;
            //0=no area; 1=voided; 2=not voided (wins over voided when mixed)
            byte[,] cellStates = null;

            // Marks the half-open index range [i1,i2) × [j1,j2), clamped to the grid. Taking the
            // larger state lets a non-void area override a void one, so a cell covered by a void
            // slab and a non-void secondary beam is not hatched.
            void MarkVoidCells(string areaCode, bool isVoid)
            {
                if (!TryParseAreaCodeIndices(areaCode, out int i1, out int j1, out int i2, out int j2)) return;
                byte state = isVoid ? (byte)1 : (byte)2;
                for (int i = Math.Max(0, i1); i < i2 && i < cellCountX; i++)
                    for (int j = Math.Max(0, j1); j < j2 && j < cellCountY; j++)
                    {
                        // The array is allocated only when some area actually covers a cell, so a
                        // null array means no cell was marked on this floor.
                        if (cellStates == null) cellStates = new byte[cellCountX, cellCountY];
                        if (state > cellStates[i, j]) cellStates[i, j] = state;
                    }
            }

            // Only areas on the selected floor take part, from both slabs and secondary beams.
            foreach (var slab in _data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
                if (MatchesSelectedFloor(slab.Floor)) MarkVoidCells(slab.Area_Code, slab.Is_Void);
            foreach (var sb in _data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
                if (MatchesSelectedFloor(sb.Floor)) MarkVoidCells(sb.Area_Code, sb.Is_Void);
            if (cellStates == null) return;// No void cells on this floor

            using (var hatch = new Eto.Drawing.SolidBrush(new Eto.Drawing.Color(0.55f, 0.55f, 0.55f, 0.10f)))
            using (var hatchPen = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.55f, 0.55f, 0.55f, 0.35f), 1.0f))
            {
                for (int i = 0; i < cellCountX; i++)
                    for (int j = 0; j < cellCountY; j++)
                    {
                        // State 1 means every covering area on this floor is void.
                        if (cellStates[i, j] != 1) continue; // Only purely void cells are shaded
                        //DP point moved: use the four-point warped quadrilateral; otherwise use a rectangle and avoid
                        //RectangleF normalization treating the difference between the two ends of the grid lines as width/height.
                        if (_nodeOffsets.Count > 0 && CellTouchesNodeOffset(i, j))
                        {
                            var vq = BuildAreaQuad(_axisX, _axisY, _nodeOffsets, i, j, i + 1, j + 1);
                            var vs = QuadToScreen(vq);
                            FillQuad(g, hatch, vs);
                            DrawDiagonalHatchQuad(g, hatchPen, vs, 16.970562f, true);
                        }
                        else
                        {
                            // pA and pB are opposite cell corners (x at line i, y at line j+1, and
                            // x at line i+1, y at line j). Min/Abs normalise them so the rectangle
                            // is valid whichever way the world-to-screen mapping orients the axes.
                            var pA = WorldToScreen(_xGrids[i].Item2, _yGrids[j + 1].Item2);
                            var pB = WorldToScreen(_xGrids[i + 1].Item2, _yGrids[j].Item2);
                            var vr = new Eto.Drawing.RectangleF(
                                Math.Min(pA.X, pB.X), Math.Min(pA.Y, pB.Y),
                                Math.Abs(pB.X - pA.X), Math.Abs(pB.Y - pA.Y));
                            g.FillRectangle(hatch, vr);
                            DrawDiagonalHatch(g, hatchPen, vr, MEMBER_LABEL_FONT_SIZE);
                        }
                    }
            }
        }

        //Axis-aligned rectangular area hatch
        private static void DrawDiagonalHatch(Eto.Drawing.Graphics g, Eto.Drawing.Pen pen, Eto.Drawing.RectangleF rect, float spacing = 12f)
        {
            // An empty or inverted rectangle draws no hatch.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            // Lines run at 45° as y = x − c, so stepping c by spacing × √2 keeps the perpendicular
            // gap between lines equal to spacing.
            float step = spacing * 1.41421356f;// Spacing between lines
            // c ranges over every diagonal that crosses the rectangle, from Left − Bottom to Right
            // − Top.
            float minB = rect.Left - rect.Bottom;
            float maxC = rect.Right - rect.Top;
            for (float c = minB + step; c < maxC; c += step)
            {
                // Clips each diagonal to the rectangle: x ≥ Left and y ≥ Top give the lower bound,
                // x ≤ Right and y ≤ Bottom give the upper. E.g. a 10 × 10 rectangle at the origin
                // with spacing 12 draws one line, from (6.97, 0) to (10, 3.03).
                float x0 = Math.Max(rect.Left, rect.Top + c);
                float x1 = Math.Min(rect.Right, rect.Bottom + c);
                if (x0 >= x1) continue;
                g.DrawLine(pen, x0, x0 - c, x1, x1 - c);
            }
        }

        #region 平面视图绘制辅助方法
        //Draw plan grid lines
        private void DrawPlanGrid(Eto.Drawing.Graphics g)
        {
            // Without lines in both directions there is no extent to draw against.
            if (_xGrids.Count == 0 || _yGrids.Count == 0) return;

            // The first and last entries of each list are taken as the grid's extents.
            double minY = _yGrids.First().Item2;
            double maxY = _yGrids.Last().Item2;
            double minX = _xGrids.First().Item2;
            double maxX = _xGrids.Last().Item2;

            using (var penArrow = new Eto.Drawing.Pen(new Eto.Drawing.Color(0.7f, 0.7f, 0.7f, 1f), 0.5f))
            {
                //X grid lines (at constant X, running along Y)
                foreach (var (xLabel, xPos) in _xGrids)
                {
                    // Lines with a moved node are drawn through their actual nodes instead of as a
                    // straight line.
                    if (_movedXLines.Contains(xLabel))
                    {
                        DrawPlanGridPolyline(g, penArrow, isXLine: true, xLabel, xPos);
                        continue;
                    }
                    Eto.Drawing.PointF sTop = WorldToScreen(xPos, maxY);
                    Eto.Drawing.PointF eBot = WorldToScreen(xPos, minY);
                    // Straight lines overshoot the outer grid by 60 px at each end, which is where
                    // the balloons attach.
                    g.DrawLine(penArrow, sTop.X, sTop.Y - 60f, eBot.X, eBot.Y + 60f);
                }
                //Y grid lines (at constant Y, running along X)
                foreach (var (yLabel, yPos) in _yGrids)
                {
                    if (_movedYLines.Contains(yLabel))
                    {
                        DrawPlanGridPolyline(g, penArrow, isXLine: false, yLabel, yPos);
                        continue;
                    }
                    Eto.Drawing.PointF sLeft = WorldToScreen(minX, yPos);
                    Eto.Drawing.PointF eRight = WorldToScreen(maxX, yPos);
                    g.DrawLine(penArrow, sLeft.X - 60f, sLeft.Y, eRight.X + 60f, eRight.Y);
                }
            }
        }

        ///<summary>
        ///Draw a grid line whose nodes carry offsets as a polyline through the offset nodes
        /// </summary>
        /// <param name="isXLine">true for an X grid line (X from basePos, Y from each Y grid); false for a Y grid line</param>
        private void DrawPlanGridPolyline(Eto.Drawing.Graphics g, Eto.Drawing.Pen pen,bool isXLine, string label, double basePos)
        {
            // An X line takes one vertex per Y grid line, and a Y line one vertex per X grid line.
            var crossList = isXLine ? _yGrids : _xGrids;
            if (crossList.Count == 0) return;

            var pts = new Eto.Drawing.PointF[crossList.Count];
            for (int i = 0; i < crossList.Count; i++)
            {
                double x = isXLine ? basePos : crossList[i].Item2;
                double y = isXLine ? crossList[i].Item2 : basePos;
                // ApplyNodeOffsetAt takes the X label first and the Y label second, so the
                // arguments swap with the line direction.
                if (isXLine)
                    ApplyNodeOffsetAt(label, crossList[i].Item1, ref x, ref y);
                else
                    ApplyNodeOffsetAt(crossList[i].Item1, label, ref x, ref y);
                pts[i] = WorldToScreen(x, y);
            }
            // Consecutive vertices are joined; a single crossing line produces only the end tips.
            for (int i = 0; i + 1 < pts.Length; i++)
                g.DrawLine(pen, pts[i], pts[i + 1]);
            //Both ends are also drawn uniformly with a short offset tip, keeping consistent with the straight grid lines that extend past both ends.
            var p0 = pts[0];
            var pn = pts[pts.Length - 1];
            // The tips mirror the straight lines: the first vertex of an X line gets +60 px in
            // screen Y and the last gets −60 px. For a Y line the first vertex gets −60 px and the
            // last +60 px in screen X.
            if (isXLine)
            {
                g.DrawLine(pen, p0.X, p0.Y, p0.X, p0.Y + 60f);
                g.DrawLine(pen, pn.X, pn.Y, pn.X, pn.Y - 60f);
            }
            else
            {
                g.DrawLine(pen, p0.X, p0.Y, p0.X - 60f, p0.Y);
                g.DrawLine(pen, pn.X, pn.Y, pn.X + 60f, pn.Y);
            }
        }

        //Draw grid label balloons
        private void DrawPlanGridBalloons(Eto.Drawing.Graphics g)
        {
            if (_xGrids.Count == 0 || _yGrids.Count == 0) return;

            double minYRaw = _yGrids.First().Item2;
            double maxYRaw = _yGrids.Last().Item2;
            double minXRaw = _xGrids.First().Item2;
            double maxXRaw = _xGrids.Last().Item2;

            // Balloons are centred 60 px plus one radius beyond the node, so the circle's edge
            // meets the end of the 60 px line extension.
            float balloonR = BALLOON_RADIUS;

            using (var font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default, GRID_LABEL_FONT_SIZE))
            using (var penGray = new Eto.Drawing.Pen(Eto.Drawing.Colors.DarkGray, 1f))
            {
                //X-axis title (the top/bottom note on the nodal X-axis slightly 60pt outside the endpoint).
                foreach (var (lbl, positionX) in _xGrids)
                {
                    //Both ends of an X grid line sit on the last/first Y grid nodes; apply those nodes' offsets.
                    double nodeTopX = positionX, nodeBottomY = maxYRaw;
                    // The top balloon follows the offset of the node on the last Y line, so it
                    // stays attached to a moved grid line end.
                    ApplyNodeOffsetAt(lbl, _yGrids[_yGrids.Count - 1].Item1, ref nodeTopX, ref nodeBottomY);
                    Eto.Drawing.PointF atTop = WorldToScreen(nodeTopX, nodeBottomY);
                    Eto.Drawing.PointF centerTop = new Eto.Drawing.PointF(atTop.X, atTop.Y - 60f - balloonR);
                    DrawBalloon(g, centerTop, lbl, font, penGray);

                    double nodeBotX = positionX, nodeBotY = minYRaw;
                    // The bottom balloon uses the node on the first Y line.
                    ApplyNodeOffsetAt(lbl, _yGrids[0].Item1, ref nodeBotX, ref nodeBotY);
                    Eto.Drawing.PointF atBot = WorldToScreen(nodeBotX, nodeBotY);
                    Eto.Drawing.PointF centerBot = new Eto.Drawing.PointF(atBot.X, atBot.Y + 60f + balloonR);
                    DrawBalloon(g, centerBot, lbl, font, penGray);
                }
                //Y-AXIS title (left/right note on nodal Y axis slightly 60pt outside endpoint)
                foreach (var (lbl, positionY) in _yGrids)
                {
                    //Both ends of a Y grid line sit on the first/last X grid nodes; apply those nodes' offsets.
                    double nodeLeftX = minXRaw, nodeLeftY = positionY;
                    // The left balloon of a Y line uses the node on the first X line, and the
                    // right balloon the node on the last X line.
                    ApplyNodeOffsetAt(_xGrids[0].Item1, lbl, ref nodeLeftX, ref nodeLeftY);
                    Eto.Drawing.PointF atLeft = WorldToScreen(nodeLeftX, nodeLeftY);
                    Eto.Drawing.PointF centerLeft = new Eto.Drawing.PointF(atLeft.X - 60f - balloonR, atLeft.Y);
                    DrawBalloon(g, centerLeft, lbl, font, penGray);

                    double nodeRightX = maxXRaw, nodeRightY = positionY;
                    ApplyNodeOffsetAt(_xGrids[_xGrids.Count - 1].Item1, lbl, ref nodeRightX, ref nodeRightY);
                    Eto.Drawing.PointF atRight = WorldToScreen(nodeRightX, nodeRightY);
                    Eto.Drawing.PointF centerRight = new Eto.Drawing.PointF(atRight.X + 60f + balloonR, atRight.Y);
                    DrawBalloon(g, centerRight, lbl, font, penGray);
                }
            }
        }

        private void DrawBalloon(Eto.Drawing.Graphics g, Eto.Drawing.PointF center, string text, Eto.Drawing.Font font, Eto.Drawing.Pen pen)
        {
            float r = BALLOON_RADIUS;
            g.DrawEllipse(pen, center.X - r, center.Y - r, r * 2, r * 2);
            // The text is centred inside the circle using its measured size.
            Eto.Drawing.SizeF sz = g.MeasureString(font, text);
            g.DrawText(font, Eto.Drawing.Colors.Black, center.X - sz.Width / 2f, center.Y - sz.Height / 2f, text);
        }

        private void DrawLabelCentered(Eto.Drawing.Graphics g, Eto.Drawing.Font font, Eto.Drawing.Color color, Eto.Drawing.PointF center, string text)
        {
            // Empty or null labels draw nothing.
            if (string.IsNullOrEmpty(text)) return;
            Eto.Drawing.SizeF sz = g.MeasureString(font, text);
            g.DrawText(font, color, center.X - sz.Width / 2f, center.Y - sz.Height / 2f, text);
        }

        /// <summary>Calculate the perpendicular offset point of a member midpoint (at ratio=0.5)</summary>
        private static Eto.Drawing.PointF LabelPerp(Eto.Drawing.PointF p1, Eto.Drawing.PointF p2, float dist)
        {
            // A perpendicular offset at the midpoint of the segment.
            return LabelAlong(p1, p2, 0.5f, dist);
        }

        /// <summary>
        /// Calculate the perpendicular offset point of any ratio along a segment
        /// ratio=0 at the start, 1 at the end, 0.5 at the midpoint
        /// </summary>
        private static Eto.Drawing.PointF LabelAlong(Eto.Drawing.PointF p1, Eto.Drawing.PointF p2, float ratio, float perpDist)
        {
            // Point at the given fraction along p1→p2.
            float cx = p1.X + (p2.X - p1.X) * ratio;
            float cy = p1.Y + (p2.Y - p1.Y) * ratio;
            float vx = p2.X - p1.X, vy = p2.Y - p1.Y;
            float len = (float)Math.Sqrt(vx * vx + vy * vy);
            // A zero-length segment has no direction, so the point is returned without a
            // perpendicular offset.
            if (len < 0.0001f) return new Eto.Drawing.PointF(cx, cy);
            // (−vy, vx)/len is the unit normal, rotated 90° from the segment direction. E.g.
            // p1=(0,0), p2=(10,0), ratio 0.5 and distance 5 give (5,5).
            return new Eto.Drawing.PointF(cx + (-vy / len) * perpDist, cy + (vx / len) * perpDist);
        }

        #endregion
    }
}
