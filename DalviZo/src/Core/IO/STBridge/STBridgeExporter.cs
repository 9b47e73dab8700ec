/*
 * Converts a DalviZo BuildingData model into one ST-Bridge XML file through a single Export call.
 * Export first resets its per-run state. It then builds stories and axes, which records story ids
 * and the axis and story elements that will later receive node lists. Next come sections, which
 * are duplicated per floor into _floorSectionIds, and then members, which register every node
 * through the shared STBridgeNodeBuilder. Node lists are injected into axes and stories, and
 * StbNodes is written, only after all members exist, so this call order must hold. Skipped or
 * partly converted input is reported as text in the returned warnings list rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Rhino.Geometry;
using DalviZo.Data;

namespace DalviZo.Core.IO.STBridge
{
    /// <summary>
    /// DalviZo BuildingData を ST-Bridge 2.0.2 XML に変換する exporter。
    ///
    /// 設計原則:
    /// - 数値の計算は DalviZo 側に任せ、XML 化のみ担当する。
    /// - id は要素毎に独立採番する。
    /// </summary>
    internal class STBridgeExporter
    {
        private const string StbVersion     = "2.0.2";
        private const string StbAppName     = "DalviZo";
        private const string StbAppVersion  = "5.12.0";

        // ST-Bridge 2.0.2 の名前空間。ApplyStbNamespace で全要素に付与する。
        private static readonly XNamespace StbNs = "https://www.building-smart.or.jp/dl";

        // 通り芯 / 階と節点を突き合わせる際の許容差 [mm]
        private const double AxisNodeTolerance = 1.0;

        /// <summary>
        /// These are created fresh by each Export call. The builder methods dereference them with
        /// the null-forgiving operator, so those methods are only meant to run from inside Export,
        /// after these fields are set.
        /// </summary>
        private STBridgeNodeBuilder? _nodeBuilder;
        private STBridgeSectionExporter? _sectionExporter;
        /// <summary>
        /// _gridSystem and _cantileverQuadCorners stay null unless some Grid_Node has a nonzero
        /// offset and building them succeeds. While they are null, slabs, secondary beams, strip
        /// slabs and cantilever slabs all take the plain axis-aligned corner path.
        /// </summary>
        private MB_GridSystem? _gridSystem;
        private Dictionary<LayoutCantileverSlab, Point3d[]>? _cantileverQuadCorners;

        /// <summary>
        /// Shared with STBridgeSectionExporter and returned by reference from Export. A later
        /// Export call on the same instance clears and refills this same list object.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();

        // ---- 通り芯 / 階 / Z 解決用の内部カウンタ ----
        // 階名 (Level.Name) → StbStory.id のマップ
        private Dictionary<string, int> _storyIdByName = new Dictionary<string, int>(StringComparer.Ordinal);

        // StbNode.id → 拘束条件 ("FIX" / "PIN") の対応表。
        private readonly Dictionary<int, string> _nodeRestraints = new Dictionary<int, string>();

        // ---- 通り芯 / 階の節点集合抽出 ----
        // 通り芯要素 (StbParallelAxis) → (label, isX) を覚え、後で StbNodeIdList を注入する
        private readonly List<(XElement elem, string label, bool isX)> _axisNodeTargets
            = new List<(XElement, string, bool)>();
        // 階要素 (StbStory) → (Z) を覚え、後で StbNodeIdList を注入する
        private readonly List<(XElement elem, double z)> _storyNodeTargets
            = new List<(XElement, double)>();

        // ---- StbSections の階別展開用 ----
        // 同じ断面を階ごとに複製して id を分ける方針:
        //   1. _floorSectionIds: (typeId, floor) → 階別 id
        //   2. BuildStbSections() で複製して StbSec_*[@floor] を付与 + id 振り直し
        //   3. BuildStbMembers() の各要素で _floorSectionIds から id_section を解決
        private readonly Dictionary<string, int> _floorSectionIds = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Composite key for _floorSectionIds. For example, type "C1" on floor "2F" gives the key
        /// "C1|2F".
        /// </summary>
        private static string FloorKey(string typeId, string floor) => typeId + "|" + floor;

        // floor スコープで id_section を解決。マップに無ければ base id を返す (フォールバック)。
        private int ResolveFloorSectionId(string? typeId, string? floor, int baseId)
        {
            // Both parts must be non-empty and the pair must have been registered by
            // ExpandSectionsPerFloor. Otherwise the catalog id passed in is returned unchanged.
            // Example: if C1 was expanded to id 2 on 1F and id 6 on 2F, asking for C1 on 2F gives
            // 6, and asking on any unmapped floor gives baseId.
            if (!string.IsNullOrEmpty(typeId) && !string.IsNullOrEmpty(floor)
                && _floorSectionIds.TryGetValue(FloorKey(typeId, floor), out int perFloorId))
            {
                return perFloorId;
            }
            return baseId;
        }

        // Layout_*.Type_ID ごとに、その type が使われている階(Floor)の集合を作る。
        private Dictionary<string, HashSet<string>> BuildTypeIdFloorMap(BuildingData data)
        {
            // Maps each Type_ID to the set of floor names where a non-void layout member uses it.
            // Both keys and floor names use ordinal, case-sensitive comparison.
            var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            void Add(string? typeId, string? floor)
            {
                // Blank ids or floors are ignored. This helper depends on _storyIdByName already
                // being filled by BuildStbStories. Floors that produced no StbStory, such as GL
                // levels or unnamed levels, are dropped, so members on them keep the base section
                // id.
                if (string.IsNullOrEmpty(typeId) || string.IsNullOrEmpty(floor)) return;
                // 出力されなかった階の Floor は登録しない
                if (!_storyIdByName.ContainsKey(floor!)) return;
                if (!map.TryGetValue(typeId!, out var floors))
                {
                    floors = new HashSet<string>(StringComparer.Ordinal);
                    map[typeId!] = floors;
                }
                floors.Add(floor!);
            }
            if (data.Layout_Column != null)
                foreach (var c in data.Layout_Column) { if (c == null || c.Is_Void) continue; Add(c.Type_ID, c.Floor); }
            if (data.Layout_MainBeam != null)
                foreach (var b in data.Layout_MainBeam) { if (b == null || b.Is_Void) continue; Add(b.Type_ID, b.Floor); }
            // Secondary beams carry a type per span, so each span's Type_ID is recorded against
            // the beam's own floor. Cantilever beams, walls, slabs and cantilever slabs are not
            // collected here.
            if (data.Layout_SecondaryBeam != null)
                foreach (var b in data.Layout_SecondaryBeam)
                {
                    if (b == null || b.Is_Void || b.Spans == null) continue;
                    foreach (var s in b.Spans) Add(s?.Type_ID, b.Floor);
                }
            if (data.Layout_Brace != null)
                foreach (var b in data.Layout_Brace) { if (b == null || b.Is_Void) continue; Add(b.Type_ID, b.Floor); }
            if (data.Layout_Post != null)
                foreach (var p in data.Layout_Post) { if (p == null || p.Is_Void) continue; Add(p.Type_ID, p.Floor); }
            return map;
        }

        /// <summary>
        /// DalviZo の BuildingData を ST-Bridge 2.0.2 XML ファイルとして書き出す。
        /// </summary>
        /// <param name="data">書き出し対象の建物データ</param>
        /// <param name="filePath">出力 .stb パス</param>
        /// <returns>成功なら true と、部分失敗を報告する warnings リスト。</returns>
        public (bool ok, List<string> warnings) Export(BuildingData data, string filePath)
        {
            // Every per-run collection is cleared before anything else, so one exporter instance
            // can run Export repeatedly. This also happens before the argument checks, so a call
            // that then throws still leaves the previous warnings emptied.
            _warnings.Clear();
            _nodeRestraints.Clear();
            _storyIdByName.Clear();
            _axisNodeTargets.Clear();
            _storyNodeTargets.Clear();
            _floorSectionIds.Clear();

            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File path must be provided.", nameof(filePath));

            // 変換器の初期化 (Grid / Level の Z 値の参照を一括保持)
            // Grid Distance is accumulated from Span first, as the IFC exporter's grid tables do, so
            // data that has Spans only (as I04 generates it) still places its axes.
            if (data.Grids != null) MB_GridSystem.AccumulateGridDistances(data.Grids);
            // One node builder serves the whole export. Its Nodes list grows as members are built
            // and is read afterwards by both populate steps and by BuildStbNodes. The section
            // exporter receives _warnings, so its messages land in the same result list.
            _nodeBuilder = new STBridgeNodeBuilder(data);
            _sectionExporter = new STBridgeSectionExporter(_warnings);

            // Grid_Nodes にオフセットがあるときだけ、グリッド系と片持ち床の四隅を準備する。
            _gridSystem = null;
            _cantileverQuadCorners = null;
            // The grid system is only built when grids exist and at least one non-null Grid_Node
            // has a nonzero X or Y offset. Any exception during construction is swallowed and both
            // fields are reset to null, so the export continues with axis-aligned geometry instead
            // of failing.
            if (data.Grid_Nodes != null
                && data.Grid_Nodes.Any(n => n != null && (n.Offset_X != 0 || n.Offset_Y != 0))
                && data.Grids != null && data.Grids.Count > 0)
            {
                try
                {
                    _gridSystem = new MB_GridSystem(data);
                    _cantileverQuadCorners = MB_CantileverMiter.BuildQuadCorners(data, _gridSystem, null);
                }
                catch { _gridSystem = null; _cantileverQuadCorners = null; }
            }

            // ---- StbCommon ----
            var common = BuildStbCommon(data);

            // ---- 通り芯 / 階 を先に構築して ID マップを確定 ----
            var storiesEl = BuildStbStories(data);
            // At this point axes and stories only record their target elements; their
            // StbNodeIdList children are added after the members have created the nodes. Stories
            // must be built before sections, because the per-floor section expansion reads
            // _storyIdByName both to filter and to sort floors.
            var axesEl    = BuildStbAxes(data);

            // ---- StbSections を先に構築して断面 ID マップを確定 ----
            var sectionsEl = BuildStbSections(data);

            // ---- 部材 (部材は _nodeBuilder にもノードを投げ込む) ----
            var membersEl = BuildStbMembers(data);

            // ---- StbNodeIdList を StbParallelAxis / StbStory に後注入 ----
            PopulateAxisNodeLists(data);
            // Both populate steps scan the final node list. No node may be added after this point,
            // or it would appear in StbNodes without being listed under its axis or story.
            // ApplyRestraints, which also asks the builder for nodes, runs inside BuildStbMembers
            // and therefore finishes before this.
            PopulateStoryNodeLists();

            // ---- StbNode を最後に構築 ----
            var nodesEl = BuildStbNodes();

            // ---- ST-Bridge ルート ----
            var stbModelEl = new XElement("StbModel");
            // Empty containers are left out. The StbModel children are written in the order nodes,
            // axes, stories, members, sections, which is not the order in which they were built.
            if (nodesEl.HasElements)   stbModelEl.Add(nodesEl);
            if (axesEl.HasElements)    stbModelEl.Add(axesEl);
            if (storiesEl.HasElements) stbModelEl.Add(storiesEl);
            if (membersEl.HasElements) stbModelEl.Add(membersEl);
            if (sectionsEl.HasElements) stbModelEl.Add(sectionsEl);

            // The tree is assembled with unqualified names and gets its namespace in a single pass
            // afterwards.
            var stbRoot = new XElement("ST_BRIDGE",
                new XAttribute("version", StbVersion),
                common,
                stbModelEl);
            // 全要素に ST-Bridge の名前空間を付与する。
            ApplyStbNamespace(stbRoot);
            // The byte encoding actually written comes from the XmlWriterSettings in WriteXml,
            // which produce UTF-8 without a byte order mark.
            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), stbRoot);

            WriteXml(doc, filePath);

            // Whenever the method returns, ok is true. Per-member problems appear only as
            // warnings, while argument errors and I/O errors surface as exceptions.
            return (true, _warnings);
        }

        // 要素とその子孫すべてに StbNs を付与する。
        private static void ApplyStbNamespace(XElement el)
        {
            // Only element names are requalified; attributes keep no namespace. The recursion
            // covers every descendant, so for example ST_BRIDGE, StbModel, StbNodes and each
            // StbNode all end up in StbNs.
            el.Name = StbNs + el.Name.LocalName;
            foreach (var ch in el.Elements())
                ApplyStbNamespace(ch);
        }

        // ------------------------------------------------------------
        // StbCommon
        // ------------------------------------------------------------
        private XElement BuildStbCommon(BuildingData data)
        {
            // A missing Global section leaves both global offsets at 0.
            double originX = data.Global?.Origin_X ?? 0;
            double originY = data.Global?.Origin_Y ?? 0;

            // strength_concrete は Catalog_Column / Catalog_MainBeam の最初の非空 Material_RC。
            // どちらにも無ければ Fc24 とする。
            string? concreteRaw = FirstNonEmpty(
                data.Catalog_Column?.Select(c => c.Material_RC).FirstOrDefault(s => !string.IsNullOrEmpty(s)),
                data.Catalog_MainBeam?.Select(c => c.Material_RC).FirstOrDefault(s => !string.IsNullOrEmpty(s)));
            // The column catalog is checked before the main beam catalog. Example: if no column
            // has a Material_RC but the first main beam with one says "Fc30", strength_concrete
            // becomes Fc30. If neither catalog has a value, Fc24 is written.
            string concrete = concreteRaw ?? "Fc24";

            // Building_Use becomes the project name when it is non-empty; otherwise the fixed
            // default name is used.
            string projectName = FirstNonEmpty(data.Metadata?.Building_Use) ?? "DalviZo Model";

            return new XElement("StbCommon",
                new XAttribute("project_name", projectName),
                new XAttribute("app_name", StbAppName),
                new XAttribute("app_version", StbAppVersion),
                new XAttribute("strength_concrete", concrete),
                new XAttribute("global_offset_X", FormatNumber(originX)),
                new XAttribute("global_offset_Y", FormatNumber(originY))
            );
        }

        // ------------------------------------------------------------
        // StbStory (階)
        // ------------------------------------------------------------
        // BLD_Level の Name / Distance から階を作る。GL 階は除外し、kind は StoryKind で推定する。
        private XElement BuildStbStories(BuildingData data)
        {
            var storiesEl = new XElement("StbStories");
            // With null Levels the container stays empty, and Export leaves StbStories out of the
            // model.
            if (data.Levels == null) return storiesEl;

            // Null or unnamed levels are dropped and the rest are sorted by Distance, so story ids
            // rise with height. OrderBy is stable, so levels at equal heights keep their input
            // order.
            var levels = data.Levels
                .Where(l => !string.IsNullOrEmpty(l?.Name))
                .OrderBy(l => l.Distance)
                .ToList();

            // Ids start at 1 and only advance for stories that are actually emitted, so skipped GL
            // levels leave no gaps.
            int nextId = 1;
            foreach (var lvl in levels)
            {
                // A level counts as GL if either the Is_GL flag is set or Level_Type equals "GL"
                // in any case.
                if (lvl.Is_GL || string.Equals(lvl.Level_Type, "GL", StringComparison.OrdinalIgnoreCase)) continue;

                // If two levels share a name, both StbStory elements are emitted, but the
                // dictionary keeps the id of the later one.
                _storyIdByName[lvl.Name] = nextId;

                // 子要素 StbNodeIdList は Populate* で注入
                var storyEl = new XElement("StbStory",
                    new XAttribute("id", nextId),
                    new XAttribute("name", lvl.Name),
                    new XAttribute("height", FormatNumber(lvl.Distance)),
                    new XAttribute("kind", StoryKind(lvl)),
                    new XAttribute("strength_concrete", "Fc24")
                );
                storiesEl.Add(storyEl);

                // The element is remembered together with its height. PopulateStoryNodeLists later
                // matches node Z values against this height.
                _storyNodeTargets.Add((storyEl, lvl.Distance));

                nextId++;
            }
            return storiesEl;
        }

        // BLD_Level の Level_Type / Name から StbStory/@kind (PENTHOUSE / ROOF / BASEMENT / GENERAL) を推定する。
        private static string StoryKind(Level lvl)
        {
            // Both inputs are trimmed and upper-cased, and a null level is treated like empty
            // strings.
            string type = (lvl?.Level_Type ?? "").Trim().ToUpperInvariant();
            string name = (lvl?.Name ?? "").Trim().ToUpperInvariant();

            // The checks run in this order and the first match wins. For example, name "PH1" gives
            // PENTHOUSE, "RF" or "R" gives ROOF, and "B1" gives BASEMENT (B followed by a digit).
            // A name "BF" or "B" alone stays GENERAL unless Level_Type marks it.
            if (type.Contains("PENTHOUSE") || type == "PH" || name == "PH" || name.StartsWith("PH")) return "PENTHOUSE";
            if (type.Contains("ROOF") || type == "RF" || name == "RF" || name == "R" || name.Contains("ROOF")) return "ROOF";
            if (type.Contains("BASEMENT") || type.Contains("UNDER") || type == "B" || (name.Length >= 2 && name[0] == 'B' && char.IsDigit(name[1]))) return "BASEMENT";

            return "GENERAL";
        }

        // ------------------------------------------------------------
        // StbAxes (通り芯)
        // ------------------------------------------------------------
        // Grids を group_name="X"/"Y" の 2 つの StbParallelAxes に分けて出力する。
        // 各 StbParallelAxis は id / name / distance を持ち、StbNodeIdList は PopulateAxisNodeLists で後から注入する。
        private XElement BuildStbAxes(BuildingData data)
        {
            var axesEl = new XElement("StbAxes");
            if (data.Grids == null) return axesEl;

            // Axis must be exactly "X" or "Y" (case-sensitive) and Label must be non-empty. Any
            // other grid is left out of both groups.
            var gridsX = data.Grids.Where(g => g?.Axis == "X" && !string.IsNullOrEmpty(g.Label)).ToList();
            var gridsY = data.Grids.Where(g => g?.Axis == "Y" && !string.IsNullOrEmpty(g.Label)).ToList();

            // One counter is shared by both groups. With three X grids and two Y grids, the X axes
            // get ids 1 to 3 and the Y axes get ids 4 to 5.
            int id        = 1;

            // ---- X 軸通り芯グループ (StbParallelAxes group_name="X") ----
            if (gridsX.Count > 0)
            {
                // The X group takes its X origin from Global.Origin_X and fixes Y at 0. The Y
                // group below mirrors this, with X fixed at 0 and Y taken from Global.Origin_Y.
                var paX = new XElement("StbParallelAxes",
                    new XAttribute("group_name", "X"),
                    new XAttribute("angle", "270"),
                    new XAttribute("X", FormatNumber(data.Global?.Origin_X ?? 0.0)),
                    new XAttribute("Y", "0"));
                foreach (var g in gridsX)
                {
                    var pa = new XElement("StbParallelAxis",
                        new XAttribute("id", id++),
                        new XAttribute("name", g.Label),
                        new XAttribute("distance", FormatNumber(g.Distance)));
                    paX.Add(pa);
                    // The element is stored with its raw label and an isX flag of true, so
                    // PopulateAxisNodeLists can resolve the axis coordinate later.
                    _axisNodeTargets.Add((pa, g.Label, true));
                }
                axesEl.Add(paX);
            }

            // ---- Y 軸通り芯グループ (StbParallelAxes group_name="Y") ----
            if (gridsY.Count > 0)
            {
                var paY = new XElement("StbParallelAxes",
                    new XAttribute("group_name", "Y"),
                    new XAttribute("angle", "0"),
                    new XAttribute("X", "0"),
                    new XAttribute("Y", FormatNumber(data.Global?.Origin_Y ?? 0.0)));
                foreach (var g in gridsY)
                {
                    var pa = new XElement("StbParallelAxis",
                        new XAttribute("id", id++),
                        new XAttribute("name", g.Label),
                        new XAttribute("distance", FormatNumber(g.Distance)));
                    paY.Add(pa);
                    _axisNodeTargets.Add((pa, g.Label, false));
                }
                axesEl.Add(paY);
            }

            return axesEl;
        }

        // ------------------------------------------------------------
        // StbNodeIdList の後注入 (StbParallelAxis / StbStory)
        // ------------------------------------------------------------
        // 通り芯 / 階の幾何条件と、構築済み _nodeBuilder.Nodes の座標を突き合わせて、
        // 該当する StbNodeId を <StbNodeIdList> に詰める。
        // 注入先の elem は BuildStbAxes / BuildStbStories で _axisNodeTargets / _storyNodeTargets に
        // 登録されている。
        private void PopulateAxisNodeLists(BuildingData data)
        {
            // Without a node builder there are no nodes to match, and no warnings are added.
            if (_nodeBuilder == null) return;
            var nodes = _nodeBuilder.Nodes;

            // Grid_Nodes の Offset を含めた節点座標を、参照する通り芯ラベルごとにまとめる。
            // 通り芯の外側に置いた Grid_Node の節点も、その通り芯の StbNodeIdList に含めるため。
            var offsetLabelPositions = new Dictionary<(string Label, bool IsX), List<(double X, double Y)>>();
            if (data?.Grid_Nodes != null)
            {
                foreach (var gn in data.Grid_Nodes)
                {
                    if (gn == null) continue;
                    var lx = gn.X_Label?.Trim();
                    var ly = gn.Y_Label?.Trim();
                    // A Grid_Node is skipped unless both labels are present and both resolve
                    // through the node builder.
                    if (string.IsNullOrEmpty(lx) || string.IsNullOrEmpty(ly)) continue;
                    if (!_nodeBuilder!.TryResolveGridLabel(lx!, true, out var baseX)) continue;
                    if (!_nodeBuilder.TryResolveGridLabel(ly!, false, out var baseY)) continue;
                    double posX = baseX + gn.Offset_X;
                    double posY = baseY + gn.Offset_Y;
                    // Keys are trimmed and upper-cased, and the lookup below normalizes each axis
                    // label the same way, so "x2 " and "X2" share one bucket.
                    foreach (var key in new[] { (Label: lx!.ToUpperInvariant(), IsX: true), (Label: ly!.ToUpperInvariant(), IsX: false) })
                    {
                        if (!offsetLabelPositions.TryGetValue(key, out var bucket))
                            offsetLabelPositions[key] = bucket = new List<(double, double)>();
                        bucket.Add((posX, posY));
                    }
                }
            }

            foreach (var (elem, label, isX) in _axisNodeTargets)
            {
                // An axis whose label the node builder cannot resolve is skipped without the
                // empty-list warning.
                if (!_nodeBuilder.TryResolveGridLabel(label, isX, out double target)) continue;
                offsetLabelPositions.TryGetValue((label?.Trim().ToUpperInvariant()!, isX), out var offsetTargets);
                XElement? listEl = null;
                foreach (var n in nodes)
                {
                    // An X axis compares node X and a Y axis compares node Y, within 1 mm and
                    // regardless of Z. A node on that line at any floor is therefore listed.
                    bool match = Math.Abs(isX ? n.X - target : n.Y - target) < AxisNodeTolerance;
                    // Grid_Nodes Offset 節点は通り芯座標からオフセット分だけズレるため、
                    // 参照 Grid_Node の座標と照合する（1mm 許容）。
                    if (!match && offsetTargets != null)
                    {
                        foreach (var t in offsetTargets)
                        {
                            // Offset points must match in both X and Y within 1 mm, so only nodes
                            // at that Grid_Node's shifted position are added.
                            if (Math.Abs(n.X - t.X) < AxisNodeTolerance && Math.Abs(n.Y - t.Y) < AxisNodeTolerance) { match = true; break; }
                        }
                    }
                    if (match)
                    {
                        // The list element is created only when the first match is found, so an
                        // axis with no nodes gets no empty StbNodeIdList.
                        if (listEl == null) listEl = new XElement("StbNodeIdList");
                        listEl.Add(new XElement("StbNodeId", new XAttribute("id", n.Id)));
                    }
                }
                // Node ids are added in Nodes order. An axis with no match only produces a
                // warning.
                if (listEl != null) elem.Add(listEl);
                else _warnings.Add($"[Axis] 通り芯 '{label}' 上に節点がありません (StbNodeIdList 省略)。");
            }
        }

        // 階 (StbStory) に StbNodeIdList を後注入する。
        // Z 値の差が 1mm 以内 (AxisNodeTolerance) のノードを集める。
        private void PopulateStoryNodeLists()
        {
            if (_nodeBuilder == null) return;
            var nodes = _nodeBuilder.Nodes;

            // Each story collects every node whose Z lies within 1 mm of the story height, at any
            // plan position. A node can fall under two stories only if their heights are less than
            // 2 mm apart.
            foreach (var (elem, z) in _storyNodeTargets)
            {
                XElement? listEl = null;
                foreach (var n in nodes)
                {
                    if (Math.Abs(n.Z - z) < AxisNodeTolerance)
                    {
                        if (listEl == null) listEl = new XElement("StbNodeIdList");
                        listEl.Add(new XElement("StbNodeId", new XAttribute("id", n.Id)));
                    }
                }
                // The warning reads the story name back from the element's own name attribute.
                if (listEl != null) elem.Add(listEl);
                else _warnings.Add($"[Story] 階 '{elem.Attribute("name")?.Value}' (Z={FormatNumber(z)}) 上に節点がありません " +
                                   "(StbNodeIdList 省略。SS7 で W086 になる可能性)。");
            }
        }

        // ------------------------------------------------------------
        // StbNodes (単一ノードリスト)
        // ------------------------------------------------------------
        // 各部材の構築時に _nodeBuilder へ登録されたノードを、StbNodes の構築時点で取り出す。
        private XElement BuildStbNodes()
        {
            var nodesEl = new XElement("StbNodes");
            // Nodes are written in the order the builder holds them, each with its id, coordinates
            // and kind.
            foreach (var n in _nodeBuilder!.Nodes)
            {
                nodesEl.Add(new XElement("StbNode",
                    new XAttribute("id", n.Id),
                    new XAttribute("X", FormatNumber(n.X)),
                    new XAttribute("Y", FormatNumber(n.Y)),
                    new XAttribute("Z", FormatNumber(n.Z)),
                    new XAttribute("kind", n.Kind)));
            }
            return nodesEl;
        }

        // ------------------------------------------------------------
        // StbSections
        // ------------------------------------------------------------
        private XElement BuildStbSections(BuildingData data)
        {
            var sectionsEl = new XElement("StbSections");
            var sectionEls = new List<XElement>();

            // Sections from every catalog are gathered into one flat list. The member builders
            // later look up section ids through the *SectionIdByTypeId maps of this same
            // _sectionExporter.
            sectionEls.AddRange(_sectionExporter!.BuildColumnSectionElements(data.Catalog_Column));
            sectionEls.AddRange(_sectionExporter.BuildMainBeamSectionElements(data.Catalog_MainBeam));
            sectionEls.AddRange(_sectionExporter.BuildSecondaryBeamSectionElements(data.Catalog_SecondaryBeam));
            sectionEls.AddRange(_sectionExporter.BuildBraceSectionElements(data.Catalog_Brace));
            sectionEls.AddRange(_sectionExporter.BuildWallSectionElements(data.Catalog_Wall));
            sectionEls.AddRange(_sectionExporter.BuildSlabSectionElements(data.Catalog_Slab));

            // Post 断面: 2.0.2 標準に対応する要素がないためスキップ
            var _postOmitted = _sectionExporter.BuildPostSectionElements(data.Catalog_Post);
            // Post sections are built and counted but never added to sectionEls. Only their count
            // is reported in a warning.
            if (_postOmitted.Count > 0) _warnings.Add($"[Section] Post 断面 {_postOmitted.Count} 件は 2.0.2 の StbSections に非対応のためスキップしました。");

            // ---- 階別断面展開 ----
            // StbSecColumn_*/StbSecBeam_*/StbSecBrace_* について、使用される階ごとに複製して
            // StbSec_*[@floor] を付与し、id を分ける。
            ExpandSectionsPerFloor(data, sectionEls);

            // ST-Bridge Standard XSD Ver.2.0.2 に準拠した出力順序で並び替え
            // (StbSecSteel は内容がある場合のみ出力)
            var orderedElements = new List<XElement>();
            // The steel block is requested after the per-floor expansion. It fills the StbSecSteel
            // slot only when it has child elements.
            var steelElements = _sectionExporter!.BuildStbSecSteelElement();
            // Elements are bucketed by local name following SectionElementOrder. An element whose
            // name is not in that list is not output. Within one name, list order is kept, so
            // originals come before their per-floor copies.
            foreach (var name in SectionElementOrder)
            {
                if (name == "StbSecSteel")
                {
                    // StbSecSteel は内容がある場合のみ出力
                    if (steelElements.HasElements) orderedElements.Add(steelElements);
                    continue;
                }
                foreach (var el in sectionEls)
                    if (el.Name.LocalName == name) orderedElements.Add(el);
            }

            // Adding a list adds each element in turn, directly under StbSections.
            sectionsEl.Add(orderedElements);

            return sectionsEl;
        }

        // ST-Bridge Standard の断面要素の出力順序
        private static readonly string[] SectionElementOrder = new[]
        {
            "StbSecColumn_RC", "StbSecColumn_S", "StbSecColumn_SRC", "StbSecColumn_CFT",
            "StbSecBeam_RC", "StbSecBeam_S", "StbSecBeam_SRC",
            "StbSecBrace_S",
            "StbSecSlab_RC", "StbSecSlabDeck", "StbSecSlabPrecast",
            "StbSecWall_RC",
            "StbSecFoundation_RC", "StbSecPile_RC", "StbSecPile_S", "StbSecPileProduct",
            "StbSecOpen_RC", "StbSecParapet_RC",
            "StbSecSteel", "StbSecUndefined",
        };

        // 階別展開対象の断面要素 (柱 / 梁 / ブレース)
