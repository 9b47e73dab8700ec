/*
 * Draws foundations (isolated, pile, mat, strip) and beam loads on the canvas, and turns
 * grid-address strings into world coordinates for that drawing. Each Draw method walks one record
 * list in _data and asks a TryGet/TryResolve helper for screen geometry, skipping any record the
 * helper rejects. The helpers turn grid labels into positions through _xGridDict/_yGridDict (or
 * the index dictionaries) and the shared view transforms. Pen colours and labels depend on shared
 * state: _selectedCategory lightens or darkens a whole category, _selectedItem gets an OrangeRed
 * pen, and _zoom above 0.0005 turns labels on. Plan load drawing also filters by _selectedFloor.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions; 

namespace DalviZo.UI
{
    public partial class LayoutCanvas : Drawable 
    {
        /// <summary>
        /// Builds the screen rectangle of a mat slab as cut by the current elevation. It returns
        /// false if the area code does not parse, the catalog entry is not a MatFoundationCatalog
        /// with positive thickness, the frame line misses the mat, or the mat has no width along
        /// the view.
        /// </summary>
        private bool TryGetMatElevationRect(LayoutMatFoundation mat, out RectangleF rect)
        {
            // Set up front because an out parameter must be assigned on every early false return.
            rect = new RectangleF();
            if (!TryParseAreaCode(mat.Area_Code, out var ax, out var ay, out var bx, out var by))
                return false;
            // The pattern match fails both for a missing catalog entry and for an entry of another
            // type, so either case drops the mat just as a zero or negative thickness does.
            if (!(_data.FindCatalog(mat.Type_ID, "MatFoundation") is MatFoundationCatalog matCat)
                || matCat.Slab_Thickness <= 0)
                return false;

            // When the view's horizontal axis is world Y, the frame cuts across X, so the
            // cross-range check uses ax/bx and the drawn width uses ay/by; otherwise the roles
            // swap.
            bool xEnd = ElevationHorizIsWorldY();
            double frame = GetFramePosition();
            // A NaN frame position skips the check. Otherwise the frame must lie inside the mat's
            // cross span widened by _elevationTolerance on both sides; for a span 0..6000 and a
            // tolerance of 50, frames from -50 to 6050 pass.
            if (!double.IsNaN(frame))
            {
                double mn = xEnd ? Math.Min(ax, bx) : Math.Min(ay, by);
                double mx = xEnd ? Math.Max(ax, bx) : Math.Max(ay, by);
                if (frame < mn - _elevationTolerance || frame > mx + _elevationTolerance)
                    return false;
            }
            double minEnd = xEnd ? Math.Min(ay, by) : Math.Min(ax, bx);
            double maxEnd = xEnd ? Math.Max(ay, by) : Math.Max(ax, bx);
            // Both corners on the same grid line along the view would give a zero-width rectangle.
            if (maxEnd - minEnd < 1e-6)
                return false;

            // Top of slab is floor level plus Offset_Z, and the bottom is Slab_Thickness lower;
            // floor 3000, offset -200 and thickness 500 give top 2800 and bottom 2300.
            double zTop = GetFloorZ(mat.Floor) + mat.Offset_Z;
            var p0 = ElevationToScreen(minEnd, zTop);
            var p1 = ElevationToScreen(maxEnd, zTop - matCat.Slab_Thickness);
            // Min and Abs normalise the corners so width and height are non-negative whichever way
            // ElevationToScreen orients the axes.
            rect = new RectangleF(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y),
                Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
            return true;
        }

        /// <summary>
        /// Draws each non-void isolated foundation that resolves in the current elevation as a
        /// filled box crossed by both diagonals, with its Type_ID to the right.
        /// </summary>
        private void DrawElevationIsolatedFoundations(Graphics g)
        {
            if (_data?.Layout_IsolatedFoundation == null) return;
            // Category selection only changes colour and weight for every foundation; the single
            // selected record is singled out below by reference equality.
            bool sel = (_selectedCategory == "IsolatedFoundation");
            // Pens, brush and font are created once per call and released by the using blocks
            // after the loop.
            using (var pen = new Pen(sel ? new Color(0.4f, 0.2f, 0.1f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.5f : 0.7f))
            using (var fillBrush = new SolidBrush(sel ? new Color(0.6f, 0.4f, 0.2f, 0.18f) : new Color(0.7f, 0.7f, 0.7f, 0.08f)))
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var crossFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var iso in _data.Layout_IsolatedFoundation)
                {
                    if (iso == null || iso.Is_Void) continue;
                    if (!TryGetIsoElevationRect(iso, out var rect)) continue;
                    bool isSel = (iso == _selectedItem);
                    var p = isSel ? selPen : pen;
                    g.FillRectangle(fillBrush, rect);
                    g.DrawRectangle(p, rect);
                    // Two diagonals from opposite corners form the cross inside the box.
                    g.DrawLine(p, rect.Left, rect.Top, rect.Right, rect.Bottom);
                    g.DrawLine(p, rect.Left, rect.Bottom, rect.Right, rect.Top);
                    // The label sits 2 px right of the box, with its top 6 px above the vertical
                    // centre.
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(iso.Type_ID))
                        g.DrawText(crossFont, new Color(0.4f, 0.2f, 0.1f, 1f), rect.Right + 2f, rect.Top + rect.Height / 2f - 6f, iso.Type_ID);
                }
            }
        }

        /// <summary>
        /// Draws each non-void pile that resolves as a line from head to toe with a circle of
        /// headRadius around the head, labelled to the right of the circle.
        /// </summary>
        private void DrawElevationPiles(Graphics g)
        {
            if (_data?.Layout_Pile == null) return;
            bool sel = (_selectedCategory == "Pile");
            using (var pen = new Pen(sel ? new Color(0.1f, 0.3f, 0.5f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.2f : 0.6f))
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var nameFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var pile in _data.Layout_Pile)
                {
                    if (pile == null || pile.Is_Void) continue;
                    if (!TryGetPileElevationLine(pile, out var top, out var bottom, out float headRadius)) continue;
                    bool isSel = (pile == _selectedItem);
                    var p = isSel ? selPen : pen;
                    g.DrawLine(p, top, bottom);
                    g.DrawEllipse(p, top.X - headRadius, top.Y - headRadius, headRadius * 2f, headRadius * 2f);
                    if (_zoom > 0.0005)
                    {
                        // The label is "Type_ID/Arrangement" when Arrangement is set, else Type_ID
                        // alone; a null Type_ID concatenates as empty text.
                        string label = !string.IsNullOrEmpty(pile.Arrangement)
                            ? pile.Type_ID + "/" + pile.Arrangement
                            : (pile.Type_ID ?? "");
                        // A blank or whitespace-only label is not drawn.
                        if (!string.IsNullOrWhiteSpace(label))
                            g.DrawText(nameFont, new Color(0.1f, 0.3f, 0.5f, 1f), top.X + headRadius + 2f, top.Y - 6f, label);
                    }
                }
            }
        }

        /// <summary>
        /// Draws each non-void mat foundation that resolves as a filled slab rectangle with an "MF:
        /// " label at its centre.
        /// </summary>
        private void DrawElevationMatFoundations(Graphics g)
        {
            if (_data?.Layout_MatFoundation == null) return;
            bool sel = (_selectedCategory == "MatFoundation");
            // Unlike the other foundation kinds, unselected mats use a brown pen rather than grey,
            // so they stay visible when another category is active.
            using (var pen = new Pen(sel ? new Color(0.3f, 0.2f, 0.1f, 1f) : new Color(0.4f, 0.3f, 0.2f, 1f), sel ? 2f : 1.2f))
            using (var fillBrush = new SolidBrush(sel ? new Color(0.5f, 0.3f, 0.15f, 0.32f) : new Color(0.5f, 0.35f, 0.2f, 0.18f)))
            using (var selPen = new Pen(Colors.OrangeRed, 2.5f))
            using (var nameFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var mat in _data.Layout_MatFoundation)
                {
                    if (mat == null || mat.Is_Void) continue;
                    if (!TryGetMatElevationRect(mat, out var rect)) continue;
                    bool isSel = (mat == _selectedItem);
                    g.FillRectangle(fillBrush, rect);
                    g.DrawRectangle(isSel ? selPen : pen, rect);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(mat.Type_ID))
                        DrawLabelCentered(g, nameFont, new Color(0.3f, 0.2f, 0.1f, 1f),
                            new PointF(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f), "MF: " + mat.Type_ID);
                }
            }
        }

        /// <summary>
        /// Draws each non-void strip foundation that resolves as a filled rectangle with an "SF:"
        /// label centred 9 px below its bottom edge.
        /// </summary>
        private void DrawElevationStripFoundations(Graphics g)
        {
            if (_data?.Layout_StripFoundation == null) return;
            bool sel = (_selectedCategory == "StripFoundation");
            using (var pen = new Pen(sel ? new Color(0.4f, 0.25f, 0.1f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f), sel ? 1.5f : 0.8f))
            using (var fillBrush = new SolidBrush(sel ? new Color(0.6f, 0.4f, 0.2f, 0.18f) : new Color(0.7f, 0.7f, 0.7f, 0.08f)))
            using (var selPen = new Pen(Colors.OrangeRed, 2f))
            using (var nameFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var strip in _data.Layout_StripFoundation)
                {
                    if (strip == null || strip.Is_Void) continue;
                    if (!TryGetStripElevationRect(strip, out var rect)) continue;
                    bool isSel = (strip == _selectedItem);
                    var p = isSel ? selPen : pen;
                    g.FillRectangle(fillBrush, rect);
                    g.DrawRectangle(p, rect);
                    // Retraces the top edge with the same pen after the outline.
                    g.DrawLine(p, rect.Left, rect.Top, rect.Right, rect.Top);
                    if (_zoom > 0.0005 && !string.IsNullOrEmpty(strip.Type_ID))
                        DrawLabelCentered(g, nameFont, new Color(0.4f, 0.25f, 0.1f, 1f),
                            new PointF(rect.X + rect.Width / 2f, rect.Bottom + 9f), "SF:" + strip.Type_ID);
                }
            }
        }

        /// <summary>
        /// Draws a yellow warning triangle with an exclamation mark above anchor, for a line load
        /// that cannot be drawn as a band. Each step of stackIndex lifts the marker 26 px, so stack
        /// 0 sits 16 px above the anchor and stack 2 sits 68 px above it.
        /// </summary>
        private void DrawInvalidLoadMarker(Graphics g, Font font, PointF anchor, string labelText, int stackIndex)
        {
            float markerX = anchor.X;
            float markerY = anchor.Y - 16f - stackIndex * 26f;
            // The apex is 9 px above markerY and the base 7.2 px below, 18 px wide.
            var markerTri = new PointF[]
            {
                new PointF(markerX, markerY - 9f),
                new PointF(markerX - 9f, markerY + 7.2f),
                new PointF(markerX + 9f, markerY + 7.2f)
            };
            using (var fillBrush = new SolidBrush(new Color(1f, 0.85f, 0.2f, 0.9f)))
            using (var pen = new Pen(LoadWarnColor, 1.6f))
            {
                // The quad helpers are passed three points here.
                FillQuad(g, fillBrush, markerTri);
                DrawQuadOutline(g, pen, markerTri);
                // A longer stroke and a short one beneath it make the bar and dot of the
                // exclamation mark.
                g.DrawLine(pen, markerX, markerY - 3.15f, markerX, markerY + 1.8f);
                g.DrawLine(pen, markerX, markerY + 4.05f, markerX, markerY + 4.95f);
                // The label is centred 8 px above the triangle's apex.
                if (_zoom > 0.0005 && !string.IsNullOrEmpty(labelText))
                    DrawLabelCentered(g, font, LoadWarnColor, new PointF(markerX, markerY - 9f - 8f), labelText);
            }
        }

        /// <summary>
        /// Draws beam loads in plan for the selected floor. Each load's beam is resolved from its
        /// start and end grid addresses; point loads become a downward arrow at Position along the
        /// beam, and line loads become an arrow band between Range_Start and Range_End. Loads that
        /// fail PassesFilter are drawn with a faint pen and no label.
        /// </summary>
        private void DrawPlanBeamLoads(Graphics g)
        {
            if (_data == null) return;
            bool hasPointLoads = _data.Layout_BeamPointLoad != null && _data.Layout_BeamPointLoad.Count > 0;
            bool hasLineLoads = _data.Layout_BeamLineLoad != null && _data.Layout_BeamLineLoad.Count > 0;
            // Nothing to draw when both lists are null or empty.
            if (!hasPointLoads && !hasLineLoads) return;
            bool pointSel = (_selectedCategory == "BeamPointLoad");
            bool lineSel = (_selectedCategory == "BeamLineLoad");
            using (var pointPen = new Pen(pointSel ? LoadAccentColor : LoadDimColor, pointSel ? 1.6f : 1f))
            using (var linePen = new Pen(lineSel ? LoadAccentColor : LoadDimColor, lineSel ? 1.4f : 1f))
            using (var filteredPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 1f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var pointLoad in _data.Layout_BeamPointLoad ?? Enumerable.Empty<LayoutBeamPointLoad>())
                {
                    if (pointLoad == null || !MatchesSelectedFloor(pointLoad.Floor)) continue;
                    if (!TryResolveLoadBeamPlan(pointLoad.Start_Grid, pointLoad.End_Grid, out var start, out var end, out double length)) continue;
                    // Position over beam length gives a fraction clamped to 0..1; 1500 on a 6000
                    // beam gives 0.25, and any position past the end pins the arrow to the end.
                    // Length is never near zero here because the resolver rejects beams under
                    // 1e-6.
                    double t = Math.Max(0.0, Math.Min(1.0, pointLoad.Position / length));
                    var tip = Lerp(start, end, (float)t);
                    bool passes = PassesFilter(pointLoad);
                    DrawLoadPointArrow(g, passes ? pointPen : filteredPen, tip);
                    if (passes && _zoom > 0.0005 && !string.IsNullOrEmpty(pointLoad.Load_ID))
                        DrawLabelCentered(g, labelFont, pointSel ? LoadAccentColor : LoadDimLabelColor,
                            new PointF(tip.X, tip.Y - POINT_LOAD_ARROW_H - 8f), pointLoad.Load_ID);
                }

                // Created only when needed; counts invalid line loads per floor/start/end key so
                // that several on the same beam stack instead of overlapping.
                Dictionary<string, int> invalidStacks = null;
                foreach (var lineLoad in _data.Layout_BeamLineLoad ?? Enumerable.Empty<LayoutBeamLineLoad>())
                {
                    if (lineLoad == null || !MatchesSelectedFloor(lineLoad.Floor)) continue;
                    // A reversed or empty range has no band to draw, so a warning marker is placed
                    // at the beam's start point instead, and the load is then skipped.
                    if (lineLoad.Range_End <= lineLoad.Range_Start)
                    {
                        if (TryResolveLoadBeamPlan(lineLoad.Start_Grid, lineLoad.End_Grid, out var anchor, out _, out _))
                        {
                            invalidStacks = invalidStacks ?? new Dictionary<string, int>();
                            string key = $"{lineLoad.Floor}|{lineLoad.Start_Grid}|{lineLoad.End_Grid}";
                            // A new key leaves stack at 0, so the first invalid load on a beam
                            // gets index 0, the next 1, and so on.
                            invalidStacks.TryGetValue(key, out int stack);
                            invalidStacks[key] = stack + 1;
                            // The marker label shows the id and the raw range, e.g. "L3
                            // [2000–1000]".
                            DrawInvalidLoadMarker(g, labelFont, anchor, $"{lineLoad.Load_ID} [{lineLoad.Range_Start}–{lineLoad.Range_End}]", stack);
                        }
                        continue;
                    }
                    if (!TryResolveLoadBeamPlan(lineLoad.Start_Grid, lineLoad.End_Grid, out var start, out var end, out double length)) continue;
                    // Both ends are clamped to the beam; a range lying wholly past the end clamps
                    // to 1 and 1 and is dropped by the 1e-6 check.
                    double t0 = Math.Max(0.0, Math.Min(1.0, lineLoad.Range_Start / length));
                    double t1 = Math.Max(0.0, Math.Min(1.0, lineLoad.Range_End / length));
                    if (t1 - t0 < 1e-6) continue;
                    var from = Lerp(start, end, (float)t0);
                    var to = Lerp(start, end, (float)t1);
                    bool passes = PassesFilter(lineLoad);
                    // The band helper returns its midpoint and outward normal, and the label goes
                    // a further 9 px along that normal.
                    DrawLoadArrowBand(g, passes ? linePen : filteredPen, from, to, out var bandMid, out float nx, out float ny);
                    if (passes && _zoom > 0.0005 && !string.IsNullOrEmpty(lineLoad.Load_ID))
                        DrawLabelCentered(g, labelFont, lineSel ? LoadAccentColor : LoadDimLabelColor,
                            new PointF(bandMid.X + nx * 9f, bandMid.Y + ny * 9f), lineLoad.Load_ID);
                }
            }
        }

        /// <summary>
        /// Same drawing as the plan version, but beams are resolved in the elevation plane at their
        /// floor level, with no floor filter. Only beams whose both ends lie in the elevation frame
        /// and differ along the view are shown.
        /// </summary>
        private void DrawElevationBeamLoads(Graphics g)
        {
            if (_data == null) return;
            bool hasPointLoads = _data.Layout_BeamPointLoad != null && _data.Layout_BeamPointLoad.Count > 0;
            bool hasLineLoads = _data.Layout_BeamLineLoad != null && _data.Layout_BeamLineLoad.Count > 0;
            if (!hasPointLoads && !hasLineLoads) return;
            bool pointSel = (_selectedCategory == "BeamPointLoad");
            bool lineSel = (_selectedCategory == "BeamLineLoad");
            using (var pointPen = new Pen(pointSel ? LoadAccentColor : LoadDimColor, pointSel ? 1.6f : 1f))
            using (var linePen = new Pen(lineSel ? LoadAccentColor : LoadDimColor, lineSel ? 1.4f : 1f))
            using (var filteredPen = new Pen(new Color(0.75f, 0.75f, 0.75f, 0.4f), 1f))
            using (var labelFont = new Font(SystemFont.Default, MEMBER_LABEL_FONT_SIZE))
            {
                foreach (var pointLoad in _data.Layout_BeamPointLoad ?? Enumerable.Empty<LayoutBeamPointLoad>())
                {
                    if (pointLoad == null) continue;
                    // Position is measured against the horizontal projection of the beam in this
                    // view, not its true plan length.
                    if (!TryResolveLoadBeamElevation(pointLoad.Floor, pointLoad.Start_Grid, pointLoad.End_Grid, out var start, out var end, out double length)) continue;
                    double t = Math.Max(0.0, Math.Min(1.0, pointLoad.Position / length));
                    var tip = Lerp(start, end, (float)t);
                    bool passes = PassesFilter(pointLoad);
                    DrawLoadPointArrow(g, passes ? pointPen : filteredPen, tip);
                    if (passes && _zoom > 0.0005 && !string.IsNullOrEmpty(pointLoad.Load_ID))
                        DrawLabelCentered(g, labelFont, pointSel ? LoadAccentColor : LoadDimLabelColor,
                            new PointF(tip.X, tip.Y - POINT_LOAD_ARROW_H - 8f), pointLoad.Load_ID);
                }

                Dictionary<string, int> invalidStacks = null;
                foreach (var lineLoad in _data.Layout_BeamLineLoad ?? Enumerable.Empty<LayoutBeamLineLoad>())
                {
                    if (lineLoad == null) continue;
                    // Invalid ranges are keyed and stacked exactly as in the plan view.
                    if (lineLoad.Range_End <= lineLoad.Range_Start)
                    {
                        if (TryResolveLoadBeamElevation(lineLoad.Floor, lineLoad.Start_Grid, lineLoad.End_Grid, out var anchor, out _, out _))
                        {
                            invalidStacks = invalidStacks ?? new Dictionary<string, int>();
                            string key = $"{lineLoad.Floor}|{lineLoad.Start_Grid}|{lineLoad.End_Grid}";
                            invalidStacks.TryGetValue(key, out int stack);
                            invalidStacks[key] = stack + 1;
                            DrawInvalidLoadMarker(g, labelFont, anchor, $"{lineLoad.Load_ID} [{lineLoad.Range_Start}–{lineLoad.Range_End}]", stack);
                        }
                        continue;
                    }
                    if (!TryResolveLoadBeamElevation(lineLoad.Floor, lineLoad.Start_Grid, lineLoad.End_Grid, out var start, out var end, out double length)) continue;
                    double t0 = Math.Max(0.0, Math.Min(1.0, lineLoad.Range_Start / length));
                    double t1 = Math.Max(0.0, Math.Min(1.0, lineLoad.Range_End / length));
                    if (t1 - t0 < 1e-6) continue;
                    var from = Lerp(start, end, (float)t0);
                    var to = Lerp(start, end, (float)t1);
                    bool passes = PassesFilter(lineLoad);
                    DrawLoadArrowBand(g, passes ? linePen : filteredPen, from, to, out var bandMid, out float nx, out float ny);
                    if (passes && _zoom > 0.0005 && !string.IsNullOrEmpty(lineLoad.Load_ID))
                        DrawLabelCentered(g, labelFont, lineSel ? LoadAccentColor : LoadDimLabelColor,
                            new PointF(bandMid.X + nx * 9f, bandMid.Y + ny * 9f), lineLoad.Load_ID);
                }
            }
        }

        /// <summary>
        /// Resolves a beam between two grid addresses for plan drawing, returning screen endpoints
        /// and the world length between them; 3000 along X and 4000 along Y give 5000. False if
        /// either address fails or the ends coincide.
        /// </summary>
        private bool TryResolveLoadBeamPlan(string startGrid, string endGrid, out PointF p1, out PointF p2, out double lengthMm)
        {
            p1 = p2 = PointF.Empty;
            lengthMm = 0.0;
            // Endpoints come from TryParseIntersectionActual, not the plain TryParseIntersection
            // used by the elevation resolver.
            if (!TryParseIntersectionActual(startGrid, out double sx, out double sy)) return false;
            if (!TryParseIntersectionActual(endGrid, out double ex, out double ey)) return false;
            double dx = ex - sx;
            double dy = ey - sy;
            lengthMm = Math.Sqrt(dx * dx + dy * dy);
            if (lengthMm < 1e-6) return false;
            p1 = WorldToScreen(sx, sy);
            p2 = WorldToScreen(ex, ey);
            return true;
        }

        /// <summary>
        /// Resolves a beam for elevation drawing. Both nodes must lie in the elevation frame and
        /// map to non-NaN horizontal coordinates, and both screen points sit at the floor's Z.
        /// </summary>
        private bool TryResolveLoadBeamElevation(string floor, string startGrid, string endGrid, out PointF p1, out PointF p2, out double lengthMm)
        {
            p1 = p2 = PointF.Empty;
            lengthMm = 0.0;
            if (!TryParseIntersection(startGrid, out double sx, out double sy)) return false;
            if (!TryParseIntersection(endGrid, out double ex, out double ey)) return false;
            if (!IsInElevationFrame(sx, sy) || !IsInElevationFrame(ex, ey)) return false;
            double h1 = GetElevationHorizCoord(sx, sy);
            double h2 = GetElevationHorizCoord(ex, ey);
            if (double.IsNaN(h1) || double.IsNaN(h2)) return false;
            // Only the distance along the view counts, so a beam running straight across the view
            // collapses to zero and is rejected.
            lengthMm = Math.Abs(h2 - h1);
            if (lengthMm < 1e-6) return false;
            double z = GetFloorZ(floor);
            p1 = ElevationToScreen(h1, z);
            p2 = ElevationToScreen(h2, z);
            return true;
        }

        /// <summary>
        /// Linear interpolation: t 0 gives a and t 1 gives b. It does not clamp, so callers clamp t
        /// first.
        /// </summary>
        private static PointF Lerp(PointF a, PointF b, float t)
        {
            return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// The arrow always points straight down on screen whatever the beam direction: a shaft
        /// POINT_LOAD_ARROW_H tall and two 45° barbs meeting at the tip.
        /// </summary>
        private static void DrawLoadPointArrow(Graphics g, Pen pen, PointF tip)
        {
            g.DrawLine(pen, tip.X, tip.Y - POINT_LOAD_ARROW_H, tip.X, tip.Y);
            g.DrawLine(pen, tip.X - POINT_LOAD_HEAD, tip.Y - POINT_LOAD_HEAD, tip.X, tip.Y);
            g.DrawLine(pen, tip.X + POINT_LOAD_HEAD, tip.Y - POINT_LOAD_HEAD, tip.X, tip.Y);
        }

        /// <summary>
        /// Draws a line-load band: a line offset LINE_LOAD_BAND_H from segment a–b along a unit
        /// normal, with evenly spaced arrows from the band down to the segment.
        /// </summary>
        private static void DrawLoadArrowBand(Graphics g, Pen pen, PointF a, PointF b, out PointF bandMid, out float nx, out float ny)
        {
            bandMid = a;
            nx = 0f;
            ny = -1f;
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Below 1 px nothing is drawn; outputs keep their defaults, with bandMid at a and the
            // normal pointing up, so the caller's label still has a place.
            if (len < 1f) return;
            // The normal is the segment direction turned a quarter turn, then flipped so ny is
            // never positive, keeping the band above the beam on screen. For a=(0,0) and b=(100,0)
            // the normal (0,1) flips to (0,-1).
            nx = -dy / len;
            ny = dx / len;
            // For a vertical segment ny is 0, and the tie-break makes nx non-positive, putting the
            // band on the left.
            if (ny > 0f || (ny == 0f && nx > 0f))
            {
                nx = -nx;
                ny = -ny;
            }
            var bandStart = new PointF(a.X + nx * LINE_LOAD_BAND_H, a.Y + ny * LINE_LOAD_BAND_H);
            var bandEnd = new PointF(b.X + nx * LINE_LOAD_BAND_H, b.Y + ny * LINE_LOAD_BAND_H);
            g.DrawLine(pen, bandStart, bandEnd);
            // One arrow per LINE_LOAD_SPACING plus one, but at least 2, so both ends get an arrow
            // and the divisor below is never zero; with len 100 and a spacing of 25 there are 5
            // arrows at t 0, 0.25, 0.5, 0.75 and 1.
            int arrowCount = Math.Max(2, (int)(len / LINE_LOAD_SPACING) + 1);
            for (int i = 0; i < arrowCount; i++)
            {
                float t = (float)i / (arrowCount - 1);
                var tip = Lerp(a, b, t);
                var tail = new PointF(tip.X + nx * LINE_LOAD_BAND_H, tip.Y + ny * LINE_LOAD_BAND_H);
                g.DrawLine(pen, tail, tip);
                // Each barb starts at the tip offset by the normal plus or minus its
                // perpendicular, times LINE_LOAD_HEAD, giving 45° barbs aimed at the tip.
                g.DrawLine(pen, tip.X + (nx + ny) * LINE_LOAD_HEAD, tip.Y + (ny - nx) * LINE_LOAD_HEAD, tip.X, tip.Y);
                g.DrawLine(pen, tip.X + (nx - ny) * LINE_LOAD_HEAD, tip.Y + (ny + nx) * LINE_LOAD_HEAD, tip.X, tip.Y);
            }
            // The midpoint of the offset band line, where callers anchor the label.
            bandMid = new PointF((bandStart.X + bandEnd.X) / 2f, (bandStart.Y + bandEnd.Y) / 2f);
        }

        /// <summary>
        /// Moves a world point by length along a named axis ("X+", "X-", "Y+" or "Y-", any case)
        /// and maps the result to the elevation's horizontal coordinate. Null or any other
        /// direction leaves the point unmoved; (1000, 2000) with "y-" and 500 becomes (1000, 1500).
        /// </summary>
        private double GetElevationHorizCoordFromDirection(double wx, double wy, string direction, double length)
        {
            double x = wx;
            double y = wy;
            switch ((direction ?? "").ToUpperInvariant())
            {
                case "X+": x += length; break;
                case "X-": x -= length; break;
                case "Y+": y += length; break;
                case "Y-": y -= length; break;
            }
            return GetElevationHorizCoord(x, y);
        }

        /// <summary>
        /// An unset selected floor matches everything; otherwise names must match, ignoring case. A
        /// null floor then never matches.
        /// </summary>
        private bool MatchesSelectedFloor(string floor)
        {
            if (string.IsNullOrEmpty(_selectedFloor)) return true;
            return string.Equals(floor, _selectedFloor, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a trimmed address with _rxIntersection into an X label (group 1) and a Y label
        /// (group 2) and looks each up in the grid dictionaries. An unknown label fails, and node
        /// offsets are not applied here.
        /// </summary>
        private bool TryParseIntersection(string address, out double xPos, out double yPos)
        {
            xPos = yPos = 0.0;
            if (string.IsNullOrEmpty(address)) return false;

            var match = _rxIntersection.Match(address.Trim());
            if (!match.Success) return false;

            if (!_xGridDict.TryGetValue(match.Groups[1].Value, out xPos)) return false;
            if (!_yGridDict.TryGetValue(match.Groups[2].Value, out yPos)) return false;

            return true;
        }

        /// <summary>
        /// Reads two grid corners from an area code. The corners come back in written order, not
        /// sorted, so callers take Min and Max themselves.
        /// </summary>
        private bool TryParseAreaCode(string code, out double x1, out double y1, out double x2, out double y2)
        {
            x1 = y1 = x2 = y2 = 0.0;
            if (string.IsNullOrEmpty(code)) return false;
            var match = _rxAreaCode.Match(code.Trim());
            if (!match.Success) return false;

            if (!_xGridDict.TryGetValue(match.Groups[1].Value, out x1)) return false;
            if (!_yGridDict.TryGetValue(match.Groups[2].Value, out y1)) return false;
            if (!_xGridDict.TryGetValue(match.Groups[3].Value, out x2)) return false;
            if (!_yGridDict.TryGetValue(match.Groups[4].Value, out y2)) return false;

            return true;
        }

        /// <summary>
        /// Same parse as TryParseAreaCode but yields grid indices, sorted so that the Min outputs
        /// are never above the Max outputs.
        /// </summary>
        private bool TryParseAreaCodeIndices(string code, out int xMin, out int yMin, out int xMax, out int yMax)
        {
            xMin = yMin = xMax = yMax = 0;
            if (string.IsNullOrEmpty(code)) return false;
            var match = _rxAreaCode.Match(code.Trim());
            if (!match.Success) return false;

            if (!_xGridIndexDict.TryGetValue(match.Groups[1].Value, out int ix1)) return false;
            if (!_yGridIndexDict.TryGetValue(match.Groups[2].Value, out int iy1)) return false;
            if (!_xGridIndexDict.TryGetValue(match.Groups[3].Value, out int ix2)) return false;
            if (!_yGridIndexDict.TryGetValue(match.Groups[4].Value, out int iy2)) return false;

            xMin = Math.Min(ix1, ix2);
            xMax = Math.Max(ix1, ix2);
            yMin = Math.Min(iy1, iy2);
            yMax = Math.Max(iy1, iy2);
            return true;
        }

        /// <summary>
        /// The cover test is half-open: an area from index 1 to 3 covers cells 1 and 2 but not 3,
        /// and an area whose corners share a grid line covers no cell.
        /// </summary>
        private bool AreaCoversCell(string areaCode, int cellXi, int cellYi)
        {
            if (!TryParseAreaCodeIndices(areaCode, out int xMin, out int yMin, out int xMax, out int yMax)) return false;
            return xMin <= cellXi && cellXi < xMax && yMin <= cellYi && cellYi < yMax;
        }

        /// <summary>
        /// Lists the slabs, then the secondary beams, on the selected floor whose area covers the
        /// cell named by cellAreaCode. Only the cell code's lower corner indices are used as the
        /// cell index. The list is empty when there is no data or the code does not parse.
        /// </summary>
        public List<object> GetBayAreaRecords(string cellAreaCode)
        {
            var result = new List<object>();
            if (_data == null) return result;
            if (!TryParseAreaCodeIndices(cellAreaCode, out int ix, out int iy, out _, out _)) return result;

            foreach (var slab in _data.Layout_Slab ?? Enumerable.Empty<LayoutSlab>())
                if (MatchesSelectedFloor(slab.Floor) && AreaCoversCell(slab.Area_Code, ix, iy)) result.Add(slab);
            foreach (var beam in _data.Layout_SecondaryBeam ?? Enumerable.Empty<LayoutSecondaryBeam>())
                if (MatchesSelectedFloor(beam.Floor) && AreaCoversCell(beam.Area_Code, ix, iy)) result.Add(beam);
            return result;
        }

        /// <summary>
        /// Parses a base grid line into start and end world points from four regex groups, in X, Y,
        /// X, Y order.
        /// </summary>
        private bool TryParseBaseGridLine(string baseGrid, out double sx, out double sy,
                                          out double ex, out double ey)
        {
            sx = sy = ex = ey = 0.0;
            if (string.IsNullOrEmpty(baseGrid)) return false;
            var match = _rxBaseGridLine.Match(baseGrid.Trim());
            if (!match.Success) return false;

            if (!_xGridDict.TryGetValue(match.Groups[1].Value, out sx)) return false;
            if (!_yGridDict.TryGetValue(match.Groups[2].Value, out sy)) return false;
            if (!_xGridDict.TryGetValue(match.Groups[3].Value, out ex)) return false;
            if (!_yGridDict.TryGetValue(match.Groups[4].Value, out ey)) return false;

            return true;
        }

        /// <summary>
        /// Adds the stored offset for the node at these grid labels (Item1 to X, Item2 to Y),
        /// leaving positions unchanged when there is none. The empty-count check skips building the
        /// key.
        /// </summary>
        private void ApplyNodeOffsetAt(string xLabel, string yLabel, ref double xPos, ref double yPos)
        {
            if (_nodeOffsets.Count == 0) return;
            if (_nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xLabel, yLabel), out var off)) { xPos += off.Item1; yPos += off.Item2; }
        }
        /// <summary>
        /// Splits an intersection address with the same regex as TryParseIntersection and applies
        /// that node's offset; a malformed or empty address leaves the positions untouched.
        /// </summary>
        private void ApplyNodeOffset(string address, ref double xPos, ref double yPos)
        {
            if (_nodeOffsets.Count == 0 || string.IsNullOrEmpty(address)) return;
            var m = _rxIntersection.Match(address.Trim()); if (!m.Success) return;
            ApplyNodeOffsetAt(m.Groups[1].Value, m.Groups[2].Value, ref xPos, ref yPos);
        }
    }
}
