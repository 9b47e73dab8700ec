/*
 * Builds Rhino Brep solids and planar outline curves for structural members: columns, beams,
 * braces, walls, slabs, cantilevers and pile layouts. It works either from raw sizes or from
 * catalog records whose section strings are parsed by SectionProfileParser. The catalog entry
 * points choose a member type (S, RC, SRC, W) and a section count, scale every parsed dimension by
 * conversionFactor, and hand off to low-level builders. Those builders place a Box on an oriented
 * plane, extrude a closed section outline along the member axis, or loft section curves between
 * stations. Beams are placed with the section top on the given floor level, while columns start at
 * the base point and rise. Separate 2D helpers draw plan outlines that the trimming methods
 * intersect with beam lines; the class is static and keeps no state between calls.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Rhino.Geometry;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// 構造要素（柱・梁・壁・床）の3Dジオメトリ生成を一括管理するファクトリクラス
    /// BOXプリミティブを使用して直方体/箱形状を生成
    /// </summary>
    public static class MB_GeometryFactory
    {
        #region 柱生成（レガシーメソッド）
        
        /// <summary>
        /// 柱（円柱形状のBOX）を生成（レガシーメソッド - 後方互換性用）
        /// 注意: 新しいコードではCreateColumnFromCatalogメソッドを使用してください
        /// </summary>
        public static Brep CreateColumn(Point3d basePoint, double width, double depth, double height, double rotation = 0.0)
        {
            // A zero or negative height gives null instead of a solid.
            if (height <= 0) return null;

            // The Box is built symmetrically about its plane origin, so the centre is lifted by
            // half the height above basePoint. With basePoint Z 0 and height 3000 the centre is at
            // 1500 and the solid spans 0 to 3000.
            Point3d center = new Point3d(basePoint.X, basePoint.Y, basePoint.Z + height / 2.0);
            Plane basePlane = new Plane(center, Vector3d.ZAxis);

            // Angles within 0.001 degrees of zero skip the rotation. Otherwise the plane turns
            // about its own Z axis through the centre, with degrees converted to radians (90
            // becomes π/2), which turns the width and depth directions in plan.
            if (Math.Abs(rotation) > 0.001)
            {
                basePlane.Rotate(rotation * Math.PI / 180.0, Vector3d.ZAxis);
            }

            // Width lies along the plane's X axis and depth along its Y axis, both centred on the
            // column axis. The Z interval of ±height/2 around the lifted centre puts the base back
            // on basePoint.
            Interval xInterval = new Interval(-width / 2.0, width / 2.0);
            Interval yInterval = new Interval(-depth / 2.0, depth / 2.0);
            Interval zInterval = new Interval(-height / 2.0, height / 2.0);

            // Box.ToBrep turns the oriented box into a closed six-faced solid.
            Box box = new Box(basePlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }
        #endregion

        #region 梁生成

        /// <summary>
        /// 主梁（メインビーム）を生成
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="width">梁の幅</param>
        /// <param name="depth">梁の高さ</param>
        /// <param name="floorLevel">床レベル（梁の天端がこのレベルに来る）</param>
        /// <param name="rotation">回転角度（度、梁の長手方向軸周り）</param>
        /// <returns>主梁のBrep</returns>
        public static Brep CreateMainBeam(Point3d startPoint, Point3d endPoint, 
            double width, double depth, double floorLevel, double rotation = 0.0)
        {
            // Width and depth must both be positive; otherwise the result is null, which the
            // catalog wrappers hand back unchanged.
            if (width <= 0 || depth <= 0) return null;

            // 梁の方向ベクトル
            Vector3d direction = endPoint - startPoint;
            // Length is the full 3D distance between the two points, so a beam whose ends differ
            // in Z is as long as its sloping line. Ends closer than 0.001 give null.
            double length = direction.Length;
            if (length < 0.001) return null;

            direction.Unitize();

            // 梁の中心点
            Point3d center = (startPoint + endPoint) / 2.0;
            // Only floorLevel sets the height, because the midpoint's own Z is replaced. Lowering
            // by half the depth puts the top face on floorLevel: with floorLevel 3000 and depth
            // 600 the centre is at 2700 and the beam spans 2400 to 3000.
            center.Z = floorLevel - depth / 2.0; // 梁の天端が床レベルに来る

            // 梁の方向に沿った平面を作成
            Vector3d xAxis = direction;
            // Crossing world Z with the beam direction gives the horizontal axis across the beam;
            // for a beam along +X this is +Y. That vector becomes the width direction of the box.
            Vector3d yAxis = Vector3d.ZAxis;
            Vector3d zAxis = Vector3d.CrossProduct(yAxis, xAxis);
            zAxis.Unitize();

            // For a beam running straight up the cross product has no length and stays zero after
            // Unitize, so world X stands in as the width direction.
            if (zAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                zAxis = Vector3d.XAxis;
            }

            // 回転を適用
            if (Math.Abs(rotation) > 0.001)
            {
                // The rotation turns the width axis about the beam axis by the given degrees. Only
                // vectors are transformed, so the choice of Point3d.Origin as centre has no effect
                // on them. The depth direction follows, because it is the plane normal built from
                // the beam axis and the rotated width axis.
                Transform rotationTransform = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                zAxis.Transform(rotationTransform);
                yAxis.Transform(rotationTransform);
            }

            // 平面を作成
            Plane beamPlane = new Plane(center, xAxis, zAxis);

            // BOXを作成
            Interval xInterval = new Interval(-length / 2.0, length / 2.0);
            // beamPlane is spanned by the beam axis and the width axis, so its normal is their
            // cross product; for a level beam this is world +Z. The Y interval therefore sets the
            // width across the beam and the Z interval the vertical depth, both centred on the
            // centre point.
            Interval yInterval = new Interval(-width / 2.0, width / 2.0);
            Interval zInterval = new Interval(-depth / 2.0, depth / 2.0);

            // The X interval of ±length/2 about the midpoint makes the box ends fall on the plan
            // positions of startPoint and endPoint.
            Box box = new Box(beamPlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }

        /// <summary>
        /// 主梁（メインビーム）を生成 - 上下の高さが異なる梁（ロフト使用）
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="width">梁の幅</param>
        /// <param name="depth">梁の高さ</param>
        /// <param name="startFloorLevel">始点の床レベル</param>
        /// <param name="endFloorLevel">終点の床レベル</param>
        /// <param name="rotation">回転角度（度、梁の長手方向軸周り）</param>
        /// <returns>主梁のBrep</returns>
        public static Brep CreateMainBeam(Point3d startPoint, Point3d endPoint,
            double width, double depth, double startFloorLevel, double endFloorLevel, double rotation = 0.0)
        {
            // This overload lofts one rectangle at each end, so the top runs from startFloorLevel
            // to endFloorLevel and can slope. Like the single-level version it rejects
            // non-positive width or depth with null.
            if (width <= 0 || depth <= 0) return null;

            // 梁の方向ベクトル（XY平面上のみ、Z成分は無視）
            Vector3d direction = endPoint - startPoint;
            // Coincident start and end points give null before Unitize is asked to scale a zero
            // vector.
            if (direction.Length < 0.001) return null;

            // After the direction is normalised, each end's section centre keeps that end's X and
            // Y and takes its Z from its own floor level minus half the depth. Levels 3000 and
            // 3300 with depth 600 put the centres at 2700 and 3000.
            direction.Unitize();

            // 始点側の梁断面の中心点（XY平面上、Z座標は床レベルに配置）
            Point3d startCenter = new Point3d(
                startPoint.X,
                startPoint.Y,
                startFloorLevel - depth / 2.0
            );

            // 終点側の梁断面の中心点（XY平面上、Z座標は床レベルに配置）
            Point3d endCenter = new Point3d(
                endPoint.X,
                endPoint.Y,
                endFloorLevel - depth / 2.0
            );

            // 梁の方向に沿った平面を作成
            Vector3d xAxis = direction; // 梁の方向
            // The cross product of world Z with the beam axis gives the horizontal across-beam
            // axis used as each rectangle's width direction; world Z stays the rectangle's height
            // direction.
            Vector3d yAxis = Vector3d.ZAxis; // 梁の高さ方向
            Vector3d zAxis = Vector3d.CrossProduct(yAxis, xAxis);
            zAxis.Unitize();

            // For a vertical beam the cross product is zero, and world X takes its place.
            if (zAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                zAxis = Vector3d.XAxis;
            }

            // 回転を適用
            if (Math.Abs(rotation) > 0.001)
            {
                // Both section axes are rotated about the beam axis here, so both rectangles turn
                // as a whole and the lofted solid is rolled by the given degrees.
                Transform rotationTransform = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                zAxis.Transform(rotationTransform);
                yAxis.Transform(rotationTransform);
            }

            // 始端側と終端側の矩形を作成
            Plane startPlane = new Plane(startCenter, zAxis, yAxis);
            // Each rectangle lies in the plane spanned by the width axis and world Z, centred on
            // its end's centre. The top edge of each therefore sits exactly on that end's floor
            // level: half the depth above a centre that is half the depth below it.
            Rectangle3d startRect = new Rectangle3d(
                startPlane,
                new Interval(-width / 2.0, width / 2.0),
                new Interval(-depth / 2.0, depth / 2.0));

            Plane endPlane = new Plane(endCenter, zAxis, yAxis);
            Rectangle3d endRect = new Rectangle3d(
                endPlane,
                new Interval(-width / 2.0, width / 2.0),
                new Interval(-depth / 2.0, depth / 2.0));

            // Curveに変換
            Curve startCurve = startRect.ToNurbsCurve();
            // The rectangles become NURBS curves because the loft call takes Curve objects.
            Curve endCurve = endRect.ToNurbsCurve();

            // ロフトでBrepを作成
            Brep[] loftBreps = Brep.CreateFromLoft(
                new[] { startCurve, endCurve },
                Point3d.Unset, Point3d.Unset,
                LoftType.Straight, false);

            // A straight, open loft between two closed sections gives a four-sided tube with open
            // ends. ShrinkFaces shrinks each face's surface to its used area, and CapPlanarHoles
            // closes the two rectangular ends within 0.001, giving null if it cannot. A loft that
            // returns nothing also ends in null.
            if (loftBreps != null && loftBreps.Length > 0)
            {
                Brep result = loftBreps[0];
                result.Faces.ShrinkFaces();
                return result.CapPlanarHoles(0.001);
            }

            return null;
        }

        #region 二次部材（桁・根太等）
        /// <summary>
        /// 二次部材（桁・根太等）を生成
        /// CreateMainBeamと同じロジックをそのまま使用
        /// </summary>
        public static Brep CreateSecondaryBeam(Point3d startPoint, Point3d endPoint, 
            double width, double depth, double floorLevel)
        {
            // Calls the single-level main beam builder with rotation fixed at 0, so a member built
            // through this overload cannot be rolled.
            return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, 0.0);
        }

        /// <summary>
        /// 二次部材（桁・根太等）を生成 - 上下の高さが異なる（ロフト使用）
        /// CreateMainBeamと同じロジックをそのまま使用
        /// </summary>
        public static Brep CreateSecondaryBeam(Point3d startPoint, Point3d endPoint,
            double width, double depth, double startFloorLevel, double endFloorLevel, double rotation = 0.0)
        {
            // Forwards every argument, including rotation, to the lofted two-level main beam
            // builder.
            return CreateMainBeam(startPoint, endPoint, width, depth, startFloorLevel, endFloorLevel, rotation);
        }
        #endregion
        #endregion

        #region 壁生成

        /// <summary>
        /// 耐力壁を生成（面状態から生成）
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="thickness">壁厚</param>
        /// <param name="baseZ">ベース高さ</param>
        /// <param name="topZ">上端高さ</param>
        /// <returns>壁のBrep</returns>
        public static Brep CreateWall(Point3d startPoint, Point3d endPoint, 
            double thickness, double baseZ, double topZ)
        {
            // A wall needs positive thickness and a top strictly above its base; anything else
            // returns null.
            if (thickness <= 0 || topZ <= baseZ) return null;

            // 壁の高さ
            double height = topZ - baseZ;

            // 壁の方向ベクトル
            Vector3d direction = endPoint - startPoint;
            // Length is the distance between the 3D points, and endpoints within 0.001 of each
            // other give null.
            double length = direction.Length;
            if (length < 0.001) return null;

            direction.Unitize();

            // 壁の中心点
            Point3d center = (startPoint + endPoint) / 2.0;
            // The centre's X and Y are the midpoint of the wall line, and its Z is set halfway
            // between baseZ and topZ regardless of the endpoints' own Z. With baseZ 0 and topZ
            // 3000 the centre lands at 1500.
            center.Z = baseZ + height / 2.0;

            // 壁の平面を作成
            Vector3d xAxis = direction;
            Vector3d yAxis = Vector3d.ZAxis;
            // The horizontal normal to the wall line becomes the thickness direction. The plane
            // spanned by the wall axis and this normal has world Z as its normal for a level wall
            // line, and that normal carries the height.
            Vector3d zAxis = Vector3d.CrossProduct(yAxis, xAxis);
            zAxis.Unitize();

            // For a vertical wall line the cross product is zero, and world X is used instead.
            if (zAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                zAxis = Vector3d.XAxis;
            }

            // 平面を作成
            Plane wallPlane = new Plane(center, xAxis, zAxis);

            // BOXを作成
            Interval xInterval = new Interval(-length / 2.0, length / 2.0);
            // The three symmetric intervals centre length, thickness and height on the centre
            // point. The solid therefore spans baseZ to topZ and straddles the wall line by half
            // the thickness on each side; a thickness of 200 gives 100 each way.
            Interval yInterval = new Interval(-thickness / 2.0, thickness / 2.0);
            Interval zInterval = new Interval(-height / 2.0, height / 2.0);

            Box box = new Box(wallPlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }
        #endregion

        #region 床生成

        /// <summary>
        /// 床スラブを生成（境界点を指定）
        /// </summary>
        /// <param name="boundaryPoints">床の境界点リスト（XY平面上の閉じた多角形）</param>
        /// <param name="thickness">床厚</param>
        /// <param name="floorLevel">床レベル</param>
        /// <returns>床のBrep</returns>
        public static Brep CreateSlab(List<Point3d> boundaryPoints, 
            double thickness, double floorLevel)
        {
            // Needs at least three points and positive thickness. The count is checked before any
            // closing point is added, so three distinct points are enough.
            if (boundaryPoints == null || boundaryPoints.Count < 3 || thickness <= 0)
                return null;

            // Any exception thrown in the steps below is caught and turned into null.
            try
            {
                // 閉じた多角形を作成
                if (!boundaryPoints[0].Equals(boundaryPoints[boundaryPoints.Count - 1]))
                {
                    // When the first and last points are not exactly equal, the first point is
                    // appended to the caller's own list, so the list passed in comes back one
                    // longer. An already closed list is left as it is. The comparison is exact, so
                    // a last point a hair away from the first still gets a closing point added.
                    boundaryPoints.Add(boundaryPoints[0]);
                }

                // 多角形のCurveを作成
                Polyline polyline = new Polyline(boundaryPoints);
                // The closed polyline becomes a NURBS curve so it can be moved and extruded.
                NurbsCurve boundaryCurve = polyline.ToNurbsCurve();

                // 床レベルにCurveを配置（floorLevelが天端のため、下端をfloorLevel - thicknessに配置）
                double targetZ = floorLevel - thickness;
                // Only Z changes: the curve moves by the gap between the first point's Z and
                // floorLevel − thickness, so an outline drawn at any single height ends with its
                // bottom there. With floorLevel 3000, thickness 200 and points at Z 0 the shift is
                // +2800.
                Transform translation = Transform.Translation(
                    new Vector3d(0, 0, targetZ - boundaryPoints[0].Z));
                // The move is applied to a duplicate, leaving boundaryCurve as it was built.
                Curve curveAtFloorLevel = boundaryCurve.DuplicateCurve();
                curveAtFloorLevel.Transform(translation);

                // 厚さ方向（Z方向）に押し出し
                Vector3d extrusionVector = new Vector3d(0, 0, thickness);
                
                // Extrusionを作成
                Surface surface = Surface.CreateExtrusion(curveAtFloorLevel, extrusionVector);
                // Extruding the moved outline straight up by thickness gives side walls from
                // floorLevel − thickness to floorLevel. A null surface returns null.
                if (surface == null) return null;

                // Brepに変換
                Brep brep = surface.ToBrep();
                // The extruded surface is open at top and bottom. CapPlanarHoles with 0.01
                // tolerance adds both planar faces, and its null on failure is returned as is.
                if (brep != null)
                {
                    brep = brep.CapPlanarHoles(0.01);
                }
                return brep;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 床スラブを生成（矩形領域）
        /// </summary>
        /// <param name="area">床の矩形領域</param>
        /// <param name="thickness">床厚</param>
        /// <param name="floorLevel">床レベル</param>
        /// <returns>床のBrep</returns>
        public static Brep CreateSlab(Rectangle3d area, double thickness, double floorLevel)
        {
            // Non-positive thickness returns null; the rectangle itself is used as given.
            if (thickness <= 0) return null;

            // 矩形の底面を床レベルに配置
            // 注意: floorLevel引数は天端（0-level）を指しているため、
            // 厚さを考慮して下端の平面Zは floorLevel - thickness に設定する
            Plane basePlane = area.Plane;
            // The rectangle's plane axes are kept but the origin's Z is replaced, putting the box
            // base at floorLevel − thickness. For a horizontal rectangle with floorLevel 3000 and
            // thickness 200 the slab spans 2800 to 3000.
            basePlane.Origin = new Point3d(
                basePlane.Origin.X,
                basePlane.Origin.Y,
                floorLevel - thickness
            );

            // 矩形を底面とした箱形状を作成
            Interval xInterval = area.X;
            // The rectangle's own X and Y intervals are reused, so the footprint matches area
            // exactly. The Z interval starts at 0, so the box grows from the moved origin by
            // thickness along the plane normal.
            Interval yInterval = area.Y;
            Interval zInterval = new Interval(0, thickness);

            Box box = new Box(basePlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }

        #endregion

        #region 庇・キャンティ生成

        /// <summary>
        /// キャンティ梁（庇）を生成
        /// </summary>
        /// <param name="basePoint">支持点（梁の根元）</param>
        /// <param name="direction">張り出し方向（例: "X+", "X-", "Y+", "Y-"）</param>
        /// <param name="length">張り出し長さ</param>
        /// <param name="width">梁の幅</param>
        /// <param name="depth">梁の高さ</param>
        /// <param name="floorLevel">床レベル（梁の天端がこのレベルに来る）</param>
        /// <returns>キャンティ梁のBrep</returns>
        public static Brep CreateCantileverBeam(Point3d basePoint, string direction,
            double length, double width, double depth, double floorLevel)
        {
            // Length, width and depth must all be positive, or the result is null.
            if (length <= 0 || width <= 0 || depth <= 0)
                return null;

            // 方向ベクトルを解析
            Vector3d directionVector = ParseDirection(direction);
            // ParseDirection returns Vector3d.Unset for anything but the four axis keys, which
            // ends the build with null. For a valid key the tip is basePoint moved length along
            // that axis: X− with length 1500 from (0,0) ends at (−1500,0). The beam is then an
            // ordinary single-level main beam with its top on floorLevel.
            if (directionVector == Vector3d.Unset)
                return null;

            // 終点を計算
            Point3d endPoint = basePoint + directionVector * length;

            // 梁を生成（床レベルから順方向に配置）
            return CreateMainBeam(basePoint, endPoint, width, depth, floorLevel, 0.0);
        }

        /// <summary>
        /// キャンティ床スラブ（庇）を生成
        /// </summary>
        /// <param name="baseArea">支持面積（床の端側の矩形）</param>
        /// <param name="direction">張り出し方向</param>
        /// <param name="length">張り出し長さ</param>
        /// <param name="thickness">床厚</param>
        /// <param name="floorLevel">床レベル</param>
        /// <returns>キャンティ床のBrep</returns>
        public static Brep CreateCantileverSlab(Rectangle3d baseArea, string direction,
            double length, double thickness, double floorLevel)
        {
            // Overhang length and thickness must both be positive.
            if (length <= 0 || thickness <= 0)
                return null;

            // 方向ベクトルを解析
            Vector3d directionVector = ParseDirection(direction);
            // Validating through ParseDirection first turns null or blank text into a null result
            // before the switch below calls ToUpper on it.
            if (directionVector == Vector3d.Unset)
                return null;

            // 張り出し矩形を作成
            double baseMinX = baseArea.X.Min;
            // Only the plan extents of baseArea are used; its plane and Z play no part, and the
            // overhang is built from these four bounds.
            double baseMaxX = baseArea.X.Max;
            double baseMinY = baseArea.Y.Min;
            double baseMaxY = baseArea.Y.Max;

            // 張り出し方向に応じて矩形の角を設定
            Point3d p1, p2, p3, p4;

            // Each case puts p1 and p2 on the supporting edge of baseArea and p3 and p4 on the far
            // edge, length away in the chosen direction, all at Z floorLevel. For X+ with X
            // 0..6000, Y 0..4000 and length 1000 the overhang covers X 6000..7000 and Y 0..4000.
            switch (direction.ToUpper())
            {
                case "X+":
                    p1 = new Point3d(baseMaxX, baseMinY, floorLevel);
                    p2 = new Point3d(baseMaxX, baseMaxY, floorLevel);
                    p3 = new Point3d(baseMaxX + length, baseMinY, floorLevel);
                    p4 = new Point3d(baseMaxX + length, baseMaxY, floorLevel);
                    break;

                case "X-":
                    p1 = new Point3d(baseMinX, baseMinY, floorLevel);
                    p2 = new Point3d(baseMinX, baseMaxY, floorLevel);
                    p3 = new Point3d(baseMinX - length, baseMinY, floorLevel);
                    p4 = new Point3d(baseMinX - length, baseMaxY, floorLevel);
                    break;

                case "Y+":
                    p1 = new Point3d(baseMinX, baseMaxY, floorLevel);
                    p2 = new Point3d(baseMaxX, baseMaxY, floorLevel);
                    p3 = new Point3d(baseMinX, baseMaxY + length, floorLevel);
                    p4 = new Point3d(baseMaxX, baseMaxY + length, floorLevel);
                    break;

                case "Y-":
                    p1 = new Point3d(baseMinX, baseMinY, floorLevel);
                    p2 = new Point3d(baseMaxX, baseMinY, floorLevel);
                    p3 = new Point3d(baseMinX, baseMinY - length, floorLevel);
                    p4 = new Point3d(baseMaxX, baseMinY - length, floorLevel);
                    break;

                default:
                    // Text that is not one of the four keys after upper-casing returns null.
                    return null;
            }

            // 矩形を展開面として扱い、厚さ方向に押し出し
            List<Point3d> corners = new List<Point3d> { p1, p3, p4, p2, p1 };
            // The corners are visited p1, p3, p4, p2, so the outline walks around the rectangle
            // without crossing itself; repeating p1 closes it.
            Polyline polyline = new Polyline(corners);
            NurbsCurve curve = polyline.ToNurbsCurve();

            // Extrusion.Create extrudes the planar outline by thickness and caps both ends (the
            // true flag); a null result falls through to return null.
            Extrusion extrusion = Extrusion.Create(curve, thickness, true);
            if (extrusion != null)
            {
                Brep brep = extrusion.ToBrep();

                // Z=floorLevel を天面として配置（厚さ方向は下に押し出し）
                Transform translation = Transform.Translation(new Vector3d(0, 0, -thickness));
                // The solid is moved down by exactly thickness, bringing an extrusion that rose
                // from floorLevel to floorLevel + thickness back so that its top lies on
                // floorLevel: 3000 and 150 give a slab from 2850 to 3000.
                brep.Transform(translation);
                return brep;
            }

            // A failed extrusion gives null.
            return null;
        }

        /// <summary>
        /// 4点（2D）を指定して、キャンティ床スラブを生成
        /// - baseA/baseB: 建物側の2点（正確に一致している必要あり）
        /// - tipA/tipB: 張り出し先端側の2点
        /// - 順序は建物側 -> 先端側 -> 先端側 -> 建物側 で反時計回り/時計回りは不問
        /// </summary>
        /// <param name="baseA">建物側点A</param>
        /// <param name="tipA">先端側点A</param>
        /// <param name="tipB">先端側点B</param>
        /// <param name="baseB">建物側点B</param>
        /// <param name="thickness">床厚</param>
        /// <param name="floorLevel">床レベル（天端の配置レベル）</param>
        /// <returns>Brepを返す</returns>
        public static Brep CreateCantileverSlabQuad(Point3d baseA, Point3d tipA, Point3d tipB, Point3d baseB,
            double thickness, double floorLevel)
        {
            // Only thickness is checked; the four corners are used as given.
            if (thickness <= 0)
                return null;

            // 4頂点をXY平面にフラット化
            Point3d p1 = new Point3d(baseA.X, baseA.Y, floorLevel);
            Point3d p2 = new Point3d(tipA.X, tipA.Y, floorLevel);
            Point3d p3 = new Point3d(tipB.X, tipB.Y, floorLevel);
            Point3d p4 = new Point3d(baseB.X, baseB.Y, floorLevel);

            // 四角形として扱うため閉じたポリラインを作成（p1->p2->p3->p4->p1）
            List<Point3d> corners = new List<Point3d> { p1, p2, p3, p4, p1 };
            // The outline follows the argument order, so baseA, tipA, tipB and baseB must go
            // around the quadrilateral. Swapping tipA and tipB would make two edges cross.
            Polyline polyline = new Polyline(corners);
            NurbsCurve curve = polyline.ToNurbsCurve();

            // Same extrude-and-cap step as the rectangular cantilever; a null extrusion returns
            // null.
            Extrusion extrusion = Extrusion.Create(curve, thickness, true);
            if (extrusion != null)
            {
                Brep brep = extrusion.ToBrep();

                // 厚さ方向を下に押し出すため天面をfloorLevelに合わせる
                Transform translation = Transform.Translation(new Vector3d(0, 0, -thickness));
                // Same downward shift as the rectangular cantilever: thickness 200 on floorLevel
                // 3000 leaves the slab spanning 2800 to 3000 when the extrusion was built upward.
                brep.Transform(translation);
                return brep;
            }

            return null;
        }
        #endregion

        #region ブレース生成・方向解析

        /// <summary>
        /// ブレース（矩形断面のBOX）を生成
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="width">幅</param>
        /// <param name="depth">せい</param>
        /// <param name="rotation">回転角度（度、材軸周り）</param>
        /// <returns>ブレースのBrep</returns>
        public static Brep CreateBrace(Point3d startPoint, Point3d endPoint,
            double width, double depth, double rotation = 0.0)
        {
            // Positive width and depth are required; otherwise the result is null.
            if (width <= 0 || depth <= 0) return null;

            Vector3d direction = endPoint - startPoint;
            // The full 3D length is used, and ends closer than 0.001 return null.
            double length = direction.Length;
            if (length < 0.001) return null;

            direction.Unitize();

            // ブレースの中心点
            Point3d center = (startPoint + endPoint) / 2.0;

            // The brace is centred on the midpoint of its ends, and a local frame is built with
            // xAxis along the brace.
            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            // When the brace is within about 2.6 degrees of vertical (|cos| above 0.999), world Z
            // is almost parallel to the axis, so world Y is used as the up reference instead.
            if (Math.Abs(Vector3d.Multiply(xAxis, zAxis)) > 0.999)
            {
                zAxis = Vector3d.YAxis;
            }

            // Two cross products turn the reference into an orthonormal frame. yAxis = up × axis
            // is horizontal for a non-vertical brace, and zAxis = axis × yAxis is the part of up
            // square to the brace. A brace along +X gets yAxis +Y and zAxis +Z; a vertical brace
            // gets yAxis +X and zAxis +Y.
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            zAxis.Unitize();

            if (Math.Abs(rotation) > 0.001)
            {
                // Rotation rolls both cross axes about the brace axis. The box then takes its
                // width along yAxis and its depth along the plane normal, which is the rotated
                // zAxis.
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            Plane bracePlane = new Plane(center, xAxis, yAxis);

            // Length, width and depth are each split evenly about the centre, so the box ends lie
            // exactly on startPoint and endPoint.
            Interval xInterval = new Interval(-length / 2.0, length / 2.0);
            Interval yInterval = new Interval(-width / 2.0, width / 2.0);
            Interval zInterval = new Interval(-depth / 2.0, depth / 2.0);

            Box box = new Box(bracePlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }

        /// <summary>
        /// 方向文字列（"X+", "X-", "Y+", "Y-"）を単位ベクトルに変換
        /// 解析できない場合は Vector3d.Unset を返す
        /// </summary>
        public static Vector3d ParseDirection(string direction)
        {
            // Null, empty or whitespace text gives Vector3d.Unset, which callers compare against
            // to detect failure.
            if (string.IsNullOrWhiteSpace(direction))
                return Vector3d.Unset;

            // Trimming and upper-casing make the match ignore case and surrounding spaces, so " x-
            // " maps to (−1, 0, 0).
            direction = direction.Trim().ToUpper();

            switch (direction)
            {
                case "X+":
                    return new Vector3d(1, 0, 0);
                case "X-":
                    return new Vector3d(-1, 0, 0);
                case "Y+":
                    return new Vector3d(0, 1, 0);
                case "Y-":
                    return new Vector3d(0, -1, 0);
                default:
                    return Vector3d.Unset;
            }
        }
        #endregion

        #region プロファイルベース生成（V2）

        /// <summary>
        /// プロファイルベースの柱を生成
        /// </summary>
        /// <param name="basePoint">基準点</param>
        /// <param name="catalog">柱カタログ</param>
        /// <param name="height">柱高</param>
        /// <param name="rotation">回転（度）</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <returns>柱のBrepリスト</returns>
        public static List<Brep> CreateColumnFromCatalog(Point3d basePoint, ColumnCatalog catalog,
            double height, double rotation, double conversionFactor)
        {
            // A null catalog throws ArgumentNullException rather than returning an empty list.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            var breps = new List<Brep>();

            // A missing Member_Type is treated as RC. The value is upper-cased, so "src" and "SRC"
            // reach the same case.
            string memberType = catalog.Member_Type?.ToUpper() ?? "RC";

            // Each case parses the start section of its material from the matching ShapeType and
            // Section_Profile fields. A blank profile string skips that material, so the list can
            // come back empty. Whatever CreateColumnFromProfile returns is added as is, including
            // null for a non-positive height.
            switch (memberType)
            {
                case "S":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        breps.Add(CreateColumnFromProfile(profile, basePoint, height, rotation, conversionFactor));
                    }
                    break;

                case "RC":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        breps.Add(CreateColumnFromProfile(profile, basePoint, height, rotation, conversionFactor));
                    }
                    break;

                // An SRC column yields up to two solids in a fixed order, concrete first and steel
                // second. Both use the same base point, height and rotation; they overlap and are
                // not combined.
                case "SRC":
                    // RC断面 + 鉄骨断面
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                    {
                        var rcProfile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        breps.Add(CreateColumnFromProfile(rcProfile, basePoint, height, rotation, conversionFactor));
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                    {
                        var steelProfile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        breps.Add(CreateColumnFromProfile(steelProfile, basePoint, height, rotation, conversionFactor));
                    }
                    break;

                case "W":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                        breps.Add(CreateColumnFromProfile(profile, basePoint, height, rotation, conversionFactor));
                    }
                    break;

                default:
                    // Unknown member types throw NotSupportedException naming the catalog Type_ID.
                    throw new NotSupportedException($"Column '{catalog.Type_ID}': Member_Type '{catalog.Member_Type}' is not supported");
            }

            return breps;
        }

        /// <summary>
        /// Maps a parsed section to its column builder, multiplying every catalog dimension by
        /// conversionFactor while passing height and rotation through unscaled. With a factor of 1,
        /// a 400 by 400 by 25 box stays 400 by 400 by 25. Unknown or null profiles throw, with
        /// "unknown" in the message when the profile itself is null.
        /// </summary>
        private static Brep CreateColumnFromProfile(SectionProfile profile, Point3d basePoint,
            double height, double rotation, double conversionFactor)
        {
            switch (profile)
            {
                case BoxSection box:
                    return CreateBoxColumn(basePoint, box.Width * conversionFactor, box.Depth * conversionFactor,
                        box.Thickness * conversionFactor, height, rotation);

                case RectSection rect:
                    return CreateRectColumn(basePoint, rect.Width * conversionFactor, rect.Depth * conversionFactor,
                        height, rotation);

                case HSection h:
                    return CreateHColumn(basePoint, h.Height * conversionFactor, h.FlangeWidth * conversionFactor,
                        h.WebThickness * conversionFactor, h.FlangeThickness * conversionFactor, height, rotation);

                case PipeSection pipe:
                    return CreatePipeColumn(basePoint, pipe.OuterDiameter * conversionFactor,
                        pipe.Thickness * conversionFactor, height, rotation);

                case CSection c:
                    return CreateCColumn(basePoint, c.Height * conversionFactor, c.FlangeWidth * conversionFactor,
                        c.WebThickness * conversionFactor, c.FlangeThickness * conversionFactor, height, rotation);

                case LSection l:
                    return CreateLColumn(basePoint, l.LegALength * conversionFactor, l.LegBLength * conversionFactor,
                        l.Thickness * conversionFactor, height, rotation);

                default:
                    throw new NotSupportedException($"Column: Unsupported ShapeType '{profile?.ShapeType ?? "unknown"}'");
            }
        }

        /// <summary>
        /// BOX（角形鋼管）柱を生成（中空）
        /// </summary>
        private static Brep CreateBoxColumn(Point3d basePoint, double width, double depth,
            double thickness, double height, double rotation)
        {
            // Non-positive height returns null.
            if (height <= 0) return null;

            // The plane sits at basePoint with a Z normal. Unlike the solid rectangular builders,
            // the Z interval runs from 0 to height, so the column rises from basePoint without
            // lifting the plane.
            Plane basePlane = new Plane(basePoint, Vector3d.ZAxis);
            if (Math.Abs(rotation) > 0.001)
            {
                basePlane.Rotate(rotation * Math.PI / 180.0, Vector3d.ZAxis);
            }

            Interval xInterval = new Interval(-width / 2.0, width / 2.0);
            Interval yInterval = new Interval(-depth / 2.0, depth / 2.0);
            Interval zInterval = new Interval(0, height);

            Box outerBox = new Box(basePlane, xInterval, yInterval, zInterval);
            Brep outerBrep = outerBox.ToBrep();

            // 内側の空洞
            double innerWidth = width - 2.0 * thickness;
            double innerDepth = depth - 2.0 * thickness;
            if (innerWidth > 0 && innerDepth > 0)
            {
                Interval innerX = new Interval(-innerWidth / 2.0, innerWidth / 2.0);
                Interval innerY = new Interval(-innerDepth / 2.0, innerDepth / 2.0);
                // The inner box shares the plane and the full Z interval of the outer one, so the
                // hole runs through both ends.
                Box innerBox = new Box(basePlane, innerX, innerY, zInterval);
                Brep innerBrep = innerBox.ToBrep();

                // Subtracts with 0.001 tolerance and keeps the first result; when the Boolean
                // gives nothing, the solid outer box is returned instead of null.
                Brep[] hollowBreps = Brep.CreateBooleanDifference(outerBrep, innerBrep, 0.001);
                if (hollowBreps != null && hollowBreps.Length > 0)
                    return hollowBreps[0];
            }

            // The solid outer box is returned when the walls meet or the subtraction fails.
            return outerBrep;
        }

        /// <summary>
        /// 矩形（中実）柱を生成
        /// </summary>
        private static Brep CreateRectColumn(Point3d basePoint, double width, double depth,
            double height, double rotation)
        {
            // Same placement as CreateColumn: the centre is lifted by half the height, so the
            // solid spans basePoint Z to basePoint Z + height.
            if (height <= 0) return null;

            Point3d center = new Point3d(basePoint.X, basePoint.Y, basePoint.Z + height / 2.0);
            Plane basePlane = new Plane(center, Vector3d.ZAxis);

            if (Math.Abs(rotation) > 0.001)
            {
                basePlane.Rotate(rotation * Math.PI / 180.0, Vector3d.ZAxis);
            }

            Interval xInterval = new Interval(-width / 2.0, width / 2.0);
            Interval yInterval = new Interval(-depth / 2.0, depth / 2.0);
            Interval zInterval = new Interval(-height / 2.0, height / 2.0);

            Box box = new Box(basePlane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }

        /// <summary>
        /// 鋼管（円形）柱を生成
        /// </summary>
        private static Brep CreatePipeColumn(Point3d basePoint, double outerDiameter, double thickness,
            double height, double rotation)
        {
            // Height, outer diameter and wall thickness must all be positive.
            if (height <= 0 || outerDiameter <= 0 || thickness <= 0) return null;

            double outerRadius = outerDiameter / 2.0;
            // An outer diameter of 400 with thickness 9 gives radii 200 and 191.
            double innerRadius = outerRadius - thickness;

            Circle outerCircle = new Circle(new Plane(basePoint, Vector3d.ZAxis), outerRadius);
            Cylinder outerCylinder = new Cylinder(outerCircle, height);
            // Cylinder.ToBrep(true, true) caps both ends, so the outer solid is closed before the
            // subtraction.
            Brep outerBrep = outerCylinder.ToBrep(true, true);

            // If the wall is at least as thick as the outer radius, the inner radius is not
            // positive and a solid round bar is returned.
            if (innerRadius > 0)
            {
                Circle innerCircle = new Circle(new Plane(basePoint, Vector3d.ZAxis), innerRadius);
                Cylinder innerCylinder = new Cylinder(innerCircle, height);
                Brep innerBrep = innerCylinder.ToBrep(true, true);

                // As with the box column, a failed Boolean falls back to the solid outer cylinder.
                Brep[] pipeBreps = Brep.CreateBooleanDifference(outerBrep, innerBrep, 0.001);
                if (pipeBreps != null && pipeBreps.Length > 0)
                    return pipeBreps[0];
            }

            return outerBrep;
        }

        /// <summary>
        /// C形柱を生成
        /// </summary>
        private static Brep CreateCColumn(Point3d basePoint, double height, double flangeWidth,
            double webThickness, double flangeThickness, double columnHeight, double rotation)
        {
            // Non-positive column height returns null.
            if (columnHeight <= 0) return null;

            // The C outline is built at the world origin and extruded straight up by columnHeight
            // before any rotation or move.
            Curve profileCurve = CreateCProfile(height, flangeWidth, webThickness, flangeThickness);
            if (profileCurve == null) return null;

            Vector3d extrusionVector = new Vector3d(0, 0, columnHeight);
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null) return null;

            Brep result = extrudedSurface.ToBrep();
            if (result == null) return null;

            // Extruding a closed curve leaves open ends. SplitKinkyFaces breaks the creased side
            // face at its corners, with 0.01 as the kink tolerance, and CapPlanarHoles then closes
            // the two ends. If capping fails, the open Brep is kept.
            if (!result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            // Rotating about world Z through the origin turns the section about its own reference
            // point, the web centreline at mid-height. That is why the rotation comes before the
            // move to basePoint; in the other order the column would swing around the world
            // origin.
            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(rotation * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);
                result.Transform(rot);
            }

            // The final translation carries the origin to basePoint, so the web centreline stands
            // on basePoint.
            Transform move = Transform.Translation(new Vector3d(basePoint.X, basePoint.Y, basePoint.Z));
            result.Transform(move);
            return result;
        }

        /// <summary>
        /// L形（アングル）柱を生成
        /// </summary>
        private static Brep CreateLColumn(Point3d basePoint, double legALength, double legBLength,
            double thickness, double height, double rotation)
        {
            // Same extrude, cap, rotate and move sequence as the C column. Here the reference
            // point is the outer corner of the angle, so that corner stands on basePoint.
            if (height <= 0) return null;

            Curve profileCurve = CreateLProfile(legALength, legBLength, thickness);
            if (profileCurve == null) return null;

            Vector3d extrusionVector = new Vector3d(0, 0, height);
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null) return null;

            Brep result = extrudedSurface.ToBrep();
            if (result == null) return null;

            if (!result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(rotation * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);
                result.Transform(rot);
            }

            Transform move = Transform.Translation(new Vector3d(basePoint.X, basePoint.Y, basePoint.Z));
            result.Transform(move);
            return result;
        }

        /// <summary>
        /// C形断面の閉じたカーブを生成（原点基準、XY平面）
        /// </summary>
        private static Curve CreateCProfile(double height, double flangeWidth, double webThickness, double flangeThickness)
        {
            // The web is centred on X = 0 and the section on Y = 0, with the flanges reaching to
            // flangeWidth − t1/2. For H 200, B 80, t1 6 and t2 10 the outline spans X −3 to 77 and
            // Y −100 to 100. The last point repeats the first to close the polyline.
            double halfH = height / 2.0;
            double halfT1 = webThickness / 2.0;

            var pts = new List<Point3d>
            {
                new Point3d(flangeWidth - halfT1, halfH, 0),
                new Point3d(flangeWidth - halfT1, halfH - flangeThickness, 0),
                new Point3d(halfT1, halfH - flangeThickness, 0),
                new Point3d(halfT1, -halfH + flangeThickness, 0),
                new Point3d(flangeWidth - halfT1, -halfH + flangeThickness, 0),
                new Point3d(flangeWidth - halfT1, -halfH, 0),
                new Point3d(-halfT1, -halfH, 0),
                new Point3d(-halfT1, halfH, 0),
                new Point3d(flangeWidth - halfT1, halfH, 0)
            };

            Polyline polyline = new Polyline(pts);
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// L形断面の閉じたカーブを生成（原点基準、XY平面）
        /// </summary>
        private static Curve CreateLProfile(double legALength, double legBLength, double thickness)
        {
            // The outer corner of the angle is at the origin, leg A runs along +X and leg B along
            // +Y, and each is thickness wide. A 90 by 75 by 7 angle spans X 0 to 90 and Y 0 to 75.
            // The seventh point repeats the first to close the outline.
            var pts = new List<Point3d>
            {
                new Point3d(legALength, thickness, 0),
                new Point3d(thickness, thickness, 0),
                new Point3d(thickness, legBLength, 0),
                new Point3d(0, legBLength, 0),
                new Point3d(0, 0, 0),
                new Point3d(legALength, 0, 0),
                new Point3d(legALength, thickness, 0)
            };

            Polyline polyline = new Polyline(pts);
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// プロファイルベースの梁を生成（梁カタログから）
        /// </summary>
        public static Brep CreateBeamFromCatalog(Point3d startPoint, Point3d endPoint,
            BeamCatalog catalog, double floorLevel, double conversionFactor, double rotation = 0.0)
        {
            // A null catalog throws, and so does a blank Section_Profile, with the Type_ID in the
            // message.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            if (string.IsNullOrWhiteSpace(catalog.Section_Profile))
                throw new ArgumentException($"Beam '{catalog.Type_ID}': Section_Profile is empty");

            // Parsing is handed to SectionProfileParser.Parse, and the runtime type of the result
            // selects the builder below.
            SectionProfile profile = SectionProfileParser.Parse(catalog.ShapeType, catalog.Section_Profile);

            switch (profile)
            {
                // Box and Rect sections both become a solid rectangular main beam built from the
                // outer width and depth; the box wall thickness is not read on this path.
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                // H, pipe, C and L sections go to profile builders that place the section top on
                // floorLevel.
                case HSection h:
                    return CreateHBeam(startPoint, endPoint, h.Height * conversionFactor, h.FlangeWidth * conversionFactor,
                        h.WebThickness * conversionFactor, h.FlangeThickness * conversionFactor, floorLevel, rotation);

                case PipeSection pipe:
                    return CreatePipeBeam(startPoint, endPoint, pipe.OuterDiameter * conversionFactor,
                        pipe.Thickness * conversionFactor, floorLevel, rotation);

                case CSection c:
                    return CreateCBeam(startPoint, endPoint, c.Height * conversionFactor, c.FlangeWidth * conversionFactor,
                        c.WebThickness * conversionFactor, c.FlangeThickness * conversionFactor, floorLevel, rotation);

                case LSection l:
                    return CreateLBeam(startPoint, endPoint, l.LegALength * conversionFactor, l.LegBLength * conversionFactor,
                        l.Thickness * conversionFactor, floorLevel, rotation);

                default:
                    // Any other section type throws NotSupportedException with the Type_ID and
                    // ShapeType.
                    throw new NotSupportedException($"Beam '{catalog.Type_ID}': ShapeType '{profile.ShapeType}' is not supported");
            }
        }

        /// <summary>
        /// プロファイルベースの主梁を生成（主梁カタログから）
        /// </summary>
        public static Brep CreateBeamFromCatalog(Point3d startPoint, Point3d endPoint,
            MainBeamCatalog catalog, double floorLevel, double conversionFactor, double rotation = 0.0)
        {
            // Same dispatch as the BeamCatalog overload; only the catalog type and the message
            // prefix differ.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            if (string.IsNullOrWhiteSpace(catalog.Section_Profile))
                throw new ArgumentException($"MainBeam '{catalog.Type_ID}': Section_Profile is empty");

            SectionProfile profile = SectionProfileParser.Parse(catalog.ShapeType, catalog.Section_Profile);

            switch (profile)
            {
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                case HSection h:
                    return CreateHBeam(startPoint, endPoint, h.Height * conversionFactor, h.FlangeWidth * conversionFactor,
                        h.WebThickness * conversionFactor, h.FlangeThickness * conversionFactor, floorLevel, rotation);

                case PipeSection pipe:
                    return CreatePipeBeam(startPoint, endPoint, pipe.OuterDiameter * conversionFactor,
                        pipe.Thickness * conversionFactor, floorLevel, rotation);

                case CSection c:
                    return CreateCBeam(startPoint, endPoint, c.Height * conversionFactor, c.FlangeWidth * conversionFactor,
                        c.WebThickness * conversionFactor, c.FlangeThickness * conversionFactor, floorLevel, rotation);

                case LSection l:
                    return CreateLBeam(startPoint, endPoint, l.LegALength * conversionFactor, l.LegBLength * conversionFactor,
                        l.Thickness * conversionFactor, floorLevel, rotation);

                default:
                    throw new NotSupportedException($"MainBeam '{catalog.Type_ID}': ShapeType '{profile.ShapeType}' is not supported");
            }
        }

        /// <summary>
        /// プロファイルベースの二次部材を生成（二次部材カタログから）
        /// </summary>
        public static Brep CreateBeamFromCatalog(Point3d startPoint, Point3d endPoint,
            SecondaryBeamCatalog catalog, double floorLevel, double conversionFactor, double rotation = 0.0)
        {
            // Same dispatch as the other beam catalog overloads, for secondary-member catalogs.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            if (string.IsNullOrWhiteSpace(catalog.Section_Profile))
                throw new ArgumentException($"SecondaryBeam '{catalog.Type_ID}': Section_Profile is empty");

            SectionProfile profile = SectionProfileParser.Parse(catalog.ShapeType, catalog.Section_Profile);

            switch (profile)
            {
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, floorLevel, rotation);
                    }

                case HSection h:
                    return CreateHBeam(startPoint, endPoint, h.Height * conversionFactor, h.FlangeWidth * conversionFactor,
                        h.WebThickness * conversionFactor, h.FlangeThickness * conversionFactor, floorLevel, rotation);

                case PipeSection pipe:
                    return CreatePipeBeam(startPoint, endPoint, pipe.OuterDiameter * conversionFactor,
                        pipe.Thickness * conversionFactor, floorLevel, rotation);

                case CSection c:
                    return CreateCBeam(startPoint, endPoint, c.Height * conversionFactor, c.FlangeWidth * conversionFactor,
                        c.WebThickness * conversionFactor, c.FlangeThickness * conversionFactor, floorLevel, rotation);

                case LSection l:
                    return CreateLBeam(startPoint, endPoint, l.LegALength * conversionFactor, l.LegBLength * conversionFactor,
                        l.Thickness * conversionFactor, floorLevel, rotation);

                default:
                    throw new NotSupportedException($"SecondaryBeam '{catalog.Type_ID}': ShapeType '{profile.ShapeType}' is not supported");
            }
        }

        /// <summary>
        /// プロファイルベースのブレースを生成
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="catalog">ブレースカタログ</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <param name="rotation">回転角度（度）</param>
        /// <returns>ブレースのBrep</returns>
        public static Brep CreateBraceFromCatalog(Point3d startPoint, Point3d endPoint,
            BraceCatalog catalog, double conversionFactor, double rotation = 0.0)
        {
            // Same validation as the beam overloads. The sections then go to brace builders, which
            // put the section's reference point on the line between the points rather than
            // aligning a top to a floor level.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            if (string.IsNullOrWhiteSpace(catalog.Section_Profile))
                throw new ArgumentException($"Brace '{catalog.Type_ID}': Section_Profile is empty");

            // プロファイルをパース
            SectionProfile profile = SectionProfileParser.Parse(catalog.ShapeType, catalog.Section_Profile);

            // プロファイルタイプに応じて、ブレースを生成
            switch (profile)
            {
                // Box and Rect both become solid rectangular braces; with a factor of 1, a Rect of
                // 150 by 300 gives a brace 150 wide and 300 deep.
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateBrace(startPoint, endPoint, width, depth, rotation);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateBrace(startPoint, endPoint, width, depth, rotation);
                    }

                case HSection h:
                    {
                        double H = h.Height * conversionFactor;
                        double B = h.FlangeWidth * conversionFactor;
                        double t1 = h.WebThickness * conversionFactor;
                        double t2 = h.FlangeThickness * conversionFactor;
                        return CreateHBrace(startPoint, endPoint, H, B, t1, t2, rotation);
                    }

                case PipeSection pipe:
                    {
                        double outerDiameter = pipe.OuterDiameter * conversionFactor;
                        double thickness = pipe.Thickness * conversionFactor;
                        return CreatePipeBrace(startPoint, endPoint, outerDiameter, thickness, rotation);
                    }

                case CSection c:
                    {
                        double H = c.Height * conversionFactor;
                        double B = c.FlangeWidth * conversionFactor;
                        double t1 = c.WebThickness * conversionFactor;
                        double t2 = c.FlangeThickness * conversionFactor;
                        return CreateCBrace(startPoint, endPoint, H, B, t1, t2, rotation);
                    }

                case LSection l:
                    {
                        double legA = l.LegALength * conversionFactor;
                        double legB = l.LegBLength * conversionFactor;
                        double thickness = l.Thickness * conversionFactor;
                        return CreateLBrace(startPoint, endPoint, legA, legB, thickness, rotation);
                    }

                default:
                    throw new NotSupportedException($"Brace '{catalog.Type_ID}': ShapeType '{profile.ShapeType}' is not supported");
            }
        }

        /// <summary>
        /// H形断面の閉じたカーブを生成（中心を原点、XY平面）
        /// </summary>
        private static Curve CreateHProfileCurve(double H, double B, double t1, double t2)
        {
            // Centred outline: the flanges span ±B/2, the section ±H/2 and the web ±t1/2. With H
            // 400, B 200, t1 8 and t2 13 the inner faces of the flanges are at Y ±187. pts[12]
            // repeats pts[0] to close the loop.
            double halfH = H / 2.0;
            double halfB = B / 2.0;
            double halfT1 = t1 / 2.0;

            var pts = new Point3d[13];
            pts[0] = new Point3d(-halfB, halfH, 0);
            pts[1] = new Point3d(halfB, halfH, 0);
            pts[2] = new Point3d(halfB, halfH - t2, 0);
            pts[3] = new Point3d(halfT1, halfH - t2, 0);
            pts[4] = new Point3d(halfT1, -halfH + t2, 0);
            pts[5] = new Point3d(halfB, -halfH + t2, 0);
            pts[6] = new Point3d(halfB, -halfH, 0);
            pts[7] = new Point3d(-halfB, -halfH, 0);
            pts[8] = new Point3d(-halfB, -halfH + t2, 0);
            pts[9] = new Point3d(-halfT1, -halfH + t2, 0);
            pts[10] = new Point3d(-halfT1, halfH - t2, 0);
            pts[11] = new Point3d(-halfB, halfH - t2, 0);
            pts[12] = pts[0]; // 閉じたループ

            Polyline polyline = new Polyline(pts);
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// H形柱を生成
        /// </summary>
        private static Brep CreateHColumn(Point3d basePoint, double H, double B, double t1, double t2,
            double height, double rotation)
        {
            // Non-positive height returns null. The H outline is centred, so the section centre
            // stands on basePoint.
            if (height <= 0) return null;

            Curve profileCurve = CreateHProfileCurve(H, B, t1, t2);

            // Rotation is applied while the outline is still centred on the world origin, so it
            // turns about the section centre.
            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(rotation * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);
                profileCurve.Transform(rot);
            }

            // PlaneToPlane maps WorldXY onto a plane at basePoint with a Z normal, which carries
            // the rotated outline to basePoint.
            Plane basePlane = new Plane(basePoint, Vector3d.ZAxis);
            Transform transformToPlane = Transform.PlaneToPlane(Plane.WorldXY, basePlane);
            profileCurve.Transform(transformToPlane);

            Vector3d extrusionVector = new Vector3d(0, 0, height);
            // Extruding by +Z height raises the column from basePoint to basePoint Z + height; a
            // null surface returns null.
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            // When the extrusion is open, its faces are split at kinks and the planar ends capped;
            // a failed cap leaves the open Brep.
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        /// <summary>
        /// H形梁を生成（天端を床レベルに合わせる）
        /// </summary>
        private static Brep CreateHBeam(Point3d startPoint, Point3d endPoint,
            double H, double B, double t1, double t2, double floorLevel, double rotation)
        {
            // Extrusion needs a closed outline, so a null or open curve returns null.
            Curve profileCurve = CreateHProfileCurve(H, B, t1, t2);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            // 断面の天端までの距離
            BoundingBox profileBox = profileCurve.GetBoundingBox(true);
            // topOffset is the distance from the outline's origin up to its top edge in local Y.
            // For this centred H it is H/2, so H 400 gives 200.
            double topOffset = profileBox.Max.Y;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            // yAxis = Z × axis is the horizontal direction across the beam, which takes the flange
            // width; zAxis stays world Z and takes the section height.
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();

            // For a vertical beam the cross product is zero and world X is used across the beam.
            if (yAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                yAxis = Vector3d.XAxis;
            }

            if (Math.Abs(rotation) > 0.001)
            {
                // Rotation rolls both section axes about the beam axis; the origin given has no
                // effect on vectors.
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            // The outline's origin goes to startPoint in plan, with Z at floorLevel − topOffset,
            // so the top flange lies on floorLevel. floorLevel 3000 with H 400 puts the origin at
            // 2800; startPoint's own Z is not used.
            Point3d origin = new Point3d(startPoint.X, startPoint.Y, floorLevel - topOffset);

            // Setting the axes directly maps local X to the across-beam axis, local Y to up and
            // the local normal to the beam axis. The outline therefore stands upright at the start
            // of the beam, facing along it.
            Plane targetPlane = new Plane();
            targetPlane.Origin = origin;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            // The source is WorldXY with its origin at zero, which is where CreateHProfileCurve
            // built the outline.
            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);
            profileCurve.Transform(transformToPlane);

            // The extrusion vector is the full start-to-end vector, so the solid ends at
            // endPoint's position along the axis.
            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null)
                return null;

            // Open results have their faces split at kinks and their planar ends capped; a failed
            // cap keeps the open Brep.
            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        /// <summary>
        /// C形梁を生成（天端を床レベルに合わせる）
        /// </summary>
        private static Brep CreateCBeam(Point3d startPoint, Point3d endPoint,
            double height, double flangeWidth, double webThickness, double flangeThickness, double floorLevel, double rotation)
        {
            // Same placement as the H beam with the C outline. topOffset is H/2 because the C is
            // centred in Y, and the web centreline lies on the beam line in plan.
            Curve profileCurve = CreateCProfile(height, flangeWidth, webThickness, flangeThickness);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            // 断面の天端までの距離
            BoundingBox profileBox = profileCurve.GetBoundingBox(true);
            double topOffset = profileBox.Max.Y;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();

            if (yAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                yAxis = Vector3d.XAxis;
            }

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            // Height 200 on floorLevel 3000 puts the outline's origin at 2900, so the top flange
            // meets 3000.
            Point3d origin = new Point3d(startPoint.X, startPoint.Y, floorLevel - topOffset);

            Plane targetPlane = new Plane();
            targetPlane.Origin = origin;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);
            profileCurve.Transform(transformToPlane);

            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        /// <summary>
        /// 鋼管梁を生成（天端を床レベルに合わせる）
        /// </summary>
        private static Brep CreatePipeBeam(Point3d startPoint, Point3d endPoint,
            double outerDiameter, double thickness, double floorLevel, double rotation)
        {
            // Radii come from the outer diameter: 300 with a wall of 6 gives 150 and 144.
            double outerRadius = outerDiameter / 2.0;
            double innerRadius = outerRadius - thickness;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            // 断面中心（天端が床レベルに来る位置）
            Point3d startCenter = new Point3d(startPoint.X, startPoint.Y, floorLevel - outerRadius);

            // The circle lies at startPoint in plan, one outer radius below floorLevel, with its
            // normal along the beam. The cylinder's top line therefore touches floorLevel along a
            // level beam, and the cylinder runs length along direction.
            Circle outerCircle = new Circle(new Plane(startCenter, direction), outerRadius);
            Cylinder outerCylinder = new Cylinder(outerCircle, length);
            Brep outerBrep = outerCylinder.ToBrep(true, true);

            // A wall at least as thick as the radius leaves no bore, and the solid cylinder is
            // returned.
            if (innerRadius > 0)
            {
                Circle innerCircle = new Circle(new Plane(startCenter, direction), innerRadius);
                Cylinder innerCylinder = new Cylinder(innerCircle, length);
                Brep innerBrep = innerCylinder.ToBrep(true, true);

                // A failed subtraction falls back to the solid outer cylinder.
                Brep[] pipeBreps = Brep.CreateBooleanDifference(outerBrep, innerBrep, 0.001);
                if (pipeBreps != null && pipeBreps.Length > 0)
                    return pipeBreps[0];
            }

            return outerBrep;
        }

        /// <summary>
        /// L形梁を生成（天端を床レベルに合わせる）
        /// </summary>
        private static Brep CreateLBeam(Point3d startPoint, Point3d endPoint,
            double legALength, double legBLength, double thickness, double floorLevel, double rotation)
        {
            // For the angle, topOffset is the full leg B length, because the outline runs from Y 0
            // to Y legB. legB 90 on floorLevel 3000 puts the outer corner at 2910 and the tip of
            // leg B at 3000.
            Curve profileCurve = CreateLProfile(legALength, legBLength, thickness);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            // 断面の天端までの距離
            BoundingBox profileBox = profileCurve.GetBoundingBox(true);
            double topOffset = profileBox.Max.Y;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();

            if (yAxis.Length < 0.001)
            {
                // direction が ZAxis と平行な場合の対策
                yAxis = Vector3d.XAxis;
            }

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            // The angle's outer corner, not a centre, lies on the beam line in plan.
            Point3d origin = new Point3d(startPoint.X, startPoint.Y, floorLevel - topOffset);

            Plane targetPlane = new Plane();
            targetPlane.Origin = origin;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);
            profileCurve.Transform(transformToPlane);

            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(profileCurve, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }
        #endregion 

        /// <summary>
        /// Extrudes the centred H outline from startPoint along the brace, using the same
        /// orthonormal frame as CreateBrace, so the section centre runs exactly along the
        /// start-to-end line.
        /// </summary>
        private static Brep CreateHBrace(Point3d startPoint, Point3d endPoint,
            double H, double B, double t1, double t2, double rotation)
        {
            // H形断面のカーブを生成
            Curve profileCurve = CreateHProfileCurve(H, B, t1, t2);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            // Within about 2.6 degrees of vertical, world Y replaces Z as the up reference.
            if (Math.Abs(Vector3d.Multiply(xAxis, zAxis)) > 0.999)
            {
                zAxis = Vector3d.YAxis;
            }

            // The cross products make yAxis horizontal and square to the brace and zAxis the part
            // of up square to it, so the three axes are orthonormal.
            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            zAxis.Unitize();

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            // Local X takes the across axis (flange width), local Y the up axis (section height),
            // and the normal runs along the brace.
            Plane targetPlane = new Plane();
            targetPlane.Origin = startPoint;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);

            // The transform is applied to a duplicate, leaving profileCurve at the origin.
            Curve transformedProfile = profileCurve.DuplicateCurve();
            transformedProfile.Transform(transformToPlane);

            // Extruding by direction × length ends the brace at endPoint.
            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(transformedProfile, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        /// <summary>
        /// Same as the H brace with the C outline, so the web centreline at mid-height follows the
        /// brace line.
        /// </summary>
        private static Brep CreateCBrace(Point3d startPoint, Point3d endPoint,
            double height, double flangeWidth, double webThickness, double flangeThickness, double rotation)
        {
            // C形断面のカーブを生成
            Curve profileCurve = CreateCProfile(height, flangeWidth, webThickness, flangeThickness);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            if (Math.Abs(Vector3d.Multiply(xAxis, zAxis)) > 0.999)
            {
                zAxis = Vector3d.YAxis;
            }

            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            zAxis.Unitize();

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            Plane targetPlane = new Plane();
            targetPlane.Origin = startPoint;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);

            Curve transformedProfile = profileCurve.DuplicateCurve();
            transformedProfile.Transform(transformToPlane);

            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(transformedProfile, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        /// <summary>
        /// The cylinder is based on a circle at startPoint with its normal along the brace and runs
        /// length along it, so the pipe is centred on the line and ends at endPoint.
        /// </summary>
        private static Brep CreatePipeBrace(Point3d startPoint, Point3d endPoint,
            double outerDiameter, double thickness, double rotation)
        {
            double outerRadius = outerDiameter / 2.0;
            double innerRadius = outerRadius - thickness;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Circle outerCircle = new Circle(new Plane(startPoint, direction), outerRadius);
            Cylinder outerCylinder = new Cylinder(outerCircle, length);
            Brep outerBrep = outerCylinder.ToBrep(true, true);

            // A wall at least as thick as the outer radius gives a solid bar.
            if (innerRadius > 0)
            {
                Circle innerCircle = new Circle(new Plane(startPoint, direction), innerRadius);
                Cylinder innerCylinder = new Cylinder(innerCircle, length);
                Brep innerBrep = innerCylinder.ToBrep(true, true);

                // A failed subtraction falls back to the solid outer cylinder.
                Brep[] pipeBreps = Brep.CreateBooleanDifference(outerBrep, innerBrep, 0.001);
                if (pipeBreps != null && pipeBreps.Length > 0)
                    return pipeBreps[0];
            }

            return outerBrep;
        }

        /// <summary>
        /// Same as the H brace with the angle outline, whose outer corner runs along the brace
        /// line.
        /// </summary>
        private static Brep CreateLBrace(Point3d startPoint, Point3d endPoint,
            double legALength, double legBLength, double thickness, double rotation)
        {
            // L形断面のカーブを生成
            Curve profileCurve = CreateLProfile(legALength, legBLength, thickness);
            if (profileCurve == null || !profileCurve.IsClosed)
                return null;

            Vector3d direction = endPoint - startPoint;
            double length = direction.Length;
            if (length < 0.001)
                return null;

            direction.Unitize();

            Vector3d xAxis = direction;
            Vector3d zAxis = Vector3d.ZAxis;
            if (Math.Abs(Vector3d.Multiply(xAxis, zAxis)) > 0.999)
            {
                zAxis = Vector3d.YAxis;
            }

            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            yAxis.Unitize();
            zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            zAxis.Unitize();

            if (Math.Abs(rotation) > 0.001)
            {
                Transform rot = Transform.Rotation(
                    rotation * Math.PI / 180.0, xAxis, Point3d.Origin);
                yAxis.Transform(rot);
                zAxis.Transform(rot);
            }

            Plane targetPlane = new Plane();
            targetPlane.Origin = startPoint;
            targetPlane.XAxis = yAxis;
            targetPlane.YAxis = zAxis;
            targetPlane.ZAxis = xAxis;

            Plane sourcePlane = Plane.WorldXY;
            sourcePlane.Origin = Point3d.Origin;

            Transform transformToPlane = Transform.PlaneToPlane(sourcePlane, targetPlane);

            Curve transformedProfile = profileCurve.DuplicateCurve();
            transformedProfile.Transform(transformToPlane);

            Vector3d extrusionVector = direction * length;
            Surface extrudedSurface = Surface.CreateExtrusion(transformedProfile, extrusionVector);
            if (extrudedSurface == null)
                return null;

            Brep result = extrudedSurface.ToBrep();
            if (result != null && !result.IsSolid)
            {
                result.Faces.SplitKinkyFaces(0.01, true);
                Brep capped = result.CapPlanarHoles(0.01);
                if (capped != null)
                    result = capped;
            }

            return result;
        }

        #region V2メソッド（プロファイルベース）

        /// <summary>
        /// 柱カタログから2Dプロファイルを生成（CL-to-CL変位処理用）
        /// 柱の中心を基準点とした正確なプロファイル輪郭を生成
        /// </summary>
        public static Curve Get2DColumnProfile(Point3d center, ColumnCatalog catalog, double rotation)
        {
            // A null catalog returns null.
            if (catalog == null) return null;

            // ShapeType is compared case-insensitively against H, Box, Pipe, C and L, and each
            // branch reads the single Section_Profile text. Anything else, including a null
            // ShapeType, falls back to a rectangle built from the catalog's numeric Width and
            // Depth. Any exception becomes null.
            try
            {
                // プロファイルタイプに応じて処理
                if (catalog.ShapeType != null && catalog.ShapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateH2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateBox2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                {
                    return CreatePipe2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateC2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateL2DProfile(center, catalog.Section_Profile, rotation);
                }
                else
                {
                    // Rect型またはデフォルト
                    return CreateRect2DProfile(center, catalog.Width, catalog.Depth, rotation);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// ポストカタログから2Dプロファイルを生成（CL-to-CL変位処理用）
        /// </summary>
        public static Curve Get2DPostProfile(Point3d center, PostCatalog catalog, double rotation)
        {
            // A null catalog returns null.
            if (catalog == null) return null;

            // Same branching as the column version, reading the post catalog's ShapeType,
            // Section_Profile, Width and Depth.
            try
            {
                // ColumnCatalogと同じロジック
                if (catalog.ShapeType != null && catalog.ShapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateH2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateBox2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                {
                    return CreatePipe2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateC2DProfile(center, catalog.Section_Profile, rotation);
                }
                else if (catalog.ShapeType != null && catalog.ShapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateL2DProfile(center, catalog.Section_Profile, rotation);
                }
                else
                {
                    return CreateRect2DProfile(center, catalog.Width, catalog.Depth, rotation);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 矩形プロファイル
        private static Curve CreateRect2DProfile(Point3d center, double width, double depth, double rotation)
        {
            // Builds a closed rectangle centred on center and turned counter-clockwise in plan by
            // the given degrees. It always lies at Z = 0, whatever center.Z is.
            double rotRad = rotation * Math.PI / 180.0;
            double cosRot = Math.Cos(rotRad);
            double sinRot = Math.Sin(rotRad);

            double halfW = width / 2.0;
            double halfD = depth / 2.0;

            // Corners are listed counter-clockwise around the local origin before rotation.
            var corners = new[]
            {
                new Point3d(-halfW, -halfD, 0),
                new Point3d(halfW, -halfD, 0),
                new Point3d(halfW, halfD, 0),
                new Point3d(-halfW, halfD, 0)
            };

            var transformed = new List<Point3d>();
            // Each corner goes through the standard 2D rotation (x cos − y sin, x sin + y cos) and
            // is then shifted by center. With width 400, depth 600 and rotation 90, the corner
            // (−200, −300) becomes (300, −200) before center is added.
            foreach (var pt in corners)
            {
                // 回転変換
                double rx = pt.X * cosRot - pt.Y * sinRot + center.X;
                double ry = pt.X * sinRot + pt.Y * cosRot + center.Y;
                transformed.Add(new Point3d(rx, ry, 0));
            }
            // Repeating the first corner closes the polyline.
            transformed.Add(transformed[0]); // 閉じたループ

            Polyline polyline = new Polyline(transformed);
            return polyline.ToNurbsCurve();
        }

        // H形プロファイル
        private static Curve CreateH2DProfile(Point3d center, string sectionProfile, double rotation)
        {
            // Everything runs inside try: a null profile text or a number that does not parse
            // falls into the catch and yields a 200 by 300 rectangle.
            try
            {
                // "JIS-HWID200x200x8x12" → 接頭辞を除いて解析
                string dimensions = sectionProfile;
                // Only the text after the first hyphen is parsed, and text without a hyphen is
                // used whole; "H-400x200x8x13" becomes "400x200x8x13".
                int prefixIndex = dimensions.IndexOf('-');
                if (prefixIndex >= 0)
                {
                    dimensions = dimensions.Substring(prefixIndex + 1);
                }

                // Splitting on lower-case x gives height, flange width, web thickness and flange
                // thickness in that order. With fewer than four parts only a rectangle is drawn,
                // with parts[1] as its width (200 if absent) and parts[0] as its depth, so "400"
                // alone gives 200 by 400.
                string[] parts = dimensions.Split('x');
                if (parts.Length < 4)
                {
                    // デフォルト寸法を返す
                    double width = (parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 200.0);
                    double height = (parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 300.0);
                    return CreateRect2DProfile(center, width, height, rotation);
                }

                // Invariant culture makes the period the decimal point whatever the machine's
                // locale.
                double H = double.Parse(parts[0], CultureInfo.InvariantCulture); // 高さ
                double B = double.Parse(parts[1], CultureInfo.InvariantCulture); // 幅
                double t1 = double.Parse(parts[2], CultureInfo.InvariantCulture); // Web厚
                double t2 = double.Parse(parts[3], CultureInfo.InvariantCulture); // フランジ厚

                // 正確なH形プロファイルを生成（中心を原点とする）
                double halfH = H / 2.0;
                // The outline is centred on the origin before rotation. With 400x200x8x13 the
                // flanges span X ±100, the web X ±4, and the inner faces of the flanges sit at Y
                // ±187.
                double halfB = B / 2.0;
                double halfT1 = t1 / 2.0;

                var pts = new List<Point3d>();
                // H形（工字鋼）の輪郭頂点を作成
                pts.Add(new Point3d(halfB, halfH, 0));          // 1. 右フランジ上端
                pts.Add(new Point3d(halfB, halfH - t2, 0));     // 2. 右上フランジ下端
                pts.Add(new Point3d(halfT1, halfH - t2, 0));    // 3. Web右側上フランジ付け根
                pts.Add(new Point3d(halfT1, -halfH + t2, 0));   // 4. Web右側下フランジ付け根
                pts.Add(new Point3d(halfB, -halfH + t2, 0));    // 5. 右下フランジ上端
                pts.Add(new Point3d(halfB, -halfH, 0));         // 6. 右フランジ下端
                pts.Add(new Point3d(-halfB, -halfH, 0));        // 7. 左フランジ下端
                pts.Add(new Point3d(-halfB, -halfH + t2, 0));   // 8. 左下フランジ上端
                pts.Add(new Point3d(-halfT1, -halfH + t2, 0));  // 9. Web左側下フランジ付け根
                pts.Add(new Point3d(-halfT1, halfH - t2, 0));   // 10. Web左側上フランジ付け根
                pts.Add(new Point3d(-halfB, halfH - t2, 0));    // 11. 左上フランジ下端
                pts.Add(new Point3d(-halfB, halfH, 0));         // 12. 左フランジ上端
                pts.Add(pts[0]); // 閉じたループ

                // 回転と平行移動を適用
                double rotRad = rotation * Math.PI / 180.0;
                // Each vertex is rotated about the origin and shifted by center in plan, the same
                // transform as CreateRect2DProfile, with Z fixed at 0.
                double cosRot = Math.Cos(rotRad);
                double sinRot = Math.Sin(rotRad);

                var transformed = new List<Point3d>();
                foreach (var pt in pts)
                {
                    double rx = pt.X * cosRot - pt.Y * sinRot + center.X;
                    double ry = pt.X * sinRot + pt.Y * cosRot + center.Y;
                    transformed.Add(new Point3d(rx, ry, 0));
                }

                Polyline polyline = new Polyline(transformed);
                return polyline.ToNurbsCurve();
            }
            catch (Exception)
            {
                return CreateRect2DProfile(center, 200.0, 300.0, rotation); // フォールバック
            }
        }

        // BOX形プロファイル（簡略化：外接矩形）
        private static Curve CreateBox2DProfile(Point3d center, string sectionProfile, double rotation)
        {
            // Only the outer outline is drawn, so any wall thickness in the text does not change
            // the shape.
            try
            {
                // "JIS-BOXHWID400x400x25" → 接頭辞を除いて解析
                string dimensions = sectionProfile;
                int prefixIndex = dimensions.IndexOf('-');
                if (prefixIndex >= 0)
                {
                    dimensions = dimensions.Substring(prefixIndex + 1);
                }

                string[] parts = dimensions.Split('x');
                // With fewer than three parts, a rectangle is built from what is present: the
                // two-part "size x thickness" form is square, and a missing size is 400.
                if (parts.Length < 3)
                {
                    double width = (parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 400.0);
                    double height = (parts.Length >= 2 ? width : 400.0);
                    return CreateRect2DProfile(center, width, height, rotation);
                }

                // With three or more parts, the first two numbers become the rectangle's local X
                // and Y sizes: "400x300x19" gives 400 along the rotated X axis and 300 along Y.
                double H = double.Parse(parts[0], CultureInfo.InvariantCulture); // 高さ
                double B = double.Parse(parts[1], CultureInfo.InvariantCulture); // 幅

                return CreateRect2DProfile(center, H, B, rotation);
            }
            catch (Exception)
            {
                // A missing or unparsable text yields a 400 by 400 square.
                return CreateRect2DProfile(center, 400.0, 400.0, rotation); // フォールバック
            }
        }

        // パイププロファイル
        private static Curve CreatePipe2DProfile(Point3d center, string sectionProfile, double rotation)
        {
            // A pipe outline is only the outer circle of diameter parts[0]; any wall thickness is
            // not drawn. Unlike the polygon outlines, the circle lies in a plane at center's own
            // Z.
            try
            {
                // "STK-412x9" → 接頭辞を除いて解析
                string dimensions = sectionProfile;
                int prefixIndex = dimensions.IndexOf('-');
                if (prefixIndex >= 0)
                {
                    dimensions = dimensions.Substring(prefixIndex + 1);
                }

                string[] parts = dimensions.Split('x');
                if (parts.Length < 2)
                {
                    double diameter = (parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 300.0);
                    Circle circle = new Circle(new Plane(center, Vector3d.ZAxis), diameter / 2.0);
                    return circle.ToNurbsCurve();
                }

                double D = double.Parse(parts[0], CultureInfo.InvariantCulture); // 外径

                Circle pipCircle = new Circle(new Plane(center, Vector3d.ZAxis), D / 2.0);
                return pipCircle.ToNurbsCurve();
            }
            catch (Exception)
            {
                // On any failure the fallback circle has radius 150 around center.
                Circle defaultCircle = new Circle(new Plane(center, Vector3d.ZAxis), 150.0);
                return defaultCircle.ToNurbsCurve();
            }
        }

        // C形プロファイル
        private static Curve CreateC2DProfile(Point3d center, string sectionProfile, double rotation)
        {
            // Parses H, B, t1 and t2 like the H outline. Fewer than four parts give a rectangle
            // parts[1] wide (80 if absent) and parts[0] deep.
            try
            {
                string dimensions = sectionProfile;
                int prefixIndex = dimensions.IndexOf('-');
                if (prefixIndex >= 0)
                {
                    dimensions = dimensions.Substring(prefixIndex + 1);
                }

                string[] parts = dimensions.Split('x');
                if (parts.Length < 4)
                {
                    double width = (parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 80.0);
                    double height = (parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 200.0);
                    return CreateRect2DProfile(center, width, height, rotation);
                }

                double H = double.Parse(parts[0], CultureInfo.InvariantCulture); // 高さ
                double B = double.Parse(parts[1], CultureInfo.InvariantCulture); // 幅
                double t1 = double.Parse(parts[2], CultureInfo.InvariantCulture); // Web厚
                double t2 = double.Parse(parts[3], CultureInfo.InvariantCulture); // フランジ厚

                // 正確なC形プロファイルを生成（中心を原点、Web中心をX=0に配置）
                double halfH = H / 2.0;
                // The web centre sits on X = 0 at mid-height, matching CreateCProfile, so after
                // rotation the web line passes through center and the flanges open toward local
                // +X.
                double halfT1 = t1 / 2.0;

                var pts = new List<Point3d>();
                // C形の輪郭頂点を作成
                pts.Add(new Point3d(B - halfT1, halfH, 0));          // 1. 上端右
                pts.Add(new Point3d(B - halfT1, halfH - t2, 0));     // 2. 上フランジ付け根
                pts.Add(new Point3d(halfT1, halfH - t2, 0));         // 3. Web上端
                pts.Add(new Point3d(halfT1, -halfH + t2, 0));        // 4. Web下端
                pts.Add(new Point3d(B - halfT1, -halfH + t2, 0));    // 5. 下フランジ付け根
                pts.Add(new Point3d(B - halfT1, -halfH, 0));         // 6. 下端右
                pts.Add(new Point3d(-halfT1, -halfH, 0));            // 7. 下端左
                pts.Add(new Point3d(-halfT1, halfH, 0));             // 8. 上端左
                pts.Add(pts[0]); // 閉じたループ

                // 回転と平行移動を適用
                double rotRad = rotation * Math.PI / 180.0;
                double cosRot = Math.Cos(rotRad);
                double sinRot = Math.Sin(rotRad);

                var transformed = new List<Point3d>();
                foreach (var pt in pts)
                {
                    double rx = pt.X * cosRot - pt.Y * sinRot + center.X;
                    double ry = pt.X * sinRot + pt.Y * cosRot + center.Y;
                    transformed.Add(new Point3d(rx, ry, 0));
                }

                Polyline polyline = new Polyline(transformed);
                return polyline.ToNurbsCurve();
            }
            catch (Exception)
            {
                // Any parse failure yields an 80 by 200 rectangle centred on center.
                return CreateRect2DProfile(center, 80.0, 200.0, rotation); // フォールバック
            }
        }

        // L形プロファイル
        private static Curve CreateL2DProfile(Point3d center, string sectionProfile, double rotation)
        {
            // Three numbers are read: leg A, leg B and thickness. With fewer, a rectangle of
            // parts[0] by parts[1] (90 if absent) centred on center is drawn.
            try
            {
                string dimensions = sectionProfile;
                int prefixIndex = dimensions.IndexOf('-');
                if (prefixIndex >= 0)
                {
                    dimensions = dimensions.Substring(prefixIndex + 1);
                }

                string[] parts = dimensions.Split('x');
                if (parts.Length < 3)
                {
                    double width = (parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 90.0);
                    double height = (parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 90.0);
                    return CreateRect2DProfile(center, width, height, rotation);
                }

                // The outer corner of the angle sits on center, not its middle: a 90x90x7 angle
                // extends 90 along local +X and +Y from center before rotation.
                double A = double.Parse(parts[0], CultureInfo.InvariantCulture); // 脚Aの長さ
                double B = double.Parse(parts[1], CultureInfo.InvariantCulture); // 脚Bの長さ
                double t = double.Parse(parts[2], CultureInfo.InvariantCulture); // 板厚

                // 正確なL形プロファイルを生成（原点を基準）
                var pts = new List<Point3d>();
                // L形（アングル）の輪郭頂点を作成
                pts.Add(new Point3d(A, t, 0));       // 1. 脚A上端
                pts.Add(new Point3d(t, t, 0));       // 2. 脚A内側下端（角）
                pts.Add(new Point3d(t, B, 0));       // 3. 脚B内側右端
                pts.Add(new Point3d(0, B, 0));       // 4. 脚B外側上端（角）
                pts.Add(new Point3d(0, 0, 0));       // 5. 脚B左下端
                pts.Add(new Point3d(A, 0, 0));       // 6. 脚A下端
                pts.Add(new Point3d(A, t, 0));       // 7. 閉じたループ（始点に戻る）

                // 回転と平行移動を適用
                double rotRad = rotation * Math.PI / 180.0;
                double cosRot = Math.Cos(rotRad);
                double sinRot = Math.Sin(rotRad);

                var transformed = new List<Point3d>();
                foreach (var pt in pts)
                {
                    double rx = pt.X * cosRot - pt.Y * sinRot + center.X;
                    double ry = pt.X * sinRot + pt.Y * cosRot + center.Y;
                    transformed.Add(new Point3d(rx, ry, 0));
                }

                Polyline polyline = new Polyline(transformed);
                return polyline.ToNurbsCurve();
            }
            catch (Exception)
            {
                // Any parse failure yields a centred 90 by 90 rectangle.
                return CreateRect2DProfile(center, 90.0, 90.0, rotation); // フォールバック
            }
        }

        /// <summary>
        /// 梁の方向に沿った長方形プロファイルを生成
        /// </summary>
        public static Curve CreateBeam2DProfile(Point3d start, Point3d end, double width)
        {
            // Builds a plan rectangle of the given width centred on the beam line and flattened to
            // Z = 0. Coincident plan points give null, and so does any exception.
            try
            {
                Point3d start2D = new Point3d(start.X, start.Y, 0);
                Point3d end2D = new Point3d(end.X, end.Y, 0);

                Vector3d direction = end2D - start2D;
                if (direction.Length < 0.001)
                    return null;

                direction.Unitize();
                // (−y, x) is the direction turned 90 degrees counter-clockwise in plan. For start
                // (0,0), end (5000,0) and width 300 it is (0,1), giving corners (0,150),
                // (5000,150), (5000,−150) and (0,−150).
                Vector3d perpendicular = new Vector3d(-direction.Y, direction.X, 0);

                double halfWidth = width / 2.0;
                Point3d p1 = start2D + perpendicular * halfWidth;
                Point3d p2 = end2D + perpendicular * halfWidth;
                Point3d p3 = end2D - perpendicular * halfWidth;
                Point3d p4 = start2D - perpendicular * halfWidth;

                List<Point3d> points = new List<Point3d> { p1, p2, p3, p4, p1 };
                Polyline polyline = new Polyline(points);
                return polyline.ToNurbsCurve();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 線（2D）と曲線（例：柱の外周ポリライン）との最近傍交点を求める
        /// 交点が見つからない場合は null を返す
        /// referencePoint に最も近い交点を選ぶ
        /// </summary>
        public static Point3d? FindNearestIntersection(Line line2D, Curve columnProfile, Point3d referencePoint, bool searchFromStart)
        {
            // A null outline means there is nothing to cut against and returns null.
            if (columnProfile == null)
                return null;

            try
            {
                // CurveCurve runs with 0.001 for both the intersection and overlap tolerances; the
                // line is first turned into a NURBS curve because the call takes Curve objects.
                var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                    line2D.ToNurbsCurve(), columnProfile, 0.001, 0.001);

                if (intersections == null || intersections.Count == 0)
                    return null;

                // 交点のうち基準点に最も近いもの
                Point3d? nearest = null;
                double minDist = double.MaxValue;

                // PointA is the event's point on the line. The smallest distance to referencePoint
                // wins, and on equal distances the first event is kept because the comparison is
                // strict.
                foreach (var event_item in intersections)
                {
                    Point3d pt = event_item.PointA;
                    double dist = referencePoint.DistanceTo(pt);
                    
                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearest = pt;
                    }
                }

                return nearest;
            }
            catch (Exception)
            {
                // Any exception from the intersection is treated as no hit.
                return null;
            }
        }

        /// <summary>
        /// 梁の線を柱のプロファイルでトリムする（CL-to-CL変位版）
        /// 梁の両端が柱プロファイルと交差したら、その交点で梁を短くする
        /// </summary>
        public static Line TrimLineAtColumns(Point3d startNode, Point3d endNode, Curve startColumnProfile, Curve endColumnProfile)
        {
            // 2Dに変換
            Point3d start2D = new Point3d(startNode.X, startNode.Y, 0);
            // Both ends are dropped to Z = 0 so the line lies in the plane of the plan outlines
            // drawn at Z = 0.
            Point3d end2D = new Point3d(endNode.X, endNode.Y, 0);
            Line line2D = new Line(start2D, end2D);

            // 始点の交点を求める
            Point3d? startIntersection = FindNearestIntersection(line2D, startColumnProfile, start2D, searchFromStart: true);
            if (startIntersection.HasValue)
            {
                start2D = startIntersection.Value;
            }

            // 終点の交点を求める
            Point3d? endIntersection = FindNearestIntersection(line2D, endColumnProfile, end2D, searchFromStart: false);
            if (endIntersection.HasValue)
            {
                end2D = endIntersection.Value;
            }

            // Z 座標を復元
            Point3d startTrimmed = new Point3d(start2D.X, start2D.Y, startNode.Z);
            // The Z values come back from the two nodes, not from interpolation along the line.
            Point3d endTrimmed = new Point3d(end2D.X, end2D.Y, endNode.Z);

            return new Line(startTrimmed, endTrimmed);
        }

        /// <summary>
        /// 梁の線を柱のプロファイルでトリムする（使用済み長さを返す版）
        /// 梁の両端が柱プロファイルと交差したら、その交点で梁を短くする
        /// 戻り値: (トリム後の線, 始点で使用された長さ mm, 終点で使用された長さ mm)
        /// </summary>
        public static (Line trimmedLine, double usedLengthStart, double usedLengthEnd) TrimLineAtColumnsWithOffsets(
            Point3d startNode, Point3d endNode, Curve startColumnProfile, Curve endColumnProfile)
        {
            // 2Dに変換
            Point3d start2D = new Point3d(startNode.X, startNode.Y, 0);
            Point3d end2D = new Point3d(endNode.X, endNode.Y, 0);
            Line line2D = new Line(start2D, end2D);

            // 方向ベクトル（正規化済み）
            Vector3d direction = line2D.Direction;
            // The unit direction of the flattened line lets each trimmed distance be measured
            // along the beam.
            direction.Unitize();

            double usedLengthStart = 0.0;
            double usedLengthEnd = 0.0;

            // 始点の交点を求める
            Point3d? startIntersection = FindNearestIntersection(line2D, startColumnProfile, start2D, searchFromStart: true);
            if (startIntersection.HasValue)
            {
                // The start's used length is the dot product of the step from node to hit with the
                // unit direction, positive when the hit lies toward the end; in the 6000 example
                // it is 300.
                usedLengthStart = (startIntersection.Value - start2D) * direction;
                start2D = startIntersection.Value;
            }

            // 終点の交点を求める
            Point3d? endIntersection = FindNearestIntersection(line2D, endColumnProfile, end2D, searchFromStart: false);
            if (endIntersection.HasValue)
            {
                // The end's used length is measured from the hit back to the node along the same
                // direction, so it is also 300 in that example. With no hit it stays 0.
                usedLengthEnd = (end2D - endIntersection.Value) * direction;
                end2D = endIntersection.Value;
            }

            // Z 座標を復元
            Point3d startTrimmed = new Point3d(start2D.X, start2D.Y, startNode.Z);
            Point3d endTrimmed = new Point3d(end2D.X, end2D.Y, endNode.Z);

            return (new Line(startTrimmed, endTrimmed), usedLengthStart, usedLengthEnd);
        }

        /// <summary>
        /// プロファイルベースの主梁を生成（カタログから）
        /// </summary>
        public static List<Brep> CreateMainBeamFromCatalogV2(Point3d startPoint, Point3d endPoint,
            MainBeamCatalog catalog, double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation = 0, double columnOffsetStart = 0, double columnOffsetEnd = 0)
        {
            // A null catalog throws. A missing Member_Type counts as RC and a missing
            // Number_Of_Sections as "1". The section count is matched as the strings "1", "2" or
            // "3" by the helpers, which return an empty list for anything else.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            var breps = new List<Brep>();

            string memberType = catalog.Member_Type?.ToUpper() ?? "RC";
            string sections = catalog.Number_Of_Sections ?? "1";

            // S, RC and W each add whatever their helper builds; the helpers add their result even
            // when it is null.
            switch (memberType)
            {
                case "S":
                    breps.AddRange(CreateSteelBeam(catalog, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation, sections, columnOffsetStart, columnOffsetEnd));
                    break;

                case "RC":
                    breps.AddRange(CreateRCBeam(catalog, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation, sections, columnOffsetStart, columnOffsetEnd));
                    break;

                case "SRC":
                    breps.AddRange(CreateRCBeam(catalog, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation, sections, columnOffsetStart, columnOffsetEnd));
                    // The steel part of an SRC beam is added only when there is a single section;
                    // for "2" or "3" the list holds just the concrete part.
                    if (sections == "1")
                    {
                        // The steel level uses the mean of the two floor levels, so the steel is
                        // level even when the concrete is not: 3000 and 3200 give 3100.
                        double rcMidZ = (startFloorLevel + endFloorLevel) / 2.0;
                        // The helper returns a centre height, and the single-section steel path
                        // then adds half the steel depth back. With RC 600 deep on 3000 and steel
                        // 300 deep, the centre is 2550, the steel top 2700 and its bottom 2400, on
                        // the concrete bottom.
                        double steelFloorLevel = CalculateSteelFloorLevelForSRC(catalog, rcMidZ, conversionFactor, sections);
                        // alignToCenter is passed only here, so the steel is centred on the
                        // computed level in every section path.
                        breps.AddRange(CreateSteelBeam(catalog, startPoint, endPoint, steelFloorLevel, steelFloorLevel, conversionFactor, rotation, sections, columnOffsetStart, columnOffsetEnd, alignToCenter: true));
                    }
                    break;

                case "W":
                    breps.AddRange(CreateWoodBeam(catalog, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation, sections, columnOffsetStart, columnOffsetEnd));
                    break;

                default:
                    // Unknown member types throw with the Type_ID and the raw Member_Type.
                    throw new NotSupportedException($"MainBeam '{catalog.Type_ID}': Member_Type '{catalog.Member_Type}' is not supported");
            }

            return breps;
        }

        /// <summary>
        /// プロファイルベースの主梁を生成（カタログから、同一レベル版）
        /// </summary>
        public static List<Brep> CreateMainBeamFromCatalogV2(Point3d startPoint, Point3d endPoint,
            MainBeamCatalog catalog, double floorLevel, double conversionFactor, double rotation = 0, double columnOffsetStart = 0, double columnOffsetEnd = 0)
        {
            // Passes floorLevel as both end levels.
            return CreateMainBeamFromCatalogV2(startPoint, endPoint, catalog, floorLevel, floorLevel, conversionFactor, rotation, columnOffsetStart, columnOffsetEnd);
        }

        /// <summary>
        /// This returns the centre Z for the steel section so that its bottom sits on the RC
        /// bottom. The RC level is treated as the RC top. For example, level 3000 with RC depth
        /// 600 puts the bottom at 2400; a steel depth of 300 then gives a centre of 2550.
        /// </summary>
        private static double CalculateSteelFloorLevelForSRC(MainBeamCatalog catalog, double rcFloorLevel, double conversionFactor, string numberOfSections)
        {
            // RC梁の断面高さを取得
            double rcDepth = 0.0;
            
            // Concrete depth is read only from a RectSection; any other concrete shape leaves
            // rcDepth at 0, putting the steel bottom on the RC level itself. For "2" and "3" the
            // middle section wins, otherwise the mean of the start and end depths is used (600 and
            // 800 give 700). Other counts also leave 0.
            switch (numberOfSections)
            {
                case "1":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                    {
                        var rcProfile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        if (rcProfile is RectSection rectSection)
                        {
                            rcDepth = rectSection.Depth * conversionFactor;
                        }
                    }
                    break;

                case "2":
                case "3":
                    // Middle断面を優先
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Middle))
                    {
                        var rcProfile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Middle);
                        if (rcProfile is RectSection rectSection)
                        {
                            rcDepth = rectSection.Depth * conversionFactor;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start) && 
                             !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
                    {
                        var rcStart = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        var rcEnd = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_End);
                        if (rcStart is RectSection rectStart && rcEnd is RectSection rectEnd)
                        {
                            rcDepth = ((rectStart.Depth + rectEnd.Depth) / 2.0) * conversionFactor;
                        }
                    }
                    break;
            }

            // Steel梁の高さをRC梁の下端に配置
            double rcBottomZ = rcFloorLevel - rcDepth;

            // Steel梁の断面高さを取得
            double steelDepth = 0.0;
            
            // Steel depth follows the same order of preference through GetProfileDepth, which
            // gives 0 for shapes it does not list.
            switch (numberOfSections)
            {
                case "1":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                    {
                        var steelProfile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        steelDepth = GetProfileDepth(steelProfile, conversionFactor);
                    }
                    break;

                case "2":
                case "3":
                    // Middle断面を優先
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Middle))
                    {
                        var steelProfile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Middle);
                        steelDepth = GetProfileDepth(steelProfile, conversionFactor);
                    }
                    else if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start) && 
                             !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
                    {
                        var steelStart = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        var steelEnd = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_End);
                        double depthStart = GetProfileDepth(steelStart, conversionFactor);
                        double depthEnd = GetProfileDepth(steelEnd, conversionFactor);
                        steelDepth = (depthStart + depthEnd) / 2.0;
                    }
                    break;
            }

            // Steel梁のセンターZなので、その下端 + (高さの半分) の位置に配置
            return rcBottomZ + (steelDepth / 2.0);
        }

        /// <summary>
        /// Vertical size of a section after scaling: H height, Rect and Box depth, pipe outer
        /// diameter. C, L and null profiles give 0.
        /// </summary>
        private static double GetProfileDepth(SectionProfile profile, double conversionFactor)
        {
            return profile switch
            {
                HSection h => h.Height * conversionFactor,
                RectSection rect => rect.Depth * conversionFactor,
                BoxSection box => box.Depth * conversionFactor,
                PipeSection pipe => pipe.OuterDiameter * conversionFactor,
                _ => 0.0
            };
        }

        /// <summary>
        /// Builds the steel part of a main beam for section count "1", "2" or "3". A missing
        /// profile string for that count, or an unknown count, returns an empty list. alignToCenter
        /// lifts the target level by half the depth on the single-section path and is passed down
        /// to the section-curve builders on the tapered paths.
        /// </summary>
        private static List<Brep> CreateSteelBeam(MainBeamCatalog catalog, Point3d startPoint, Point3d endPoint,
            double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation, string numberOfSections, double columnOffsetStart = 0, double columnOffsetEnd = 0, bool alignToCenter = false)
        {
            var breps = new List<Brep>();

            switch (numberOfSections)
            {
                case "1":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        // An H 300 deep gives a shift of 150, so a level of 2550 becomes a top of
                        // 2700; with alignToCenter false there is no shift.
                        double topShift = alignToCenter ? GetProfileDepth(profile, conversionFactor) / 2.0 : 0.0;
                        var brep = CreateBeamFromProfile(profile, startPoint, endPoint, startFloorLevel + topShift, endFloorLevel + topShift, conversionFactor, rotation);
                        breps.Add(brep);
                    }
                    break;

                case "2":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_End);
                        // Two-section beams loft from the start section at startFloorLevel to the
                        // end section at endFloorLevel.
                        var brep = CreateTaperedBeam2Section(profileStart, profileEnd, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation, alignToCenter);
                        breps.Add(brep);
                    }
                    break;

                case "3":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Middle) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                        var profileMiddle = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Middle);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_End);
                        // Taper lengths come from the catalog, default to 0 when absent and are
                        // scaled by conversionFactor like section sizes; the column offsets are
                        // passed as given.
                        var beam = CreateTaperedBeam3Section(profileStart, profileMiddle, profileEnd,
                            startPoint, endPoint, startFloorLevel, endFloorLevel,
                            (catalog.Taper_Length_Start ?? 0) * conversionFactor,
                            (catalog.Taper_Length_End ?? 0) * conversionFactor, columnOffsetStart, columnOffsetEnd, conversionFactor, rotation, alignToCenter);
                        breps.Add(beam);
                    }
                    break;
            }

            return breps;
        }

        /// <summary>
        /// Same structure as the steel helper, reading the RC fields; every path here places
        /// section tops on the floor levels.
        /// </summary>
        private static List<Brep> CreateRCBeam(MainBeamCatalog catalog, Point3d startPoint, Point3d endPoint,
            double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation, string numberOfSections, double columnOffsetStart = 0, double columnOffsetEnd = 0, bool alignToCenter = false)
        {
            var breps = new List<Brep>();

            switch (numberOfSections)
            {
                case "1":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        var brep = CreateBeamFromProfile(profile, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation);
                        breps.Add(brep);
                    }
                    break;

                case "2":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_End);
                        var brep = CreateTaperedBeam2Section(profileStart, profileEnd, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation);
                        breps.Add(brep);
                    }
                    break;

                case "3":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Middle) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                        var profileMiddle = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Middle);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_End);
                        var beam = CreateTaperedBeam3Section(profileStart, profileMiddle, profileEnd,
                            startPoint, endPoint, startFloorLevel, endFloorLevel,
                            (catalog.Taper_Length_Start ?? 0) * conversionFactor,
                            (catalog.Taper_Length_End ?? 0) * conversionFactor, columnOffsetStart, columnOffsetEnd, conversionFactor, rotation, alignToCenter: false);
                        breps.Add(beam);
                    }
                    break;
            }

            return breps;
        }

        /// <summary>
        /// Same structure as the RC helper, reading the timber (W) fields and placing section tops
        /// on the floor levels.
        /// </summary>
        private static List<Brep> CreateWoodBeam(MainBeamCatalog catalog, Point3d startPoint, Point3d endPoint,
            double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation, string numberOfSections, double columnOffsetStart = 0, double columnOffsetEnd = 0, bool alignToCenter = false)
        {
            var breps = new List<Brep>();

            switch (numberOfSections)
            {
                case "1":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start))
                    {
                        var profile = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                        var brep = CreateBeamFromProfile(profile, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation);
                        breps.Add(brep);
                    }
                    break;

                case "2":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_End);
                        var brep = CreateTaperedBeam2Section(profileStart, profileEnd, startPoint, endPoint, startFloorLevel, endFloorLevel, conversionFactor, rotation);
                        breps.Add(brep);
                    }
                    break;

                case "3":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Middle) &&
                        !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_End))
                    {
                        var profileStart = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                        var profileMiddle = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Middle);
                        var profileEnd = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_End);
                        var beam = CreateTaperedBeam3Section(profileStart, profileMiddle, profileEnd,
                            startPoint, endPoint, startFloorLevel, endFloorLevel,
                            (catalog.Taper_Length_Start ?? 0) * conversionFactor,
                            (catalog.Taper_Length_End ?? 0) * conversionFactor, columnOffsetStart, columnOffsetEnd, conversionFactor, rotation, alignToCenter: false);
                        breps.Add(beam);
                    }
                    break;
            }

            return breps;
        }

        /// <summary>
        /// Box and Rect use the lofted rectangle builder, so their tops follow both floor levels. H
        /// and pipe use single-level builders at the mean of the two levels: 3000 and 3200 put the
        /// whole top at 3100. C and L are not handled here and throw, unlike the catalog overloads
        /// above.
        /// </summary>
        private static Brep CreateBeamFromProfile(SectionProfile profile, Point3d startPoint, Point3d endPoint,
            double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation)
        {
            switch (profile)
            {
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, startFloorLevel, endFloorLevel, rotation);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateMainBeam(startPoint, endPoint, width, depth, startFloorLevel, endFloorLevel, rotation);
                    }

                case HSection h:
                    {
                        double H = h.Height * conversionFactor;
                        double B = h.FlangeWidth * conversionFactor;
                        double t1 = h.WebThickness * conversionFactor;
                        double t2 = h.FlangeThickness * conversionFactor;
                        double floorLevel = (startFloorLevel + endFloorLevel) / 2.0;
                        return CreateHBeam(startPoint, endPoint, H, B, t1, t2, floorLevel, rotation);
                    }

                case PipeSection pipe:
                    {
                        double outerDiameter = pipe.OuterDiameter * conversionFactor;
                        double thickness = pipe.Thickness * conversionFactor;
                        double floorLevel = (startFloorLevel + endFloorLevel) / 2.0;
                        return CreatePipeBeam(startPoint, endPoint, outerDiameter, thickness, floorLevel, rotation);
                    }

                default:
                    throw new NotSupportedException($"ShapeType '{profile.ShapeType}' is not supported for beams");
            }
        }

        /// <summary>
        /// Merges the pieces of a segmented beam into one Brep. A null or empty list throws, and a
        /// single piece is returned untouched.
        /// </summary>
        private static Brep JoinBreps(List<Brep> breps)
        {
            if (breps == null || breps.Count == 0)
                throw new ArgumentException("breps list is null or empty");

            if (breps.Count == 1)
                return breps[0];

            // Joining is tried at 0.001, then 0.01, then 0.1, moving on only when a pass returns
            // nothing; a pass that returns several pieces ends the sequence.
            var joined = Brep.JoinBreps(breps, 0.001);
            if (joined == null || joined.Length == 0)
            {
                joined = Brep.JoinBreps(breps, 0.01);
            }
            if (joined == null || joined.Length == 0)
            {
                joined = Brep.JoinBreps(breps, 0.1);
            }

            // Only a single joined Brep is accepted; otherwise the original pieces go through
            // Boolean union instead.
            if (joined != null && joined.Length > 0 && joined.Length == 1)
                return joined[0];

            try
            {
                Brep result = breps[0];
                // Pieces are unioned one at a time into a running result. A union that returns
                // nothing leaves the result as it was, dropping that piece, and any exception
                // returns the first piece alone.
                for (int i = 1; i < breps.Count; i++)
                {
                    var union = Brep.CreateBooleanUnion(new[] { result, breps[i] }, 0.001);
                    if (union != null && union.Length > 0)
                    {
                        result = union[0];
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return breps[0];
            }
        }

        /// <summary>
        /// Linear blend at t, where 0 gives the start and 1 the end: H 400 to 600 at t 0.5 gives
        /// 500. Heights, widths and diameters blend, while web, flange and wall thicknesses are
        /// copied from the start. Mismatched types throw ArgumentException, and C or L sections
        /// throw NotSupportedException.
        /// </summary>
        private static SectionProfile InterpolateSectionProfile(SectionProfile profileStart, SectionProfile profileEnd,
            double t, double conversionFactor)
        {
            if (profileStart.GetType() != profileEnd.GetType())
            {
                throw new ArgumentException("Both profiles must be the same type for interpolation");
            }

            if (profileStart is HSection hStart && profileEnd is HSection hEnd)
            {
                double height = hStart.Height + (hEnd.Height - hStart.Height) * t;
                double flangeWidth = hStart.FlangeWidth + (hEnd.FlangeWidth - hStart.FlangeWidth) * t;
                double webThickness = hStart.WebThickness;
                double flangeThickness = hStart.FlangeThickness;
                return new HSection { Height = height, FlangeWidth = flangeWidth,
                    WebThickness = webThickness, FlangeThickness = flangeThickness };
            }

            if (profileStart is RectSection rectStart && profileEnd is RectSection rectEnd)
            {
                double width = rectStart.Width + (rectEnd.Width - rectStart.Width) * t;
                double depth = rectStart.Depth + (rectEnd.Depth - rectStart.Depth) * t;
                return new RectSection { Width = width, Depth = depth };
            }

            if (profileStart is BoxSection boxStart && profileEnd is BoxSection boxEnd)
            {
                double width = boxStart.Width + (boxEnd.Width - boxStart.Width) * t;
                double depth = boxStart.Depth + (boxEnd.Depth - boxStart.Depth) * t;
                double thickness = boxStart.Thickness;
                return new BoxSection { Width = width, Depth = depth, Thickness = thickness };
            }

            if (profileStart is PipeSection pipeStart && profileEnd is PipeSection pipeEnd)
            {
                double outerDiameter = pipeStart.OuterDiameter +
                    (pipeEnd.OuterDiameter - pipeStart.OuterDiameter) * t;
                double thickness = pipeStart.Thickness;
                return new PipeSection { OuterDiameter = outerDiameter,
                    Thickness = thickness };
            }

            throw new NotSupportedException($"Interpolation for {profileStart.GetType().Name} is not supported");
        }

        /// <summary>
        /// Builds one solid from matched lists of sections and station points at a single floor
        /// level. The counts must match and be at least 2, or ArgumentException is thrown.
        /// </summary>
        private static Brep CreateLoftedBrep(List<SectionProfile> profiles, List<Point3d> points,
            Vector3d direction, double floorLevel, double conversionFactor, double rotation, bool alignToCenter = false)
        {
            if (profiles.Count != points.Count)
                throw new ArgumentException("profiles and points must have the same count");

            if (profiles.Count < 2)
                throw new ArgumentException("At least 2 profiles are required for lofting");

            // Sections are top-aligned unless alignToCenter is set.
            bool alignToTop = !alignToCenter;

            // 全ての断面位置でカーブを生成
            var sectionCurves = new List<Curve>();

            for (int i = 0; i < profiles.Count; i++)
            {
                // Each station keeps its plan position but takes floorLevel as Z, which the
                // section builder uses as the plane origin.
                Point3d position = new Point3d(points[i].X, points[i].Y, floorLevel);
                Curve sectionCurve = GenerateSectionCurve(profiles[i], position, direction, floorLevel, conversionFactor, rotation, alignToTop);

                // A null curve is skipped, which can leave fewer than two curves and throw below.
                if (sectionCurve != null)
                {
                    sectionCurves.Add(sectionCurve);
                }
            }

            if (sectionCurves.Count < 2)
                throw new Exception("Failed to generate sufficient section curves for lofting");

            // 均一な断面の場合は、Extrusionの方が厳密性が高い
            bool isUniform = true;
            // Two sections count as uniform when they share a type and every dimension of the
            // first matches the second within 0.001. Any count other than two is treated as
            // non-uniform.
            if (profiles.Count == 2)
            {
                if (profiles[0].GetType() != profiles[1].GetType())
                {
                    isUniform = false;
                }
                else
                {
                    var dims1 = profiles[0].GetDimensions();
                    var dims2 = profiles[1].GetDimensions();
                    foreach (var key in dims1.Keys)
                    {
                        if (!dims2.ContainsKey(key) || Math.Abs(dims1[key] - dims2[key]) > 0.001)
                        {
                            isUniform = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                // 3断面以上の場合はロフトを使用
                isUniform = false;
            }

            Brep resultBrep;

            // Uniform sections are extruded along the vector between the two stations and capped.
            // If the extrusion cannot be made, a straight loft is used instead, and only when both
            // fail does it throw.
            if (isUniform && sectionCurves.Count == 2)
            {
                // 均一断面の場合: シンプルなExtrusionで確実なソリッドを生成
                Vector3d extrusionVector = points[1] - points[0]; // 方向ベクトル
                Surface extrusionSurface = Surface.CreateExtrusion(sectionCurves[0], extrusionVector);
                if (extrusionSurface != null)
                {
                    resultBrep = extrusionSurface.ToBrep();
                    if (!resultBrep.IsSolid)
                    {
                        resultBrep = resultBrep.CapPlanarHoles(0.001);
                    }
                }
                else
                {
                    // ロフトへフォールバック
                    Brep[] loftBreps = Brep.CreateFromLoft(
                        sectionCurves,
                        Point3d.Unset, Point3d.Unset,
                        LoftType.Straight, false
                    );
                    if (loftBreps == null || loftBreps.Length == 0)
                        throw new Exception("Both Extrusion and Loft operations failed");
                    resultBrep = loftBreps[0];
                    if (!resultBrep.IsSolid)
                    {
                        resultBrep = resultBrep.CapPlanarHoles(0.001);
                    }
                }
            }
            else
            {
                // 不均一断面の場合: ロフトを使用
                Brep[] loftBreps = Brep.CreateFromLoft(
                    sectionCurves,
                    Point3d.Unset, Point3d.Unset,
                    LoftType.Straight, false
                );

                // Non-uniform sections are lofted with straight rulings, so the solid changes
                // linearly from one station to the next; a loft that returns nothing throws.
                if (loftBreps == null || loftBreps.Length == 0)
                    throw new Exception("Loft operation failed");

                resultBrep = loftBreps[0];

                // ロフト結果に対して追加の Cap 処理を実施
                if (!resultBrep.IsSolid)
                {
                    resultBrep = resultBrep.CapPlanarHoles(0.001);
                }
            }

            // 最終確認: ソリッドでなければ強制キャップ
            if (!resultBrep.IsSolid)
            {
                // A final cap pass runs if the result is still open.
                resultBrep = resultBrep.CapPlanarHoles(0.001);
            }

            return resultBrep;
        }

        /// <summary>
        /// 断面位置ごとに床面高さを指定してロフトを生成（床面高さが異なる場合に対応）
        /// CreateLoftedBrepと同じ位置で断面を生成するが、各断面の床面高さを個別に使い分ける
        /// </summary>
        private static Brep CreateLoftedBrepWithLevels(List<SectionProfile> profiles, List<Point3d> points,
            List<double> floorLevels, Vector3d direction, double conversionFactor, double rotation, bool alignToCenter = false)
        {
            // Like CreateLoftedBrep, but each station has its own floor level, so consecutive
            // sections can sit at different heights; all three lists must have the same count.
            if (profiles.Count != points.Count || profiles.Count != floorLevels.Count)
                throw new ArgumentException("profiles, points, and floorLevels must have the same count");

            if (profiles.Count < 2)
                throw new ArgumentException("At least 2 profiles are required for lofting");

            bool alignToTop = !alignToCenter;

            // 全ての断面位置でカーブを生成（床レベルをそれぞれ指定）
            var sectionCurves = new List<Curve>();

            for (int i = 0; i < profiles.Count; i++)
            {
                // Each station's Z comes from its own level.
                Point3d position = new Point3d(points[i].X, points[i].Y, floorLevels[i]);
                Curve sectionCurve = GenerateSectionCurve(profiles[i], position, direction, floorLevels[i], conversionFactor, rotation, alignToTop);

                if (sectionCurve != null)
                {
                    sectionCurves.Add(sectionCurve);
                }
            }

            if (sectionCurves.Count < 2)
                throw new Exception("Failed to generate sufficient section curves for lofting");

            // ロフトを使用（床面高さが異なるため）
            Brep[] loftBreps = Brep.CreateFromLoft(
                sectionCurves,
                Point3d.Unset, Point3d.Unset,
                LoftType.Straight, false
            );

            // The loft is always used here, even for identical sections, because the two ends may
            // sit at different heights; a failed loft throws.
            if (loftBreps == null || loftBreps.Length == 0)
                throw new Exception("Loft operation failed");

            Brep resultBrep = loftBreps[0];

            // 最終確認: ソリッドでなければ強制キャップ
            if (!resultBrep.IsSolid)
            {
                // An open loft is capped at its planar ends with 0.001 tolerance.
                resultBrep = resultBrep.CapPlanarHoles(0.001);
            }

            return resultBrep;
        }

    /// <summary>
    /// 指定された位置と向きで断面形状のカーブを生成（床面高さを正確に反映）
    /// </summary>
    /// <param name="profile">断面形状</param>
    /// <param name="position">配置位置（XY座標）</param>
    /// <param name="direction">梁の方向</param>
    /// <param name="floorLevel">床面高さ（天端の高さ）</param>
    /// <param name="conversionFactor">変換係数</param>
    /// <param name="rotation">回転角度</param>
    /// <param name="alignToTop">true=天端揃え（梁用）、false=中心揃え（柱用）</param>
    /// <returns>断面カーブ</returns>
    private static Curve GenerateSectionCurve(SectionProfile profile, Point3d position, Vector3d direction,
        double floorLevel, double conversionFactor, double rotation, bool alignToTop = true)
        {
            // カーブを配置する平面を作成
            // directionに垂直な平面上に断面を配置
            Vector3d zAxis = Vector3d.ZAxis;
            // For a unit direction whose Z is smaller than 0.999 in size, the plane's X axis is Z
            // × direction, horizontal and square to the beam in plan, and its Y axis is world Z,
            // so local Y is height. Within about 2.6 degrees of vertical, the world XY axes are
            // used instead.
            Vector3d xAxis, yAxis;

            // directionに垂直なベクトルを計算
            if (Math.Abs(direction.Z) < 0.999)
            {
                // directionが完全に垂直でない場合
                xAxis = Vector3d.CrossProduct(zAxis, direction);
                xAxis.Unitize();
                yAxis = Vector3d.ZAxis;
            }
            else
            {
                // directionが垂直に近い場合（柱・ブレースなど）
                xAxis = Vector3d.XAxis;
                yAxis = Vector3d.YAxis;
            }

            // 断面の配置平面（位置と向きを指定）
            Plane sectionPlane = new Plane(position, xAxis, yAxis);

            // 回転適用
            if (Math.Abs(rotation) > 0.001)
            {
                // The plane turns about the beam direction through its origin, so the section
                // rolls about the floor-level point rather than about its centre.
                sectionPlane.Rotate(rotation * Math.PI / 180.0, direction);
            }

            // プロファイルタイプに応じて適切なカーブを生成
            Curve sectionCurve;

            // Only H, Rect, Box and Pipe are handled; other section types throw.
            switch (profile)
            {
                case HSection h:
                    sectionCurve = CreateHSectionCurve(h, sectionPlane, conversionFactor, alignToTop);
                    break;

                case RectSection rect:
                    sectionCurve = CreateRectSectionCurve(rect, sectionPlane, conversionFactor, alignToTop);
                    break;

                case BoxSection box:
                    sectionCurve = CreateBoxSectionCurve(box, sectionPlane, conversionFactor, alignToTop);
                    break;

                case PipeSection pipe:
                    sectionCurve = CreatePipeSectionCurve(pipe, sectionPlane, conversionFactor, alignToTop);
                    break;

                default:
                    throw new NotSupportedException($"Section curve generation for {profile.GetType().Name} is not supported");
            }

            return sectionCurve;
        }

        /// <summary>
        /// H形断面カーブを生成
        /// </summary>
        private static Curve CreateHSectionCurve(HSection h, Plane plane, double conversionFactor, bool alignToTop)
        {
            // Dimensions are scaled here, so profiles reach this method in catalog units; local X
            // runs across the beam and local Y up.
            double H = h.Height * conversionFactor;
            double B = h.FlangeWidth * conversionFactor;
            double t1 = h.WebThickness * conversionFactor;
            double t2 = h.FlangeThickness * conversionFactor;

            var points = new List<Point3d>();

            // H形の輪郭を生成
            double halfB = B / 2.0;
            double halfT1 = t1 / 2.0;
            // With alignToTop the outline's top edge is at local Y 0, the plane origin, and the
            // section hangs down to −H; without it every vertex moves a further H/2 down.
            double zOffset = alignToTop ? 0 : -H / 2.0; // 天端揃え（梁）または中心揃え（柱）

            // 左上から時計回りに
            points.Add(new Point3d(-halfB, zOffset, 0));              // 左上
            points.Add(new Point3d(halfB, zOffset, 0));               // 右上
            points.Add(new Point3d(halfB, zOffset - t2, 0));          // 右上フランジ下端
            points.Add(new Point3d(halfT1, zOffset - t2, 0));         // ウェブ上端右
            points.Add(new Point3d(halfT1, zOffset - H + t2, 0));     // ウェブ下端右
            points.Add(new Point3d(halfB, zOffset - H + t2, 0));      // 右下フランジ上端
            points.Add(new Point3d(halfB, zOffset - H, 0));           // 右下
            points.Add(new Point3d(-halfB, zOffset - H, 0));          // 左下
            points.Add(new Point3d(-halfB, zOffset - H + t2, 0));     // 左下フランジ上端
            points.Add(new Point3d(-halfT1, zOffset - H + t2, 0));    // ウェブ下端左
            points.Add(new Point3d(-halfT1, zOffset - t2, 0));        // ウェブ上端左
            points.Add(new Point3d(-halfB, zOffset - t2, 0));         // 左上フランジ下端
            points.Add(new Point3d(-halfB, zOffset, 0));              // 始点に戻る

            // ローカル座標からワールド座標に変換
            for (int i = 0; i < points.Count; i++)
            {
                // PointAt maps each local (x, y) into world space on the section plane, placing
                // the points at the station's position and orientation.
                points[i] = plane.PointAt(points[i].X, points[i].Y);
            }

            // A PolylineCurve is returned directly; its last vertex repeats the first, so it is
            // closed.
            return new PolylineCurve(points);
        }

        /// <summary>
        /// RECT断面カーブを生成
        /// </summary>
        private static Curve CreateRectSectionCurve(RectSection rect, Plane plane, double conversionFactor, bool alignToTop)
        {
            // Same top-at-origin rule as the H outline: the width straddles local X = 0 and the
            // depth hangs from local Y 0 to −depth; without alignToTop the rectangle moves down by
            // half its depth.
            double width = rect.Width * conversionFactor;
            double depth = rect.Depth * conversionFactor;
            double halfW = width / 2.0;
            double zOffset = alignToTop ? 0 : -depth / 2.0;

            var points = new List<Point3d>
            {
                plane.PointAt(-halfW, zOffset, 0),           // 左上
                plane.PointAt(halfW, zOffset, 0),            // 右上
                plane.PointAt(halfW, zOffset - depth, 0),    // 右下
                plane.PointAt(-halfW, zOffset - depth, 0),   // 左下
                plane.PointAt(-halfW, zOffset, 0)            // 始点に戻る
            };

            return new PolylineCurve(points);
        }

        /// <summary>
        /// BOX断面カーブを生成
        /// </summary>
        private static Curve CreateBoxSectionCurve(BoxSection box, Plane plane, double conversionFactor, bool alignToTop)
        {
            // Only the outer rectangle is drawn, with the same alignment as Rect, so a loft built
            // from it is a solid bar.
            double width = box.Width * conversionFactor;
            double depth = box.Depth * conversionFactor;
            double halfW = width / 2.0;
            double zOffset = alignToTop ? 0 : -depth / 2.0;

            var points = new List<Point3d>
            {
                plane.PointAt(-halfW, zOffset, 0),           // 左上
                plane.PointAt(halfW, zOffset, 0),            // 右上
                plane.PointAt(halfW, zOffset - depth, 0),    // 右下
                plane.PointAt(-halfW, zOffset - depth, 0),   // 左下
                plane.PointAt(-halfW, zOffset, 0)            // 始点に戻る
            };

            return new PolylineCurve(points);
        }

        /// <summary>
        /// PIPE断面カーブを生成
        /// </summary>
        private static Curve CreatePipeSectionCurve(PipeSection pipe, Plane plane, double conversionFactor, bool alignToTop)
        {
            // The radius comes from the scaled outer diameter; only the outer circle is drawn.
            double radius = (pipe.OuterDiameter * conversionFactor) / 2.0;

            // alignToTop の場合は、位置を天端に調整して円を生成
            Point3d center = plane.Origin;
            // For top alignment the centre moves one radius down along the plane's Y (up) axis, so
            // the circle's top touches the origin: a 300 pipe on floorLevel 3000 has its centre at
            // 2850. Otherwise the centre is the origin.
            if (alignToTop)
            {
                center = center + plane.YAxis * (-radius);
            }
            Circle circle = new Circle(new Plane(center, plane.XAxis, plane.YAxis), radius);
            return circle.ToNurbsCurve();
        }

        /// <summary>
        /// 2点の断面間で梁を生成
        /// </summary>
        private static Brep CreateTaperedBeam2Section(SectionProfile profileStart, SectionProfile profileEnd,
            Point3d startPoint, Point3d endPoint, double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation, bool alignToCenter = false)
        {
            // The unit direction only orients the section planes; the stations themselves are the
            // two end points.
            Vector3d direction = endPoint - startPoint;
            direction.Unitize();

            // ロフトで生成
            var profiles = new List<SectionProfile> { profileStart, profileEnd };
            var points = new List<Point3d> { startPoint, endPoint };
            var floorLevels = new List<double> { startFloorLevel, endFloorLevel };

            // Hands the start and end sections, each at its own floor level, to the per-level
            // loft.
            return CreateLoftedBrepWithLevels(profiles, points, floorLevels, direction, conversionFactor, rotation, alignToCenter);
        }

        /// <summary>
        /// 3点の断面間で梁を生成（中央セクションを保持、テーパーオフセット対応）
        /// </summary>
        private static Brep CreateTaperedBeam3Section(SectionProfile profileStart, SectionProfile profileMiddle, SectionProfile profileEnd,
            Point3d startPoint, Point3d endPoint, double startFloorLevel, double endFloorLevel,
            double taperLengthStart, double taperLengthEnd, double columnOffsetStart, double columnOffsetEnd, double conversionFactor, double rotation, bool alignToCenter = false)
        {
            // beamLength is measured between the raw 3D points before normalising; it sets where
            // the taper stations fall and how levels are interpolated.
            Vector3d direction = endPoint - startPoint;
            double beamLength = direction.Length;
            direction.Unitize();

            // 床面高さを線形補間する関数
            // ローカル距離(0～beamLength)を床面高さ(startFloorLevel～endFloorLevel)に変換
            Func<double, double> interpolateFloorLevel = (distance) =>
            {
                // The floor level at a distance along the beam is linear between the end levels:
                // levels 3000 and 3600 on a 6000 beam give 3070 at 700. A beam shorter than 0.001
                // returns the start level rather than dividing by its length.
                if (beamLength < 0.001) return startFloorLevel;
                double ratio = distance / beamLength; // 0～1に正規化
                return startFloorLevel + (endFloorLevel - startFloorLevel) * ratio;
            };

            // 実際のテーパー長さを計算（テーパー長さ - 柱オフセット）
            double actualTaperLengthStart = taperLengthStart - columnOffsetStart;
            // Each taper is shortened by the matching column offset and floored at 0 on the next
            // lines: a taper of 1000 with an offset of 300 leaves 700, and an offset of 1200
            // leaves 0.
            double actualTaperLengthEnd = taperLengthEnd - columnOffsetEnd;
            
            // 0以下の場合は0に調整
            actualTaperLengthStart = Math.Max(0, actualTaperLengthStart);
            actualTaperLengthEnd = Math.Max(0, actualTaperLengthEnd);

            // Tapers that together exceed the beam by more than 0.001 throw; a total equal to the
            // length is allowed.
            if (beamLength - actualTaperLengthStart - actualTaperLengthEnd < -0.001)
            {
                throw new Exception($"Taper lengths exceed beam length: " +
                    $"beam={beamLength:F1}, actualTaperStart={actualTaperLengthStart:F1}, actualTaperEnd={actualTaperLengthEnd:F1}");
            }

            // Tapers of 0.001 or less count as absent, which picks one of the four layouts below.
            bool needsTaperStart = actualTaperLengthStart > 0.001;
            bool needsTaperEnd = actualTaperLengthEnd > 0.001;

            var profiles = new List<SectionProfile>();
            var points = new List<Point3d>();

            // With both tapers there are three pieces: start section to middle over the first
            // taper, a constant middle run, then middle to end section. On a 6000 beam with tapers
            // of 700 the stations are at 0, 700, 5300 and 6000, and levels of 3000 and 3600 give
            // 3070 and 3530 at the inner stations.
            if (needsTaperStart && needsTaperEnd)
            {
                // 両端ともテーパーありの場合

                // ポイントを計算: Start → 始端テーパー終了位置 → 終端テーパー開始位置 → End
                Point3d pointTaperEnd = startPoint + direction * actualTaperLengthStart;
                Point3d pointMiddleEnd = endPoint - direction * actualTaperLengthEnd;

                // 床面高さを計算
                double floorStart = startFloorLevel;
                double floorTaperEnd = interpolateFloorLevel(actualTaperLengthStart);
                double floorMiddleEnd = interpolateFloorLevel(beamLength - actualTaperLengthEnd);
                double floorEnd = endFloorLevel;

                // セグメント1: Start → 始端テーパー終了位置
                var prof1 = new List<SectionProfile> { profileStart, profileMiddle };
                var pts1 = new List<Point3d> { startPoint, pointTaperEnd };
                var floors1 = new List<double> { floorStart, floorTaperEnd };
                var brep1 = CreateLoftedBrepWithLevels(prof1, pts1, floors1, direction, conversionFactor, rotation, alignToCenter);

                // セグメント2: 始端テーパー終了位置 → 終端テーパー開始位置（中間セクション）
                var prof2 = new List<SectionProfile> { profileMiddle, profileMiddle };
                var pts2 = new List<Point3d> { pointTaperEnd, pointMiddleEnd };
                var floors2 = new List<double> { floorTaperEnd, floorMiddleEnd };
                var brep2 = CreateLoftedBrepWithLevels(prof2, pts2, floors2, direction, conversionFactor, rotation, alignToCenter);

                // セグメント3: 終端テーパー開始位置 → End
                var prof3 = new List<SectionProfile> { profileMiddle, profileEnd };
                var pts3 = new List<Point3d> { pointMiddleEnd, endPoint };
                var floors3 = new List<double> { floorMiddleEnd, floorEnd };
                var brep3 = CreateLoftedBrepWithLevels(prof3, pts3, floors3, direction, conversionFactor, rotation, alignToCenter);

                // Neighbouring pieces are built from the same section at the same station and
                // level, so their faces meet along common edges before JoinBreps merges them.
                var result = new List<Brep> { brep1, brep2, brep3 };
                return JoinBreps(result);
            }
            else if (needsTaperStart && !needsTaperEnd)
            {
                // 始端のみテーパーありの場合

                Point3d pointTaperEnd = startPoint + direction * actualTaperLengthStart;

                // Start taper only: the middle section runs from the taper station to the end, so
                // the catalog end section is not used.
                double floorStart = startFloorLevel;
                double floorTaperEnd = interpolateFloorLevel(actualTaperLengthStart);
                double floorEnd = endFloorLevel;

                // セグメント1: Start → Taper終了位置
                var prof1 = new List<SectionProfile> { profileStart, profileMiddle };
                var pts1 = new List<Point3d> { startPoint, pointTaperEnd };
                var floors1 = new List<double> { floorStart, floorTaperEnd };
                var brep1 = CreateLoftedBrepWithLevels(prof1, pts1, floors1, direction, conversionFactor, rotation, alignToCenter);

                // セグメント2: Taper終了位置 → End
                var prof2 = new List<SectionProfile> { profileMiddle, profileMiddle };
                var pts2 = new List<Point3d> { pointTaperEnd, endPoint };
                var floors2 = new List<double> { floorTaperEnd, floorEnd };
                var brep2 = CreateLoftedBrepWithLevels(prof2, pts2, floors2, direction, conversionFactor, rotation, alignToCenter);

                var result = new List<Brep> { brep1, brep2 };
                return JoinBreps(result);
            }
            else if (!needsTaperStart && needsTaperEnd)
            {
                // 終端のみテーパーありの場合

                Point3d pointTaperEnd = endPoint - direction * actualTaperLengthEnd;

                // End taper only: the middle section runs from the start to the taper station, so
                // the catalog start section is not used.
                double floorStart = startFloorLevel;
                double floorTaperEnd = interpolateFloorLevel(beamLength - actualTaperLengthEnd);
                double floorEnd = endFloorLevel;

                // セグメント1: Start → Taper開始位置
                var prof1 = new List<SectionProfile> { profileMiddle, profileMiddle };
                var pts1 = new List<Point3d> { startPoint, pointTaperEnd };
                var floors1 = new List<double> { floorStart, floorTaperEnd };
                var brep1 = CreateLoftedBrepWithLevels(prof1, pts1, floors1, direction, conversionFactor, rotation, alignToCenter);

                // セグメント2: Taper開始位置 → End
                var prof2 = new List<SectionProfile> { profileMiddle, profileEnd };
                var pts2 = new List<Point3d> { pointTaperEnd, endPoint };
                var floors2 = new List<double> { floorTaperEnd, floorEnd };
                var brep2 = CreateLoftedBrepWithLevels(prof2, pts2, floors2, direction, conversionFactor, rotation, alignToCenter);

                var result = new List<Brep> { brep1, brep2 };
                return JoinBreps(result);
            }
            else
            {
                // 両端テーパーなし：中間セクションのみ
                profiles.Add(profileMiddle);
                // No tapers: the middle section alone is lofted from start to end at the two floor
                // levels, and the start and end sections are not used.
                points.Add(startPoint);
                profiles.Add(profileMiddle);
                points.Add(endPoint);

                var floorLevels = new List<double> { startFloorLevel, endFloorLevel };
                return CreateLoftedBrepWithLevels(profiles, points, floorLevels, direction, conversionFactor, rotation, alignToCenter);
            }
        }
        #endregion

        #region 新規部材V2メソッド

        /// <summary>
        /// 二次部材を生成（カタログから）
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="catalog">二次部材カタログ</param>
        /// <param name="startFloorLevel">始点の床レベル</param>
        /// <param name="endFloorLevel">終点の床レベル</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <param name="rotation">回転角度（度）</param>
        /// <returns>二次部材のBrep</returns>
        public static List<Brep> CreateSecondaryBeamFromCatalogV2(Point3d startPoint, Point3d endPoint,
            SecondaryBeamCatalog catalog, double startFloorLevel, double endFloorLevel, double conversionFactor, double rotation = 0, double columnOffsetStart = 0, double columnOffsetEnd = 0)
        {
            // Copies every section, shape, material and taper field into a MainBeamCatalog, so a
            // secondary member follows the main-beam rules exactly, including SRC handling and
            // column offsets.
            var convertedCatalog = new MainBeamCatalog
            {
                Type_ID = catalog.Type_ID,
                Member_Type = catalog.Member_Type,
                Number_Of_Sections = catalog.Number_Of_Sections,

                Section_Profile_S_Start = catalog.Section_Profile_S_Start,
                Section_Profile_S_Middle = catalog.Section_Profile_S_Middle,
                Section_Profile_S_End = catalog.Section_Profile_S_End,

                Section_Profile_RC_Start = catalog.Section_Profile_RC_Start,
                Section_Profile_RC_Middle = catalog.Section_Profile_RC_Middle,
                Section_Profile_RC_End = catalog.Section_Profile_RC_End,

                Section_Profile_W_Start = catalog.Section_Profile_W_Start,
                Section_Profile_W_Middle = catalog.Section_Profile_W_Middle,
                Section_Profile_W_End = catalog.Section_Profile_W_End,

                ShapeType_S = catalog.ShapeType_S,
                ShapeType_RC = catalog.ShapeType_RC,
                ShapeType_W = catalog.ShapeType_W,

                Material_S = catalog.Material_S,
                Material_RC = catalog.Material_RC,
                Material_W = catalog.Material_W,

                Taper_Length_Start = catalog.Taper_Length_Start,
                Taper_Length_End = catalog.Taper_Length_End
            };

            // The converted catalog goes through the two-level main-beam path with all other
            // arguments unchanged.
            return CreateMainBeamFromCatalogV2(startPoint, endPoint, convertedCatalog, startFloorLevel, endFloorLevel, conversionFactor, rotation, columnOffsetStart, columnOffsetEnd);
        }

        /// <summary>
        /// 二次部材を生成（同一レベル版）
        /// </summary>
        public static List<Brep> CreateSecondaryBeamFromCatalogV2(Point3d startPoint, Point3d endPoint,
            SecondaryBeamCatalog catalog, double floorLevel, double conversionFactor, double rotation = 0, double columnOffsetStart = 0, double columnOffsetEnd = 0)
        {
            // Passes floorLevel as both end levels.
            return CreateSecondaryBeamFromCatalogV2(startPoint, endPoint, catalog, floorLevel, floorLevel, conversionFactor, rotation, columnOffsetStart, columnOffsetEnd);
        }

        /// <summary>
        /// ブレースをプロファイルベースで生成
        /// </summary>
        /// <param name="startPoint">始点</param>
        /// <param name="endPoint">終点</param>
        /// <param name="catalog">ブレースカタログ</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <returns>ブレースのBrep</returns>
        public static List<Brep> CreateBraceFromCatalogV2(Point3d startPoint, Point3d endPoint,
            BraceCatalog catalog, double conversionFactor)
        {
            // A null catalog throws ArgumentNullException.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            var breps = new List<Brep>();

            // Braces default to steel (S) when Member_Type is missing, where beams and columns
            // default to RC; the section count defaults to "1".
            string memberType = catalog.Member_Type?.ToUpper() ?? "S";
            string sections = catalog.Number_Of_Sections ?? "1";

            // 部材タイプに応じて処理
            switch (memberType)
            {
                case "S":
                    breps.AddRange(CreateSteelBrace(catalog, startPoint, endPoint, conversionFactor, sections));
                    break;

                case "RC":
                    breps.AddRange(CreateRCBrace(catalog, startPoint, endPoint, conversionFactor, sections));
                    break;

                // SRC braces return the concrete and steel solids separately, in that order, on
                // the same axis.
                case "SRC":
                    breps.AddRange(CreateRCBrace(catalog, startPoint, endPoint, conversionFactor, sections));
                    breps.AddRange(CreateSteelBrace(catalog, startPoint, endPoint, conversionFactor, sections));
                    break;

                case "W":
                    breps.AddRange(CreateWoodBrace(catalog, startPoint, endPoint, conversionFactor, sections));
                    break;

                default:
                    throw new NotSupportedException($"Brace '{catalog.Type_ID}': Member_Type '{catalog.Member_Type}' is not supported");
            }

            return breps;
        }

        /// <summary>
        /// Section count "1" uses the start profile. "2" requires both start and end strings but
        /// still builds a uniform brace from the start profile only. Other counts, or missing
        /// strings, return an empty list.
        /// </summary>
        private static List<Brep> CreateSteelBrace(BraceCatalog catalog, Point3d startPoint, Point3d endPoint,
            double conversionFactor, string numberOfSections)
        {
            var breps = new List<Brep>();

            if (numberOfSections == "1" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }
            else if (numberOfSections == "2" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start) &&
                     !string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }

            return breps;
        }

        /// <summary>
        /// Same rules as the steel helper, reading the RC fields.
        /// </summary>
        private static List<Brep> CreateRCBrace(BraceCatalog catalog, Point3d startPoint, Point3d endPoint,
            double conversionFactor, string numberOfSections)
        {
            var breps = new List<Brep>();

            if (numberOfSections == "1" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }
            else if (numberOfSections == "2" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start) &&
                     !string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }

            return breps;
        }

        /// <summary>
        /// Same rules as the steel helper, reading the timber (W) fields.
        /// </summary>
        private static List<Brep> CreateWoodBrace(BraceCatalog catalog, Point3d startPoint, Point3d endPoint,
            double conversionFactor, string numberOfSections)
        {
            var breps = new List<Brep>();

            if (numberOfSections == "1" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }
            else if (numberOfSections == "2" && !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start) &&
                     !string.IsNullOrWhiteSpace(catalog.Section_Profile_W_End))
            {
                var profile = SectionProfileParser.Parse(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                var brep = CreateBraceFromProfile(profile, startPoint, endPoint, conversionFactor);
                breps.Add(brep);
            }

            return breps;
        }

        /// <summary>
        /// Dispatches to the brace builders with rotation 0, scaling each dimension by
        /// conversionFactor; unsupported shapes throw.
        /// </summary>
        private static Brep CreateBraceFromProfile(SectionProfile profile, Point3d startPoint, Point3d endPoint,
            double conversionFactor)
        {
            switch (profile)
            {
                case BoxSection box:
                    {
                        double width = box.Width * conversionFactor;
                        double depth = box.Depth * conversionFactor;
                        return CreateBrace(startPoint, endPoint, width, depth, 0);
                    }

                case RectSection rect:
                    {
                        double width = rect.Width * conversionFactor;
                        double depth = rect.Depth * conversionFactor;
                        return CreateBrace(startPoint, endPoint, width, depth, 0);
                    }

                case HSection h:
                    {
                        double H = h.Height * conversionFactor;
                        double B = h.FlangeWidth * conversionFactor;
                        double t1 = h.WebThickness * conversionFactor;
                        double t2 = h.FlangeThickness * conversionFactor;
                        return CreateHBrace(startPoint, endPoint, H, B, t1, t2, 0);
                    }

                case PipeSection pipe:
                    {
                        double outerDiameter = pipe.OuterDiameter * conversionFactor;
                        double thickness = pipe.Thickness * conversionFactor;
                        return CreatePipeBrace(startPoint, endPoint, outerDiameter, thickness, 0);
                    }

                case CSection c:
                    {
                        double H = c.Height * conversionFactor;
                        double B = c.FlangeWidth * conversionFactor;
                        double t1 = c.WebThickness * conversionFactor;
                        double t2 = c.FlangeThickness * conversionFactor;
                        return CreateCBrace(startPoint, endPoint, H, B, t1, t2, 0);
                    }

                case LSection l:
                    {
                        double legA = l.LegALength * conversionFactor;
                        double legB = l.LegBLength * conversionFactor;
                        double thickness = l.Thickness * conversionFactor;
                        return CreateLBrace(startPoint, endPoint, legA, legB, thickness, 0);
                    }

                default:
                    throw new NotSupportedException($"ShapeType '{profile.ShapeType}' is not supported for braces");
            }
        }

        /// <summary>
        /// ポストを生成
        /// </summary>
        /// <param name="basePoint">基準点</param>
        /// <param name="catalog">ポストカタログ</param>
        /// <param name="height">ポスト高</param>
        /// <param name="rotation">回転（度）</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <returns>ポストのBrep</returns>
        public static List<Brep> CreatePostFromCatalogV2(Point3d basePoint, PostCatalog catalog,
            double height, double rotation, double conversionFactor)
        {
            // ColumnCatalogに変換して CreateColumnFromCatalog を呼び出し
            var converted = new ColumnCatalog
            {
                Type_ID = catalog.Type_ID,
                Member_Type = catalog.Member_Type,
                Number_Of_Sections = catalog.Number_Of_Sections,
                Section_Profile_S_Start = catalog.Section_Profile_S_Start,
                Section_Profile_RC_Start = catalog.Section_Profile_RC_Start,
                Section_Profile_W_Start = catalog.Section_Profile_W_Start,
                ShapeType_S = catalog.ShapeType_S,
                ShapeType_RC = catalog.ShapeType_RC,
                ShapeType_W = catalog.ShapeType_W,
                Material_S = catalog.Material_S,
                Material_RC = catalog.Material_RC,
                Material_W = catalog.Material_W
            };

            // The post is rebuilt as a ColumnCatalog holding only the start profiles, shape types
            // and materials, then goes through the column path. It therefore gets the same member
            // types, defaults and SRC behaviour as a column.
            return CreateColumnFromCatalog(basePoint, converted, height, rotation, conversionFactor);
        }

        /// <summary>
        /// 耐力壁をカタログベースで生成
        /// </summary>
        /// <param name="startPoint">壁の始点</param>
        /// <param name="endPoint">壁の終点</param>
        /// <param name="catalog">壁カタログ</param>
        /// <param name="baseZ">ベース高さ</param>
        /// <param name="topZ">上端高さ</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <returns>壁のBrep</returns>
        public static Brep CreateWallFromCatalogV2(Point3d startPoint, Point3d endPoint,
            WallCatalog catalog, double baseZ, double topZ, double conversionFactor)
        {
            // A null catalog throws ArgumentNullException.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            // Walls read their thickness from Section_Profile_RC_Start as a plain number; blank
            // text throws ArgumentException naming the Type_ID.
            if (string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                throw new ArgumentException($"Wall '{catalog.Type_ID}': Section_Profile_RC_Start is empty");

            // 壁厚を数値として解釈
            double thickness = double.Parse(catalog.Section_Profile_RC_Start, CultureInfo.InvariantCulture) * conversionFactor;

            // The thickness is parsed with invariant culture and scaled, so "200" with factor 1
            // gives 200, and non-numeric text has already thrown FormatException. The wall builder
            // then rejects a non-positive thickness or a top not above its base with null.
            return CreateWall(startPoint, endPoint, thickness, baseZ, topZ);
        }

        /// <summary>
        /// 床スラブをカタログベースで生成
        /// </summary>
        /// <param name="boundaryPoints">床の境界点</param>
        /// <param name="catalog">スラブカタログ</param>
        /// <param name="level">床レベル</param>
        /// <param name="conversionFactor">変換係数</param>
        /// <returns>床のBrep</returns>
        public static Brep CreateSlabFromCatalogV2(List<Point3d> boundaryPoints,
            SlabCatalog catalog, double level, double conversionFactor)
        {
            // A null catalog throws ArgumentNullException.
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            // Slabs read their thickness from Section_Profile_RC_Start as a plain number; blank
            // text throws ArgumentException naming the Type_ID.
            if (string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                throw new ArgumentException($"Slab '{catalog.Type_ID}': Section_Profile_RC_Start is empty");

            // 床厚を数値として解釈
            double thickness = double.Parse(catalog.Section_Profile_RC_Start, CultureInfo.InvariantCulture) * conversionFactor;

            // The slab builder may append a closing point to boundaryPoints, so the caller's list
            // can grow by one.
            return CreateSlab(boundaryPoints, thickness, level);
        }

        /// <summary>
        /// 杭の配置形式ごとに、中心を原点とするオフセット点群を返す
        /// 1P～9P 形式に対応。
        /// リストの返却順は固定順とする。
        /// 未定義形式の場合は中心1点のみが返される。
        /// </summary>
        public static List<Point3d> GetPileArrangementOffsets(string arrangement, double capWX, double capWY)
        {
            // Returns plan offsets from the cap centre, all at Z 0, in a fixed order for each
            // layout.
            var offsets = new List<Point3d>();

            // A blank layout counts as "1P". The text is trimmed and upper-cased with the
            // invariant culture, so " 4p " means 4P.
            if (string.IsNullOrWhiteSpace(arrangement))
                arrangement = "1P";

            arrangement = arrangement.Trim().ToUpperInvariant();

            switch (arrangement)
            {
                case "1P":
                    // 中央位置
                    offsets.Add(new Point3d(0, 0, 0));
                    break;

                case "2P":
                    // 横 2本配置 - Cap幅の1/4
                    {
                        // Two piles along X, a quarter of the cap width either side: capWX 2000
                        // gives ±500.
                        double dx2 = capWX * 0.25;
                        offsets.Add(new Point3d(-dx2, 0, 0));
                        offsets.Add(new Point3d(dx2, 0, 0));
                    }
                    break;

                case "3P":
                    // 3本配置（三角形） - Cap最小幅の1/4
                    {
                        // Three piles on a circle whose radius is a quarter of the smaller cap
                        // side, 120 degrees apart, with one straight toward −Y; 0.866 and 0.5
                        // approximate √3/2 and 1/2. A 2000 square cap gives (0,−500), (−433,250)
                        // and (433,250).
                        double r = Math.Min(capWX, capWY) * 0.25;
                        offsets.Add(new Point3d(0, -r, 0));
                        offsets.Add(new Point3d(-r * 0.866, r * 0.5, 0));
                        offsets.Add(new Point3d(r * 0.866, r * 0.5, 0));
                    }
                    break;

                case "4P":
                    // 4本配置（2x2） - Cap幅/高さの1/4
                    {
                        // The corners of a rectangle at a quarter of each cap dimension: 2000 by
                        // 1600 gives (±500, ±400), listed bottom-left, bottom-right, top-left,
                        // top-right.
                        double dx4 = capWX * 0.25;
                        double dy4 = capWY * 0.25;
                        offsets.Add(new Point3d(-dx4, -dy4, 0));
                        offsets.Add(new Point3d(dx4, -dy4, 0));
                        offsets.Add(new Point3d(-dx4, dy4, 0));
                        offsets.Add(new Point3d(dx4, dy4, 0));
                    }
                    break;

                case "6P":
                    // 6本配置（3行 x 2列）
                    {
                        // Two columns at ±capWX/4 and three rows at −capWY/3, 0 and +capWY/3,
                        // listed row by row from −Y with left before right. A 2000 by 3000 cap
                        // gives X ±500 and Y −1000, 0 and 1000.
                        double dx6 = capWX * 0.25;
                        double dy6 = capWY / 3.0;
                        for (int j = -1; j <= 1; j++)
                        {
                            for (int i = -1; i <= 1; i += 2)
                            {
                                offsets.Add(new Point3d(i > 0 ? dx6 : -dx6, j * dy6, 0));
                            }
                        }
                    }
                    break;

                case "9P":
                    // 9本配置（3 x 3）格子形
                    {
                        // A 3 by 3 grid whose spacing is a third of each cap size, listed row by
                        // row from −Y and −X; capWX 3000 gives X −1000, 0 and 1000.
                        double dx9 = capWX / 3.0;
                        double dy9 = capWY / 3.0;
                        for (int j = -1; j <= 1; j++)
                        {
                            for (int i = -1; i <= 1; i++)
                            {
                                offsets.Add(new Point3d(i * dx9, j * dy9, 0));
                            }
                        }
                    }
                    break;

                case "5P":
                    // 5本配置（四隅4 + 中心1）
                    {
                        // Four corners at a third of each cap size, then the centre last.
                        double dx5 = capWX / 3.0;
                        double dy5 = capWY / 3.0;
                        offsets.Add(new Point3d(-dx5, -dy5, 0));
                        offsets.Add(new Point3d(dx5, -dy5, 0));
                        offsets.Add(new Point3d(-dx5, dy5, 0));
                        offsets.Add(new Point3d(dx5, dy5, 0));
                        offsets.Add(new Point3d(0, 0, 0)); // 中心
                    }
                    break;

                case "7P":
                    // 7本配置
                    {
                        // Two piles on the bottom row, three across the middle including the
                        // centre, and two on the top row, all at thirds of the cap size.
                        double dx7 = capWX / 3.0;
                        double dy7 = capWY / 3.0;
                        offsets.Add(new Point3d(-dx7, -dy7, 0));
                        offsets.Add(new Point3d(dx7, -dy7, 0));
                        offsets.Add(new Point3d(-dx7, 0, 0));
                        offsets.Add(new Point3d(0, 0, 0));
                        offsets.Add(new Point3d(dx7, 0, 0));
                        offsets.Add(new Point3d(-dx7, dy7, 0));
                        offsets.Add(new Point3d(dx7, dy7, 0));
                    }
                    break;

                case "8P":
                    // 8本配置（4列 x 2行）
                    {
                        // Four X positions at ∓3/8 and ∓1/8 of capWX and two Y positions at
                        // ±capWY/4; for each X the −Y pile comes before the +Y one. A 4000 by 2000
                        // cap gives X −1500, −500, 500 and 1500 and Y ±500.
                        double ddx8 = capWY * 0.25;
                        double[] rowOffsets = new double[] { -capWX * 0.375, -capWX * 0.125, capWX * 0.125, capWX * 0.375 };
                        for (int r = 0; r < rowOffsets.Length; r++)
                        {
                            double roffX = rowOffsets[r];
                            offsets.Add(new Point3d(roffX, -ddx8, 0));
                            offsets.Add(new Point3d(roffX, ddx8, 0));
                        }
                    }
                    break;

                // Any other text, such as 0P, gives the single centre offset.
                default:
                    // 0P や 未定義形式：中心1点
                    offsets.Add(new Point3d(0, 0, 0));
                    break;
            }

            return offsets;
        }
        #endregion
    }
}