private static readonly HashSet<string> FloorAllowedSections = new(StringComparer.Ordinal)
        {
            "StbSecColumn_RC", "StbSecColumn_S", "StbSecColumn_SRC", "StbSecColumn_CFT",
            "StbSecBeam_RC", "StbSecBeam_S", "StbSecBeam_SRC",
            "StbSecBrace_S",
        };

        // Section 要素を階別に複製し、_floorSectionIds にマップ登録する。
        private void ExpandSectionsPerFloor(BuildingData data, List<XElement> sectionEls)
        {
            // A section expands only when its name attribute equals a Type_ID found in the
            // layouts, because floorMap is keyed by Type_ID.
            var floorMap = BuildTypeIdFloorMap(data);

            // id の空き番号を sectionEls の max から決定
            int nextId = 1;
            // nextId starts after the largest numeric id among all collected sections, not just
            // the expandable ones, so copies never reuse an existing id. For example, existing ids
            // 1 to 12 give nextId 13.
            foreach (var el in sectionEls)
                if (int.TryParse(el.Attribute("id")?.Value, out var n) && n >= nextId) nextId = n + 1;

            var extras = new List<XElement>();
            foreach (var el in sectionEls)
            {
                var localName = el.Name.LocalName;
                // Only column, beam and brace sections are duplicated. Slab and wall sections are
                // never duplicated and never get a floor attribute.
                if (!FloorAllowedSections.Contains(localName)) continue;
                var sName = el.Attribute("name")?.Value;
                if (string.IsNullOrEmpty(sName)) continue;
                // A section that is unused on every exported floor keeps no floor attribute and
                // gets no map entry.
                if (!floorMap.TryGetValue(sName!, out var floors) || floors.Count == 0) continue;

                // floor を StbStory.id 順で並べ、最初の階は元の要素 (id 保持) を使う
                var sortedFloors = floors.OrderBy(f => _storyIdByName.TryGetValue(f, out var sid) ? sid : int.MaxValue).ToList();
                // Floors are sorted by story id, with unknown names last. Example: section "G1"
                // with id 4, used on 3F and 1F (story ids 3 and 1), with nextId 13: the original
                // gets floor=1F and keeps id 4, and a copy gets id 13 and floor=3F. The map then
                // holds G1|1F→4 and G1|3F→13. A non-numeric id makes baseId 0.
                int baseId = int.TryParse(el.Attribute("id")?.Value, out var bid) ? bid : 0;

                el.SetAttributeValue("floor", sortedFloors[0]);
                _floorSectionIds[FloorKey(sName!, sortedFloors[0])] = baseId;

                for (int i = 1; i < sortedFloors.Count; i++)
                {
                    // The XElement copy constructor deep-copies attributes and children, so the
                    // copy's id and floor can change without altering the original.
                    var dup = new XElement(el);
                    dup.SetAttributeValue("id", nextId);
                    dup.SetAttributeValue("floor", sortedFloors[i]);
                    _floorSectionIds[FloorKey(sName!, sortedFloors[i])] = nextId;
                    extras.Add(dup);
                    nextId++;
                }
            }

            // Copies are collected separately and appended after the loop, because sectionEls
            // cannot be modified while the foreach is enumerating it.
            sectionEls.AddRange(extras);
        }

        // StbNodeIdOrder 要素 (面要素の節点配列) を生成する。
        private static XElement NodeIdOrder(params int[] ids) =>
            new XElement("StbNodeIdOrder", string.Join(" ", ids));

        // ------------------------------------------------------------
        // StbMembers
        // ------------------------------------------------------------

        // StbMembers 全体。柱 → 間柱 → 大梁 → 小梁 → ブレース → スラブ → 壁 の順に包含する。
        private XElement BuildStbMembers(BuildingData data)
        {
            // Each member builder numbers its own ids from 1, so for example a column and a girder
            // can both have id 1. Every builder also asks _nodeBuilder for its end or corner
            // nodes.
            var membersEl = new XElement("StbMembers");

            var columnsEl = BuildStbColumns(data);
            if (columnsEl.HasElements) membersEl.Add(columnsEl);

            var postsEl = BuildStbPosts(data);
            if (postsEl.HasElements) membersEl.Add(postsEl);

            var girdersEl = BuildStbGirders(data);
            if (girdersEl.HasElements) membersEl.Add(girdersEl);

            var beamsEl = BuildStbBeams(data);
            if (beamsEl.HasElements) membersEl.Add(beamsEl);

            var bracesEl = BuildStbBraces(data);
            if (bracesEl.HasElements) membersEl.Add(bracesEl);

            var slabsEl = BuildStbSlabs(data);
            if (slabsEl.HasElements) membersEl.Add(slabsEl);

            var wallsEl = BuildStbWalls(data);
            if (wallsEl.HasElements) membersEl.Add(wallsEl);

            // TertiaryBeam は v0.2 では未対応
            if ((data.Layout_TertiaryBeam?.Count ?? 0) > 0)
                _warnings.Add($"[TertiaryBeam] {data.Layout_TertiaryBeam!.Count} 件は v0.2 では未対応のためスキップしました (#139 後続で対応)。");

            // MatFoundation は Area_Code → 範囲指定の解決が複雑なため、Restraint 注入対象外とする。
            if ((data.Layout_MatFoundation?.Count ?? 0) > 0)
                _warnings.Add($"[MatFoundation] {data.Layout_MatFoundation!.Count} 件は Restraint 注入対象外 (Area_Code 解決が複雑)。");

            // ---- 柱脚・基礎節点の拘束条件を収集 ----
            ApplyRestraints(data);

            return membersEl;
        }

        // ------------------------------------------------------------
        // StbColumns (Layout_Column)
        // ------------------------------------------------------------
        private XElement BuildStbColumns(BuildingData data)
        {
            // With null Layout_Column the container stays empty, and BuildStbMembers omits it.
            var columnsEl = new XElement("StbColumns");
            if (data.Layout_Column == null) return columnsEl;

            int memberId = 1;
            foreach (var col in data.Layout_Column)
            {
                if (col == null || col.Is_Void) continue;
                // A column with no floor or no grid position is dropped without a warning. An
                // unknown Type_ID is dropped with a warning.
                if (string.IsNullOrEmpty(col.Floor) || string.IsNullOrEmpty(col.Grid_Intersection)) continue;

                if (!_sectionExporter!.ColumnSectionIdByTypeId.TryGetValue(col.Type_ID ?? "", out var secId))
                {
                    _warnings.Add($"[Column] Type_ID '{col.Type_ID}' は Catalog_Column に存在せず、出力をスキップしました (Floor={col.Floor}).");
                    continue;
                }
                // The catalog section id is swapped for the per-floor copy when
                // ExpandSectionsPerFloor made one for this type and floor.
                secId = ResolveFloorSectionId(col.Type_ID, col.Floor, secId);

                // A return value of 0 means the grid intersection or the floor could not be
                // resolved.
                int nIdBottom = _nodeBuilder!.GetOrCreateNode(col.Grid_Intersection, col.Floor, "ON_GRID");
                if (nIdBottom == 0) { _warnings.Add($"[Column] Grid '{col.Grid_Intersection}' Floor '{col.Floor}' の bottom ノード解決に失敗しました。"); continue; }

                // top 節点は上階の Z に置く。
                double zAbove = _nodeBuilder.GetZAbove(col.Floor);
                // Node id n is read back as Nodes[n - 1]. This relies on node ids being 1-based
                // positions in the builder's list.
                var botNode = _nodeBuilder.Nodes[nIdBottom - 1];
                // The top node uses the bottom node's X and Y at the Z of the story above, so the
                // column stays vertical.
                int nIdTop = _nodeBuilder.GetOrCreateNodeAt(botNode.X, botNode.Y, zAbove, "ON_GRID");

                // 端部条件は 6 文字の End_Release_Code を優先し、無ければ旧 Joint 文字列を使う。
                string memberReleaseWarningLocation = $"Layout_Column[Floor='{col.Floor}', Grid='{col.Grid_Intersection}']";
                // These calls only add terminology or format warnings; they do not change the
                // conditions computed below.
                WarnIfLegacyMemberReleaseTerm(col.Column_Base_Joint, memberReleaseWarningLocation + ".Column_Base_Joint");
                WarnIfInvalidRestraintCode(col.Base_End_Release_Code, memberReleaseWarningLocation + ".Base_End_Release_Code");
                WarnIfLegacyMemberReleaseTerm(col.Column_Top_Joint, memberReleaseWarningLocation + ".Column_Top_Joint");
                WarnIfInvalidRestraintCode(col.Top_End_Release_Code, memberReleaseWarningLocation + ".Top_End_Release_Code");
                // A non-empty End_Release code takes precedence over the joint text. Example:
                // Base_End_Release_Code "FFFRRR" gives PIN. An empty code with Column_Base_Joint
                // "Pin" also gives PIN, and both empty gives FIX.
                string condB = JointToCondition(!string.IsNullOrEmpty(col.Base_End_Release_Code) ? col.Base_End_Release_Code : col.Column_Base_Joint);
                string condT = JointToCondition(!string.IsNullOrEmpty(col.Top_End_Release_Code) ? col.Top_End_Release_Code : col.Column_Top_Joint);

                // Bottom and top offsets both take Offset_X and Offset_Y. CFT is allowed in
                // kind_structure for columns.
                columnsEl.Add(new XElement("StbColumn",
                    new XAttribute("id", memberId),
                    new XAttribute("name", "C" + memberId),
                    new XAttribute("id_node_bottom", nIdBottom),
                    new XAttribute("id_node_top", nIdTop),
                    new XAttribute("id_section", secId),
                    new XAttribute("kind_structure", SanitizeKindStructure(ColumnKindStructure(data, col.Type_ID), allowCFT: true)),
                    // rotation単位は度。FormatNumber で固定小数点表記
                    new XAttribute("rotate", FormatNumber(col.Rotation)),
                    // ST-Bridge 2.0.2 XSD: StbColumnのoffset属性名は offset_bottom_X / offset_bottom_Y / offset_top_X / offset_top_Y
                    new XAttribute("offset_bottom_X", FormatNumber(col.Offset_X)),
                    new XAttribute("offset_bottom_Y", FormatNumber(col.Offset_Y)),
                    new XAttribute("offset_top_X", FormatNumber(col.Offset_X)),
                    new XAttribute("offset_top_Y", FormatNumber(col.Offset_Y)),
                    // 端部条件 (未指定時は FIX)
                    new XAttribute("condition_bottom", condB),
                    new XAttribute("condition_top", condT)));
                memberId++;
            }
            return columnsEl;
        }

        // Layout_Column.Type_ID ⇒ Catalog_Column.Member_Type で構造種別を解決する
        private static string ColumnKindStructure(BuildingData data, string? typeId)
        {
            // A missing type id or catalog gives "S", and so does a type absent from the catalog
            // or one with a null Member_Type. The first catalog entry with a matching Type_ID
            // wins.
            if (string.IsNullOrEmpty(typeId) || data.Catalog_Column == null) return "S";
            var c = data.Catalog_Column.FirstOrDefault(x => x.Type_ID == typeId);
            return c?.Member_Type?.ToUpperInvariant() ?? "S";
        }

        // Member_Type を 2.0.2 許可値にサニタイズする。allowCFT=false なら CFT は UNDEFINED に縮退
        private static string SanitizeKindStructure(string? raw, bool allowCFT)
        {
            // Input is trimmed and upper-cased. Examples: " src " gives SRC. "CFT" gives CFT only
            // when allowCFT is true, otherwise UNDEFINED. Any other value, such as "PC", gives
            // UNDEFINED.
            switch ((raw ?? "").Trim().ToUpperInvariant())
            {
                case "RC":   return "RC";
                case "S":    return "S";
                case "SRC":  return "SRC";
                case "CFT":  return allowCFT ? "CFT" : "UNDEFINED";
                default:     return "UNDEFINED";
            }
        }

        // ------------------------------------------------------------
        // StbPosts (間柱)
        // ------------------------------------------------------------
        private XElement BuildStbPosts(BuildingData data)
        {
            var postsEl = new XElement("StbPosts");
            if (data.Layout_Post == null) return postsEl;

            int memberId = 1;
            foreach (var post in data.Layout_Post)
            {
                if (post == null || post.Is_Void) continue;
                if (string.IsNullOrEmpty(post.Floor) || string.IsNullOrEmpty(post.Grid_Intersection)) continue;

                // Post section ids are not passed through ResolveFloorSectionId, so every post
                // keeps its catalog section id.
                if (!_sectionExporter!.PostSectionIdByTypeId.TryGetValue(post.Type_ID ?? "", out var secId))
                {
                    _warnings.Add($"[Post] Type_ID '{post.Type_ID}' は Catalog_Post に存在せず、出力をスキップしました。");
                    continue;
                }

                int nIdBottom = _nodeBuilder!.GetOrCreateNode(post.Grid_Intersection, post.Floor, "ON_GRID");
                // Unlike columns, an unresolved bottom node skips the post without a warning.
                if (nIdBottom == 0) continue;

                double zAbove = _nodeBuilder.GetZAbove(post.Floor);
                var botNode = _nodeBuilder.Nodes[nIdBottom - 1];
                int nIdTop = _nodeBuilder.GetOrCreateNodeAt(botNode.X, botNode.Y, zAbove, "ON_GRID");

                // 端部条件は 6 文字の End_Release_Code を優先し、無ければ旧 Joint 文字列を使う。
                string memberReleaseWarningLocation = $"Layout_Post[Floor='{post.Floor}', Grid='{post.Grid_Intersection}']";
                WarnIfLegacyMemberReleaseTerm(post.Post_Base_Joint, memberReleaseWarningLocation + ".Post_Base_Joint");
                WarnIfInvalidRestraintCode(post.Base_End_Release_Code, memberReleaseWarningLocation + ".Base_End_Release_Code");
                WarnIfLegacyMemberReleaseTerm(post.Post_Top_Joint, memberReleaseWarningLocation + ".Post_Top_Joint");
                WarnIfInvalidRestraintCode(post.Top_End_Release_Code, memberReleaseWarningLocation + ".Top_End_Release_Code");
                string condB = JointToCondition(!string.IsNullOrEmpty(post.Base_End_Release_Code) ? post.Base_End_Release_Code : post.Post_Base_Joint);
                string condT = JointToCondition(!string.IsNullOrEmpty(post.Top_End_Release_Code) ? post.Top_End_Release_Code : post.Post_Top_Joint);

                // Posts carry rotation and end conditions but no offset attributes. The P names
                // use their own counter, which starts at 1.
                postsEl.Add(new XElement("StbPost",
                    new XAttribute("id", memberId),
                    new XAttribute("name", "P" + memberId),
                    new XAttribute("id_node_bottom", nIdBottom),
                    new XAttribute("id_node_top", nIdTop),
                    new XAttribute("id_section", secId),
                    new XAttribute("kind_structure", SanitizeKindStructure(PostKindStructure(data, post.Type_ID), allowCFT: true)),
                    // 間柱にはオフセット属性を出力しない
                    new XAttribute("rotate", FormatNumber(post.Rotation)),
                    new XAttribute("condition_bottom", condB),
                    new XAttribute("condition_top", condT)));
                memberId++;
            }
            return postsEl;
        }

        // Layout_Post.Type_ID ⇒ Catalog_Post.Member_Type で構造種別を解決する
        private static string PostKindStructure(BuildingData data, string? typeId)
        {
            // Same lookup rules as ColumnKindStructure, but against Catalog_Post.
            if (string.IsNullOrEmpty(typeId) || data.Catalog_Post == null) return "S";
            var c = data.Catalog_Post.FirstOrDefault(x => x.Type_ID == typeId);
            return c?.Member_Type?.ToUpperInvariant() ?? "S";
        }

        // ------------------------------------------------------------
        // StbGirders (Layout_MainBeam)
        // ------------------------------------------------------------
        private XElement BuildStbGirders(BuildingData data)
        {
            var girdersEl = new XElement("StbGirders");
            if (data.Layout_MainBeam == null) return girdersEl;

            int memberId = 1;
            foreach (var beam in data.Layout_MainBeam)
            {
                if (beam == null || beam.Is_Void) continue;
                // A girder needs a floor and both grid ends; otherwise it is skipped silently.
                if (string.IsNullOrEmpty(beam.Floor) || string.IsNullOrEmpty(beam.Start_Grid) || string.IsNullOrEmpty(beam.End_Grid)) continue;

                if (!_sectionExporter!.MainBeamSectionIdByTypeId.TryGetValue(beam.Type_ID ?? "", out var secId))
                {
                    _warnings.Add($"[Girder] Type_ID '{beam.Type_ID}' は Catalog_MainBeam に存在せず、スキップしました。");
                    continue;
                }
                // The section id is resolved per floor just as for columns.
                secId = ResolveFloorSectionId(beam.Type_ID, beam.Floor, secId);

                // Both ends are placed at the same floor, so girders are horizontal between the
                // two grid nodes.
                int nIdStart = _nodeBuilder!.GetOrCreateNode(beam.Start_Grid, beam.Floor, "ON_GRID");
                int nIdEnd   = _nodeBuilder.GetOrCreateNode(beam.End_Grid, beam.Floor, "ON_GRID");
                // If either end fails to resolve, the whole girder is skipped with one warning.
                // Any node already created for the other end stays in the node list.
                if (nIdStart == 0 || nIdEnd == 0)
                {
                    _warnings.Add($"[Girder] '{beam.Start_Grid}'→'{beam.End_Grid}' Floor='{beam.Floor}' のノード解決に失敗。");
                    continue;
                }

                // 端部条件: End_Release_*_Code を優先し、無ければ Joint_Start / Joint_End を使う。
                string condS = JointToCondition(!string.IsNullOrEmpty(beam.End_Release_Start_Code) ? beam.End_Release_Start_Code : beam.Joint_Start);
                string condE = JointToCondition(!string.IsNullOrEmpty(beam.End_Release_End_Code) ? beam.End_Release_End_Code : beam.Joint_End);

                // Girders always get isFoundation false. Unlike columns and posts, they do not go
                // through the legacy-term or code-format warnings.
                girdersEl.Add(new XElement("StbGirder",
                    new XAttribute("id", memberId),
                    new XAttribute("name", "G" + memberId),
                    new XAttribute("id_node_start", nIdStart),
                    new XAttribute("id_node_end", nIdEnd),
                    new XAttribute("id_section", secId),
                    new XAttribute("kind_structure", SanitizeKindStructure(BeamKindStructure(data.Catalog_MainBeam, beam.Type_ID), allowCFT: false)),
                    new XAttribute("isFoundation", "false"),
                    new XAttribute("rotate", FormatNumber(beam.Rotation)),
                    new XAttribute("offset_start_X", FormatNumber(beam.Offset_Start_X)),
                    new XAttribute("offset_start_Y", FormatNumber(beam.Offset_Start_Y)),
                    new XAttribute("offset_end_X", FormatNumber(beam.Offset_End_X)),
                    new XAttribute("offset_end_Y", FormatNumber(beam.Offset_End_Y)),
                    new XAttribute("condition_start", condS),
                    new XAttribute("condition_end", condE)));
                memberId++;
            }
            return girdersEl;
        }

        /// <summary>
        /// This is generic over the catalog entry type, so Type_ID and Member_Type are read by
        /// reflection for each item. An entry without a Type_ID property never matches. A match
        /// without a string Member_Type gives "S". The comparison is ordinal and case-sensitive.
        /// </summary>
        private static string BeamKindStructure<TCatalog>(List<TCatalog>? catalogs, string? typeId) where TCatalog : class
        {
            if (string.IsNullOrEmpty(typeId) || catalogs == null) return "S";
            foreach (var c in catalogs)
            {
                var tIdProp = c.GetType().GetProperty("Type_ID");
                if (string.Equals(tIdProp?.GetValue(c) as string, typeId, StringComparison.Ordinal))
                {
                    var mtProp = c.GetType().GetProperty("Member_Type");
                    return (mtProp?.GetValue(c) as string ?? "S").ToUpperInvariant();
                }
            }
            return "S";
        }

        // ------------------------------------------------------------
        // StbBeams (Layout_SecondaryBeam)
        // ------------------------------------------------------------
        private XElement BuildStbBeams(BuildingData data)
        {
            var beamsEl = new XElement("StbBeams");
            // One id sequence covers both secondary and cantilever beams. Cantilevers continue the
            // numbering after the last secondary beam, with names B… and then CB….
            int memberId = 1;

            // ---- 小梁 (SecondaryBeam) ----
            // Area_Code の範囲を max(Division, Spans.Count) で等分し、各分割位置に小梁を置く。
            // 各スパンの Type_ID / Rotation は Spans[i] から取り、Type_ID の無いスパンは出力しない。
            if (data.Layout_SecondaryBeam != null)
            {
                foreach (var sb in data.Layout_SecondaryBeam)
                {
                    if (sb == null || sb.Is_Void) continue;
                    if (string.IsNullOrEmpty(sb.Floor) || string.IsNullOrEmpty(sb.Area_Code)) continue;

                    // The Area_Code must split into two corner grid strings; otherwise the beam is
                    // skipped with a warning.
                    if (!TryParseAreaCode(sb.Area_Code, out var startStr, out var endStr))
                    {
                        _warnings.Add($"[Beam] Area_Code '{sb.Area_Code}' のパースに失敗 (期待形式: X1Y1-X2Y2)。スキップしました。");
                        continue;
                    }

                    var spans = sb.Spans ?? new List<SpanEntry>();
                    // Example: Division 3 with two Spans gives three positions. The third has no
                    // span entry, so no beam is emitted there. Division 0 with no spans skips the
                    // whole entry.
                    int divCount = Math.Max(sb.Division, spans.Count);
                    if (divCount <= 0) continue;

                    if (!TryGridXY(startStr, out double xMin, out double yMin)) { _warnings.Add($"[Beam] Area_Code '{sb.Area_Code}' の Grid 座標解決失敗。"); continue; }
                    if (!TryGridXY(endStr, out double xMax, out double yMax)) { _warnings.Add($"[Beam] Area_Code '{sb.Area_Code}' の Grid 座標解決失敗。"); continue; }

                    // Every span of this entry is placed at the floor's Z, with no offset.
                    double zFloor = _nodeBuilder!.GetZ(sb.Floor);
                    // Any Direction other than "X" (ignoring case), including null, is treated as
                    // the Y direction.
                    bool isXDir = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                    // 分割位置 (X 方向の小梁なら Y 座標、Y 方向なら X 座標)
                    var spanQs = isXDir
                        ? MB_GridGeometry.DivisionPositionsByLerp(yMin, yMax, divCount).ToList()
                        : MB_GridGeometry.DivisionPositionsByLerp(xMin, xMax, divCount).ToList();
                    // Area がオフセット節点に触れる場合は、Area の四隅を使って小梁線を求める。
                    MB_GridGeometry.GridQuad areaQuad = default;
                    // The quad is used only when a grid system exists, the area touches an offset
                    // node, and the quad lookup succeeds. Otherwise the corner coordinates from
                    // TryGridXY are used.
                    bool useQuad = _gridSystem != null && _gridSystem.AreaTouchesNodeOffset(sb.Area_Code!)
                        && _gridSystem.TryGetAreaQuad(sb.Area_Code!, out areaQuad);
                    // spanMin and spanMax bound the coordinate that varies across divisions: Y for
                    // X-direction beams and X for Y-direction beams.
                    double spanMin = isXDir ? Math.Min(yMin, yMax) : Math.Min(xMin, xMax);
                    double spanMax = isXDir ? Math.Max(yMin, yMax) : Math.Max(xMin, xMax);

                    for (int i = 0; i < divCount; i++)
                    {
                        var span = i < spans.Count ? spans[i] : null;
                        // A missing span, or one with a null Type_ID, becomes an empty string and
                        // is skipped without a warning.
                        string? resolvedTypeId = span?.Type_ID ?? "";
                        if (string.IsNullOrEmpty(resolvedTypeId)) continue;

                        if (!_sectionExporter!.SecondaryBeamSectionIdByTypeId.TryGetValue(resolvedTypeId, out var secId))
                        {
                            _warnings.Add($"[Beam] Span Type_ID '{resolvedTypeId}' は Catalog_SecondaryBeam に存在せず、スキップ。");
                            continue;
                        }
                        secId = ResolveFloorSectionId(resolvedTypeId, sb.Floor, secId);

                        double x1, y1, x2, y2;
                        // On the quad path the division position is mapped onto the possibly
                        // skewed area. Otherwise an X-direction beam runs from xMin to xMax at y =
                        // spanQs[i], and a Y-direction beam runs from yMin to yMax at x =
                        // spanQs[i].
                        if (useQuad)
                        {
                            // 分割位置を 0..1 に正規化し、四隅の間の線を求める。
                            double t = spanMax - spanMin != 0 ? (spanQs[i] - spanMin) / (spanMax - spanMin) : 0;
                            // Worked example: spanMin 0, spanMax 6000 and a division position of
                            // 2000 give t = 1/3, so the line is taken one third of the way across
                            // the quad. A zero-width area gives t = 0.
                            var (posA, posB) = isXDir ? areaQuad.SpanLineAtV(t) : areaQuad.SpanLineAtU(t);
                            (x1, y1, x2, y2) = (posA.Item1, posA.Item2, posB.Item1, posB.Item2);
                        }
                        else if (isXDir) { x1 = xMin; y1 = spanQs[i]; x2 = xMax; y2 = spanQs[i]; }
                        else { x1 = spanQs[i]; y1 = yMin; x2 = spanQs[i]; y2 = yMax; }

                        // Beam end nodes get kind ON_BEAM, while other member nodes in this class
                        // use ON_GRID.
                        int nIdStart = _nodeBuilder.GetOrCreateNodeAt(x1, y1, zFloor, "ON_BEAM");
                        int nIdEnd   = _nodeBuilder.GetOrCreateNodeAt(x2, y2, zFloor, "ON_BEAM");
                        // Start and end conditions come from the parent entry, so every span of
                        // one secondary beam shares them.
                        string condS = JointToCondition(!string.IsNullOrEmpty(sb.End_Release_Start_Code) ? sb.End_Release_Start_Code : sb.Joint_Start);
                        string condE = JointToCondition(!string.IsNullOrEmpty(sb.End_Release_End_Code) ? sb.End_Release_End_Code : sb.Joint_End);

                        beamsEl.Add(new XElement("StbBeam",
                            new XAttribute("id", memberId),
                            new XAttribute("name", "B" + memberId),
                            new XAttribute("id_node_start", nIdStart),
                            new XAttribute("id_node_end", nIdEnd),
                            new XAttribute("id_section", secId),
                            new XAttribute("kind_structure", SanitizeKindStructure(BeamKindStructure(data.Catalog_SecondaryBeam, resolvedTypeId), allowCFT: false)),
                            new XAttribute("isFoundation", "false"),
                            new XAttribute("rotate", FormatNumber(span?.Rotation ?? 0)),
                            new XAttribute("condition_start", condS),
                            new XAttribute("condition_end", condE)));
                        memberId++;
                    }
                }
            }

            // ---- 片持ち梁 (CantileverBeam) ----
            // 基準 Grid (Base_Grid) から Direction (X+/X-/Y+/Y-) に Length [mm] だけ伸ばした梁として StbBeams に出力する。
            if (data.Layout_CantileverBeam != null)
            {
                foreach (var cb in data.Layout_CantileverBeam)
                {
                    if (cb == null || cb.Is_Void) continue;
                    if (string.IsNullOrEmpty(cb.Floor) || string.IsNullOrEmpty(cb.Base_Grid)) continue;

                    // Base_Grid が "A-X0" の形の時は "A" の部分のみを取る
                    string gridStr = cb.Base_Grid.Contains("-") ? cb.Base_Grid.Split('-')[0] : cb.Base_Grid;

                    if (!TryGridXY(gridStr, out double xBase, out double yBase))
                    {
                        _warnings.Add($"[Cantilever] Base_Grid '{cb.Base_Grid}' の Grid 座標解決失敗。");
                        continue;
                    }

                    // Cantilever beams use the secondary beam catalog for both the section id and
                    // kind_structure.
                    if (!_sectionExporter!.SecondaryBeamSectionIdByTypeId.TryGetValue(cb.Type_ID ?? "", out var secId))
                    {
                        _warnings.Add($"[Cantilever] Type_ID '{cb.Type_ID}' は Catalog_SecondaryBeam に存在せず、スキップ。");
                        continue;
                    }
                    secId = ResolveFloorSectionId(cb.Type_ID, cb.Floor, secId);

                    double zFloor = _nodeBuilder!.GetZ(cb.Floor);
                    double xEnd = xBase, yEnd = yBase;
                    // Direction must be X+, X-, Y+ or Y-, in any case. Example: a base at (6000,
                    // 0) with Y+ and Length 1500 ends at (6000, 1500). Any other value skips the
                    // beam; the continue inside the switch moves on to the next cantilever.
                    switch ((cb.Direction ?? "").ToUpperInvariant())
                    {
                        case "X+": xEnd += cb.Length; break;
                        case "X-": xEnd -= cb.Length; break;
                        case "Y+": yEnd += cb.Length; break;
                        case "Y-": yEnd -= cb.Length; break;
                        default:
                            _warnings.Add($"[Cantilever] Direction '{cb.Direction}' は不正。スキップ。");
                            continue;
                    }

                    // If the end lands within 1 mm of the base on both axes, for instance when
                    // Length is 0, the beam collapses to a point and is skipped with a warning.
                    if (Math.Abs(xEnd - xBase) < 1.0 && Math.Abs(yEnd - yBase) < 1.0)
                    {
                        _warnings.Add($"[Cantilever] Type='{cb.Type}' Base_Grid='{cb.Base_Grid}' Direction='{cb.Direction}' " +
                                      $"Length={cb.Length} → 始端=終端で退化。BeamNose は v0.2 では未対応のためスキップ。");
                        continue;
                    }

                    // The base node sits at the grid point on the floor Z, and the far end is a
                    // separate node at the extended point.
                    int nIdStart = _nodeBuilder.GetOrCreateNodeAt(xBase, yBase, zFloor, "ON_GRID");
                    int nIdEnd   = _nodeBuilder.GetOrCreateNodeAt(xEnd, yEnd, zFloor, "ON_GRID");
                    // Only the start end uses the release code or joint text. The free end is
                    // always written as PIN.
                    string condS = JointToCondition(!string.IsNullOrEmpty(cb.End_Release_Start_Code) ? cb.End_Release_Start_Code : cb.Joint_Start);
                    // 片持ちの自由端は PIN とする
                    string condE = "PIN";

                    beamsEl.Add(new XElement("StbBeam",
                        new XAttribute("id", memberId),
                        new XAttribute("name", "CB" + memberId),
                        new XAttribute("id_node_start", nIdStart),
                        new XAttribute("id_node_end", nIdEnd),
                        new XAttribute("id_section", secId),
                        new XAttribute("kind_structure", SanitizeKindStructure(BeamKindStructure(data.Catalog_SecondaryBeam, cb.Type_ID), allowCFT: false)),
                        new XAttribute("isFoundation", "false"),
                        new XAttribute("rotate", FormatNumber(cb.Rotation)),
                        new XAttribute("condition_start", condS),
                        new XAttribute("condition_end", condE)));
                    memberId++;
                }
            }

            return beamsEl;
        }

        // ------------------------------------------------------------
        // StbBraces
        // ------------------------------------------------------------
        private XElement BuildStbBraces(BuildingData data)
        {
            var bracesEl = new XElement("StbBraces");
            if (data.Layout_Brace == null) return bracesEl;

            int memberId = 1;
            foreach (var br in data.Layout_Brace)
            {
                if (br == null || br.Is_Void) continue;
                // A brace needs a floor and both grid ends; otherwise it is skipped silently.
                if (string.IsNullOrEmpty(br.Floor) || string.IsNullOrEmpty(br.Start_Grid) || string.IsNullOrEmpty(br.End_Grid)) continue;

                if (!_sectionExporter!.BraceSectionIdByTypeId.TryGetValue(br.Type_ID ?? "", out var secId))
                {
                    _warnings.Add($"[Brace] Type_ID '{br.Type_ID}' は Catalog_Brace に存在せず、スキップ。");
                    continue;
                }
                secId = ResolveFloorSectionId(br.Type_ID, br.Floor, secId);

                // 下端 2 節点と、その真上 (上階) の 2 節点を求める。
                int nIdStart = _nodeBuilder!.GetOrCreateNode(br.Start_Grid, br.Floor, "ON_GRID");
                int nIdEnd   = _nodeBuilder.GetOrCreateNode(br.End_Grid, br.Floor, "ON_GRID");
                // If either bottom end fails to resolve, the brace is skipped without a warning.
                if (nIdStart == 0 || nIdEnd == 0) continue;

                var startNode = _nodeBuilder.Nodes[nIdStart - 1];
                var endNode = _nodeBuilder.Nodes[nIdEnd - 1];
                double zAbove = _nodeBuilder.GetZAbove(br.Floor);
                int nIdStart2 = _nodeBuilder.GetOrCreateNodeAt(startNode.X, startNode.Y, zAbove, "ON_GRID");
                int nIdEnd2   = _nodeBuilder.GetOrCreateNodeAt(endNode.X, endNode.Y, zAbove, "ON_GRID");

                // A null Type means Single, and unknown types also give one diagonal. With bottom
                // nodes S, E and top nodes S2, E2: X gives S→E2 and E→S2, V gives S2→E and E2→S, K
                // gives S→E2 and E→E2, DOUBLE gives S→E2 and E2→S, and Single gives S→E2.
                string type = (br.Type ?? "Single").ToUpperInvariant();
                var pairs = new List<(int, int)>();
                switch (type)
                {
                    case "X":      pairs.Add((nIdStart, nIdEnd2)); pairs.Add((nIdEnd, nIdStart2)); break;
                    case "V":      pairs.Add((nIdStart2, nIdEnd)); pairs.Add((nIdEnd2, nIdStart)); break;
                    case "K":      pairs.Add((nIdStart, nIdEnd2)); pairs.Add((nIdEnd, nIdEnd2)); break;
                    case "DOUBLE": pairs.Add((nIdStart, nIdEnd2)); pairs.Add((nIdEnd2, nIdStart)); break;
                    case "SINGLE":
                    default:       pairs.Add((nIdStart, nIdEnd2)); break;
                }

                // Each pair becomes its own StbBrace with the next id, the same section and
                // rotation, and kind_structure fixed at "S".
                foreach (var (a, b) in pairs)
                {
                    bracesEl.Add(new XElement("StbBrace",
                        new XAttribute("id", memberId),
                        new XAttribute("name", "BR" + memberId),
                        new XAttribute("id_node_start", a),
                        new XAttribute("id_node_end", b),
                        new XAttribute("id_section", secId),
                        new XAttribute("kind_structure", "S"),
                        new XAttribute("rotate", FormatNumber(br.Rotation))));
                        memberId++;
                }
            }
            return bracesEl;
        }


        // ------------------------------------------------------------
        // StbWalls (Layout_Wall)
        //
        // 各壁は下端 2 節点と上階の 2 節点を StbNodeIdOrder に持ち、kind_layout='ON_GIRDER' で出力する。
        // 断面 ID は _sectionExporter.WallSectionIdByTypeId から解決する。
        // ------------------------------------------------------------
        private XElement BuildStbWalls(BuildingData data)
        {
            var wallsEl = new XElement("StbWalls");
            if (data.Layout_Wall == null) return wallsEl;

            int memberId = 1;
            foreach (var wall in data.Layout_Wall)
            {
                if (wall == null || wall.Is_Void) continue;
                if (string.IsNullOrEmpty(wall.Floor) || string.IsNullOrEmpty(wall.Start_Grid) || string.IsNullOrEmpty(wall.End_Grid)) continue;

                // Wall section ids are not floor-resolved, so walls always use the catalog id.
                if (!_sectionExporter!.WallSectionIdByTypeId.TryGetValue(wall.Type_ID ?? "", out var secId))
                {
                    _warnings.Add($"[Wall] Type_ID '{wall.Type_ID}' は Catalog_Wall に存在せず、スキップ。");
                    continue;
                }

                int nIdStart = _nodeBuilder!.GetOrCreateNode(wall.Start_Grid, wall.Floor, "ON_GRID");
                int nIdEnd   = _nodeBuilder.GetOrCreateNode(wall.End_Grid, wall.Floor, "ON_GRID");
                // An unresolved end skips the wall without a warning.
                if (nIdStart == 0 || nIdEnd == 0) continue;

                var startNode = _nodeBuilder.Nodes[nIdStart - 1];
                var endNode = _nodeBuilder.Nodes[nIdEnd - 1];
                double zAbove = _nodeBuilder.GetZAbove(wall.Floor);
                int nIdStart2 = _nodeBuilder.GetOrCreateNodeAt(startNode.X, startNode.Y, zAbove, "ON_GRID");
                int nIdEnd2   = _nodeBuilder.GetOrCreateNodeAt(endNode.X, endNode.Y, zAbove, "ON_GRID");

                var wallEl = new XElement("StbWall",
                    new XAttribute("id", memberId),
                    new XAttribute("name", "W" + memberId),
                    new XAttribute("id_section", secId),
                    new XAttribute("kind_structure", "RC"),
                    new XAttribute("kind_layout", "ON_GIRDER"));
                // The corners go bottom start, bottom end, top end, top start, so the
                // StbNodeIdOrder walks the wall's outline without crossing itself.
                wallEl.Add(NodeIdOrder(nIdStart, nIdEnd, nIdEnd2, nIdStart2));
                wallsEl.Add(wallEl);
                memberId++;
            }
            return wallsEl;
        }

        // ------------------------------------------------------------
        // StbSlabs (Layout_Slab)
        // ------------------------------------------------------------
        private XElement BuildStbSlabs(BuildingData data)
        {
            var slabsEl = new XElement("StbSlabs");
            // One id counter runs through normal slabs, cantilever slabs and the strip slabs added
            // by AddSecondaryBeamSlabs. Names restart with S and CS prefixes but never repeat a
            // number.
            int memberId = 1;

            if (data.Layout_Slab != null)
            {
                foreach (var sl in data.Layout_Slab)
                {
                    if (sl == null || sl.Is_Void) continue;
                    if (string.IsNullOrEmpty(sl.Floor) || string.IsNullOrEmpty(sl.Area_Code)) continue;

                    if (!_sectionExporter!.SlabSectionIdByTypeId.TryGetValue(sl.Type_ID ?? "", out var secId))
                    {
                        _warnings.Add($"[Slab] Type_ID '{sl.Type_ID}' は Catalog_Slab に存在せず、スキップ。");
                        continue;
                    }

                    // Failures to parse or resolve the area are skipped silently here, unlike in
                    // the secondary beam pass.
                    if (!TryParseAreaCode(sl.Area_Code, out var startStr, out var endStr)) continue;
                    if (!TryGridXY(startStr, out double x1, out double y1)) continue;
                    if (!TryGridXY(endStr, out double x2, out double y2)) continue;

                    // Area がオフセット節点に触れる場合は Area の四隅を、そうでなければ Area_Code の角点を使う。
                    double zFloor = _nodeBuilder!.GetZ(sl.Floor);
                    // Offset_Z shifts all four corners. For example, a floor at 3000 with Offset_Z
                    // -150 puts the slab nodes at Z 2850.
                    double zSlab = zFloor + sl.Offset_Z;
                    int n1;
                    int n2;
                    int n3;
                    int n4;
                    MB_GridGeometry.GridQuad areaQuad = default;
                    // On the quad path the corners are taken in the order X00, X10, X11, X01 from
                    // the area quad.
                    if (_gridSystem != null && _gridSystem.AreaTouchesNodeOffset(sl.Area_Code!)
                        && _gridSystem.TryGetAreaQuad(sl.Area_Code!, out areaQuad))
                    {
                        n1 = _nodeBuilder.GetOrCreateNodeAt(areaQuad.X00, areaQuad.Y00, zSlab, "ON_GRID");
                        n2 = _nodeBuilder.GetOrCreateNodeAt(areaQuad.X10, areaQuad.Y10, zSlab, "ON_GRID");
                        n3 = _nodeBuilder.GetOrCreateNodeAt(areaQuad.X11, areaQuad.Y11, zSlab, "ON_GRID");
                        n4 = _nodeBuilder.GetOrCreateNodeAt(areaQuad.X01, areaQuad.Y01, zSlab, "ON_GRID");
                    }
                    else
                    {
                        // 従来どおり: Area_Codeの角点。
                        n1 = _nodeBuilder.GetOrCreateNodeAt(x1, y1, zSlab, "ON_GRID");
                        // Example: X1Y1-X2Y2 with X1 = 0, X2 = 6000, Y1 = 0, Y2 = 5000 gives the
                        // corners (0,0), (6000,0), (6000,5000), (0,5000), a loop around the
                        // rectangle.
                        n2 = _nodeBuilder.GetOrCreateNodeAt(x2, y1, zSlab, "ON_GRID");
                        n3 = _nodeBuilder.GetOrCreateNodeAt(x2, y2, zSlab, "ON_GRID");
                        n4 = _nodeBuilder.GetOrCreateNodeAt(x1, y2, zSlab, "ON_GRID");
                    }

                    // Slabs from Layout_Slab are always RC, kind NORMAL, and not foundations.
                    var slabEl = new XElement("StbSlab",
                        new XAttribute("id", memberId),
                        new XAttribute("name", "S" + memberId),
                        new XAttribute("id_section", secId),
                        new XAttribute("kind_structure", "RC"),
                        new XAttribute("kind_slab", "NORMAL"),
                        new XAttribute("isFoundation", "false"));
                    slabEl.Add(NodeIdOrder(n1, n2, n3, n4));
                    slabsEl.Add(slabEl);
                    memberId++;
                }
            }

            // ---- 片持ち床 (CantileverSlab) → StbSlab に統合 ----
            if (data.Layout_CantileverSlab != null)
            {
                foreach (var cs in data.Layout_CantileverSlab)
                {
                    if (cs == null || cs.Is_Void) continue;
                    if (string.IsNullOrEmpty(cs.Floor) || string.IsNullOrEmpty(cs.Base_Grid)) continue;

                    if (!_sectionExporter!.SlabSectionIdByTypeId.TryGetValue(cs.Type_ID ?? "", out var secId))
                    {
                        _warnings.Add($"[CantileverSlab] Type_ID '{cs.Type_ID}' は Catalog_Slab に存在せず、スキップ。");
                        continue;
                    }

                    // Base_Grid は "A-X0" 形式 (Layout_Slab の Area_Code と同様のフォーマット)
                    if (!TryParseAreaCode(cs.Base_Grid, out var strA, out var strB)) continue;
                    // Base_Grid must split on '-' into exactly two grid strings, and both must
                    // resolve, to give the two ends of the base edge.
                    if (!TryGridXY(strA, out double x1, out double y1)) continue;
                    if (!TryGridXY(strB, out double x2, out double y2)) continue;

                    // Offset_Z is added to the floor Z, as for normal slabs.
                    double zSlab = _nodeBuilder!.GetZ(cs.Floor) + cs.Offset_Z;
                    int n1;
                    int n2;
                    int n3;
                    int n4;
                    // Prepared corners are looked up by the slab object itself and used in index
                    // order 0, 3, 2, 1. With no grid system, or no entry for this slab, the base
                    // edge is translated instead.
                    if (_cantileverQuadCorners != null && _cantileverQuadCorners.TryGetValue(cs, out var quad))
                    {
                        // 準備済みの片持ち床四隅へスナップする。
                        n1 = _nodeBuilder.GetOrCreateNodeAt(quad[0].X, quad[0].Y, zSlab, "ON_GRID");
                        n2 = _nodeBuilder.GetOrCreateNodeAt(quad[3].X, quad[3].Y, zSlab, "ON_GRID");
                        n3 = _nodeBuilder.GetOrCreateNodeAt(quad[2].X, quad[2].Y, zSlab, "ON_GRID");
                        n4 = _nodeBuilder.GetOrCreateNodeAt(quad[1].X, quad[1].Y, zSlab, "ON_GRID");
                    }
                    else
                    {
                        // 基準辺 (Base_Grid の 2 点) を Direction 方向に Length だけ平行移動して四角形を作る。
                        double xOut1 = x1, yOut1 = y1;
                        double xOut2 = x2, yOut2 = y2;
                        // Example: base edge (0,0)–(6000,0) with Y- and Length 1000 gives the
                        // outer edge (0,-1000)–(6000,-1000). The nodes go base 1, base 2, outer 2,
                        // outer 1, which forms a loop.
                        switch ((cs.Direction ?? "").ToUpperInvariant())
                        {
                            case "X+": xOut1 += cs.Length; xOut2 += cs.Length; break;
                            case "X-": xOut1 -= cs.Length; xOut2 -= cs.Length; break;
                            case "Y+": yOut1 += cs.Length; yOut2 += cs.Length; break;
                            case "Y-": yOut1 -= cs.Length; yOut2 -= cs.Length; break;
                            default:
                                _warnings.Add($"[CantileverSlab] Direction '{cs.Direction}' は不正。スキップ。");
                                // An invalid Direction skips only this slab, moving on to the next
                                // cantilever slab.
                                continue;
                        }
                        n1 = _nodeBuilder.GetOrCreateNodeAt(x1, y1, zSlab, "ON_GRID");
                        n2 = _nodeBuilder.GetOrCreateNodeAt(x2, y2, zSlab, "ON_GRID");
                        n3 = _nodeBuilder.GetOrCreateNodeAt(xOut2, yOut2, zSlab, "ON_GRID");
                        n4 = _nodeBuilder.GetOrCreateNodeAt(xOut1, yOut1, zSlab, "ON_GRID");
                    }

                    // Cantilever slabs share the StbSlab element and the id counter but get
                    // kind_slab CANTI and the CS name prefix.
                    var slabEl = new XElement("StbSlab",
                        new XAttribute("id", memberId),
                        new XAttribute("name", "CS" + memberId),
                        new XAttribute("id_section", secId),
                        new XAttribute("kind_structure", "RC"),
                        new XAttribute("kind_slab", "CANTI"),
                        new XAttribute("isFoundation", "false"));
                    slabEl.Add(NodeIdOrder(n1, n2, n3, n4));
                    slabsEl.Add(slabEl);
                    memberId++;
                }
            }

            // Strip slabs are appended last and continue memberId through the ref parameter, so
            // their ids follow the cantilever slabs.
            AddSecondaryBeamSlabs(data, slabsEl, ref memberId);

            return slabsEl;
        }


        // 小梁で分割された区画ごとのスラブを書き出す。Spans[i].Slab_Type_ID は各スパン間スラブ、
        // Trailing_Slab_Type_ID は最後の区画のスラブ。
        private void AddSecondaryBeamSlabs(BuildingData data, XElement root, ref int memberId)
        {
            if (data.Layout_SecondaryBeam == null) return;

            foreach (var sb in data.Layout_SecondaryBeam)
            {
                if (sb == null || sb.Is_Void) continue;
                if (string.IsNullOrEmpty(sb.Floor) || string.IsNullOrEmpty(sb.Area_Code)) continue;
                // Area, division count and direction are derived the same way as in BuildStbBeams.
                // Parse and grid failures here are skipped silently, because the same failures
                // already produce warnings in BuildStbBeams.
                if (!TryParseAreaCode(sb.Area_Code, out var startStr, out var endStr)) continue;
                if (!TryGridXY(startStr, out double xStart, out double yStart)) continue;
                if (!TryGridXY(endStr, out double xEnd, out double yEnd)) continue;
                    var spans = sb.Spans ?? new List<SpanEntry>();
                    int sp = Math.Max(sb.Division, spans.Count);
                    if (sp <= 0) continue;
                    // Strip slabs sit at the floor Z with no Offset_Z.
                    double slabZ = _nodeBuilder!.GetZ(sb.Floor);
                    bool isXDir = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                    // Area がオフセット節点に触れる場合は、Area の四隅の間で区画を内分する。
                    MB_GridGeometry.GridQuad areaQuad = default;
                    bool useQuad = _gridSystem != null && _gridSystem.AreaTouchesNodeOffset(sb.Area_Code!)
                        && _gridSystem.TryGetAreaQuad(sb.Area_Code!, out areaQuad);
                    double spanMin = isXDir ? Math.Min(yStart, yEnd) : Math.Min(xStart, xEnd);
                    double spanMax = isXDir ? Math.Max(yStart, yEnd) : Math.Max(xStart, xEnd);

                    // The loop runs sp + 1 times. Indices 0 to sp − 1 take Spans[i].Slab_Type_ID,
                    // and index sp takes Trailing_Slab_Type_ID. Example: Division 2 with two spans
                    // takes i = 0 and 1 from the spans and i = 2 from the trailing type.
                    for (int i = 0; i <= sp; i++)
                    {
                        var slabTypeId = i < sp
                            ? (i < spans.Count ? spans[i]?.Slab_Type_ID : null)
                            : sb.Trailing_Slab_Type_ID;
                        // A strip without a slab type produces no slab and no warning.
                        if (string.IsNullOrEmpty(slabTypeId)) continue;
                        if (!_sectionExporter!.SlabSectionIdByTypeId.TryGetValue(slabTypeId, out var secId))
                        {
                            _warnings.Add("[Slab] 小梁分割スラブ Type_ID '" + slabTypeId + "' は Catalog_Slab に存在せず、スキップ。");
                            continue;
                        }
                        double p1x;
                        double p1y;
                        double p2x;
                        double p2y;
                        double p3x;
                        double p3y;
                        double p4x;
                        double p4y;
                        if (useQuad)
                        {
                            // 区画境界を 0..1 に正規化し、四隅の間の 2 本の線から四角形を作る。
                            var (strip0, strip1) = MB_GridGeometry.StripIntervalByLerp(
                                isXDir ? yStart : xStart,
                                isXDir ? yEnd : xEnd,
                                sp,
                                i);
                            // The strip bounds are normalized to 0..1 against the area width, as t
                            // is for beams. A zero-width area maps both bounds to 0.
                            double s0 = spanMax - spanMin != 0 ? (strip0 - spanMin) / (spanMax - spanMin) : 0;
                            double s1 = spanMax - spanMin != 0 ? (strip1 - spanMin) / (spanMax - spanMin) : 0;
                            var (lineA0, lineA1) = isXDir ? areaQuad.SpanLineAtV(s0) : areaQuad.SpanLineAtU(s0);
                            var (lineB0, lineB1) = isXDir ? areaQuad.SpanLineAtV(s1) : areaQuad.SpanLineAtU(s1);
                            // For X-direction strips, each bound line runs across the area, and
                            // the corners go A-start, A-end, B-end, B-start. For Y-direction
                            // strips the lines are paired crosswise, so the four points still form
                            // a loop.
                            if (isXDir)
                            {
                                (p1x, p1y, p2x, p2y) = (lineA0.Item1, lineA0.Item2, lineA1.Item1, lineA1.Item2);
                                (p3x, p3y, p4x, p4y) = (lineB1.Item1, lineB1.Item2, lineB0.Item1, lineB0.Item2);
                            }
                            else
                            {
                                (p1x, p1y, p2x, p2y) = (lineA0.Item1, lineA0.Item2, lineB0.Item1, lineB0.Item2);
                                (p3x, p3y, p4x, p4y) = (lineB1.Item1, lineB1.Item2, lineA1.Item1, lineA1.Item2);
                            }
                        }
                        else
                        {
                            (double a0, double a1z) = MB_GridGeometry.StripIntervalByLerp(
                                isXDir ? yStart : xStart,
                                isXDir ? yEnd : xEnd,
                                sp,
                                i);
                            (double b0, double b1z) = isXDir ? (xStart, xEnd) : (yStart, yEnd);
                            (p1x, p1y, p2x, p2y, p3x, p3y, p4x, p4y) = isXDir
                                ? (b0, a0, b1z, a0, b1z, a1z, b0, a1z)
                                : (a0, b0, a1z, b0, a1z, b1z, a0, b1z);
                        }

                        // The strip corners become ON_GRID nodes at the floor Z, so they are
                        // listed under any story at that height.
                        int slabN1 = _nodeBuilder.GetOrCreateNodeAt(p1x, p1y, slabZ, "ON_GRID");
                        int slabN2 = _nodeBuilder.GetOrCreateNodeAt(p2x, p2y, slabZ, "ON_GRID");
                        int slabN3 = _nodeBuilder.GetOrCreateNodeAt(p3x, p3y, slabZ, "ON_GRID");
                        int slabN4 = _nodeBuilder.GetOrCreateNodeAt(p4x, p4y, slabZ, "ON_GRID");

                        var slabEl = new XElement("StbSlab",
                            new XAttribute("id", memberId),
                            new XAttribute("name", "S" + memberId),
                            new XAttribute("id_section", secId),
                            new XAttribute("kind_structure", "RC"),
                            new XAttribute("kind_slab", "NORMAL"),
                            new XAttribute("isFoundation", "false"));
                        slabEl.Add(NodeIdOrder(slabN1, slabN2, slabN3, slabN4));
                        root.Add(slabEl);
                        memberId++;
                    }
                }
        }

        // ------------------------------------------------------------
        // JointToCondition / Restraint
        // ------------------------------------------------------------
        // 部材端条件 (condition_*) を "FIX" / "PIN" で返す。
        // 6 文字の拘束コード ('F'/'R') か、Rigid / Fixed / Pin / Free 等の文字列を受け付ける。
        // 未指定・不明な値は FIX。FREE は部材端では PIN に置き換える。
        private static string JointToCondition(string? joint)
        {
            // Decodes the raw value first, then replaces FREE with PIN. A member end can therefore
            // only be FIX or PIN.
            var raw = JointToConditionRaw(joint);
            return NoFreeCondition(raw);
        }

        // 部材端条件には FREE を出力せず PIN に置き換える。
        private static string NoFreeCondition(string c) => c == "FREE" ? "PIN" : c;

        private static string JointToConditionRaw(string? joint)
        {
            // Null or empty input gives FIX. A trimmed string of exactly six F/R letters, in any
            // case, is decoded as a restraint code. Any other trimmed text is matched
            // case-insensitively, and unrecognized text gives FIX.
            if (string.IsNullOrEmpty(joint)) return "FIX";
            var j = joint.Trim();
            if (j.Length == 6 && IsRestraintCode(j)) return RestraintCodeToCondition(j);
            switch (j.ToUpperInvariant())
            {
                case "RIGID":  return "FIX";
                case "FIXED":  return "FIX";
                case "FIX":    return "FIX";
                case "PIN":    return "PIN";
                case "PINNED": return "PIN";
                case "FREE":    return "FREE";
                case "RELEASE": return "FREE";
                case "RELEASED": return "FREE";
                default: return "FIX";
            }
        }

        private static bool IsRestraintCode(string code)
        {
            // Returns true only for exactly six characters, each F or R in either case. For
            // example, "ffrfff" passes, while "FFFRR" (five letters) and "FFFRRX" fail.
            if (string.IsNullOrEmpty(code) || code.Length != 6) return false;
            foreach (var ch in code)
            {
                switch (char.ToUpperInvariant(ch))
                {
                    case 'F':
                    case 'R':
                        continue;
                    default:
                        return false;
                }
            }
            return true;
        }

        // 並進 3 軸 / 回転 3 軸のいずれかが 'R' かで FIX / PIN / FREE を決める。
        private static string RestraintCodeToCondition(string code)
        {
            // The first three letters are read as translations and the last three as rotations.
            var c = code.ToUpperInvariant();
            bool transR = c[0] == 'R' || c[1] == 'R' || c[2] == 'R';
            bool rotR = c[3] == 'R' || c[4] == 'R' || c[5] == 'R';
            // Examples: "RFFRFF" gives FREE, "FFFRRR" gives PIN, and "RRRFFF" still gives FIX,
            // because released translations alone do not change the result.
            if (transR && rotR) return "FREE";
            if (rotR) return "PIN";
            return "FIX";
        }

        // 柱脚の拘束条件: 有効な 6 文字 Restraint_Code を優先し、無ければ Column_Base_Type から決める。
        private static string? ResolveColumnRestraintPattern(string? restraintCode, string? columnBaseType)
        {
            // An invalid or empty code is ignored here, and Column_Base_Type decides instead. A
            // type of Free or any unknown type gives null, meaning no restraint.
            if (!string.IsNullOrEmpty(restraintCode) && IsRestraintCode(restraintCode))
                return RestraintCodeToCondition(restraintCode);

            return ColumnBaseToPattern(columnBaseType);
        }

        // 柱・間柱の脚部節点と、独立基礎・杭・布基礎の節点の拘束条件を _nodeRestraints に集める。
        // キーは StbNode.Id。柱・間柱の指定が基礎の FIX より優先される。
        private void ApplyRestraints(BuildingData data)
        {
            // Unlike BuildStbColumns, this loop does not check for an empty Floor or
            // Grid_Intersection before asking the node builder. A result of 0 skips the entry.
            if (data.Layout_Column != null)
            {
                foreach (var col in data.Layout_Column)
                {
                    if (col == null || col.Is_Void) continue;
                    var nIdBottom = _nodeBuilder!.GetOrCreateNode(col.Grid_Intersection, col.Floor, "ON_GRID");
                    if (nIdBottom == 0) continue;

                    string loc = $"Layout_Column[Floor='{col.Floor}', Grid='{col.Grid_Intersection}']";
                    // These calls only add warnings; the resolution below reads the same raw
                    // values.
                    WarnIfLegacyNodeRestraintTerm(col.Column_Base_Type, loc + ".Column_Base_Type");
                    WarnIfInvalidRestraintCode(col.Restraint_Code, loc + ".Restraint_Code");

                    // Restraint_Code > Column_Base_Type の順に解決
                    var resolved = ResolveColumnRestraintPattern(col.Restraint_Code, col.Column_Base_Type);
                    // A null result, such as from Free or an unknown base type, leaves any
                    // existing entry for that node untouched.
                    if (string.IsNullOrEmpty(resolved)) continue;

                    // Later columns at the same bottom node overwrite earlier ones. The post loop
                    // runs afterwards, so a post at the same node overrides a column.
                    _nodeRestraints[nIdBottom] = resolved!;
                }
            }

            if (data.Layout_Post != null)
            {
                foreach (var post in data.Layout_Post)
                {
                    if (post == null || post.Is_Void) continue;
                    var nIdBottom = _nodeBuilder!.GetOrCreateNode(post.Grid_Intersection, post.Floor, "ON_GRID");
                    if (nIdBottom == 0) continue;

                    string loc = $"Layout_Post[Floor='{post.Floor}', Grid='{post.Grid_Intersection}']";
                    WarnIfLegacyNodeRestraintTerm(post.Post_Base_Type, loc + ".Post_Base_Type");
                    WarnIfInvalidRestraintCode(post.Restraint_Code, loc + ".Restraint_Code");

                    var resolved = ResolveColumnRestraintPattern(post.Restraint_Code, post.Post_Base_Type);
                    if (string.IsNullOrEmpty(resolved)) continue;

                    _nodeRestraints[nIdBottom] = resolved!;
                }
            }


            // 基礎・杭の節点は、未設定なら FIX とする。
            if (data.Layout_IsolatedFoundation != null)
            {
                // Foundation, pile and strip-foundation nodes get FIX only when no column or post
                // entry already exists, so member-base restraints take precedence.
                foreach (var fnd in data.Layout_IsolatedFoundation)
                {
                    if (fnd == null || fnd.Is_Void) continue;
                    if (string.IsNullOrEmpty(fnd.Floor) || string.IsNullOrEmpty(fnd.Grid_Intersection)) continue;
                    var nid = _nodeBuilder!.GetOrCreateNode(fnd.Grid_Intersection, fnd.Floor, "ON_GRID");
                    if (nid != 0 && !_nodeRestraints.ContainsKey(nid)) _nodeRestraints[nid] = "FIX";
                }
            }
            if (data.Layout_Pile != null)
            {
                foreach (var pl in data.Layout_Pile)
                {
                    if (pl == null || pl.Is_Void) continue;
                    if (string.IsNullOrEmpty(pl.Floor) || string.IsNullOrEmpty(pl.Grid_Intersection)) continue;
                    var nid = _nodeBuilder!.GetOrCreateNode(pl.Grid_Intersection, pl.Floor, "ON_GRID");
                    if (nid != 0 && !_nodeRestraints.ContainsKey(nid)) _nodeRestraints[nid] = "FIX";
                }
            }
            if (data.Layout_StripFoundation != null)
            {
                foreach (var sf in data.Layout_StripFoundation)
                {
                    if (sf == null || sf.Is_Void) continue;
                    // Only Floor is checked here. Empty Start_Grid or End_Grid values are passed
                    // to the node builder, and a resulting id of 0 is skipped.
                    if (string.IsNullOrEmpty(sf.Floor)) continue;
                    // 布基礎は始点・終点の節点を対象にする
                    var nids = new[]
                    {
                        _nodeBuilder!.GetOrCreateNode(sf.Start_Grid, sf.Floor, "ON_GRID"),
                        _nodeBuilder.GetOrCreateNode(sf.End_Grid, sf.Floor, "ON_GRID"),
                    };
                    foreach (var nid in nids)
                    {
                        if (nid != 0 && !_nodeRestraints.ContainsKey(nid))
                            _nodeRestraints[nid] = "FIX";
                    }
                }
            }
        }

        // Column_Base_Type (Fixed / Pin / Roller / Free) を節点拘束条件に変換する。
        // Roller は PIN に集約し、Free や不明な値は拘束なし (null) とする。
        private static string? ColumnBaseToPattern(string? columnBaseType)
        {
            // Input is trimmed and matched case-insensitively. Examples: "Roller" gives PIN,
            // "rigid" gives FIX, and "Free" or "Hinge" give null.
            if (string.IsNullOrEmpty(columnBaseType)) return null;
            switch (columnBaseType.Trim().ToUpperInvariant())
            {
                case "FIXED":  return "FIX";
                case "RIGID":  return "FIX";
                case "FIX":    return "FIX";
                case "PIN":    return "PIN";
                case "PINNED": return "PIN";
                case "ROLLER": return "PIN";  // local-only roller encoding; restraint validation treats this column-code form as PIN.
                case "FREE":   return null;
                default:       return null;
            }
        }

        // 節点拘束系の値に部材端解放系の用語 (Rigid) が使われていたら警告する。
        private void WarnIfLegacyNodeRestraintTerm(string? value, string location)
        {
            // Only the value Rigid, in any case after trimming, triggers a warning;
            // ColumnBaseToPattern itself maps it to FIX.
            if (string.IsNullOrEmpty(value)) return;
            var s = value!.Trim();
            if (s.ToUpperInvariant() != "RIGID") return;
            _warnings.Add(
                $"[Terminology] {location} = '{s}': 部材端解放系の用語です。" +
                $"節点拘束系では 'Fixed' / 'Pin' / 'Roller' / 'Free' を使用してください。" +
                $"legacy エイリアスとして 'Fixed' に解釈しました。");
        }

        // 部材端解放系の値に節点拘束系の用語 (Fixed / Roller) が使われていたら警告する。
        private void WarnIfLegacyMemberReleaseTerm(string? value, string location)
        {
            // Fixed, Fix and Roller, in any case, trigger a warning. Rigid, Pin, Free and unknown
            // values pass silently.
            if (string.IsNullOrEmpty(value)) return;
            var s = value!.Trim();
            string upper = s.ToUpperInvariant();
            if (upper == "FIXED" || upper == "FIX")
            {
                _warnings.Add(
                    $"[Terminology] {location} = '{s}': 節点拘束系の用語です。" +
                    $"部材端解放系では 'Rigid' / 'Pin' / 'Free' を使用してください。" +
                    $"legacy エイリアスとして 'Rigid' に解釈しました。");
                return;
            }
            if (upper == "ROLLER")
            {
                _warnings.Add(
                    $"[Terminology] {location} = '{s}': 部材端解放系には対応概念がない (節点拘束系専用)。" +
                    $"'Rigid' として近似処理しました。");
                return;
            }
        }

        // 6 文字 'F'/'R' コードとして無効な値なら警告する。
