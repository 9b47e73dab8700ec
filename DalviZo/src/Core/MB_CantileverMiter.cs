using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalviZo.Core;
using DalviZo.Data;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// Computes miter-joined outer tips for 4-vertex CantileverSlab polygons.
    /// If no nodal offset affects any CS corner, the dictionary returned by
    /// BuildQuadCorners() will be empty.
    /// </summary>
    public static class MB_CantileverMiter
    {
        private sealed class EdgeInfo
        {
            public LayoutCantileverSlab Layout;
            public string               CornerRefA;    // "X{a}-Y{b}" — start of the base edge
            public string               CornerRefB;    // "X{c}-Y{d}" — end   of the base edge
            public Point3d              BaseA;
            public Point3d              BaseB;
            public Vector3d             EdgeDir;       // BaseB - BaseA, unit
            public Vector3d             Outward;       // perpendicular to EdgeDir, pointing outward
            public bool                 Moved;         // does any nodal offset touch either corner ref?
        }

        /// <summary>
        /// True when at least one grid reference in <paramref name="gridRefs"/> has a nodal
        /// offset, judged by the node-offset signature of the grid system.
        /// </summary>
        private static bool AnyNodeOffsetAt(BuildingData data, params string[] gridRefs)
        {
            // A non-empty signature is taken to mean that some offset exists at one of the given
            // references.
            var sig = MB_GridSystem.NodeOffsetHashSig(data, gridRefs);
            return sig.Length > 0;
        }

        /// <summary>
        /// Parse the "X{a}Y{b}-X{c}Y{d}" base-edge string and build the edge description.
        /// Returns null when the slab cannot be resolved.
        /// </summary>
        private static EdgeInfo TryBuildEdgeInfo(BuildingData data, MB_GridSystem gridSystem, LayoutCantileverSlab cs)
        {
            // Any exception while resolving the slab leaves it out without a warning.
            try
            {
                if (string.IsNullOrWhiteSpace(cs.Base_Grid) || string.IsNullOrWhiteSpace(cs.Direction))
                    return null;
                // A zero or negative length produces no cantilever, so the slab is skipped.
                if (cs.Length <= 0.0) return null;

                // The match only checks the format and splits the references. Case is ignored
                // here, and cornerKey later uppercases the references so keys still match.
                var m = Regex.Match(cs.Base_Grid.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
                if (!m.Success) return null;

                MB_GridGeometry.GridQuad quad;
                if (!gridSystem.TryGetAreaQuad(cs.Base_Grid, out quad)) return null;

                string tlX = m.Groups[1].Value, tlY = m.Groups[2].Value;
                string brX = m.Groups[3].Value, brY = m.Groups[4].Value;

                // Grid references may be supplied in any order (e.g. "X2Y2-X1Y1" instead of
                // "X1Y1-X2Y2"), so normalise into our min/max quadrant convention first.
                string xMin = gridSystem.GetPoint(tlX).X <= gridSystem.GetPoint(brX).X ? tlX : brX;
                // ReferenceEquals compares the two separate strings the regex groups returned, not
                // their text, so xMax gets the other reference even when both groups read the
                // same.
                string xMax = ReferenceEquals(xMin, tlX) ? brX : tlX;
                string yMin = gridSystem.GetPoint(tlY).Y <= gridSystem.GetPoint(brY).Y ? tlY : brY;
                string yMax = ReferenceEquals(yMin, tlY) ? brY : tlY;

                var p00 = new Point3d(quad.X00, quad.Y00, 0);
                var p10 = new Point3d(quad.X10, quad.Y10, 0);
                var p11 = new Point3d(quad.X11, quad.Y11, 0);
                var p01 = new Point3d(quad.X01, quad.Y01, 0);

                string refA, refB;
                Point3d baseA, baseB;
                switch (cs.Direction.Trim().ToUpperInvariant())
                {
                    case "X+":
                        baseA = p10;  // -> Y+ at xMax
                        baseB = p11;
                        refA  = xMax + "-" + yMin;
                        refB  = xMax + "-" + yMax;
                        break;
                    case "X-":
                        baseA = p00;  // -> Y+ at xMin
                        baseB = p01;
                        refA  = xMin + "-" + yMin;
                        refB  = xMin + "-" + yMax;
                        break;
                    case "Y+":
                        baseA = p01;  // -> X+ at yMax
                        baseB = p11;
                        refA  = xMin + "-" + yMax;
                        refB  = xMax + "-" + yMax;
                        break;
                    case "Y-":
                        baseA = p00;  // -> X+ at yMin
                        baseB = p10;
                        refA  = xMin + "-" + yMin;
                        refB  = xMax + "-" + yMin;
                        break;
                    default:
                        return null;
                }

                Vector3d edgeDir = baseB - baseA;
                // Unitize fails on a zero-length edge, where the two base points coincide.
                if (!edgeDir.Unitize()) return null;

                var anchorDir = MB_GeometryFactory.ParseDirection(cs.Direction);
                // Unset means the direction text could not be parsed.
                if (anchorDir == Vector3d.Unset) return null;

                // Candidate normal to edgeDir depends on edge winding. The chosen candidate is
                // exactly one of {(dy, -dx), (-dy, dx)}; we want the candidate that matches the
                // Direction anchor (dot product > 0) so "X+" always points along world +X.
                var outward = new Vector3d(edgeDir.Y, -edgeDir.X, 0);
                // Flips the candidate normal so it agrees with the Direction anchor, whichever
                // winding the base edge has.
                if (outward * anchorDir < 0) outward = -outward;

                return new EdgeInfo
                {
                    Layout    = cs,
                    CornerRefA = refA,
                    CornerRefB = refB,
                    BaseA     = baseA,
                    BaseB     = baseB,
                    EdgeDir   = edgeDir,
                    Outward   = outward,
                    Moved     = AnyNodeOffsetAt(data, refA, refB),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inspects every LayoutCantileverSlab and returns a per-CS dictionary of four 2D
        /// polygon corners [BaseA, TipA, TipB, BaseB] for each CS where the slab itself or
        /// an adjacent partner CS is affected by a nodal offset. Other CSs are omitted from
        /// the dictionary. When two adjacent CSs have different lengths, the tip at that
        /// corner stays orthogonal to the base edge and a warning is recorded.
        /// </summary>
        public static Dictionary<LayoutCantileverSlab, Point3d[]> BuildQuadCorners(
            BuildingData data, MB_GridSystem gridSystem, List<string> warnings)
        {
            var result = new Dictionary<LayoutCantileverSlab, Point3d[]>();
            if (data?.Layout_CantileverSlab == null || data.Layout_CantileverSlab.Count == 0)
                return result;

            var edges = new List<EdgeInfo>();
            foreach (var cs in data.Layout_CantileverSlab)
            {
                // Void slabs never get a tip and never act as a partner.
                if (cs == null || cs.Is_Void) continue;
                var info = TryBuildEdgeInfo(data, gridSystem, cs);
                if (info != null) edges.Add(info);
            }
            // With no resolvable slab there is nothing to miter.
            if (edges.Count == 0) return result;

            // A grid node is shared between CS edges that meet at matching corners.
            // The key is "(floor, corner-label)" because the same label can carry different
            // offsets on different floor levels.
            Func<EdgeInfo, string, string> cornerKey = (t, cornerRef) =>
                (t.Layout.Floor ?? "").Trim().ToUpperInvariant() + "|" + cornerRef.ToUpperInvariant();

            var byCorner = new Dictionary<string, List<EdgeInfo>>(StringComparer.Ordinal);
            foreach (var ei in edges)
            {
                // Each edge is registered under both of its corners, so neighbours can be found
                // from either end.
                foreach (string cr in new[] { cornerKey(ei, ei.CornerRefA), cornerKey(ei, ei.CornerRefB) })
                {
                    List<EdgeInfo> list;
                    if (!byCorner.TryGetValue(cr, out list)) byCorner[cr] = list = new List<EdgeInfo>();
                    list.Add(ei);
                }
            }

            // The partner of an edge at a given corner is the first OTHER edge sharing that
            // corner whose outward normal is not antipodal to its own.
            var warned = new HashSet<string>(StringComparer.Ordinal);
            EdgeInfo FindPartner(EdgeInfo self, string cornerRef)
            {
                List<EdgeInfo> bucket;
                if (!byCorner.TryGetValue(cornerKey(self, cornerRef), out bucket)) return null;
                // Only the first qualifying edge in the bucket is used, so with three or more
                // slabs at one corner the result depends on list order.
                foreach (var other in bucket)
                {
                    if (ReferenceEquals(other, self)) continue;
                    // Skips a slab whose outward normal is almost exactly opposite (dot <=
                    // -0.999): such slabs stand back to back at the node and must not be mitered
                    // together.
                    if (other.Outward * self.Outward <= -0.999) continue;
                    return other;
                }
                return null;
            }

            // Miter tip in world space. When either side has moved and lengths agree, the tip
            // is the intersection of the two offset edge lines; otherwise fall back to the
            // un-mitered tip orthogonal to the base edge.
            Point3d ComputeTip(EdgeInfo self, Point3d corner, string cornerRef, EdgeInfo partner)
            {
                double len = self.Layout.Length;

                // With no partner, or neither side touched by a nodal offset, the tip stays square
                // to the base edge.
                if (partner == null || (!self.Moved && !partner.Moved))
                    return corner + self.Outward * len;

                // Mitering needs equal lengths; otherwise the offset lines would meet off the
                // diagonal and skew the tip.
                if (Math.Abs(partner.Layout.Length - len) > 1e-6)
                {
                    string key = cornerKey(self, cornerRef);
                    // Both slabs at a corner reach this branch, so the (floor, corner) key makes
                    // sure only one warning is recorded per corner.
                    if (warned.Add(key) && warnings != null)
                        warnings.Add($"CantileverSlab miter fallback at {cornerRef} (Floor={self.Layout.Floor}): " +
                                     $"adjacent cantilever slab lengths differ ({len} vs {partner.Layout.Length}). " +
                                     "Side edges remain orthogonal to each base edge.");
                    return corner + self.Outward * len;
                }

                var tipA = corner + self.Outward * len;
                var dA   = self.EdgeDir;
                var tipB = corner + partner.Outward * len;
                var dB   = partner.EdgeDir;

                // 2D cross product of the two edge directions; near zero means the offset lines
                // are parallel and have no single intersection.
                double det = dA.X * dB.Y - dA.Y * dB.X;
                if (Math.Abs(det) < 1e-9)
                {
                    // Parallel edge lines: return the averaged outward diagonal as a
                    // defensive fallback.
                    var avg = self.Outward + partner.Outward;
                    // Opposite outward normals sum to zero and cannot be unitized, so the square
                    // tip is kept.
                    if (!avg.Unitize()) return tipA;
                    return corner + avg * len;
                }

                // Solves tipA + dA*t = tipB + dB*s for t with 2D cross products. Example:
                // dA=(1,0), self outward (0,1), dB=(0,1), partner outward (-1,0), len 2, corner at
                // origin: tipA=(0,2), tipB=(-2,0), det=1, t=-2, giving tip (-2,2).
                double t = ((tipB.X - tipA.X) * dB.Y - (tipB.Y - tipA.Y) * dB.X) / det;
                return new Point3d(tipA.X + dA.X * t, tipA.Y + dA.Y * t, 0);
            }

            foreach (var ei in edges)
            {
                var partA = FindPartner(ei, ei.CornerRefA);
                var partB = FindPartner(ei, ei.CornerRefB);
                bool anyMoved = ei.Moved || (partA != null && partA.Moved) || (partB != null && partB.Moved);
                // Slabs where neither they nor a partner moved are left out of the result.
                if (!anyMoved) continue;

                var tipA = ComputeTip(ei, ei.BaseA, ei.CornerRefA, partA);
                var tipB = ComputeTip(ei, ei.BaseB, ei.CornerRefB, partB);
                // Vertex order is BaseA, TipA, TipB, BaseB, going around the polygon.
                result[ei.Layout] = new[] { ei.BaseA, tipA, tipB, ei.BaseB };
            }

            return result;
        }
    }
}
