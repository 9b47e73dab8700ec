/*
 * Builds flat slab meshes from a BuildingData and wraps each one as a Speckle data object under a
 * "Slabs" path. There are four sources: secondary-beam spans, tertiary-beam spans placed inside
 * one span of a parent secondary beam, cantilever slabs pushed out from a grid edge, and
 * standalone area slabs with their openings cut out. Each source works the same way. It resolves a
 * plan outline from the shared _grid, picks one Z from the beam top or slab top depending on
 * _mode, and swaps in a moved grid quad's corners when one exists. It then meshes the polygon and
 * attaches mbp_* properties. Successes and some skips are tallied through _reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using Rhino.Geometry;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration;

/// <summary>
/// BuildingData 一括を Speckle 用データ構造（wrappers）へ変換するコンバータ。
/// </summary>
public partial class MBPToSpeckleConverter
{
    /// <summary>
    /// BuildingData 全体からスラブを生成し、地上世界座標のSpeckle要素リストを返す。
    /// </summary>
    private List<SpeckleDataObjectWrapper> BuildSlabWrappers(BuildingData data, List<string> rootPath)
    {
        List<SpeckleDataObjectWrapper> wrappers = new();
        // A copy of rootPath with "Slabs" appended, so the caller's list is not changed; every
        // wrapper produced below shares this one list instance.
        List<string> slabPath = new(rootPath) { "Slabs" };

        // Built once from the whole data set before any slab is made, and consulted for each
        // secondary span so that spans occupied by tertiary beams are not also meshed in the
        // secondary pass.
        TertiarySpanCoverageMap coverageMap = TertiarySpanCoverageMap.Build(data);

        // ---------------------------------------------------------
        // Layout_SecondaryBeam → スラブ生成
        // ---------------------------------------------------------
        if (data.Layout_SecondaryBeam != null)
        {
            foreach (LayoutSecondaryBeam sb in data.Layout_SecondaryBeam)
            {
                // Null and void entries produce nothing and are not reported.
                if (sb == null || sb.Is_Void) continue;

                (double X1, double X2, double Y1, double Y2)? area =
                    _grid.ParseAreaCode(sb.Area_Code);
                // An area code the grid cannot parse skips the whole secondary beam silently, with
                // no reporter entry.
                if (area == null) continue;

                // The beam top is required even outside analytical mode, because it is the
                // fallback Z when the slab top cannot be resolved.
                double? topZ = _grid.ResolveBeamTopZ(sb.Floor);
                if (topZ == null) continue;

                // Spans を Span_Index 順に並べる（不足する区間は Trailing 定義で補う）。
                List<SpanEntry> sortedSpans = sb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();

                // Case-insensitive; any Direction other than "X", including null, is handled as
                // the Y-direction branch below.
                bool isXDir = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                // Division is the number of interior splits, so Division 2 gives 3 spans and
                // Division 0 gives a single span over the whole area.
                int divCnt = sb.Division + 1;

                // MOV で移動された area 四辺形。
                bool hasMovedQuad = _grid.TryGetMovedAreaQuad(sb.Area_Code, out MB_GridGeometry.GridQuad parentQuad);

                // spanIdx is 1-based, matching the sorted Spans positions and the "#slabN" suffix
                // in the application id.
                for (int spanIdx = 1; spanIdx <= divCnt; spanIdx++)
                {
                    // TertiaryBeam 親／通し梁で占有された区間はスラブ側を作らない
                    if (coverageMap.IsCoveredByTertiary(sb, spanIdx))
                    {
                        // Skipped spans are still reported, with floor, area code and span number,
                        // so the count of skips can be traced back to the tertiary pass.
                        _reporter.RecordSkip("Slabs", $"dummy (covered by TertiaryBeam): {sb.Floor} {sb.Area_Code} span{spanIdx}");
                        continue;
                    }

                    double xMin, xMax, yMin, yMax;
                    // X-direction beams run along X, so the area is sliced in Y; for example Y1=0,
                    // Y2=9000 and Division 2 give spanIdx 2 the range 3000..6000.
                    if (isXDir)
                    {
                        // X 方向の梁 → Y 方向に分割、X 方向はフルエリア
                        xMin = area.Value.X1;
                        xMax = area.Value.X2;
                        // Multiplying before dividing uses the same expression for one span's max
                        // and the next span's min, so neighbouring slabs share an exact edge
                        // value.
                        yMin = area.Value.Y1
                             + (area.Value.Y2 - area.Value.Y1) * (spanIdx - 1) / (sb.Division + 1);
                        yMax = area.Value.Y1
                             + (area.Value.Y2 - area.Value.Y1) * spanIdx / (sb.Division + 1);
                    }
                    else
                    {
                        // Y 方向の梁 → X 方向に分割、Y 方向はフルエリア
                        xMin = area.Value.X1
                             + (area.Value.X2 - area.Value.X1) * (spanIdx - 1) / (sb.Division + 1);
                        xMax = area.Value.X1
                             + (area.Value.X2 - area.Value.X1) * spanIdx / (sb.Division + 1);
                        yMin = area.Value.Y1;
                        yMax = area.Value.Y2;
                    }

                    // スラブ品種・オフセット抽出
                    string slabTypeId;
                    double slabOffsetZ;
                    // Lookup is by position in the sorted list, not by matching the Span_Index
                    // value; with two Spans entries and Division 3, spans 3 and 4 fall through to
                    // the Trailing definition.
                    if (spanIdx <= sortedSpans.Count)
                    {
                        // A null Slab_Type_ID becomes "", which the empty check below treats as
                        // "no slab here".
                        slabTypeId = sortedSpans[spanIdx - 1].Slab_Type_ID ?? "";
                        slabOffsetZ = sortedSpans[spanIdx - 1].Offset_Slab_Z;
                    }
                    else
                    {
                        // フォールバック：末尾（Trailing）のスラブ定義を使う
                        slabTypeId = sb.Trailing_Slab_Type_ID ?? "";
                        slabOffsetZ = sb.Trailing_Offset_Slab_Z;
                    }

                    // スラブ品種未指定の区間は作らない
                    if (string.IsNullOrEmpty(slabTypeId)) continue;

                    // Thickness from the slab catalog for this type; it is only used to locate the
                    // slab top in non-analytical mode.
                    double slabThick = ResolveSlabCatalogThickness(data, slabTypeId);

                    // 非解析モードではスラブ天端 Z（厚みから解決、無ければ梁上端）+ オフセット、
                    // 解析専用では梁上端をそのまま使う。
                    double sbZ;
                    // Non-analytical Z is the slab top for this floor and thickness, or the beam
                    // top if that fails, plus the span offset; for example a null slab top, a beam
                    // top of 3000 and an offset of -50 give 2950. Analytical mode ignores both
                    // thickness and offset.
                    if (_mode != SpeckleExportMode.Analytical)
                    {
                        double? slabTop = _grid.ResolveSlabTopZ(sb.Floor, slabThick);
                        sbZ = (slabTop ?? (double)topZ) + slabOffsetZ;
                    }
                    else
                    {
                        sbZ = (double)topZ;
                    }

                    // Corner order is (min,min), (max,min), (max,max), (min,max), which is
                    // counter-clockwise seen from +Z; the quad replacement below keeps the same
                    // order via X00, X10, X11, X01.
                    List<(double X, double Y, double Z)> rectPts = new()
                    {
                    (xMin, yMin, sbZ),
                    (xMax, yMin, sbZ),
                    (xMax, yMax, sbZ),
                    (xMin, yMax, sbZ)
                };

                    // 必要なら area 四辺形でこの span 分を分割する
                    if (hasMovedQuad)
                    {
                        // The moved parent quad is split the same way as the rectangle: along V
                        // for X-direction beams and along U otherwise, using Division and a
                        // 0-based span index.
                        MB_GridGeometry.GridQuad subQ =
                            isXDir ? parentQuad.SubQuadV(sb.Division, spanIdx - 1)
                                   : parentQuad.SubQuadU(sb.Division, spanIdx - 1);
                        rectPts = new List<(double X, double Y, double Z)>
                        {
                        (subQ.X00, subQ.Y00, sbZ),
                        (subQ.X10, subQ.Y10, sbZ),
                        (subQ.X11, subQ.Y11, sbZ),
                        (subQ.X01, subQ.Y01, sbZ)
                    };
                    }

                    SpeckleGeometryWrapper? wSb = CreatePolygonMeshGeometryWrapper(rectPts, slabPath);
                    // A span whose mesh cannot be built is dropped without a reporter entry.
                    if (wSb == null) continue;

                    // An instance id gives a repeatable id such as "SB01#slab2", the same on every
                    // export; without one, a new GUID is drawn on each run.
                    string slabApplicationId = !string.IsNullOrEmpty(sb.Instance_ID)
                        ? $"{sb.Instance_ID}#slab{spanIdx}"
                        : Guid.NewGuid().ToString();

                    // name and applicationId carry the same string; the properties record the
                    // parent beam and span so the slab can be related back to its secondary beam.
                    DataObject dataObject = new()
                    {
                        name = slabApplicationId,
                        displayValue = new List<Base> { wSb.Base },
                        properties = new Dictionary<string, object?>
                        {
                            ["mbp_member_type"] = "Slab",
                            ["mbp_slab_source"] = "SecondaryBeam",
                            ["mbp_floor"] = sb.Floor ?? "",
                            ["mbp_parent_instance_id"] = sb.Instance_ID ?? "",
                            ["mbp_parent_area_code"] = sb.Area_Code ?? "",
                            ["mbp_parent_direction"] = sb.Direction ?? "X",
                            ["mbp_parent_division"] = sb.Division,
                            ["mbp_slab_index"] = spanIdx,
                            ["mbp_type_id"] = slabTypeId,
                            ["mbp_offset_z"] = slabOffsetZ
                        },
                        applicationId = slabApplicationId
                    };

                    // Base and DataObject point to the same instance.
                    wrappers.Add(new SpeckleDataObjectWrapper
                    {
                        Base = dataObject,
                        DataObject = dataObject,
                        Geometries = new List<SpeckleGeometryWrapper> { wSb },
                        Path = slabPath
                    });

                    // Counted once per slab actually added.
                    _reporter.RecordSuccess("Slabs");
                }
            }
        }

        // ---------------------------------------------------------
        // Layout_TertiaryBeam → スラブ生成
        //
        // 3 次梁を親 2 次梁の Parent_Span_Index 区間にマップし、
        // その中を Division + 1 枚に分割してスラブを張る。
        // ---------------------------------------------------------
        if (data.Layout_TertiaryBeam != null && data.Layout_SecondaryBeam != null)
        {
            // Secondary beams keyed by Instance_ID, case-insensitively; blank ids are left out
            // and, for duplicate ids, the first beam in list order wins.
            Dictionary<string, LayoutSecondaryBeam> sbByInstanceId = data.Layout_SecondaryBeam
                .Where(sb => sb != null && !string.IsNullOrWhiteSpace(sb.Instance_ID))
                .GroupBy(sb => sb.Instance_ID!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // This pass runs only when both tertiary and secondary layouts exist, since every
            // tertiary slab needs a parent secondary beam.
            foreach (LayoutTertiaryBeam tb in data.Layout_TertiaryBeam)
            {
                if (tb == null || tb.Is_Void) continue;

                LayoutSecondaryBeam? parentSb = null;
                // The id lookup is tried first. If the id is blank or unknown, the fallback is the
                // first secondary beam on the same floor with the same area code and direction,
                // all compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID)
                    && sbByInstanceId.TryGetValue(tb.Parent_Instance_ID!, out LayoutSecondaryBeam hit))
                    parentSb = hit;
                else
                    parentSb = data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                        sb != null
                        && string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));

                // No parent found means no slabs for this tertiary beam, silently.
                if (parentSb == null) continue;

                (double X1, double X2, double Y1, double Y2)? parentArea =
                    _grid.ParseAreaCode(parentSb.Area_Code);
                // The plan extent comes from the parent's area code, not from the tertiary beam.
                if (parentArea == null) continue;

                // Z uses the tertiary beam's own floor.
                double? topZ = _grid.ResolveBeamTopZ(tb.Floor);
                if (topZ == null) continue;

                // 親 2 次梁の指定区間（Parent_Span_Index、最小 1）の範囲を求める
                int spanIdx = Math.Max(1, tb.Parent_Span_Index);
                // Unlike the secondary pass, the parent Division is floored at 1, so a parent with
                // Division 0 is still treated as two halves when locating the span.
                int parentDivTb = Math.Max(1, parentSb.Division);
                double subRangeX1, subRangeX2, subRangeY1, subRangeY2;

                bool hostIsXDir = string.Equals(parentSb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                if (hostIsXDir)
                {
                    // For example, parent Y from 0 to 9000 with parentDivTb 2 gives stepY 3000,
                    // and Parent_Span_Index 2 selects 3000..6000.
                    double stepY = (parentArea.Value.Y2 - parentArea.Value.Y1) / (parentDivTb + 1);
                    subRangeX1 = parentArea.Value.X1;
                    subRangeX2 = parentArea.Value.X2;
                    subRangeY1 = parentArea.Value.Y1 + (spanIdx - 1) * stepY;
                    subRangeY2 = parentArea.Value.Y1 + spanIdx * stepY;
                }
                else
                {
                    double stepX = (parentArea.Value.X2 - parentArea.Value.X1) / (parentDivTb + 1);
                    subRangeX1 = parentArea.Value.X1 + (spanIdx - 1) * stepX;
                    subRangeX2 = parentArea.Value.X1 + spanIdx * stepX;
                    subRangeY1 = parentArea.Value.Y1;
                    subRangeY2 = parentArea.Value.Y2;
                }

                // The tertiary beam's own direction decides how the parent sub-range is sliced,
                // independently of the parent's direction.
                bool isXDirTb = string.Equals(tb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                List<SpanEntry> sortedSpansTb = tb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();

                MB_GridGeometry.GridQuad parentQuadForTb = default;
                // The moved quad is looked up by the parent's area code and then narrowed to the
                // parent span, using the same clamped division and span index as the rectangle
                // above.
                bool hasMovedQuadTb = _grid.TryGetMovedAreaQuad(parentSb.Area_Code, out parentQuadForTb);
                MB_GridGeometry.GridQuad parentSpanQuadTb = default;
                if (hasMovedQuadTb)
                {
                    parentSpanQuadTb = hostIsXDir
                        ? parentQuadForTb.SubQuadV(parentDivTb, spanIdx - 1)
                        : parentQuadForTb.SubQuadU(parentDivTb, spanIdx - 1);
                }

                // Same count rule as the secondary pass, but applied inside the parent span; no
                // coverage check is made here.
                int divCntTb = tb.Division + 1;
                for (int tbSpanIdx = 1; tbSpanIdx <= divCntTb; tbSpanIdx++)
                {
                    double xMin, xMax, yMin, yMax;
                    if (isXDirTb)
                    {
                        xMin = subRangeX1;
                        xMax = subRangeX2;
                        // With a sub-range of 3000..6000 and Division 1, tertiary span 2 covers
                        // 4500..6000.
                        yMin = subRangeY1 + (subRangeY2 - subRangeY1) * (tbSpanIdx - 1) / (tb.Division + 1);
                        yMax = subRangeY1 + (subRangeY2 - subRangeY1) * tbSpanIdx / (tb.Division + 1);
                    }
                    else
                    {
                        xMin = subRangeX1 + (subRangeX2 - subRangeX1) * (tbSpanIdx - 1) / (tb.Division + 1);
                        xMax = subRangeX1 + (subRangeX2 - subRangeX1) * tbSpanIdx / (tb.Division + 1);
                        yMin = subRangeY1;
                        yMax = subRangeY2;
                    }

                    string slabTypeId;
                    double slabOffsetZ;
                    // Positional lookup with a Trailing fallback, as in the secondary pass.
                    if (tbSpanIdx <= sortedSpansTb.Count)
                    {
                        slabTypeId = sortedSpansTb[tbSpanIdx - 1].Slab_Type_ID ?? "";
                        slabOffsetZ = sortedSpansTb[tbSpanIdx - 1].Offset_Slab_Z;
                    }
                    else
                    {
                        slabTypeId = tb.Trailing_Slab_Type_ID ?? "";
                        slabOffsetZ = tb.Trailing_Offset_Slab_Z;
                    }

                    // Spans without a slab type are skipped without a reporter entry.
                    if (string.IsNullOrEmpty(slabTypeId)) continue;

                    double slabThick = ResolveSlabCatalogThickness(data, slabTypeId);
                    // 非解析モードはスラブ天端 + オフセット。解析専用では梁上端。
                    double sbZ;
                    if (_mode != SpeckleExportMode.Analytical)
                    {
                        double? slabTop = _grid.ResolveSlabTopZ(tb.Floor, slabThick);
                        sbZ = (slabTop ?? (double)topZ) + slabOffsetZ;
                    }
                    else
                    {
                        sbZ = (double)topZ;
                    }

                    List<(double X, double Y, double Z)> rectPts = new()
                    {
                    (xMin, yMin, sbZ),
                    (xMax, yMin, sbZ),
                    (xMax, yMax, sbZ),
                    (xMin, yMax, sbZ)
                };

                    if (hasMovedQuadTb)
                    {
                        // The sub-quad of the parent span is split again by the tertiary Division
                        // and a 0-based span index, mirroring the rectangle slicing.
                        MB_GridGeometry.GridQuad subTbQ = isXDirTb
                            ? parentSpanQuadTb.SubQuadV(tb.Division, tbSpanIdx - 1)
                            : parentSpanQuadTb.SubQuadU(tb.Division, tbSpanIdx - 1);
                        rectPts = new List<(double X, double Y, double Z)>
                        {
                        (subTbQ.X00, subTbQ.Y00, sbZ),
                        (subTbQ.X10, subTbQ.Y10, sbZ),
                        (subTbQ.X11, subTbQ.Y11, sbZ),
                        (subTbQ.X01, subTbQ.Y01, sbZ)
                    };
                    }

                    SpeckleGeometryWrapper? wSb = CreatePolygonMeshGeometryWrapper(rectPts, slabPath);
                    if (wSb == null) continue;

                    // The "#slabN" suffix uses the tertiary span number under the tertiary beam's
                    // Instance_ID.
                    string slabApplicationId = !string.IsNullOrEmpty(tb.Instance_ID)
                        ? $"{tb.Instance_ID}#slab{tbSpanIdx}"
                        : Guid.NewGuid().ToString();

                    // The properties hold both the tertiary beam id and the resolved parent
                    // secondary id, plus the clamped parent span index that was actually used.
                    DataObject dataObject = new()
                    {
                        name = slabApplicationId,
                        displayValue = new List<Base> { wSb.Base },
                        properties = new Dictionary<string, object?>
                        {
                            ["mbp_member_type"] = "Slab",
                            ["mbp_slab_source"] = "TertiaryBeam",
                            ["mbp_floor"] = tb.Floor ?? "",
                            ["mbp_parent_instance_id"] = tb.Instance_ID ?? "",
                            ["mbp_parent_sb_instance_id"] = parentSb.Instance_ID ?? "",
                            ["mbp_parent_area_code"] = parentSb.Area_Code ?? "",
                            ["mbp_parent_direction"] = parentSb.Direction ?? "X",
                            ["mbp_parent_span_index"] = spanIdx,
                            ["mbp_tb_division"] = tb.Division,
                            ["mbp_slab_index"] = tbSpanIdx,
                            ["mbp_type_id"] = slabTypeId,
                            ["mbp_offset_z"] = slabOffsetZ
                        },
                        applicationId = slabApplicationId
                    };

                    wrappers.Add(new SpeckleDataObjectWrapper
                    {
                        Base = dataObject,
                        DataObject = dataObject,
                        Geometries = new List<SpeckleGeometryWrapper> { wSb },
                        Path = slabPath
                    });

                    // Counted once per tertiary slab added.
                    _reporter.RecordSuccess("Slabs");
                }
            }
        }

        // ---------------------------------------------------------
        // Layout_CantileverSlab → 跳ね出しスラブ（外周から突出）
        // ---------------------------------------------------------
        if (data.Layout_CantileverSlab != null)
        {
            foreach (LayoutCantileverSlab cs in data.Layout_CantileverSlab)
            {
                if (cs == null || cs.Is_Void) continue;

                // Three lookups feed the outline: the beam top, the two end points of the base
                // grid edge, and a direction vector parsed from text.
                double? topZ = _grid.ResolveBeamTopZ(cs.Floor);
                ((double X, double Y) A, (double X, double Y) B)? edgePts = _grid.ParseBaseGridEdge(cs.Base_Grid);
                (double X, double Y)? dirUnit = GridResolver.ParseDirection(cs.Direction);

                // Any one of the three failing skips the slab, and the skip is reported with the
                // inputs that were used.
                if (topZ == null || edgePts == null || dirUnit == null)
                {
                    _reporter.RecordSkip("Slabs", $"CantileverSlab resolve failed: {cs.Floor} {cs.Base_Grid} dir={cs.Direction}");
                    continue;
                }

                // The cantilever's Type_ID is passed straight to the catalog lookup; there is no
                // empty-type skip here as there is for spans.
                double slabThick = ResolveSlabCatalogThickness(data, cs.Type_ID);
                // 非解析モードはスラブ天端 + オフセット。解析専用では梁上端。
                double pZ;
                if (_mode != SpeckleExportMode.Analytical)
                {
                    double? slabTop = _grid.ResolveSlabTopZ(cs.Floor, slabThick);
                    pZ = (slabTop ?? (double)topZ) + cs.Offset_Z;
                }
                else
                {
                    pZ = (double)topZ;
                }

                // The base edge is shifted by direction times Length; for example, direction (0,1)
                // and Length 1500 give a far edge 1500 further in Y.
                double dx = dirUnit.Value.X * cs.Length;
                double dy = dirUnit.Value.Y * cs.Length;

                // 矩形を構築（辺1 → 辺2 → 辺2 + dir*Length → 辺1 + dir*Length）
                var pts = new List<(double X, double Y, double Z)>
            {
                (edgePts.Value.A.X, edgePts.Value.A.Y, pZ),
                (edgePts.Value.B.X, edgePts.Value.B.Y, pZ),
                (edgePts.Value.B.X + dx, edgePts.Value.B.Y + dy, pZ),
                (edgePts.Value.A.X + dx, edgePts.Value.A.Y + dy, pZ)
            };

                // 跳ね出し四辺形の角点が解決済みならそれで置換する
                IReadOnlyDictionary<LayoutCantileverSlab, Point3d[]>? quadMap = _grid.GetCantileverQuadCorners();
                // Pre-resolved corners replace the rectangle only when the map holds exactly four
                // for this slab. They are taken in the order 0, 3, 2, 1, and each Point3d's Z is
                // replaced by pZ.
                if (quadMap != null && quadMap.TryGetValue(cs, out Point3d[] quadCorners) && quadCorners != null && quadCorners.Length == 4)
                {
                    pts = new List<(double X, double Y, double Z)>
                {
                    (quadCorners[0].X, quadCorners[0].Y, pZ),
                    (quadCorners[3].X, quadCorners[3].Y, pZ),
                    (quadCorners[2].X, quadCorners[2].Y, pZ),
                    (quadCorners[1].X, quadCorners[1].Y, pZ)
                };
                }

                SpeckleGeometryWrapper? wSb = CreatePolygonMeshGeometryWrapper(pts, slabPath);
                // Mesh failure skips the slab without a reporter entry.
                if (wSb == null) continue;

                // The name falls back to "CantileverSlab" only when the id is null, while
                // applicationId falls back to a new GUID when it is null or empty, so the two can
                // differ.
                DataObject dataObject = new()
                {
                    name = cs.Instance_ID ?? "CantileverSlab",
                    displayValue = new List<Base> { wSb.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Slab",
                        ["mbp_slab_source"] = "CantileverSlab",
                        ["mbp_floor"] = cs.Floor ?? "",
                        ["mbp_base_grid"] = cs.Base_Grid ?? "",
                        ["mbp_direction"] = cs.Direction ?? "",
                        ["mbp_length"] = cs.Length,
                        ["mbp_type_id"] = cs.Type_ID ?? "",
                        ["mbp_offset_z"] = cs.Offset_Z,
                        ["mbp_notes"] = cs.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(cs.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(cs.Instance_ID) ? cs.Instance_ID : Guid.NewGuid().ToString()
                };

                wrappers.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { wSb },
                    Path = slabPath
                });

                _reporter.RecordSuccess("Slabs");
            }
        }

        // ---------------------------------------------------------
        // Layout_Slab → 単独スラブ（LayoutArea に掛かるスラブ枠）
        // ---------------------------------------------------------
        if (data.Layout_Slab != null)
        {
            foreach (LayoutSlab slab in data.Layout_Slab)
            {
                // Null and void standalone slabs are skipped unreported.
                if (slab == null || slab.Is_Void) continue;

                (double X1, double X2, double Y1, double Y2)? area = _grid.ParseAreaCode(slab.Area_Code);
                double? topZ = _grid.ResolveBeamTopZ(slab.Floor);
                // A failed area or beam-top lookup is reported as one combined skip.
                if (area == null || topZ == null)
                {
                    _reporter.RecordSkip("Slabs", $"standalone slab resolve failed: {slab.Floor} {slab.Area_Code}");
                    continue;
                }

                // 非解析モードはスラブ天端 + オフセット。解析専用では梁上端。
                double slabThick = ResolveSlabCatalogThickness(data, slab.Type_ID);
                double z;
                // Same Z rule as the other sources: slab top or beam top plus Offset_Z, or the
                // bare beam top in analytical mode.
                if (_mode != SpeckleExportMode.Analytical)
                {
                    double? slabTop = _grid.ResolveSlabTopZ(slab.Floor, slabThick);
                    z = (slabTop ?? (double)topZ) + slab.Offset_Z;
                }
                else
                {
                    z = (double)topZ;
                }

                // Openings belong to this slab when floor and area code match case-insensitively
                // and they are not void; a null opening list yields an empty one.
                List<LayoutSlabOpening> openings = data.Layout_SlabOpening
                    ?.Where(op =>
                        op != null && !op.Is_Void
                        && string.Equals(op.Floor, slab.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(op.Area_Code, slab.Area_Code, StringComparison.OrdinalIgnoreCase))
                    .ToList() ?? new List<LayoutSlabOpening>();

                bool hasSlabQuad = _grid.TryGetMovedAreaQuad(slab.Area_Code, out MB_GridGeometry.GridQuad slabQuad);
                // The area's width and height are only used to normalise points for the quad warp
                // below.
                double slabW = area.Value.X2 - area.Value.X1;
                double slabH = area.Value.Y2 - area.Value.Y1;

                SpeckleGeometryWrapper? wSlab;
                // With no openings, the slab is a single quad: either the area rectangle or the
                // moved quad's corners, in the same corner order.
                if (openings.Count == 0)
                {
                    var rectPts = new List<(double X, double Y, double Z)>
                {
                    (area.Value.X1, area.Value.Y1, z),
                    (area.Value.X2, area.Value.Y1, z),
                    (area.Value.X2, area.Value.Y2, z),
                    (area.Value.X1, area.Value.Y2, z)
                };
                    if (hasSlabQuad)
                        rectPts = new List<(double X, double Y, double Z)>
                        {
                            (slabQuad.X00, slabQuad.Y00, z),
                            (slabQuad.X10, slabQuad.Y10, z),
                            (slabQuad.X11, slabQuad.Y11, z),
                            (slabQuad.X01, slabQuad.Y01, z)
                        };
                    wSlab = CreatePolygonMeshGeometryWrapper(rectPts, slabPath);
                }
                else
                {
                    // 開口を差し引いた矩形群をメッシュ化し、移動四辺形があれば双一次補間でワープする
                    List<List<(double X, double Y, double Z)>> adjusted =
                        SubtractOpeningsFromSlab(
                            area.Value.X1, area.Value.X2, area.Value.Y1, area.Value.Y2,
                            area.Value.X1, area.Value.Y1, openings)
                        .Select(r => new List<(double X, double Y, double Z)>
                        {
                            (r.Item1, r.Item3, z),
                            (r.Item2, r.Item3, z),
                            (r.Item2, r.Item4, z),
                            (r.Item1, r.Item4, z)
                        })
                        .ToList();

                    // Each rectangle left after SubtractOpeningsFromSlab becomes four corners,
                    // with Item1/Item2 read as X bounds and Item3/Item4 as Y bounds. When the area
                    // has a moved quad, every corner is then remapped.
                    if (hasSlabQuad)
                        adjusted = adjusted
                            .Select(poly => poly.Select(pt =>
                            {
                                // u and v place the point within the unmoved area from 0 to 1; for
                                // example, an area X of 0..6000 and pt.X 1500 give u = 0.25.
                                double u = (pt.X - area.Value.X1) / slabW;
                                double v = (pt.Y - area.Value.Y1) / slabH;
                                // Bilinear blend of the four quad corners: u=0,v=0 lands on X00
                                // and u=1,v=0 on X10, matching the rectangle order, while u=v=0.5
                                // gives the average of all four corners.
                                double wx = (1 - u) * (1 - v) * slabQuad.X00 + u * (1 - v) * slabQuad.X10
                                          + u * v * slabQuad.X11 + (1 - u) * v * slabQuad.X01;
                                double wy = (1 - u) * (1 - v) * slabQuad.Y00 + u * (1 - v) * slabQuad.Y10
                                          + u * v * slabQuad.Y11 + (1 - u) * v * slabQuad.Y01;
                                // Z is kept, so the warped slab stays flat at z.
                                return (X: wx, Y: wy, Z: pt.Z);
                            }).ToList())
                            .ToList();

                    // All remaining rectangles are meshed together into one geometry, so one
                    // standalone slab still yields one wrapper.
                    wSlab = CreateMultiPolygonMeshGeometryWrapper(adjusted, slabPath);
                }
                // Slabs whose mesh cannot be built are dropped without a reporter entry.
                if (wSlab == null) continue;

                // mbp_opening_count is the number of matched openings, not the number of
                // rectangles left after subtraction.
                DataObject dataObject = new()
                {
                    name = slab.Instance_ID ?? "Slab",
                    displayValue = new List<Base> { wSlab.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Slab",
                        ["mbp_slab_source"] = "Standalone",
                        ["mbp_floor"] = slab.Floor ?? "",
                        ["mbp_area_code"] = slab.Area_Code ?? "",
                        ["mbp_type_id"] = slab.Type_ID ?? "",
                        ["mbp_offset_z"] = slab.Offset_Z,
                        ["mbp_opening_count"] = openings.Count,
                        ["mbp_notes"] = slab.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(slab.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(slab.Instance_ID) ? slab.Instance_ID : Guid.NewGuid().ToString()
                };

                wrappers.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { wSlab },
                    Path = slabPath
                });

                // Counted once per standalone slab added.
                _reporter.RecordSuccess("Slabs");
            }
        }

        // Wrappers come out grouped by source, in the order secondary, tertiary, cantilever,
        // standalone, and in input order within each group.
        return wrappers;
    }
}