private void WarnIfInvalidRestraintCode(string? code, string location)
        {
            if (string.IsNullOrEmpty(code)) return;
            // Any non-empty value that is not six F/R letters triggers a warning, for example
            // "FFFRR" or "Fixed".
            if (!IsRestraintCode(code))
            {
                _warnings.Add(
                    $"[6DOF Code] {location} = '{code}': 6 文字 'F'(Fixed) / 'R'(Released) のシーケンスを期待。" +
                    $"無効な形式のため無視し、文字列フィールドの値を fallback として使用しました。");
            }
        }

        // ------------------------------------------------------------
        // Area_Code ("X1Y1-X2Y2" 形式) を始点・終点の Grid 文字列に分ける。
        // ------------------------------------------------------------
        private static bool TryParseAreaCode(string areaCode, out string? start, out string? end)
        {
            // Exactly one hyphen is allowed. "X1Y1-X2Y2" gives "X1Y1" and "X2Y2", while
            // "X1-Y1-X2-Y2" splits into four parts and fails.
            start = end = null;
            if (string.IsNullOrEmpty(areaCode)) return false;
            var parts = areaCode.Split('-');
            if (parts.Length != 2) return false;
            start = parts[0].Trim();
            end = parts[1].Trim();
            return !string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end);
        }

        // Grid 文字列 ("X1/Y1", "X1-Y1", "X1Y1") を X / Y 座標に解決する。
        private bool TryGridXY(string gridStr, out double x, out double y)
        {
            // Both outputs start at 0 and are only meaningful when the method returns true.
            x = y = default;
            if (string.IsNullOrEmpty(gridStr)) return false;

            string gx, gy;
            // A slash is checked before a hyphen, so "X1/Y1" splits on the slash. Either separator
            // must produce exactly two parts.
            if (gridStr.Contains("/"))
            {
                var parts = gridStr.Split('/');
                if (parts.Length != 2) return false;
                gx = parts[0]; gy = parts[1];
            }
            else if (gridStr.Contains("-"))
            {
                var parts = gridStr.Split('-');
                if (parts.Length != 2) return false;
                gx = parts[0]; gy = parts[1];
            }
            else
            {
                // GX1Y1 など連結例
                int idx = gridStr.IndexOf('Y');
                // With no separator, the string splits at the first 'Y' and the Y label keeps its
                // letter, so "X1Y1" gives "X1" and "Y1". A string with no 'Y', or one that starts
                // or ends with 'Y', fails.
                if (idx <= 0 || idx == gridStr.Length - 1) return false;
                gx = gridStr.Substring(0, idx);
                gy = gridStr.Substring(idx);
            }

            // The first part must resolve as an X grid label and the second as a Y grid label; if
            // either fails, the method returns false.
            if (!_nodeBuilder!.TryResolveGridLabel(gx, true, out x)) return false;
            if (!_nodeBuilder.TryResolveGridLabel(gy, false, out y)) return false;
            return true;
        }

        // ------------------------------------------------------------
        // 書き出し
        // ------------------------------------------------------------
        private void WriteXml(XDocument doc, string filePath)
        {
            // A bare file name has an empty directory part, so no directory is created for it.
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Output uses two-space indentation, line breaks normalized by the writer, and UTF-8
            // without a byte order mark.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false),
                NewLineHandling = NewLineHandling.Replace,
                OmitXmlDeclaration = false
            };

            // XmlWriter.Create with a path replaces any existing file. The using block closes and
            // flushes the file even if Save throws.
            using (var writer = XmlWriter.Create(filePath, settings))
            {
                doc.Save(writer);
            }
        }

        /// <summary>
        /// Every numeric attribute in the output passes through this one formatter, so changing it
        /// changes all coordinates, heights and offsets.
        /// </summary>
        private static string FormatNumber(double v) => STBridgeProfileFormatter.FormatNumber(v);

        /// <summary>
        /// Returns the first candidate that is neither null nor empty, or null when there is none
        /// or the array itself is null.
        /// </summary>
        private static string? FirstNonEmpty(params string?[]? candidates)
        {
            if (candidates == null) return null;
            foreach (var c in candidates)
                if (!string.IsNullOrEmpty(c)) return c;
            return null;
        }
    }
}
