/*
 * Turns one Change record into lightweight preview lines. BuildPreview takes the target object as
 * AfterValue for Add or BeforeValue for Remove; otherwise it looks the object up by InstanceKey in
 * the BuildingData list named by Category. It then builds a grid system from the same data and
 * dispatches on the category string to a per-category builder. Each builder reads the item's
 * fields by reflection through Get and GetDouble, places points with GetIntersection or
 * ParseAreaCode, and takes heights from Levels via GetLevelZ and GetZAbove. Only Curve objects are
 * produced, coloured by change kind, and missing data or an exception ends in an empty list, not a
 * guessed shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using DalviZo.Data;
using Rhino.Geometry;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Change のカテゴリ + InstanceKey から Rhino.Geometry.Curve リストを生成する
    /// バージョンプレビュー用ヘルパ。各カテゴリで Instance_ID / Type_ID を引き、
    /// BuildingData から関連 grid / level / section を解決して軽量な線図形を返す。
    /// 重い Brep / Mesh は作らず、Curve のみで外観を表現する。
    /// </summary>
    public static class DiffPreviewGeometry
    {
        /// <summary>
        /// Selected per change kind by ColorForKind; Modify and any other kind share the orange.
        /// </summary>
        public static readonly Color AddColor    = Color.FromArgb(0, 200, 80);    // Green
        public static readonly Color RemoveColor = Color.FromArgb(180, 0, 200);    // Magenta
        public static readonly Color ModifyColor = Color.FromArgb(255, 165, 0);    // Orange

        /// <summary>
        /// プレビュー用 curve と色を返す。curve をまったく生成できない場合は空リスト。
        /// </summary>
        public static (List<Curve> curves, Color color) BuildPreview(Change change, BuildingData data)
        {
            // The list is returned even on early exits so callers can always iterate it;
            // Color.Empty marks the cases with no target object, while a grid failure still
            // returns the kind colour with no curves.
            var result = new List<Curve>();
            if (change == null || data == null) return (result, Color.Empty);

            // Resolve target item — Add は AfterValue, Remove は BeforeValue、それ以外は InstanceKey で検索。
            object item = ResolveItem(change, data);
            if (item == null) return (result, Color.Empty);

            Color color = ColorForKind(change.Kind);

            // Load grid system once per call.
            MB_GridSystem grid = SafeNewGridSystem(data);
            // Without a grid no coordinates can be placed, so the kind colour comes back with an
            // empty list.
            if (grid == null) return (result, color);

            // Several builders (GeomColumn, GeomBeamMain, GeomBrace, GeomWall) call the grid
            // outside any try of their own, so this catch keeps their exceptions from reaching the
            // caller.
            try
            {
                List<Curve> curves = ComputeGeometry(change.Category, item, data, grid);
                if (curves != null) result.AddRange(curves);
            }
            catch
            {
                // 失敗時は空リスト (Proof-First: 推測値は出さず空欄扱い)。
            }
            return (result, color);
        }

        /// <summary>
        /// For Add and Remove the object carried on the change is used directly; if that value is
        /// null, or for any other kind, the item is looked up in data by key, so a Modify preview
        /// is drawn from whatever data holds for that key.
        /// </summary>
        private static object ResolveItem(Change change, BuildingData data)
        {
            if (change.Kind == ChangeKind.Add && change.AfterValue != null)
                return change.AfterValue;
            if (change.Kind == ChangeKind.Remove && change.BeforeValue != null)
                return change.BeforeValue;
            return FindByInstanceKey(data, change.Category, change.InstanceKey);
        }

        private static object FindByInstanceKey(BuildingData data, string category, string instanceKey)
        {
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(instanceKey)) return null;
            IList list = GetCategoryList(data, category);
            if (list == null) return null;

            // category 名に対応する PK プロパティ名は ID_Rule で確立している規約をコードでエンコード。
            string keyProp = category.StartsWith("Catalog_") ? "Type_ID" : "Instance_ID";
            // Grids and Levels are refused even when a list exists for them, so changes in those
            // categories never resolve to an item by key.
            if (category == "Grids" || category == "Levels") return null; // ID なしカテゴリ。

            // Returns the first match in list order; keys compare ordinally and case-sensitively,
            // and a missing or non-string key property never matches.
            foreach (object it in list)
            {
                if (it == null) continue;
                var p = it.GetType().GetProperty(keyProp);
                object v = p?.GetValue(it);
                if (v is string s && s == instanceKey) return it;
            }
            return null;
        }

        private static IList GetCategoryList(BuildingData data, string category)
        {
            if (string.IsNullOrEmpty(category)) return null;
            // The category string must equal a BuildingData property name exactly and that
            // property must hold an IList; otherwise null comes back and the lookup finds nothing.
            var prop = typeof(BuildingData).GetProperty(category);
            return prop?.GetValue(data) as IList;
        }

        private static List<Curve> ComputeGeometry(string category, object item, BuildingData data, MB_GridSystem grid)
        {
            // Category names compare exactly; an unlisted category returns null, which
            // BuildPreview treats as no curves.
            switch (category)
            {
                case "Layout_Column":
                case "Layout_Post":
                    return GeomColumn(item, data, grid);
                case "Layout_MainBeam":
                    return GeomBeamMain(item, data, grid);
                case "Layout_Brace":
                    return GeomBrace(item, data, grid);
                case "Layout_Wall":
                    return GeomWall(item, data, grid);
                case "Layout_Slab":
                case "Layout_MatFoundation":
                    return GeomSlab(item, data, grid);
                case "Layout_CantileverSlab":
                    return GeomCantileverSlab(item, data, grid);
                case "Layout_CantileverBeam":
                    return GeomCantileverBeam(item, data, grid);
                case "Layout_SecondaryBeam":
                    return GeomSecondaryBeam(item, data, grid);
                case "Layout_TertiaryBeam":
                    return GeomTertiaryBeam(item, data, grid);
                case "Layout_Pile":
                case "Layout_IsolatedFoundation":
                    return GeomFoundationPoint(item, data, grid);
                case "Layout_StripFoundation":
                    return GeomStripFoundation(item, data, grid);
                default:
                    return null;
            }
        }

        private static List<Curve> GeomColumn(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string gi    = Get(item, "Grid_Intersection");
            // Get returns "" for a missing property, so this check covers both absent and empty
            // fields.
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(gi)) return null;

            // Vertical line at the grid intersection from the floor's level to the next level up;
            // a floor at 3500 with the next level at 7000 gives a segment from Z 3500 to Z 7000.
            Point3d pt = grid.GetIntersection(gi);
            double z0 = GetLevelZ(data, floor);
            double z1 = GetZAbove(data, floor);
            var p0 = new Point3d(pt.X, pt.Y, z0);
            var p1 = new Point3d(pt.X, pt.Y, z1);
            return new List<Curve> { new LineCurve(p0, p1) };
        }

        private static List<Curve> GeomBeamMain(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string sg    = Get(item, "Start_Grid");
            string eg    = Get(item, "End_Grid");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(sg) || string.IsNullOrEmpty(eg)) return null;

            // Both ends take the same floor height, giving a horizontal line between the two grid
            // intersections.
            double z = GetLevelZ(data, floor);
            Point3d p0 = grid.GetIntersection(sg);
            p0.Z = z;
            Point3d p1 = grid.GetIntersection(eg);
            p1.Z = z;
            return new List<Curve> { new LineCurve(p0, p1) };
        }

        private static List<Curve> GeomBrace(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string sg    = Get(item, "Start_Grid");
            string eg    = Get(item, "End_Grid");
            string type  = Get(item, "Type") ?? "Single";
            // Only Floor is checked here; the Type string is upper-cased before matching, so "x"
            // and "X" behave alike.
            if (string.IsNullOrEmpty(floor)) return null;

            double z0 = GetLevelZ(data, floor);
            double z1 = GetZAbove(data, floor);
            Point3d a = grid.GetIntersection(sg);
            Point3d b = grid.GetIntersection(eg);

            // In these names the first digit 0 means start grid a and 1 means end grid b; the
            // second digit 0 means the floor level and 1 the level above.
            var p00 = new Point3d(a.X, a.Y, z0);
            var p01 = new Point3d(a.X, a.Y, z1);
            var p10 = new Point3d(b.X, b.Y, z0);
            var p11 = new Point3d(b.X, b.Y, z1);

            var curves = new List<Curve>();
            switch ((type ?? "Single").ToUpperInvariant())
            {
                // X draws both diagonals of the panel, crossing each other.
                case "X":
                    curves.Add(new LineCurve(p00, p11));
                    curves.Add(new LineCurve(p10, p01));
                    break;
                case "V":
                    curves.Add(new LineCurve(p01, p10));
                    curves.Add(new LineCurve(p11, p00));
                    break;
                case "K":
                    curves.Add(new LineCurve(p00, p11));
                    curves.Add(new LineCurve(p10, p11));
                    break;
                case "DOUBLE":
                    curves.Add(new LineCurve(p00, p11));
                    curves.Add(new LineCurve(p11, p00));
                    break;
                // Any unrecognised type, including "Single" and an empty field, draws one diagonal
                // from the lower start corner to the upper end corner.
                default:
                    curves.Add(new LineCurve(p00, p11));
                    break;
            }
            return curves;
        }

        private static List<Curve> GeomWall(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string sg    = Get(item, "Start_Grid");
            string eg    = Get(item, "End_Grid");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(sg) || string.IsNullOrEmpty(eg)) return null;

            double z0 = GetLevelZ(data, floor);
            double z1 = GetZAbove(data, floor);
            Point3d a = grid.GetIntersection(sg);
            Point3d b = grid.GetIntersection(eg);

            // 壁芯上の矩形外周の線図形 (厚みは省略)。
            var p00 = new Point3d(a.X, a.Y, z0);
            var p10 = new Point3d(b.X, b.Y, z0);
            var p11 = new Point3d(b.X, b.Y, z1);
            var p01 = new Point3d(a.X, a.Y, z1);
            var curves = new List<Curve>();
            // The first point is repeated at the end so the polyline closes; the outline lies in
            // the vertical plane through the two grid points.
            curves.Add(new PolylineCurve(new[] { p00, p10, p11, p01, p00 }));
            return curves;
        }

        private static List<Curve> GeomSlab(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor    = Get(item, "Floor");
            string areaCode = Get(item, "Area_Code");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(areaCode)) return null;

            double z = GetLevelZ(data, floor);
            // Offset_Z shifts the outline relative to the level height; a missing or unparsable
            // value adds 0.
            double offsetZ = GetDouble(item, "Offset_Z");
            z += offsetZ;

            try
            {
                // Rectangle3d corners 0 to 3 run consecutively around the rectangle, so joining
                // them in order and back to p0 gives a closed outline with no diagonal.
                Rectangle3d rect = grid.ParseAreaCode(areaCode);
                Point3d p0 = new Point3d(rect.Corner(0).X, rect.Corner(0).Y, z);
                Point3d p1 = new Point3d(rect.Corner(1).X, rect.Corner(1).Y, z);
                Point3d p2 = new Point3d(rect.Corner(2).X, rect.Corner(2).Y, z);
                Point3d p3 = new Point3d(rect.Corner(3).X, rect.Corner(3).Y, z);
                return new List<Curve> { new PolylineCurve(new[] { p0, p1, p2, p3, p0 }) };
            }
            catch { return null; }
        }

        private static List<Curve> GeomCantileverSlab(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor    = Get(item, "Floor");
            string baseGrid = Get(item, "Base_Grid");
            string direction= Get(item, "Direction") ?? "";
            double length   = GetDouble(item, "Length");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(baseGrid)) return null;

            double z = GetLevelZ(data, floor) + GetDouble(item, "Offset_Z");

            try
            {
                // Base_Grid is parsed as an area code, and only the edge from corner 0 to corner 1
                // is kept as the fixed side of the cantilever.
                Rectangle3d rect = grid.ParseAreaCode(baseGrid);
                Point3d p0 = new Point3d(rect.Corner(0).X, rect.Corner(0).Y, z);
                Point3d p1 = new Point3d(rect.Corner(1).X, rect.Corner(1).Y, z);

                // With Length 1500 and "Y-", the far edge is p1 and p0 each shifted by -1500 in Y;
                // an unrecognised direction leaves dx and dy at 0, and the outline collapses onto
                // the base edge.
                double dx = 0, dy = 0;
                switch (direction.ToUpperInvariant())
                {
                    case "X+": dx =  length; break;
                    case "X-": dx = -length; break;
                    case "Y+": dy =  length; break;
                    case "Y-": dy = -length; break;
                }

                Point3d p2 = new Point3d(p1.X + dx, p1.Y + dy, z);
                Point3d p3 = new Point3d(p0.X + dx, p0.Y + dy, z);
                return new List<Curve> { new PolylineCurve(new[] { p0, p1, p2, p3, p0 }) };
            }
            catch { return null; }
        }

        private static List<Curve> GeomCantileverBeam(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor    = Get(item, "Floor");
            string baseGrid = Get(item, "Base_Grid");
            string direction= Get(item, "Direction") ?? "";
            double length   = GetDouble(item, "Length");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(baseGrid)) return null;

            double z = GetLevelZ(data, floor);

            // Base_Grid の最初の '-' より前の部分を交点として解釈
            string gridRef = baseGrid.Contains("-") ? baseGrid.Split('-')[0] : baseGrid;
            // "A/1-B/2" keeps "A/1" from the split and becomes "A-1" here, and that string is then
            // looked up as an intersection.
            gridRef = gridRef.Replace("/", "-");

            try
            {
                // Unlike the cantilever slab, no Offset_Z is added; the line runs from the
                // intersection by Length along Direction and has zero length for an unknown
                // direction.
                Point3d p0 = grid.GetIntersection(gridRef);
                p0.Z = z;

                double dx = 0, dy = 0;
                switch (direction.ToUpperInvariant())
                {
                    case "X+": dx =  length; break;
                    case "X-": dx = -length; break;
                    case "Y+": dy =  length; break;
                    case "Y-": dy = -length; break;
                }
                Point3d p1 = new Point3d(p0.X + dx, p0.Y + dy, z);
                return new List<Curve> { new LineCurve(p0, p1) };
            }
            catch { return null; }
        }

        private static List<Curve> GeomSecondaryBeam(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor    = Get(item, "Floor");
            string areaCode = Get(item, "Area_Code");
            string direction= Get(item, "Direction") ?? "X";
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(areaCode)) return null;

            double z = GetLevelZ(data, floor);

            try
            {
                Rectangle3d rect = grid.ParseAreaCode(areaCode);
                Point3d p0 = rect.Corner(0);
                Point3d p1 = rect.Corner(2);
                // Direction compares case-insensitively with "X"; anything else, including an
                // empty field, gives the Y-parallel line, because Get never returns null.
                bool isX = direction.Equals("X", StringComparison.OrdinalIgnoreCase);
                // Corners (0,0) and (6000,4000) with "X" give a line from (0,2000) to (6000,2000)
                // at level height.
                double midX = (p0.X + p1.X) / 2;
                double midY = (p0.Y + p1.Y) / 2;

                Point3d sp, ep;
                if (isX)
                {
                    sp = new Point3d(p0.X, midY, z);
                    ep = new Point3d(p1.X, midY, z);
                }
                else
                {
                    sp = new Point3d(midX, p0.Y, z);
                    ep = new Point3d(midX, p1.Y, z);
                }
                return new List<Curve> { new LineCurve(sp, ep) };
            }
            catch { return null; }
        }

        private static List<Curve> GeomTertiaryBeam(object item, BuildingData data, MB_GridSystem grid)
        {
            string parentAreaCode = Get(item, "Parent_Area_Code");
            string direction      = Get(item, "Direction") ?? "Y";
            string floor          = Get(item, "Floor");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(parentAreaCode)) return null;

            double z = GetLevelZ(data, floor);

            try
            {
                // Same midline construction as GeomSecondaryBeam, but taken from Parent_Area_Code
                // and defaulting to the Y-parallel line.
                Rectangle3d rect = grid.ParseAreaCode(parentAreaCode);
                Point3d p0 = rect.Corner(0);
                Point3d p1 = rect.Corner(2);
                bool isX = direction.Equals("X", StringComparison.OrdinalIgnoreCase);
                double midX = (p0.X + p1.X) / 2;
                double midY = (p0.Y + p1.Y) / 2;

                Point3d sp, ep;
                if (isX)
                {
                    sp = new Point3d(p0.X, midY, z);
                    ep = new Point3d(p1.X, midY, z);
                }
                else
                {
                    sp = new Point3d(midX, p0.Y, z);
                    ep = new Point3d(midX, p1.Y, z);
                }
                return new List<Curve> { new LineCurve(sp, ep) };
            }
            catch { return null; }
        }

        private static List<Curve> GeomFoundationPoint(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string gi    = Get(item, "Grid_Intersection");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(gi)) return null;

            double z = GetLevelZ(data, floor);
            try
            {
                Point3d pt = grid.GetIntersection(gi);
                pt.Z = z;
                // 杭・独立基礎を十字マークで簡易表示。
                double s = 500;
                return new List<Curve>
                {
                    new LineCurve(new Point3d(pt.X - s, pt.Y, pt.Z), new Point3d(pt.X + s, pt.Y, pt.Z)),
                    new LineCurve(new Point3d(pt.X, pt.Y - s, pt.Z), new Point3d(pt.X, pt.Y + s, pt.Z)),
                };
            }
            catch { return null; }
        }

        private static List<Curve> GeomStripFoundation(object item, BuildingData data, MB_GridSystem grid)
        {
            string floor = Get(item, "Floor");
            string sg    = Get(item, "Start_Grid");
            string eg    = Get(item, "End_Grid");
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(sg) || string.IsNullOrEmpty(eg)) return null;

            double z = GetLevelZ(data, floor);
            try
            {
                // Same line as GeomBeamMain, but the grid lookups sit inside a try, so a bad grid
                // reference returns null here instead of escaping.
                Point3d p0 = grid.GetIntersection(sg); p0.Z = z;
                Point3d p1 = grid.GetIntersection(eg); p1.Z = z;
                return new List<Curve> { new LineCurve(p0, p1) };
            }
            catch { return null; }
        }

        // === Helpers ===

        private static Color ColorForKind(ChangeKind kind)
        {
            // Any kind beyond the three named values falls back to the Modify colour.
            switch (kind)
            {
                case ChangeKind.Add:    return AddColor;
                case ChangeKind.Remove: return RemoveColor;
                case ChangeKind.Modify: return ModifyColor;
                default:                return ModifyColor;
            }
        }

        private static MB_GridSystem SafeNewGridSystem(BuildingData data)
        {
            // A constructor failure becomes null so BuildPreview can return without throwing.
            try { return new MB_GridSystem(data); }
            catch { return null; }
        }

        private static double GetLevelZ(BuildingData data, string floorName)
        {
            // A missing level list, an empty name or an unknown name all give 0, the same as a
            // real level at 0; with duplicate names the first in list order wins.
            if (data.Levels == null || string.IsNullOrEmpty(floorName)) return 0.0;
            var lv = data.Levels.FirstOrDefault(l => string.Equals(l?.Name, floorName, StringComparison.Ordinal));
            return lv?.Distance ?? 0.0;
        }

        private static double GetZAbove(BuildingData data, string floorName)
        {
            if (data.Levels == null || string.IsNullOrEmpty(floorName)) return 0.0;
            // Levels are sorted by Distance rather than kept in list order, so "next level up"
            // means the next greater height.
            var ordered = data.Levels
                              .Where(l => !string.IsNullOrEmpty(l?.Name))
                              .OrderBy(l => l.Distance)
                              .ToList();
            int idx = ordered.FindIndex(l => string.Equals(l.Name, floorName, StringComparison.Ordinal));
            if (idx < 0) return 0.0;
            // With levels at 0, 3500 and 7000, where the top one has Height 3000, floor 3500 gives
            // 7000, and the top floor gives 7000 + 3000 = 10000.
            if (idx + 1 < ordered.Count) return ordered[idx + 1].Distance;
            var last = ordered[idx];
            return last.Distance + last.Height;
        }

        private static string Get(object o, string propName)
        {
            // Returns "" rather than null for a null object, a missing property or a null value,
            // which is why callers test with IsNullOrEmpty.
            if (o == null) return "";
            var p = o.GetType().GetProperty(propName);
            return p?.GetValue(o)?.ToString() ?? "";
        }

        private static double GetDouble(object o, string propName)
        {
            if (o == null) return 0.0;
            var p = o.GetType().GetProperty(propName);
            object v = p?.GetValue(o);
            if (v == null) return 0.0;
            if (v is double d) return d;
            if (v is float f) return f;
            if (v is int i) return i;
            // Any other type is parsed from its string form using the current culture; "12.5"
            // gives 12.5 and unparsable text gives 0.
            if (double.TryParse(v.ToString(), out var parsed)) return parsed;
            return 0.0;
        }
    }
}
