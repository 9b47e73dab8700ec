/*
 * Keeps an in-memory list of beams and answers spatial queries over it; each beam carries a floor
 * name, its end points, and top and bottom levels. RegisterBeam only appends. GetBeamsInArea
 * filters by floor and rectangle. GetBeamTopLevel and GetBeamBottomLevel return a level from the
 * beam nearest a point, measured to the finite segment. Floor names are compared with
 * case-sensitive string equality, so registration and queries must spell them identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// 보 정보 등록 및 조회 시스템
    /// </summary>
    public class MB_BeamRegistry
    {
        private List<BeamInfo> _beams;

        public MB_BeamRegistry()
        {
            _beams = new List<BeamInfo>();
        }

        public void RegisterBeam(string floor, Point3d start, Point3d end, double topLevel, double bottomLevel)
        {
            _beams.Add(new BeamInfo
            {
                Floor       = floor,
                Start       = start,
                End         = end,
                TopLevel    = topLevel,
                BottomLevel = bottomLevel
            });
        }

        public List<BeamInfo> GetBeamsInArea(Rectangle3d area, string floor)
        {
            // A beam is kept if its start, end or midpoint lies strictly inside the rectangle; a
            // beam that crosses the rectangle with all three points outside or on the edge is left
            // out.
            return _beams
                .Where(b => b.Floor == floor)
                .Where(b =>
                    area.Contains(b.Start) == PointContainment.Inside ||
                    area.Contains(b.End)   == PointContainment.Inside ||
                    area.Contains((b.Start + b.End) / 2) == PointContainment.Inside )
                .ToList();
        }

        /// <summary>
        /// Beams at exactly the tolerance distance are excluded. Because OrderBy is stable, on
        /// equal distances the beam registered first wins.
        /// </summary>
        public double? GetBeamTopLevel(Point3d point, string floor, double tolerance = 1000.0)
        {
            var nearbyBeams = _beams
                .Where(b => b.Floor == floor)
                .Where(b => DistanceToLineSegment(point, b.Start, b.End) < tolerance)
                .OrderBy(b => DistanceToLineSegment(point, b.Start, b.End))  // ← 거리순 정렬
                .ToList();

            if (nearbyBeams.Count > 0)
                return nearbyBeams[0].TopLevel;  // ← 첫 번째(가장 가까운) 보 선택

            return null;
        }

        /// <summary>
        /// Same nearest-beam search as GetBeamTopLevel, returning the bottom level instead.
        /// </summary>
        public double? GetBeamBottomLevel(Point3d point, string floor, double tolerance = 1000.0)
        {
            var nearbyBeams = _beams
                .Where(b => b.Floor == floor)
                .Where(b => DistanceToLineSegment(point, b.Start, b.End) < tolerance)
                .OrderBy(b => DistanceToLineSegment(point, b.Start, b.End))  // ← 거리순 정렬
                .ToList();

            if (nearbyBeams.Count > 0)
                return nearbyBeams[0].BottomLevel;  // ← 첫 번째(가장 가까운) 보 선택

            return null;
        }

        private double DistanceToLineSegment(Point3d point, Point3d lineStart, Point3d lineEnd)
        {
            Line line = new Line(lineStart, lineEnd);
            double t = line.ClosestParameter(point);
            // Clamping limits the result to the segment itself; e.g. segment (0,0,0)–(10,0,0) and
            // point (15,3,0) give t = 1.5, clamped to 1, so the distance is about 5.83 to the end
            // point.
            t = Math.Max(0.0, Math.Min(1.0, t));
            Point3d closestPoint = line.PointAt(t);
            return point.DistanceTo(closestPoint);
        }
    }

    public class BeamInfo
    {
        public string Floor       { get; set; }
        public Point3d Start      { get; set; }
        public Point3d End        { get; set; }

        // 기둥 모서리별 보 춤 계산을 위한 상단/하단 레벨 저장
        public double TopLevel    { get; set; }
        public double BottomLevel { get; set; }
    }
}
