/*
 * Checks a building's layout lists against its own grids, levels and type catalogs, and collects
 * errors and warnings rather than throwing. Validate clears the shared issue list and rebuilds
 * case-insensitive sets of X grid labels, Y grid labels and floor names. It then runs one check
 * per member category, and each check adds issues through AddError or AddWarning. Cross-floor
 * checks follow, looking for main beams around secondary-beam areas, slabs that duplicate
 * secondary-beam areas, and floors that have beams but no columns. Validate must run before Issues
 * holds anything, because the sets and the list are filled only during a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// 配置検証エンジン: Layout_* のリストを走査し、不正な部材を検出する。
    /// </summary>
    public class LayoutValidationEngine
    {
        /// <summary>
        /// Source of all grids, levels, catalogs and layouts. When it is null, Validate returns an
        /// empty list and runs no check.
        /// </summary>
        private readonly BuildingData _data;

        /// <summary>検出された問題の一覧</summary>
        private readonly List<ValidationIssue> _issues = new();
        /// <summary>
        /// Exposes the same list instance that Validate returns, so a later run clears and refills
        /// what an earlier caller is holding.
        /// </summary>
        public IReadOnlyList<ValidationIssue> Issues => _issues;

        // ── 前計算した有効セット（実行ごとに再構築）──
        private HashSet<string> _validXGrids;
        private HashSet<string> _validYGrids;
        private HashSet<string> _validFloors;
        /// <summary>
        /// Built inline because BuildValidSets clears and refills it on every run instead of
        /// replacing it. It gathers Type_IDs from seven catalogs without case sensitivity, while
        /// the per-category checks below match each member against its own catalog with exact
        /// equality.
        /// </summary>
        private HashSet<string> _validTypeIds = new(StringComparer.OrdinalIgnoreCase);

        public LayoutValidationEngine(BuildingData data)
        {
            _data = data;
        }

        // ─────────────────────────────────────────────────────────────
        // メイン検証: 全部材カテゴリを走査
        // ─────────────────────────────────────────────────────────────
        public List<ValidationIssue> Validate()
        {
            // Clearing first keeps issues from a previous run out of the result; with null data
            // the empty list is returned at once.
            _issues.Clear();
            if (_data == null) return _issues;

            // Must run before the category checks, which look up floors and grid labels in these
            // sets; a run over edited data therefore sees current labels.
            BuildValidSets();

            // Structural errors come first in the list, followed by per-category issues in this
            // fixed order, so the order of issues follows the order of these calls.
            ValidateGridsAndLevels();
            ValidateColumns();
            ValidateMainBeams();
            ValidateSecondaryBeams();
            ValidateWalls();
            ValidateSlabs();
            ValidateBraces();
            ValidatePosts();
            ValidateCantileverBeams();
            ValidateCantileverSlabs();

            // フロア横断チェック
            ValidateSecondaryBeamAreaSupport();
            ValidateSlabSecondaryBeamCorrespondence();
            // Depends on _validFloors from BuildValidSets to skip floors already reported as
            // nonexistent by the category checks.
            ValidateFloorsWithBeamsButNoColumns();

            return _issues;
        }

        // ─────────────────────────────────────────────────────────────
        // 0. 有効セットの構築
        // ─────────────────────────────────────────────────────────────
        private void BuildValidSets()
        {
            // Only grids whose Axis is "X" in any case count, and their Labels go into a
            // case-insensitive set, so "x1" and "X1" are the same grid. A null Grids list gives an
            // empty set, and every X label then fails the existence checks.
            _validXGrids = new HashSet<string>(
                _data.Grids?.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                    .Select(g => g.Label) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            _validYGrids = new HashSet<string>(
                _data.Grids?.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    .Select(g => g.Label) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Each level adds both its Name and its Label when non-empty, so a layout may name a
            // floor in either form. For example, a level with Name "2F" and Label "L2" makes both
            // "2F" and "L2" valid.
            _validFloors = new HashSet<string>(
                _data.Levels?.SelectMany(l => new[] { l.Name, l.Label }.Where(s => !string.IsNullOrEmpty(s)))
                    ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Cleared rather than reallocated; without this, IDs from catalogs of a previous run
            // would persist.
            _validTypeIds.Clear();
            AddTypeIds(_data.Catalog_Column);
            AddTypeIds(_data.Catalog_MainBeam);
            AddTypeIds(_data.Catalog_SecondaryBeam);
            AddTypeIds(_data.Catalog_Wall);
            AddTypeIds(_data.Catalog_Slab);
            AddTypeIds(_data.Catalog_Brace);
            AddTypeIds(_data.Catalog_Post);
        }

        /// <summary>
        /// Adds each non-empty Type_ID of a catalog to _validTypeIds. A null catalog adds nothing,
        /// and repeated IDs collapse in the set.
        /// </summary>
        private void AddTypeIds<T>(List<T> catalog) where T : ICatalog
        {
            if (catalog == null) return;
            foreach (var item in catalog)
                if (!string.IsNullOrEmpty(item.Type_ID))
                    _validTypeIds.Add(item.Type_ID);
        }

        // ─────────────────────────────────────────────────────────────
        // 1. 柱
        // ─────────────────────────────────────────────────────────────
        private void ValidateColumns()
        {
            if (_data.Grids == null) BuildValidSets();
            else if (_validXGrids == null) BuildValidSets();

            var columns = _data.Layout_Column;
            if (columns == null || columns.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Void members are still checked for floor, grid and Type_ID. An empty Type_ID gives a
            // warning, and an unknown one gives an error only when Catalog_Column is non-null,
            // because a null catalog makes the ?.Any comparison null rather than false.
            foreach (var col in columns)
            {
                // The key identifies the member in messages and in the duplicate check, e.g.
                // "2F/X1-Y2".
                string key = $"{col.Floor}/{col.Grid_Intersection}";

                // Only non-void members claim a key. Any number of void members may share a
                // position, and a void member never makes a later real one look duplicated.
                if (!col.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("Column", key, $"部材が重複しています: {key}");
                }

                // An empty Floor skips this check and gives no issue here.
                if (!string.IsNullOrEmpty(col.Floor) && !_validFloors.Contains(col.Floor))
                    AddError("Column", key, $"存在しないフロア: '{col.Floor}'");

                // グリッド交点: X{n}-Y{n} 形式
                if (!TryValidateIntersection(col.Grid_Intersection,
                        out string xLabel, out string yLabel))
                {
                    AddError("Column", key, $"無効なグリッド交点: '{col.Grid_Intersection}'");
                }
                else
                {
                    // Existence is tested only after the address parses; the parsed labels keep
                    // the input's case, and the sets ignore case.
                    if (!_validXGrids.Contains(xLabel))
                        AddError("Column", key, $"存在しないXグリッド: '{xLabel}'");
                    if (!_validYGrids.Contains(yLabel))
                        AddError("Column", key, $"存在しないYグリッド: '{yLabel}'");
                }

                // Type_ID
                if (string.IsNullOrEmpty(col.Type_ID))
                    AddWarning("Column", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Column?.Any(c => c.Type_ID == col.Type_ID) == false)
                    AddError("Column", key, $"存在しない Type ID: '{col.Type_ID}'");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 2. 主梁
        // ─────────────────────────────────────────────────────────────
        private void ValidateMainBeams()
        {
            if (_validXGrids == null) BuildValidSets();

            var beams = _data.Layout_MainBeam;
            if (beams == null || beams.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var beam in beams)
            {
                // Key format "Floor/Start→End"; the same two grids entered in reverse order form a
                // different key and are not reported as a duplicate.
                string key = $"{beam.Floor}/{beam.Start_Grid}→{beam.End_Grid}";

                if (!beam.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("MainBeam", key, $"部材が重複しています: {key}");
                }

                if (!string.IsNullOrEmpty(beam.Floor) && !_validFloors.Contains(beam.Floor))
                    AddError("MainBeam", key, $"存在しないフロア: '{beam.Floor}'");

                // Start_Grid / End_Grid の形式とグリッド存在チェック
                ValidateGridAddress("MainBeam", key, beam.Start_Grid, "Start_Grid");
                // Each end reports its own format or existence errors, tagged with the field name,
                // so a beam can add up to four grid errors.
                ValidateGridAddress("MainBeam", key, beam.End_Grid, "End_Grid");

                // Type_ID
                if (string.IsNullOrEmpty(beam.Type_ID))
                    AddWarning("MainBeam", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_MainBeam?.Any(c => c.Type_ID == beam.Type_ID) == false)
                    AddError("MainBeam", key, $"存在しない Type ID: '{beam.Type_ID}'");

                // 下階の柱接続チェック
                if (!beam.Is_Void)
                {
                    // The floor below comes from the level order by Distance. On the lowest level,
                    // or an unknown floor, it is null and the column check is skipped.
                    string lowerFloor = GetLowerFloor(beam.Floor);
                    if (!string.IsNullOrEmpty(lowerFloor))
                    {
                        // Matching is done on the raw address strings without case, so a column at
                        // "x1-y1" supports a beam end written "X1-Y1".
                        bool startOk = IsColumnAt(lowerFloor, beam.Start_Grid);
                        bool endOk = IsColumnAt(lowerFloor, beam.End_Grid);
                        // Both ends missing gives one warning that the member may be floating. One
                        // end missing gives a separate, milder warning, and no warning appears
                        // when both ends are supported.
                        if (!startOk && !endOk)
                            AddWarning("MainBeam", key, $"両端の下階 ({lowerFloor}) に柱がありません（浮き部材の可能性）: {key}");
                        else if (!startOk || !endOk)
                            AddWarning("MainBeam", key, $"片端の下階 ({lowerFloor}) に柱がありません: {key}");
                    }
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 3. 小梁
        // ─────────────────────────────────────────────────────────────
        private void ValidateSecondaryBeams()
        {
            if (_validXGrids == null) BuildValidSets();

            var beams = _data.Layout_SecondaryBeam;
            if (beams == null || beams.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var beam in beams)
            {
                // The Type_ID lives on the Spans, and a beam passes when at least one span has a
                // non-empty one. Secondary beams get no catalog lookup and no column check here;
                // their supporting main beams are checked later in
                // ValidateSecondaryBeamAreaSupport.
                string key = $"{beam.Floor}/{beam.Area_Code}";

                if (!beam.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("SecondaryBeam", key, $"部材が重複しています: {key}");
                }

                // Area_Code checks in ValidateAreaCode report an empty code, a bad format and
                // unknown grids separately.
                if (!string.IsNullOrEmpty(beam.Floor) && !_validFloors.Contains(beam.Floor))
                    AddError("SecondaryBeam", key, $"存在しないフロア: '{beam.Floor}'");

                // Area_Code 形式
                ValidateAreaCode("SecondaryBeam", key, beam.Area_Code);

                // Type_ID（Spans 内）
                if (beam.Spans == null || !beam.Spans.Any(s => !string.IsNullOrEmpty(s.Type_ID)))
                    AddWarning("SecondaryBeam", key, $"Type ID 未設定: {key}");

                // Division
                if (beam.Division <= 0)
                    AddWarning("SecondaryBeam", key, $"Division が 0 以下: {key}");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 4. 壁
        // ─────────────────────────────────────────────────────────────
        private void ValidateWalls()
        {
            if (_validXGrids == null) BuildValidSets();

            var walls = _data.Layout_Wall;
            if (walls == null || walls.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var wall in walls)
            {
                // Walls follow the main-beam rules for key, duplicates, floor, grid addresses and
                // Type_ID against Catalog_Wall, but with no column check.
                string key = $"{wall.Floor}/{wall.Start_Grid}→{wall.End_Grid}";

                if (!wall.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("Wall", key, $"部材が重複しています: {key}");
                }

                if (!string.IsNullOrEmpty(wall.Floor) && !_validFloors.Contains(wall.Floor))
                    AddError("Wall", key, $"存在しないフロア: '{wall.Floor}'");

                ValidateGridAddress("Wall", key, wall.Start_Grid, "Start_Grid");
                ValidateGridAddress("Wall", key, wall.End_Grid, "End_Grid");

                if (string.IsNullOrEmpty(wall.Type_ID))
                    AddWarning("Wall", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Wall?.Any(c => c.Type_ID == wall.Type_ID) == false)
                    AddError("Wall", key, $"存在しない Type ID: '{wall.Type_ID}'");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 5. スラブ
        // ─────────────────────────────────────────────────────────────
        private void ValidateSlabs()
        {
            if (_validXGrids == null) BuildValidSets();

            var slabs = _data.Layout_Slab;
            if (slabs == null || slabs.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var slab in slabs)
            {
                // Slab key matches the secondary-beam key format, which lets
                // ValidateSlabSecondaryBeamCorrespondence compare the two lists by Floor and
                // Area_Code.
                string key = $"{slab.Floor}/{slab.Area_Code}";

                if (!slab.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("Slab", key, $"部材が重複しています: {key}");
                }

                if (!string.IsNullOrEmpty(slab.Floor) && !_validFloors.Contains(slab.Floor))
                    AddError("Slab", key, $"存在しないフロア: '{slab.Floor}'");

                ValidateAreaCode("Slab", key, slab.Area_Code);

                if (string.IsNullOrEmpty(slab.Type_ID))
                    AddWarning("Slab", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Slab?.Any(c => c.Type_ID == slab.Type_ID) == false)
                    AddError("Slab", key, $"存在しない Type ID: '{slab.Type_ID}'");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 6. ブレース
        // ─────────────────────────────────────────────────────────────
        private void ValidateBraces()
        {
            if (_validXGrids == null) BuildValidSets();

            var braces = _data.Layout_Brace;
            if (braces == null || braces.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var brace in braces)
            {
                // The ↗ separator sets brace keys apart from beam and wall keys in messages;
                // duplicates are still judged only within this list.
                string key = $"{brace.Floor}/{brace.Start_Grid}↗{brace.End_Grid}";

                if (!brace.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("Brace", key, $"部材が重複しています: {key}");
                }

                if (!string.IsNullOrEmpty(brace.Floor) && !_validFloors.Contains(brace.Floor))
                    AddError("Brace", key, $"存在しないフロア: '{brace.Floor}'");

                ValidateGridAddress("Brace", key, brace.Start_Grid, "Start_Grid");
                ValidateGridAddress("Brace", key, brace.End_Grid, "End_Grid");

                if (string.IsNullOrEmpty(brace.Type_ID))
                    AddWarning("Brace", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Brace?.Any(c => c.Type_ID == brace.Type_ID) == false)
                    AddError("Brace", key, $"存在しない Type ID: '{brace.Type_ID}'");

                // This warning depends only on LayoutBraceHelper.IsSupported returning false for
                // the brace's Type. The message lists the accepted names for the user.
                if (!LayoutBraceHelper.IsSupported(brace.Type))
                    AddWarning("Brace", key, $"無効なブレース形式: '{brace.Type}' (Single / Double / X / Cross)");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 7. 間柱
        // ─────────────────────────────────────────────────────────────
        private void ValidatePosts()
        {
            if (_validXGrids == null) BuildValidSets();

            var posts = _data.Layout_Post;
            if (posts == null || posts.Count == 0) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var post in posts)
            {
                // Posts use the column rules for key, duplicates, floor, intersection and
                // existence, but take their Type_ID from Catalog_Post.
                string key = $"{post.Floor}/{post.Grid_Intersection}";

                if (!post.Is_Void)
                {
                    if (!seen.Add(key))
                        AddError("Post", key, $"部材が重複しています: {key}");
                }

                if (!string.IsNullOrEmpty(post.Floor) && !_validFloors.Contains(post.Floor))
                    AddError("Post", key, $"存在しないフロア: '{post.Floor}'");

                // A failed parse leaves the out labels null, so the existence tests run only in
                // the else branch.
                if (!TryValidateIntersection(post.Grid_Intersection, out string xLabel, out string yLabel))
                {
                    AddError("Post", key, $"無効なグリッド交点: '{post.Grid_Intersection}'");
                }
                else
                {
                    if (!_validXGrids.Contains(xLabel))
                        AddError("Post", key, $"存在しないXグリッド: '{xLabel}'");
                    if (!_validYGrids.Contains(yLabel))
                        AddError("Post", key, $"存在しないYグリッド: '{yLabel}'");
                }

                if (string.IsNullOrEmpty(post.Type_ID))
                    AddWarning("Post", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Post?.Any(c => c.Type_ID == post.Type_ID) == false)
                    AddError("Post", key, $"存在しない Type ID: '{post.Type_ID}'");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 8. 片持ち梁 (Cantilever Beam)
        // ─────────────────────────────────────────────────────────────
        private void ValidateCantileverBeams()
        {
            if (_validXGrids == null) BuildValidSets();

            var list = _data.Layout_CantileverBeam;
            if (list == null || list.Count == 0) return;

            foreach (var cb in list)
            {
                // Cantilever beams get no duplicate check. Type must be exactly "Beam" or
                // "BeamNose" (case-sensitive), and only "Beam" needs a positive Length. Type_ID is
                // looked up in the secondary-beam catalog, and the column test uses the same
                // floor, not the floor below, and runs only when Base_Grid parses as an
                // intersection.
                string key = $"{cb.Floor}/{cb.Base_Grid}({cb.Type},{cb.Direction})";

                if (!string.IsNullOrEmpty(cb.Floor) && !_validFloors.Contains(cb.Floor))
                    AddError("CantileverBeam", key, $"存在しないフロア: '{cb.Floor}'");

                // Type チェック
                if (cb.Type != "Beam" && cb.Type != "BeamNose")
                    AddError("CantileverBeam", key, $"無効な Type: '{cb.Type}' (Beam/BeamNose)");

                // Direction チェック
                if (!IsValidDirection(cb.Direction))
                    AddError("CantileverBeam", key, $"無効な Direction: '{cb.Direction}' (X+/X-/Y+/Y- のいずれかが必要)");

                // Length チェック（Beam の場合は長さ必須）
                if (cb.Type == "Beam" && cb.Length <= 0)
                    AddWarning("CantileverBeam", key, $"Length が 0 以下: {key}");

                // Type_ID チェック（SecondaryBeam カタログを参照）
                if (string.IsNullOrEmpty(cb.Type_ID))
                    AddWarning("CantileverBeam", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_SecondaryBeam?.Any(c => c.Type_ID == cb.Type_ID) == false)
                    AddError("CantileverBeam", key, $"存在しない Type ID: '{cb.Type_ID}'");

                // 基点グリッドの柱接続チェック（Beam のみ）
                if (cb.Type == "Beam" && !cb.Is_Void && TryValidateIntersection(cb.Base_Grid, out _, out _)
                    && !IsColumnAt(cb.Floor, cb.Base_Grid))
                    AddWarning("CantileverBeam", key, $"基点に柱がありません: {cb.Base_Grid}");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 9. 片持ちスラブ (Cantilever Slab)
        // ─────────────────────────────────────────────────────────────
        private void ValidateCantileverSlabs()
        {
            if (_validXGrids == null) BuildValidSets();

            var list = _data.Layout_CantileverSlab;
            if (list == null || list.Count == 0) return;

            foreach (var cs in list)
            {
                // Base_Grid of a cantilever slab is an area code, not an intersection, and no
                // format or existence check runs on it here. A malformed value shows up only as
                // the supporting-beam warning below.
                string key = $"{cs.Floor}/{cs.Base_Grid}({cs.Direction})";

                if (!string.IsNullOrEmpty(cs.Floor) && !_validFloors.Contains(cs.Floor))
                    AddError("CantileverSlab", key, $"存在しないフロア: '{cs.Floor}'");

                if (!IsValidDirection(cs.Direction))
                    AddError("CantileverSlab", key, $"無効な Direction: '{cs.Direction}' (X+/X-/Y+/Y- のいずれかが必要)");

                // Unlike cantilever beams, every cantilever slab needs a positive Length, whatever
                // its other fields are.
                if (cs.Length <= 0)
                    AddWarning("CantileverSlab", key, $"Length が 0 以下: {key}");

                // The Type_ID is looked up in the slab catalog; with a null Catalog_Slab no error
                // is raised.
                if (string.IsNullOrEmpty(cs.Type_ID))
                    AddWarning("CantileverSlab", key, $"Type ID 未設定: {key}");
                else if (_data.Catalog_Slab?.Any(c => c.Type_ID == cs.Type_ID) == false)
                    AddError("CantileverSlab", key, $"存在しない Type ID: '{cs.Type_ID}'");

                // 支持大梁の存在チェック
                if (!cs.Is_Void && !HasSupportingBeamForCantileverSlab(cs))
                    AddWarning("CantileverSlab", key, $"支持大梁がありません: {key}");
            }
        }

        /// <summary>
        /// Parses an intersection such as " x3-Y12 " into "x3" and "Y12" after trimming. Both parts
        /// need at least one digit and a single hyphen between them; anything else, including null
        /// or "X1Y1", returns false with null labels.
        /// </summary>
        private bool TryValidateIntersection(string address, out string xLabel, out string yLabel)
        {
            xLabel = yLabel = null;
            if (string.IsNullOrEmpty(address)) return false;
            var m = Regex.Match(address.Trim(), @"^(X\d+)-(Y\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            xLabel = m.Groups[1].Value;
            yLabel = m.Groups[2].Value;
            return true;
        }

        /// <summary>
        /// Reports one format error and stops, or reports each missing label, so a bad address
        /// never adds existence errors on top.
        /// </summary>
        private void ValidateGridAddress(string category, string key, string address, string fieldName)
        {
            if (!TryValidateIntersection(address, out string xLabel, out string yLabel))
            {
                AddError(category, key, $"無効なグリッド交点 ({fieldName}): '{address}'");
                return;
            }
            if (!_validXGrids.Contains(xLabel))
                AddError(category, key, $"存在しないXグリッド ({fieldName}): '{xLabel}'");
            if (!_validYGrids.Contains(yLabel))
                AddError(category, key, $"存在しないYグリッド ({fieldName}): '{yLabel}'");
        }

        /// <summary>
        /// Checks an area code made of two corner intersections, such as "X1Y1-X3Y2", whose four
        /// labels are X1, Y1, X3 and Y2.
        /// </summary>
        private void ValidateAreaCode(string category, string key, string areaCode)
        {
            if (string.IsNullOrEmpty(areaCode))
            {
                AddError(category, key, "Area_Code が空です");
                return;
            }

            // No hyphen sits inside a corner and one sits between the corners; "X1-Y1-X3-Y2" fails
            // and gives a single format error.
            var m = Regex.Match(areaCode.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                AddError(category, key, $"無効なエリアコード: '{areaCode}'");
                return;
            }

            // Both X labels are tested on their own, so a code repeating an unknown label, as in
            // "X9Y1-X9Y2", reports it twice.
            foreach (var x in new[] { m.Groups[1].Value, m.Groups[3].Value })
                if (!_validXGrids.Contains(x))
                    AddError(category, key, $"存在しないXグリッド: '{x}'");

            foreach (var y in new[] { m.Groups[2].Value, m.Groups[4].Value })
                if (!_validYGrids.Contains(y))
                    AddError(category, key, $"存在しないYグリッド: '{y}'");
        }

        /// <summary>
        /// True when a non-void column sits on the floor at exactly this address, compared without
        /// case. An empty floor or address, or no column list, gives false.
        /// </summary>
        private bool IsColumnAt(string floor, string gridIntersection)
        {
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(gridIntersection)) return false;
            var columns = _data.Layout_Column;
            if (columns == null) return false;
            return columns.Any(c =>
                !c.Is_Void &&
                string.Equals(c.Floor, floor, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Grid_Intersection, gridIntersection, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the name of the level just below the given floor, ordering levels by Distance
        /// ascending. Levels with neither Name nor Label are ignored. For example, with 1F at 0, 2F
        /// at 3500 and 3F at 7000, "3F" gives "2F", while "1F" or an unknown name gives null.
        /// </summary>
        private string GetLowerFloor(string floor)
        {
            if (string.IsNullOrEmpty(floor)) return null;
            var levels = _data.Levels?
                .Where(l => !string.IsNullOrEmpty(l.Name ?? l.Label))
                .OrderBy(l => l.Distance)
                .ToList();
            if (levels == null) return null;
            var levelNames = levels.Select(l => l.Name ?? l.Label).ToList();
            int idx = levelNames.FindIndex(f => f.Equals(floor, StringComparison.OrdinalIgnoreCase));
            // A floor written as a level's Label, where its Name differs, is found by Label, and
            // the floor below is then given by its Label too.
            if (idx < 0)
            {
                levelNames = levels.Select(l => l.Label ?? l.Name).ToList();
                idx = levelNames.FindIndex(f => f.Equals(floor, StringComparison.OrdinalIgnoreCase));
            }
            // An index of 0 means the lowest level, and -1 means no match; both give null, so
            // callers skip the lower-floor test.
            return idx > 0 ? levelNames[idx - 1] : null;
        }

        /// <summary>
        /// True when a non-void main beam on the slab's floor runs along any one of the four edges
        /// of the Base_Grid area, in either direction. For "X1Y1-X2Y2" the edges are X1-Y1↔X2-Y1,
        /// X1-Y2↔X2-Y2, X1-Y1↔X1-Y2 and X2-Y1↔X2-Y2.
        /// </summary>
        private bool HasSupportingBeamForCantileverSlab(LayoutCantileverSlab cs)
        {
            // Base_Grid は X1Y1-X2Y2 形式
            var m = Regex.Match(cs.Base_Grid?.Trim() ?? "", @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            // A Base_Grid that is not an area code counts as unsupported and leads to the warning
            // in ValidateCantileverSlabs.
            if (!m.Success) return false;

            string x1 = m.Groups[1].Value, y1 = m.Groups[2].Value;
            string x2 = m.Groups[3].Value, y2 = m.Groups[4].Value;

            // 外周4辺のいずれかに主梁がある
            var beams = _data.Layout_MainBeam?
                .Where(b => !b.Is_Void && string.Equals(b.Floor, cs.Floor, StringComparison.OrdinalIgnoreCase))
                ?? Enumerable.Empty<LayoutMainBeam>();

            // Edges are compared with the == operator, which is case-sensitive and ordinal, and
            // floor matching ignores case; only one supported edge is needed.
            return beams.Any(b =>
                (b.Start_Grid == $"{x1}-{y1}" && b.End_Grid == $"{x2}-{y1}") ||
                (b.Start_Grid == $"{x2}-{y1}" && b.End_Grid == $"{x1}-{y1}") ||
                (b.Start_Grid == $"{x1}-{y2}" && b.End_Grid == $"{x2}-{y2}") ||
                (b.Start_Grid == $"{x2}-{y2}" && b.End_Grid == $"{x1}-{y2}") ||
                (b.Start_Grid == $"{x1}-{y1}" && b.End_Grid == $"{x1}-{y2}") ||
                (b.Start_Grid == $"{x1}-{y2}" && b.End_Grid == $"{x1}-{y1}") ||
                (b.Start_Grid == $"{x2}-{y1}" && b.End_Grid == $"{x2}-{y2}") ||
                (b.Start_Grid == $"{x2}-{y2}" && b.End_Grid == $"{x2}-{y1}"));
        }

        /// <summary>
        /// Accepts exactly the four axis directions, ignoring case; null or empty is rejected
        /// before the lookup.
        /// </summary>
        private static bool IsValidDirection(string direction)
            => !string.IsNullOrEmpty(direction) && _validDirections.Contains(direction);

        /// <summary>
        /// Shared by all instances; the static initializer has finished before any call to
        /// IsValidDirection can read it.
        /// </summary>
        private static readonly HashSet<string> _validDirections =
            new(StringComparer.OrdinalIgnoreCase) { "X+", "X-", "Y+", "Y-" };

        /// <summary>
        /// Each issue records the category and member key, so callers can group or locate reports;
        /// issues are appended in the order checks run.
        /// </summary>
        private void AddError(string cat, string key, string msg)
            => _issues.Add(new ValidationIssue(Severity.Error, cat, key, msg));

        private void AddWarning(string cat, string key, string msg)
            => _issues.Add(new ValidationIssue(Severity.Warning, cat, key, msg));

        // ═════════════════════════════════════════════════════════════
        // フロア横断・整合性: グリッド/レベル存在チェック
        // ═════════════════════════════════════════════════════════════
        private void ValidateGridsAndLevels()
        {
            // A null or empty Grids list gives one error and no per-axis errors. Otherwise a
            // missing X or Y axis is reported on its own.
            if (_data.Grids == null || _data.Grids.Count == 0)
            {
                AddError("Structure", "Grids", "グリッドが設定されていません（Grids リストが空）。すべての配置検証がスキップされます。");
            }
            else
            {
                var hasX = _data.Grids.Any(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase));
                var hasY = _data.Grids.Any(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase));
                if (!hasX) AddError("Structure", "Grids", "X方向グリッドが設定されていません。");
                if (!hasY) AddError("Structure", "Grids", "Y方向グリッドが設定されていません。");
            }

            // Zero levels is an error; exactly one level is only a warning.
            if (_data.Levels == null || _data.Levels.Count == 0)
            {
                AddError("Structure", "Levels", "レベル（階高）が設定されていません（Levels リストが空）。フロア検証がスキップされます。");
            }
            else if (_data.Levels.Count == 1)
            {
                AddWarning("Structure", "Levels", "レベルが1件のみです。複数階の場合はレベルを追加してください。");
            }
        }

        // ═════════════════════════════════════════════════════════════
        // フロア横断: 小梁エリアを囲む大梁の存在チェック
        // ═════════════════════════════════════════════════════════════
        private void ValidateSecondaryBeamAreaSupport()
        {
            if (_validXGrids == null) BuildValidSets();

            var secondaryBeams = _data.Layout_SecondaryBeam;
            if (secondaryBeams == null || secondaryBeams.Count == 0) return;

            foreach (var sb in secondaryBeams)
            {
                // Void members, and those missing a floor or area code, are skipped. A malformed
                // code is skipped below too, since ValidateAreaCode has already reported it.
                if (sb.Is_Void) continue;
                if (string.IsNullOrEmpty(sb.Area_Code) || string.IsNullOrEmpty(sb.Floor)) continue;

                string key = $"{sb.Floor}/{sb.Area_Code}";

                var match = Regex.Match(sb.Area_Code.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
                if (!match.Success) continue;

                string x1 = match.Groups[1].Value;
                string y1 = match.Groups[2].Value;
                string x2 = match.Groups[3].Value;
                string y2 = match.Groups[4].Value;

                List<string> missing = new List<string>();

                // Each of the four edges is checked on the same floor. For "X1Y1-X2Y2" with no
                // beam X1-Y2↔X2-Y2, that edge is listed as "X1-Y2〜X2-Y2".
                if (!HasMainBeamBetween(sb.Floor, $"{x1}-{y1}", $"{x2}-{y1}"))
                    missing.Add($"{x1}-{y1}〜{x2}-{y1}");
                if (!HasMainBeamBetween(sb.Floor, $"{x1}-{y2}", $"{x2}-{y2}"))
                    missing.Add($"{x1}-{y2}〜{x2}-{y2}");
                if (!HasMainBeamBetween(sb.Floor, $"{x1}-{y1}", $"{x1}-{y2}"))
                    missing.Add($"{x1}-{y1}〜{x1}-{y2}");
                if (!HasMainBeamBetween(sb.Floor, $"{x2}-{y1}", $"{x2}-{y2}"))
                    missing.Add($"{x2}-{y1}〜{x2}-{y2}");

                // All missing edges of one area go into a single warning, not one warning per
                // edge.
                if (missing.Count > 0)
                    AddWarning("SecondaryBeam", key,
                        $"小梁エリア {sb.Area_Code} の外周大梁が不足しています: {string.Join(", ", missing)}");
            }
        }

        /// <summary>
        /// True when a non-void main beam on the floor joins the two addresses in either order,
        /// compared without case; a null list gives false.
        /// </summary>
        private bool HasMainBeamBetween(string floor, string grid1, string grid2)
        {
            var mainBeams = _data.Layout_MainBeam;
            if (mainBeams == null) return false;
            return mainBeams.Any(b =>
                !b.Is_Void &&
                string.Equals(b.Floor, floor, StringComparison.OrdinalIgnoreCase) &&
                ((string.Equals(b.Start_Grid, grid1, StringComparison.OrdinalIgnoreCase) && string.Equals(b.End_Grid, grid2, StringComparison.OrdinalIgnoreCase)) ||
                 (string.Equals(b.Start_Grid, grid2, StringComparison.OrdinalIgnoreCase) && string.Equals(b.End_Grid, grid1, StringComparison.OrdinalIgnoreCase))));
        }

        // ═════════════════════════════════════════════════════════════
        // フロア横断: 小梁とスラブの対応チェック（エリアCode）
        // ═════════════════════════════════════════════════════════════
        private void ValidateSlabSecondaryBeamCorrespondence()
        {
            // Keys combine floor and area code without trimming and are compared without case,
            // matching the key format used for slabs.
            var secondaryBeamAreaCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_data.Layout_SecondaryBeam != null)
            {
                foreach (var sb in _data.Layout_SecondaryBeam)
                {
                    if (!sb.Is_Void && !string.IsNullOrEmpty(sb.Floor) && !string.IsNullOrEmpty(sb.Area_Code))
                    {
                        secondaryBeamAreaCodes.Add($"{sb.Floor}/{sb.Area_Code}");
                    }
                }
            }

            if (_data.Layout_Slab != null)
            {
                foreach (var slab in _data.Layout_Slab)
                {
                    if (!slab.Is_Void && !string.IsNullOrEmpty(slab.Floor) && !string.IsNullOrEmpty(slab.Area_Code))
                    {
                        var key = $"{slab.Floor}/{slab.Area_Code}";
                        // Each non-void slab sharing a floor and area with a non-void secondary
                        // beam gets its own error, so repeated slabs are reported repeatedly.
                        if (secondaryBeamAreaCodes.Contains(key))
                        {
                            AddError("Slab", key, $"エリア {slab.Area_Code} ({slab.Floor}) に小梁と非分割スラブが重複しています。" +
                                                  $" 小梁と一体の分割スラブが使用されるため、非分割スラブを削除してください。");
                        }
                    }
                }
            }
        }

        // ═════════════════════════════════════════════════════════════
        // フロア横断: 梁はあるのに柱がないフロアの検出
        // ═════════════════════════════════════════════════════════════
        private void ValidateFloorsWithBeamsButNoColumns()
        {
            if (_validXGrids == null) BuildValidSets();

            // Levels are ordered from lowest to highest by Distance, and each is named by Name, or
            // by Label when Name is null.
            var levels = (_data.Levels ?? new List<Level>()).Where(l => !string.IsNullOrEmpty(l.Name ?? l.Label))
                .OrderBy(l => l.Distance)
                .ToList();
            var sortedLevels = levels.Select(l => l.Name ?? l.Label).ToList();
            if (sortedLevels == null || sortedLevels.Count == 0) return;

            // The last entry is the highest level, which gets a relaxed rule below.
            string topFloorName = sortedLevels.Last();

            // 梁が存在するフロアを収集
            var floorsWithBeams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Floors with beams count only non-void main and secondary beams; walls, braces and
            // cantilevers don't count.
            if (_data.Layout_MainBeam != null)
                foreach (var mb in _data.Layout_MainBeam)
                    if (!mb.Is_Void && !string.IsNullOrEmpty(mb.Floor))
                        floorsWithBeams.Add(mb.Floor);
            if (_data.Layout_SecondaryBeam != null)
                foreach (var sb in _data.Layout_SecondaryBeam)
                    if (!sb.Is_Void && !string.IsNullOrEmpty(sb.Floor))
                        floorsWithBeams.Add(sb.Floor);

            // 柱が存在するフロアを収集
            var floorsWithColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_data.Layout_Column != null)
                foreach (var col in _data.Layout_Column)
                    if (!col.Is_Void && !string.IsNullOrEmpty(col.Floor))
                        floorsWithColumns.Add(col.Floor);

            // With no non-void column anywhere, the method returns and reports no floor at all.
            if (floorsWithColumns.Count == 0) return;

            // Floors written as the levels' Labels, where their Names differ, are matched by Label.
            if (!sortedLevels.Any(f => floorsWithColumns.Contains(f)))
            {
                sortedLevels = levels.Select(l => l.Label ?? l.Name).ToList();
                topFloorName = sortedLevels.Last();
            }

            // 柱が存在する最下位フロアの位置
            int firstFloorWithColumnsIdx = sortedLevels.FindIndex(f => floorsWithColumns.Contains(f));

            // Each beam floor is checked once, since the set collapses repeated floors.
            foreach (var floor in floorsWithBeams)
            {
                // Floors not among the levels were already reported by the category checks, so
                // they are skipped here.
                if (!_validFloors.Contains(floor)) continue;
                if (floorsWithColumns.Contains(floor)) continue;

                int floorIdx = sortedLevels.FindIndex(f => f.Equals(floor, StringComparison.OrdinalIgnoreCase));
                // Beam floors below the lowest floor with columns are skipped; with levels FL, 1F
                // and 2F and columns starting at 1F, beams on FL give no error.
                if (floorIdx >= 0 && floorIdx < firstFloorWithColumnsIdx) continue;

                // The top floor passes when the floor right below it has columns. With 1F to 3F
                // holding columns and RF holding only beams, RF gives no error because 3F has
                // columns.
                if (floor.Equals(topFloorName, StringComparison.OrdinalIgnoreCase))
                {
                    bool hasLowerColumns = floorIdx > 0 && floorsWithColumns.Contains(sortedLevels[floorIdx - 1]);
                    if (!hasLowerColumns)
                        AddError("Structure", $"Floor:{floor}", $"最上階 '{floor}' に梁がありますが、当該階および直下階に柱がありません。");
                }
                else
                {
                    // A floor between the lowest floor with columns and the top that has beams but
                    // no columns is reported as possibly floating.
                    AddError("Structure", $"Floor:{floor}", $"フロア '{floor}' に梁がありますが柱が存在しません（浮き構造の可能性）。");
                }
            }
        }

        // ── データ型 ───────────────────────────────────────────────
        public enum Severity { Error, Warning }

        /// <summary>
        /// Immutable record of one finding; all four values are set once by the constructor.
        /// </summary>
        public class ValidationIssue
        {
            /// <summary>
            /// Error or Warning; which one each finding gets is fixed by the check that raised it.
            /// </summary>
            public Severity Severity { get; }
            public string Category { get; }
            public string MemberKey { get; }
            public string Message { get; }

            public ValidationIssue(Severity severity, string category, string memberKey, string message)
            {
                Severity = severity;
                Category = category;
                MemberKey = memberKey;
                Message = message;
            }
        }
    }
}
