/*
 * Computes plain-number preview quantities for tertiary beams: the strip of a parent span they sit
 * in, nominal and per-position beam lengths, slab area per bay, and a pile count read from text.
 * Directions are compared with "X" ignoring case, and any other value selects the other axis.
 * Every method except ComputeQuadBeamLengths raises division counts and span indices below 1 to 1.
 */
using System;
using System.Text.RegularExpressions;

namespace DalviZo.Core
{
    /// <summary>
    /// Pure, non-Rhino geometry helpers for Tertiary length/area quantity preview.
    /// </summary>
    public static class TertiaryQuantityGeometry
    {
        public readonly struct SubRect
        {
            public readonly double XMin, XMax, YMin, YMax;

            public SubRect(double xMin, double xMax, double yMin, double yMax)
            {
                XMin = xMin; XMax = xMax; YMin = yMin; YMax = yMax;
            }

            public double Width => XMax - XMin;
            public double Height => YMax - YMin;
        }

        private static bool IsX(string direction)
            => string.Equals(direction, "X", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sub-rectangle of a parent span: equal split of the parent into (parentDiv + 1) strips.
        /// </summary>
        public static SubRect ComputeSubRect(
            double parentXMin, double parentXMax,
            double parentYMin, double parentYMax,
            string parentDirection, int parentDiv, int spanIdx)
        {
            int n = Math.Max(1, parentDiv);
            int i = Math.Max(1, spanIdx);

            if (IsX(parentDirection))
            {
                // Direction X cuts the Y range. Example: Y from 0 to 30 with parentDiv 2 gives a
                // stride of 10, and spanIdx 2 gives Y from 10 to 20 with X unchanged.
                double stride = (parentYMax - parentYMin) / (n + 1.0);
                return new SubRect(
                    parentXMin,
                    parentXMax,
                    parentYMin + (i - 1) * stride,
                    parentYMin + i * stride);
            }

            {
                // Any non-X direction cuts the X range in the same way and keeps the full Y range.
                double stride = (parentXMax - parentXMin) / (n + 1.0);
                return new SubRect(
                    parentXMin + (i - 1) * stride,
                    parentXMin + i * stride,
                    parentYMin,
                    parentYMax);
            }
        }

        public static MB_GridGeometry.GridQuad ComputeParentSubQuad(
            MB_GridGeometry.GridQuad parentQuad,
            string parentDirection,
            int parentDiv,
            int spanIdx)
        {
            // spanIdx is 1-based here and is turned into the 0-based index the quad methods take;
            // non-X parents split along U and X parents along V.
            int i = Math.Max(1, spanIdx);
            if (!IsX(parentDirection))
                return parentQuad.SubQuadU(Math.Max(1, parentDiv), i - 1);
            return parentQuad.SubQuadV(Math.Max(1, parentDiv), i - 1);
        }

        // nominal per-beam length: the run axis divided into tdivision intervals.
        public static double NominalBeamLengthPerBeam(
            string tbDirection,
            SubRect sub,
            int tdivision)
        {
            int td = Math.Max(1, tdivision);
            // Example: an X run with width 12 and tdivision 3 gives 4.
            double runLength = IsX(tbDirection) ? sub.Width : sub.Height;
            return runLength / td;
        }

        public static double[] ComputeQuadBeamLengths(
            MB_GridGeometry.GridQuad quad,
            bool isX,
            double nomMin,
            double nomMax,
            int division)
        {
            // One length per division slot, filled in the order the positions are yielded.
            double[] lengths = new double[division];
            int idx = 0;
            foreach (double pos in MB_GridGeometry.DivisionPositionsByStep(nomMin, nomMax, division))
            {
                // Maps each position to 0..1 across the nominal range, so 2.5 within 0 to 10 gives
                // 0.25. An empty or inverted range uses 0 and avoids dividing by zero.
                double t = (nomMax > nomMin) ? (pos - nomMin) / (nomMax - nomMin) : 0.0;
                (double x0, double y0) a, b;
                if (!isX)
                {
                    var line = quad.SpanLineAtU(t);
                    a = line.Item1;
                    b = line.Item2;
                }
                else
                {
                    var line = quad.SpanLineAtV(t);
                    a = line.Item1;
                    b = line.Item2;
                }
                // Straight-line distance between the ends of the span line, so on a skewed quad
                // the lengths differ from the nominal one.
                lengths[idx++] = Math.Sqrt(
                    (b.x0 - a.x0) * (b.x0 - a.x0) + (b.y0 - a.y0) * (b.y0 - a.y0));
            }
            return lengths;
        }

        public static double NominalTertiarySlabArea(
            string tbDirection, SubRect sub, int tdivision)
        {
            int td = Math.Max(1, tdivision);
            // td beams split the strip into td + 1 bays across the axis opposite the beam run.
            // Example: X with width 6, height 9 and td 2 gives 6 × 3 = 18.
            int span = td + 1;
            return IsX(tbDirection)
                ? sub.Width * (sub.Height / span)
                : (sub.Width / span) * sub.Height;
        }

        public static int ParsePileCount(string arrangement)
        {
            if (string.IsNullOrWhiteSpace(arrangement)) return 1;
            // Reads only the leading digits after trimming: "3 piles" gives 3. "12" and "0" fall
            // outside 1 to 9 and give 1, as do text that starts without a digit and digit runs too
            // large for an int.
            var match = Regex.Match(arrangement.Trim(), @"^(\d+)");
            if (match.Success
                && int.TryParse(match.Groups[1].Value, out int n)
                && n >= 1 && n <= 9)
                return n;
            return 1;
        }
    }
}
