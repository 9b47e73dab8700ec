/*
 * Turns a BuildingData model into an IFC4 STEP text file. Export first prepares catalog and grid
 * lookups, then appends the header, the DATA section and the footer to one IfcWriter, whose NextId
 * numbers every entity, and saves the text only once everything is built. The DATA section is
 * written in a fixed order: shared points and directions, units and context,
 * project/site/building/storeys, each member kind, and finally storey containment, because later
 * steps reference ids that earlier ones store in fields. Each member writer resolves catalog,
 * level and grid positions through IfcCache, chains profile, solid, representation and placement
 * entities, attaches a property set and records its id per storey. Unresolvable members become
 * warnings and are skipped.
 */
using DalviZo.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DalviZo.Core.IO.IFC
{
    // ----------------------------------------------------------------
    // IFCExporter - BuildingData 「IFC4 ReferenceView」テキストエクスポート（メインロジック）
    // ----------------------------------------------------------------
    internal class IFCExporter
    {
        /// <summary>
        /// Model being exported. It is set once in the constructor, which throws on null, so later
        /// code reads _data without checking it; the collections inside it are still null-checked
        /// one by one.
        /// </summary>
        private readonly BuildingData _data;
        /// <summary>
        /// Warnings and the final status line collect here. Export returns this same list whether
        /// it succeeds or fails, with the completion line inserted ahead of all warnings on
        /// success.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// Every entity line goes through _writer, and the integers returned by its NextId are what
        /// all the #n references in this class point to. _cache holds the grid, level and storey
        /// lookups that Export builds before anything is written.
        /// </summary>
        private readonly IfcWriter _writer = new IfcWriter();
        private readonly IfcCache _cache = new IfcCache();

        // ---- IFCプロジェクト上のid (共有) ----
        private int _idCartesianPointOrigin3D;
        /// <summary>
        /// These shared ids are filled by WriteSharedGeometryEntities and then read by placements
        /// and extrusions throughout the class, so that method must run before any other writer.
        /// </summary>
        private int _idDirectionZ;
        private int _idDirectionX;
        private int _idDirectionY;
        private int _idAxis2Placement3DOrigin;   // 通常用
        /// <summary>
        /// This placement's axis is global X and its reference is global Y, so a solid positioned
        /// with it extrudes along the element's local X, with profile x mapped to local Y and
        /// profile y mapped to local Z.
        /// </summary>
        private int _idAxis2Placement3DForBeams; // 梁・ブレース用
        /// <summary>
        /// _idGeomContext is referenced by every IFCSHAPEREPRESENTATION. _idProject, _idSite and
        /// _idBuilding are used only by the aggregation relationships written in
        /// WriteSpatialStructure.
        /// </summary>
        private int _idGeomContext;
        private int _idProject;
        private int _idSite;
        private int _idBuilding;

        // ---- 部材メンバー → storey のマッピング ----
        private readonly Dictionary<string, List<int>> _storeyMembers
            = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        // 片持ち床のquad角点
        private Dictionary<LayoutCantileverSlab, Point3d[]> _cantileverQuadCorners;

        private const string SchemaVersion = "IFC4";
        /// <summary>
        /// ApplicationId and ApplicationVer are joined with a space into the originating-system
        /// field of FILE_NAME in the header.
        /// </summary>
        private const string ApplicationId = "DalviZo";
        private const string ApplicationVer = "4.0.0";

        // ================================================================
        // コンストラクタ
        // ================================================================
        public IFCExporter(BuildingData data)
        {
            // Rejecting a null model here means no writer below has to guard _data itself. Its
            // lists, such as Layout_Column or Levels, can still be null and are checked by each
            // writer.
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        // ================================================================
        // Export
        // ================================================================
        public (bool success, List<string> log) Export(string filePath)
        {
            // Any exception thrown below, including one from a member writer, ends in the catch as
            // a failed result with message and stack trace. The file is written only after the
            // whole text is built, so a failure before that final step leaves no file from this
            // call.
            try
            {
                // Both caches are built before anything is written, because every member writer
                // below resolves catalogs, levels, intersections and area codes through them.
                _data.BuildCatalogCache();
                _cache.BuildGridTables(_data.Grids, _data.Levels, _data.Grid_Nodes);

                // Mitred quad corners for cantilever slabs are computed only when some grid node
                // has a nonzero X or Y offset, grids exist and there is at least one cantilever
                // slab. Otherwise the field stays null and WriteCantileverSlabs uses its
                // rectangular path. An exception during that build is swallowed and also leaves
                // null, so a failure there changes the geometry instead of failing the export.
                _cantileverQuadCorners = null;
                if (_data.Grid_Nodes != null
                    && _data.Grid_Nodes.Any(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                    && _data.Grids != null && _data.Grids.Count > 0
                    && _data.Layout_CantileverSlab != null && _data.Layout_CantileverSlab.Count > 0)
                {
                    try
                    {
                        var grid = new MB_GridSystem(_data);
                        _cantileverQuadCorners = MB_CantileverMiter.BuildQuadCorners(_data, grid, null);
                    }
                    catch { _cantileverQuadCorners = null; }
                }

                // The three sections append to one buffer in file order. The text is then saved as
                // UTF-8 without a byte-order mark, in a single write.
                WriteHeader(filePath);
                WriteDataSection();
                WriteFooter();

                File.WriteAllText(filePath, _writer.Build(), new UTF8Encoding(false));
                // Inserting at index 0 puts the status line ahead of every warning gathered during
                // the run.
                _log.Insert(0, "Export complete: " + Path.GetFileName(filePath));
                return (true, _log);
            }
            catch (Exception ex)
            {
                // The failure result still carries the warnings gathered before the exception,
                // followed by this error entry.
                _log.Add("[ERROR] " + ex.Message + "\n" + ex.StackTrace);
                return (false, _log);
            }
        }

        // ================================================================
        // ヘッダー
        // ================================================================
        private void WriteHeader(string filePath)
        {
            // UTC time in an ISO-style date-and-time format without offset, written as the
            // FILE_NAME time stamp.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

            // Standard ISO 10303-21 envelope: the HEADER section carries description, file name
            // and schema, then DATA opens and stays open until WriteFooter closes it.
            _writer.AppendLine("ISO-10303-21;");
            _writer.AppendLine("HEADER;");
            _writer.AppendLine("FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');");

            // Call sites never add quotes around IfcText results, so IfcText must return an
            // already quoted STEP string. Only the file-name part of the path is written, not its
            // folder.
            string fileName = IfcWriter.IfcText(Path.GetFileName(filePath));
            _writer.AppendLine($"FILE_NAME({fileName},'{now}',(''),('')," +
                          $"'IFC4 Add2','{ApplicationId} {ApplicationVer}','');");
            _writer.AppendLine("FILE_SCHEMA(('IFC4'));");
            _writer.AppendLine("ENDSEC;");
            _writer.AppendLine("DATA;");
        }

        // ================================================================
        // フッター
        // ================================================================
        private void WriteFooter()
        {
            // Closes the DATA section opened in WriteHeader and ends the exchange structure. It
            // must run after every entity has been appended.
            _writer.AppendLine("ENDSEC;");
            _writer.AppendLine("END-ISO-10303-21;");
        }

        // ================================================================
        // DATAセクション本体
        // ================================================================
        private void WriteDataSection()
        {
            // The order matters. Shared points and directions come first because the context and
            // every placement refer to them. The spatial structure must exist before members so
            // that storey keys are in place. Relationships come last because they list the member
            // ids collected in between.
            WriteSharedGeometryEntities();
            WriteUnitsAndContext();
            WriteSpatialStructure();
            WriteMembers();
            WriteRelationships();
        }

        // ================================================================
        // 共有ジオメトリエンティティ
        // ================================================================
        private void WriteSharedGeometryEntities()
        {
            // Writes the origin point and the three unit axes once. Placements throughout the
            // class reuse these ids instead of writing fresh copies, and each id is taken from
            // NextId just before its line, so numbering here is ascending.
            _idCartesianPointOrigin3D = _writer.NextId();
            _writer.AppendLine($"#{_idCartesianPointOrigin3D}=IFCCARTESIANPOINT((0.,0.,0.));");

            _idDirectionZ = _writer.NextId();
            _writer.AppendLine($"#{_idDirectionZ}=IFCDIRECTION((0.,0.,1.));");

            _idDirectionX = _writer.NextId();
            _writer.AppendLine($"#{_idDirectionX}=IFCDIRECTION((1.,0.,0.));");

            _idDirectionY = _writer.NextId();
            _writer.AppendLine($"#{_idDirectionY}=IFCDIRECTION((0.,1.,0.));");

            // 通常部材用
            _idAxis2Placement3DOrigin = _writer.NextId();
            // This world placement has Z up and X as reference. It serves as the geometric
            // context's coordinate system and as the position of every ordinary extrusion, which
            // therefore rises along the element's local Z.
            _writer.AppendLine($"#{_idAxis2Placement3DOrigin}=IFCAXIS2PLACEMENT3D(" +
                          $"#{_idCartesianPointOrigin3D},#{_idDirectionZ},#{_idDirectionX});");

            // 梁・ブレース用（局所X軸方向に押し出し）
            _idAxis2Placement3DForBeams = _writer.NextId();
            // With axis = global X and reference = global Y, extrusions positioned here run along
            // the element's local X. WriteBeamPlacement, WritePlacementRot and WriteBracePlacement
            // aim that local X at each member's end point.
            _writer.AppendLine($"#{_idAxis2Placement3DForBeams}=IFCAXIS2PLACEMENT3D(" +
                          $"#{_idCartesianPointOrigin3D},#{_idDirectionX},#{_idDirectionY});");
        }

        // ================================================================
        // ユニット・コンテキスト
        // ================================================================
        private void WriteUnitsAndContext()
        {
            // SI単位
            int unitLength = _writer.NextId();
            // Lengths are declared in millimetres, so every coordinate, dimension and extrusion
            // depth written in this file is a millimetre value. Plane angles are declared in
            // radians; rotations given in degrees are converted into direction vectors instead.
            _writer.AppendLine($"#{unitLength}=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);");

            int unitAngle = _writer.NextId();
            _writer.AppendLine($"#{unitAngle}=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);");

            int unitAssign = _writer.NextId();
            // The unit assignment bundles both units and is referenced only by the project entity
            // below.
            _writer.AppendLine($"#{unitAssign}=IFCUNITASSIGNMENT((#{unitLength},#{unitAngle}));");

            // ジオメトリコンテキスト
            _idGeomContext = _writer.NextId();
            // Three-dimensional model context with precision 1.E-5. Its world coordinate system is
            // the shared origin placement, and every shape representation points back to it.
            _writer.AppendLine($"#{_idGeomContext}=IFCGEOMETRICREPRESENTATIONCONTEXT(" +
                          $"$,'Model',3,1.E-5,#{_idAxis2Placement3DOrigin},$);");

            // プロジェクト
            _idProject = _writer.NextId();
            // The project references the context and the unit assignment. Its name is a fixed
            // string, not taken from the model.
            string projName = IfcWriter.IfcText("DalviZo Project");
            _writer.AppendLine($"#{_idProject}=IFCPROJECT('{IfcGuid.New()}',$,{projName},$,$,$,$," +
                          $"(#{_idGeomContext}),#{unitAssign});");
        }

        // ================================================================
        // 空間構造
        // ================================================================
        private void WriteSpatialStructure()
        {
            // サイト
            int sitePlacement = WritePlacement(0, 0, 0);
            // The site sits at the world origin with its own placement. Each new entity gets a
            // fresh GUID from IfcGuid.New, so repeated exports of the same model do not reuse
            // identifiers.
            _idSite = _writer.NextId();
            _writer.AppendLine($"#{_idSite}=IFCSITE('{IfcGuid.New()}',$,'Site',$,$," +
                          $"#{sitePlacement},$,$,.ELEMENT.,$,$,$,$,$);");

            // 建物
            double ox = _data.Global?.Origin_X ?? 0.0;
            // The building is placed at Global.Origin_X/Y, or at 0 when Global is null. Its
            // placement has no parent ($), so it is absolute rather than relative to the site's
            // placement.
            double oy = _data.Global?.Origin_Y ?? 0.0;
            int bldgPlacement = WritePlacement(ox, oy, 0);
            _idBuilding = _writer.NextId();
            _writer.AppendLine($"#{_idBuilding}=IFCBUILDING('{IfcGuid.New()}',$,'Building',$,$," +
                          $"#{bldgPlacement},$,$,.ELEMENT.,$,$,$);");

            // 各ストーリー
            foreach (var level in _data.Levels ?? Enumerable.Empty<Level>())
            {
                // Each Level becomes one storey placed at its Distance, and the same value is
                // written as the storey elevation. Member Z values below are computed from level
                // data as absolute heights, because member placements have no parent either.
                double elev = level.Distance;
                int storyPlacement = WritePlacement(0, 0, elev);

                int storyId = _writer.NextId();
                // Label is preferred for the visible name, with Name as fallback. Both lookup maps
                // below are keyed by Name, not Label.
                string storyName = IfcWriter.IfcText(level.Label ?? level.Name);
                _writer.AppendLine($"#{storyId}=IFCBUILDINGSTOREY('{IfcGuid.New()}',$,{storyName},$,$," +
                              $"#{storyPlacement},$,$,.ELEMENT.,{IfcWriter.R(elev)});");

                // Both maps are keyed by level name, and a repeated name replaces the earlier
                // entry, so only the last storey with that name is reachable from AddMember and
                // WriteRelationships. _storeyMembers compares keys case-insensitively.
                _cache.StoreyId[level.Name] = storyId;
                _storeyMembers[level.Name] = new List<int>();
            }

            // 集約 IFCProject -> IFCSite
            int relSite = _writer.NextId();
            // Aggregation chain project → site → building → storeys. Each relation gets a fresh
            // GUID, while owner history, name and description are left unset ($).
            _writer.AppendLine($"#{relSite}=IFCRELAGGREGATES('{IfcGuid.New()}',$,$,$," +
                          $"#{_idProject},(#{_idSite}));");

            // IFCSite -> IFCBuilding
            int relBldg = _writer.NextId();
            _writer.AppendLine($"#{relBldg}=IFCRELAGGREGATES('{IfcGuid.New()}',$,$,$," +
                          $"#{_idSite},(#{_idBuilding}));");

            // IFCBuilding -> IFCBuildingStorey（全て）
            if (_cache.StoreyId.Count > 0)
            {
                // Distinct drops a storey id that appears twice. The storey relation is skipped
                // entirely when there are no levels, because an aggregation with an empty related
                // set is not valid IFC.
                string storeyRefs = string.Join(",", _cache.StoreyId.Values
                    .Distinct()
                    .Select(id => "#" + id));

                int relStoreys = _writer.NextId();
                _writer.AppendLine($"#{relStoreys}=IFCRELAGGREGATES('{IfcGuid.New()}',$,$,$," +
                              $"#{_idBuilding},({storeyRefs}));");
            }
        }

        // ================================================================
        // 部材
        // ================================================================
        private void WriteMembers()
        {
            // Member kinds are written in this fixed order, which affects only entity numbering
            // and the order of ids in each storey's containment list. The secondary and tertiary
            // beam writers also emit their slab strips, and the slab and wall writers emit their
            // openings.
            WriteColumns();
            WritePosts();
            WriteMainBeams();
            WriteSecondaryBeams();
            WriteCantileverBeams();
            WriteBraces();
            WriteSlabs();
            WriteCantileverSlabs();
            WriteWalls();
            WriteIsolatedFoundations();
            WriteStripFoundations();
            WriteMatFoundations();
            WritePiles();
            WriteTertiaryBeams();
            WriteStructuralLoads();
        }

        // ----------------------------------------------------------------
        // 柱 (Layout_Column + Catalog_Column)
        // ----------------------------------------------------------------
        private void WriteColumns()
        {
            // A column is skipped silently when it is void. It is skipped with a warning when its
            // catalog, level or grid intersection cannot be resolved. The level itself is only
            // checked for existence; the heights come from the cache's top-of-beam lookups.
            if (_data.Layout_Column == null) return;

            foreach (var lc in _data.Layout_Column)
            {
                if (lc.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Column, lc.Type_ID)
                          as ColumnCatalog;
                if (cat == null) { Warn("Column catalog not found: " + lc.Type_ID); continue; }

                if (!_cache.TryGetLevel(lc.Floor, out var level)) {
                    Warn("Level not found for column: " + lc.Floor); continue; }

                if (!_cache.TryResolveIntersection(lc.Grid_Intersection, out double gx, out double gy))
                { Warn("Grid not resolved: " + lc.Grid_Intersection); continue; }

                // Only the start-section values are read for columns. The end-section fields used
                // by tapered beams play no part here.
                var dims = GetDims(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                    cat.Section_Profile_W_Start);

                // The plan position is the resolved grid intersection plus the layout's own X/Y
                // offsets.
                double px = gx + lc.Offset_X;
                double py = gy + lc.Offset_Y;
                // A column runs from this floor's top-of-beam level plus Offset_Base up to the
                // upper floor's top-of-beam level minus Offset_Top. Example: levels at 3000 and
                // 6500, Offset_Base 0 and Offset_Top 100 give baseZ 3000 and colH 3400. A zero or
                // negative result falls back to the story height.
                double baseZ = _cache.GetTopOfBeamLevel(lc.Floor) + lc.Offset_Base;
                double colH = _cache.GetUpperTopOfBeamLevel(lc.Floor) - lc.Offset_Top - baseZ;
                if (colH <= 0) colH = _cache.GetStoryHeight(lc.Floor);

                // Every member uses the same chain: profile → extruded solid → shape
                // representation → product definition shape → placement. Each writer returns the
                // id the next one references.
                int profileId = WriteColumnProfile(cat, dims);
                int solidId = WriteExtrudedSolid(profileId, colH);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);
                // Rotation is given in degrees and turns the column about Z around its plan
                // position. The solid still extrudes straight up from baseZ.
                int placementId = WritePlacementRot(px, py, baseZ, lc.Rotation);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCCOLUMN('{IfcGuid.New()}',$,{IfcWriter.IfcText(lc.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.COLUMN.);");

                // The property set carries the type id, the member type and both catalog
                // materials. AddMember queues the id for the storey containment written at the
                // end.
                AttachPset(id, cat, lc.Type_ID);
                AddMember(lc.Floor, id);
            }
        }

        // ----------------------------------------------------------------
        // 束 (Layout_Post + Catalog_Post)
        // ----------------------------------------------------------------
        private void WritePosts()
        {
            // Posts are exported as IFCCOLUMN too. They differ from columns in using Position_X/Y
            // rather than Offset_X/Y for the plan shift, and in sending only Material1 to the
            // property set.
            if (_data.Layout_Post == null) return;

            foreach (var lp in _data.Layout_Post)
            {
                if (lp.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Post, lp.Type_ID) as PostCatalog;
                if (cat == null) { Warn("Post catalog not found: " + lp.Type_ID); continue; }

                if (!_cache.TryGetLevel(lp.Floor, out var level)) {
                    Warn("Level not found for post: " + lp.Floor); continue; }

                if (!_cache.TryResolveIntersection(lp.Grid_Intersection, out double gx, out double gy))
                { Warn("Grid not resolved (post): " + lp.Grid_Intersection); continue; }

                var dims = GetDims(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                    cat.Section_Profile_W_Start);

                double px = gx + lp.Position_X;
                double py = gy + lp.Position_Y;
                double baseZ = _cache.GetTopOfBeamLevel(lp.Floor) + lp.Offset_Base;
                double colH = _cache.GetUpperTopOfBeamLevel(lp.Floor) - lp.Offset_Top - baseZ;
                if (colH <= 0) colH = _cache.GetStoryHeight(lp.Floor);

                // The profile follows the same member-type rules as for columns. The raw overload
                // is called because a PostCatalog cannot be passed where a ColumnCatalog is
                // expected.
                int profileId = WriteColumnProfileFromRaw(
                    cat.Member_Type, cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_W_Start, dims);
                int solidId = WriteExtrudedSolid(profileId, colH);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);
                int placementId = WritePlacementRot(px, py, baseZ, lp.Rotation);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCCOLUMN('{IfcGuid.New()}',$,{IfcWriter.IfcText(lp.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.COLUMN.);");

                AttachPsetRaw(id, lp.Type_ID, cat.Member_Type, cat.Material1, null);
                AddMember(lp.Floor, id);
            }
        }

        // ----------------------------------------------------------------
        // 大梁 (Layout_MainBeam + Catalog_MainBeam) IFCBEAM
        // ----------------------------------------------------------------
        private void WriteMainBeams()
        {
            if (_data.Layout_MainBeam == null) return;

            foreach (var lb in _data.Layout_MainBeam)
            {
                if (lb.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_MainBeam, lb.Type_ID) as MainBeamCatalog;
                if (cat == null) { Warn("MainBeam catalog not found: " + lb.Type_ID); continue; }

                if (!_cache.TryGetLevel(lb.Floor, out var level)) {
                    Warn("Level not found for main beam: " + lb.Floor); continue; }

                // Both ends must resolve. A main beam with either grid unresolved is skipped with
                // a warning and produces no entities.
                if (!_cache.TryResolveIntersection(lb.Start_Grid, out double sx, out double sy))
                { Warn("Start grid not resolved: " + lb.Start_Grid); continue; }

                if (!_cache.TryResolveIntersection(lb.End_Grid, out double ex, out double ey))
                { Warn("End grid not resolved: " + lb.End_Grid); continue; }

                var dims = GetDims(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                    cat.Section_Profile_W_Start);

                // The plan ends are the grid points shifted by independent start and end offsets,
                // so a beam can run off its grid line or at a skew.
                double x1 = sx + lb.Offset_Start_X;
                double y1 = sy + lb.Offset_Start_Y;
                double x2 = ex + lb.Offset_End_X;
                double y2 = ey + lb.Offset_End_Y;

                // Number_Of_Sections of "2" or "3" selects the tapered path. Any other value,
                // including null, uses one constant section from start to end.
                bool isVarSec = cat.Number_Of_Sections == "2" || cat.Number_Of_Sections == "3";

                int bodyRepId;
                double z1, z2;
                // Justification shifts both ends by the same amount, derived from the catalog
                // section depth with a scale of 1.0.
                double justOffset = JustificationHelper.GetFloorLevelOffset(
                    lb.Justification, JustificationHelper.GetSectionDepth(cat), 1.0);

                if (!isVarSec)
                {
                    // The placement point is the section centre: top of beam (Distance +
                    // Top_of_Beam_Offset) lowered by half the depth, because the profiles are
                    // centred on their origin. Example: Distance 3000, offset 0, H 600 and no
                    // other offsets give z 2700, putting the top face at 3000.
                    z1 = level.Distance + level.Top_of_Beam_Offset - dims.H / 2.0
                         + lb.Offset_Start_Z + justOffset;
                    z2 = level.Distance + level.Top_of_Beam_Offset - dims.H / 2.0
                         + lb.Offset_End_Z + justOffset;

                    int profileId = WriteBeamProfile(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_W_Start, dims, lb.Rotation);

                    // The length is the true 3D distance, so ends at different heights give a
                    // sloped beam of the right length. Under 1 unit the beam is skipped with a
                    // warning.
                    double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)
                                         + (z2 - z1) * (z2 - z1));
                    if (len < 1.0) { Warn("Main beam too short: " + lb.Type_ID); continue; }

                    // The extrusion runs along the beam placement's local X, which
                    // WriteBeamPlacement aims from the start point at the end point.
                    int solidId = WriteExtrudedSolidAlongBeam(profileId, len);
                    bodyRepId = solidId;
                }
                else
                {
                    // 可変断面：始端と終端に異なるプロファイルを適用
                    var dims2 = GetDims(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_S_End, cat.Section_Profile_RC_End,
                        cat.Section_Profile_W_End);

                    // In the tapered path the end height uses the end section's depth, so both
                    // ends keep their top face at the same level when the depths differ. Example:
                    // start H 600 and end H 400 at level 3000 give z1 2700 and z2 2800.
                    z1 = level.Distance + level.Top_of_Beam_Offset - dims.H / 2.0
                         + lb.Offset_Start_Z + justOffset;
                    z2 = level.Distance + level.Top_of_Beam_Offset - dims2.H / 2.0
                         + lb.Offset_End_Z + justOffset;

                    int prof1 = WriteBeamProfile(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_W_Start, dims, lb.Rotation);
                    int prof2 = WriteBeamProfile(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_W_End, dims2, lb.Rotation);

                    double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)
                                         + (z2 - z1) * (z2 - z1));
                    if (len < 1.0) { Warn("Main beam too short: " + lb.Type_ID); continue; }

                    // IFCEXTRUDEDAREASOLIDTAPERED blends the start profile into the end profile
                    // over the same length along the beam axis.
                    int solidId = WriteExtrudedSolidTaperedAlongBeam(prof1, prof2, len);
                    bodyRepId = solidId;
                }

                int repId = WriteShapeRepresentation(bodyRepId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);
                // The placement is built from both 3D end points, so plan direction and slope come
                // from those points. The beam's Rotation only turns the profile within its own
                // plane.
                int placementId = WriteBeamPlacement(x1, y1, z1, x2, y2, z2);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCBEAM('{IfcGuid.New()}',$,{IfcWriter.IfcText(lb.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.BEAM.);");

                // Main beams pass their catalog so that both materials reach the property set.
                AttachPset(id, cat, lb.Type_ID);
                AddMember(lb.Floor, id);
            }
        }

        // ----------------------------------------------------------------
        // 小梁 (Layout_SecondaryBeam + Catalog_SecondaryBeam) IFCBEAM
        // ----------------------------------------------------------------
        private void WriteSecondaryBeams()
        {
            if (_data.Layout_SecondaryBeam == null) return;

            foreach (var ls in _data.Layout_SecondaryBeam)
            {
                if (ls.Is_Void) continue;

                if (!_cache.TryGetLevel(ls.Floor, out var level)) {
                    Warn("Level not found for secondary beam: " + ls.Floor); continue; }

                // エリアBBox取得
                if (!_cache.TryResolveAreaCode(ls.Area_Code,
                    out double bxMin, out double byMin, out double bxMax, out double byMax))
                { Warn("Area code not resolved: " + ls.Area_Code); continue; }

                // A missing Spans list counts as empty, and Division below 1 counts as 1. A
                // Direction of exactly "X" (case-sensitive here) lays beams along X; any other
                // value lays them along Y.
                var spans = ls.Spans ?? new List<SpanEntry>();
                int divCount = Math.Max(ls.Division, 1);
                bool dirX = ls.Direction == "X";

                // 梁の両端位置（梁方向）
                double beamPos = dirX ? bxMin : byMin;
                // Beams span the full area bounding box in their own direction. Their positions
                // step across the perpendicular range.
                double beamEnd = dirX ? bxMax : byMax;

                // 分割位置計算
                var divPositions = MB_GridGeometry
                    .DivisionPositionsByStep(dirX ? byMin : bxMin,
                                             dirX ? byMax : bxMax,
                                             divCount).ToList();

                // ノードオフセットに接するエリアはquad経路
                var areaQuad = default(MB_GridGeometry.GridQuad);
                // The quad path is used only when the area touches an offset grid node and a quad
                // is available. Otherwise the axis-aligned bounding box is used, for the beams and
                // their slab strips alike.
                bool useQuadRange = _cache.AreaTouchesNodeOffset(ls.Area_Code)
                                    && _cache.TryGetAreaQuad(ls.Area_Code, out areaQuad);

                // Beam i runs from 1 to divCount and reads divPositions[i - 1], so
                // DivisionPositionsByStep must give at least divCount positions.
                for (int i = 1; i <= divCount; i++)
                {
                    // ---- スパン・カタログ ----
                    var spanOpt = spans.Count > 0
                        ? (i - 1 < spans.Count ? spans[i - 1] : spans[spans.Count - 1])
                        : null;
                    // When there are fewer span entries than beams, the last entry is reused.
                    // Example: two entries and Division 3 means beams 1 and 2 use their own
                    // entries and beam 3 reuses the second. With no entries typeId is empty,
                    // FindCatalog returns null and the beam is skipped with a warning.
                    string typeId = spanOpt?.Type_ID?.Trim() ?? "";

                    var cat = FindCatalog(_data.Catalog_SecondaryBeam, typeId) as SecondaryBeamCatalog;
                    // A beam skipped here also skips the WriteSlabsFromSecBeam call for this
                    // index, so its slab strip is not emitted either.
                    if (cat == null) { Warn("SecBeam catalog not found: " + typeId); continue; }

                    var dims = GetDims(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                        cat.Section_Profile_W_Start);

                    // ---- セグメント位置 ----
                    double div = divPositions[i - 1];
                    // The span entry's Offset_Start_Z raises or lowers the whole beam. Both ends
                    // use the same z1, so secondary beams written here are level.
                    double span_i = spanOpt?.Offset_Start_Z ?? 0.0;
                    double js = JustificationHelper.GetFloorLevelOffset(
                        spanOpt?.Justification, JustificationHelper.GetSectionDepth(cat), 1.0);
                    double z1 = level.Distance + level.Top_of_Beam_Offset - dims.H / 2.0
                                + span_i + js;

                    double start1, start2, end1, end2;
                    if (useQuadRange)
                    {
                        // 端点はquadの分割線から取る
                        double rangeLo = dirX ? byMin : bxMin;
                        double rangeHi = dirX ? byMax : bxMax;
                        // The beam position becomes a 0–1 fraction of the perpendicular range, so
                        // the quad can give a skewed line at the same relative place. Example: a
                        // 0–6000 range with div at 2000 gives t = 1/3. A zero-width range gives t
                        // = 0.
                        double tSegFrac = rangeHi - rangeLo != 0.0
                            ? (div - rangeLo) / (rangeHi - rangeLo) : 0.0;
                        var (pa, pb) = dirX ? areaQuad.SpanLineAtV(tSegFrac) : areaQuad.SpanLineAtU(tSegFrac);
                        start1 = pa.Item1; start2 = pa.Item2;
                        end1   = pb.Item1; end2   = pb.Item2;
                    }
                    else
                    {
                        // Without a quad, the beam is an axis-aligned segment across the bounding
                        // box at coordinate div; start1/end1 hold X and start2/end2 hold Y.
                        start1 = dirX ? beamPos : div;
                        start2 = dirX ? div     : beamPos;
                        end1   = dirX ? beamEnd : div;
                        end2   = dirX ? div     : beamEnd;
                    }

                    double spanLen = Math.Sqrt(
                        (end1 - start1) * (end1 - start1) +
                        (end2 - start2) * (end2 - start2));
                    // Segments shorter than 1 unit are dropped without a warning, together with
                    // their slab strip.
                    if (spanLen < 1.0) continue;

                    // ---- ジオメトリ ----
                    int bodyRepId;
                    // The same "2"/"3" rule as for main beams selects a tapered solid.
                    if (cat.Number_Of_Sections != "2" && cat.Number_Of_Sections != "3")
                    {
                        // Secondary beam profiles are always written unrotated (rotation 0),
                        // whatever the span entry holds.
                        int profileId = WriteBeamProfile(cat.Member_Type,
                            cat.ShapeType_S, cat.ShapeType_RC,
                            cat.Section_Profile_W_Start, dims, 0);

                        bodyRepId = WriteExtrudedSolidAlongBeam(profileId, spanLen);
                    }
                    else
                    {
                        var dims2 = GetDims(cat.Member_Type,
                            cat.ShapeType_S, cat.ShapeType_RC,
                            cat.Section_Profile_S_End, cat.Section_Profile_RC_End,
                            cat.Section_Profile_W_End);

                        int prof1 = WriteBeamProfile(cat.Member_Type,
                            cat.ShapeType_S, cat.ShapeType_RC,
                            cat.Section_Profile_W_Start, dims, 0);
                        int prof2 = WriteBeamProfile(cat.Member_Type,
                            cat.ShapeType_S, cat.ShapeType_RC,
                            cat.Section_Profile_W_End, dims2, 0);

                        bodyRepId = WriteExtrudedSolidTaperedAlongBeam(prof1, prof2, spanLen);
                    }

                    int repId = WriteShapeRepresentation(bodyRepId, "Body", "SweptSolid");
                    int prodId = WriteProdDefShape(repId);

                    // Passing z1 for both ends keeps the beam level, so WriteBeamPlacement uses
                    // the shared +Z as its axis.
                    int placementId = WriteBeamPlacement(
                        start1, start2, z1,
                        end1, end2, z1);

                    int id = _writer.NextId();
                    _writer.AppendLine($"#{id}=IFCBEAM('{IfcGuid.New()}',$,{IfcWriter.IfcText(typeId)},$,$," +
                                  $"#{placementId},#{prodId},$,.BEAM.);");

                    AttachPset(id, cat, typeId);
                    AddMember(ls.Floor, id);

                    // ---- スラブ作成 ----
                    WriteSlabsFromSecBeam(ls, i, divCount,
                        bxMin, byMin, bxMax, byMax, dirX, level,
                        useQuadRange, areaQuad);
                }
            }
        }

        // ----------------------------------------------------------------
        // 片持ち梁 (Layout_CantileverBeam + Catalog_SecondaryBeam) IFCBEAM
        // ----------------------------------------------------------------
        private void WriteCantileverBeams()
        {
            if (_data.Layout_CantileverBeam == null) return;

            foreach (var cb in _data.Layout_CantileverBeam)
            {
                if (cb.Is_Void) continue;

                // Cantilever beams take their section from the secondary-beam catalog, not the
                // main-beam one.
                var cat = FindCatalog(_data.Catalog_SecondaryBeam, cb.Type_ID)
                          as SecondaryBeamCatalog;
                if (cat == null) { Warn("CantileverBeam catalog not found: " + cb.Type_ID); continue; }

                if (!_cache.TryGetLevel(cb.Floor, out var level)) {
                    Warn("Level not found for cantilever beam: " + cb.Floor); continue; }

                var dims = GetDims(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                    cat.Section_Profile_W_Start);

                double justOffset = JustificationHelper.GetFloorLevelOffset(
                    cb.Justification, JustificationHelper.GetSectionDepth(cat), 1.0);
                // The centre height follows the same top-of-beam-minus-half-depth rule as other
                // beams. Offset_Start_Z applies to the whole beam, so it stays level.
                double z = level.Distance + level.Top_of_Beam_Offset - dims.H / 2
                           + cb.Offset_Start_Z + justOffset;

                double x1, y1, x2, y2;
                // Type "BeamNose" is the edge beam between two cantilever tips. Every other type
                // is a single cantilever running Length from its base point in Direction.
                if (cb.Type == "BeamNose")
                {
                    // BeamNose: Base_Grid is two slash intersections separated by a dash (X1/Y1-X2/Y2)
                    // Each tip comes from a matching Beam if found, otherwise from direction + length
                    if (!TryParseBeamNoseGrid(cb.Base_Grid, out double bx1, out double by1,
                        out double bx2, out double by2))
                    {
                        Warn("BeamNose base grid not resolved: " + cb.Base_Grid);
                        continue;
                    }
                    // Both sides of the floor comparison in TryFindCantileverTip go through
                    // ResolveFloorKey, falling back to the raw floor string when it returns null.
                    var resolvedFloor = _cache.ResolveFloorKey(cb.Floor) ?? cb.Floor;
                    double tipX1, tipY1;
                    if (!TryFindCantileverTip(resolvedFloor, bx1, by1, cb.Direction, cb.Length,
                        out tipX1, out tipY1))
                    {
                        // When no "Beam" cantilever shares this base point, the tip is the base
                        // moved Length along Direction.
                        DirToEndPoint(bx1, by1, cb.Direction, cb.Length, out tipX1, out tipY1);
                    }

                    double tipX2, tipY2;
                    if (!TryFindCantileverTip(resolvedFloor, bx2, by2, cb.Direction, cb.Length,
                        out tipX2, out tipY2))
                    {
                        DirToEndPoint(bx2, by2, cb.Direction, cb.Length, out tipX2, out tipY2);
                    }

                    // the nose runs between the two tips, perpendicular to the cantilever direction
                    x1 = tipX1;
                    y1 = tipY1;
                    // For Y± cantilevers the nose runs along X at the first tip's Y; otherwise it
                    // runs along Y at the first tip's X. Example: tips (0,7500) and (6000,7600)
                    // with Y+ give a nose from (0,7500) to (6000,7500).
                    if (cb.Direction == "Y+" || cb.Direction == "Y-")
                    {
                        x2 = tipX2;
                        y2 = tipY1;
                    }
                    else
                    {
                        x2 = tipX1;
                        y2 = tipY2;
                    }

                    // The start and end offsets are added after the tips are chosen, so they move
                    // the nose ends independently of the tip search.
                    x1 += cb.Offset_Start_X;
                    y1 += cb.Offset_Start_Y;
                    x2 += cb.Offset_End_X;
                    y2 += cb.Offset_End_Y;
                }
                else
                {
                    // The base may be a grid intersection or an area code; for an area,
                    // ResolveBasePoint uses the midpoint of the side facing Direction.
                    if (!ResolveBasePoint(cb.Base_Grid, cb.Direction, out x1, out y1))
                    { Warn("CantileverBeam base point not resolved: " + cb.Base_Grid); continue; }

                    DirToEndPoint(x1, y1, cb.Direction, cb.Length, out x2, out y2);

                    x1 += cb.Offset_Start_X;
                    y1 += cb.Offset_Start_Y;
                    x2 += cb.Offset_End_X;
                    y2 += cb.Offset_End_Y;
                }

                double spanLen = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                // Only plan length is measured, because cantilever beams are level. A zero-length
                // result, for example from an unknown Direction that leaves the end at the base,
                // is dropped without a warning.
                if (spanLen < 1.0) continue;

                int profileId = WriteBeamProfile(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_W_Start, dims, cb.Rotation);

                int solidId = WriteExtrudedSolidAlongBeam(profileId, spanLen);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);
                int placementId = WriteBeamPlacement(x1, y1, z, x2, y2, z);

                int id = _writer.NextId();
                // Cantilever beams are written with predefined type USERDEFINED rather than BEAM,
                // and only Material1 goes to their property set.
                _writer.AppendLine($"#{id}=IFCBEAM('{IfcGuid.New()}',$,{IfcWriter.IfcText(cb.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.USERDEFINED.);");

                AttachPsetRaw(id, cb.Type_ID, cat.Member_Type, cat.Material1, null);
                AddMember(cb.Floor, id);
            }
        }

        private bool TryParseBeamNoseGrid(string baseGrid, out double x1, out double y1,
            out double x2, out double y2)
        {
            // The outputs are zeroed first so every early false return still leaves them assigned.
            x1 = y1 = x2 = y2 = 0;
            if (string.IsNullOrWhiteSpace(baseGrid)) return false;

            // The split is at the last dash. Example: "A/1-B/1" gives "A/1" and "B/1". No dash, or
            // a dash only in first position, fails, and each half must resolve as a slash
            // intersection.
            int dashIdx = baseGrid.LastIndexOf('-');
            if (dashIdx <= 0) return false;

            string part1 = baseGrid.Substring(0, dashIdx).Trim();
            string part2 = baseGrid.Substring(dashIdx + 1).Trim();

            if (!_cache.TryResolveSlashIntersection(part1, out x1, out y1)) return false;
            if (!_cache.TryResolveSlashIntersection(part2, out x2, out y2)) return false;

            return true;
        }

        /// <summary>
        /// Looks for a non-void cantilever of Type "Beam" on the same resolved floor with the same
        /// Direction, whose base lies near the given base. It returns that beam's offset-adjusted
        /// tip. The first match in list order wins.
        /// </summary>
        private bool TryFindCantileverTip(string resolvedFloor, double baseX, double baseY,
            string direction, double fallbackLength, out double tipX, out double tipY)
        {
            // On failure the outputs hold the base point. Callers then overwrite them through
            // DirToEndPoint.
            tipX = baseX;
            tipY = baseY;

            if (_data.Layout_CantileverBeam == null) return false;

            foreach (var other in _data.Layout_CantileverBeam)
            {
                if (other.Is_Void) continue;
                if (other.Type != "Beam") continue; // only true Beams can serve as tips (not Nose itself)

                var otherFloor = _cache.ResolveFloorKey(other.Floor) ?? other.Floor;
                if (!string.Equals(otherFloor, resolvedFloor, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (other.Direction != direction) continue;
                // The tolerance is 10 units on each axis, millimetres under the declared length
                // unit. Example: a base at (6000,0) matches a beam whose base resolves to
                // (6005,-8).
                if (!ResolveBasePoint(other.Base_Grid, other.Direction, out double obx, out double oby))
                    continue;

                // Base grid must be within a small tolerance of the beam's base point
                if (Math.Abs(obx - baseX) <= 10 && Math.Abs(oby - baseY) <= 10)
                {
                    // The tip mirrors how that Beam cantilever is exported itself: base plus start
                    // offset, moved by its own Length, plus its end offset.
                    double x1 = obx + other.Offset_Start_X;
                    double y1 = oby + other.Offset_Start_Y;
                    DirToEndPoint(x1, y1, direction, other.Length, out tipX, out tipY);
                    tipX += other.Offset_End_X;
                    tipY += other.Offset_End_Y;
                    return true;
                }
            }

            return false;
        }

        // ----------------------------------------------------------------
        // ブレース (Layout_Brace + Catalog_Brace) IFCMEMBER
        // ----------------------------------------------------------------
        private void WriteBraces()
        {
            if (_data.Layout_Brace == null) return;

            foreach (var lb in _data.Layout_Brace)
            {
                if (lb.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Brace, lb.Type_ID) as BraceCatalog;
                if (cat == null) { Warn("Brace catalog not found: " + lb.Type_ID); continue; }

                if (!_cache.TryGetLevel(lb.Floor, out var level)) {
                    Warn("Level not found for brace: " + lb.Floor); continue; }

                if (!_cache.TryResolveIntersection(lb.Start_Grid, out double sx, out double sy))
                { Warn("Start grid not resolved (brace): " + lb.Start_Grid); continue; }

                if (!_cache.TryResolveIntersection(lb.End_Grid, out double ex, out double ey))
                { Warn("End grid not resolved (brace): " + lb.End_Grid); continue; }

                // Double brace types produce two members, the second with its end points swapped,
                // so the pair crosses in the same bay.
                bool isDouble = LayoutBraceHelper.IsDouble(lb.Type);
                int memberCount = isDouble ? 2 : 1;

                for (int mi = 0; mi < memberCount; mi++)
                {
                    WriteSingleBrace(cat, lb, level, sx, sy, ex, ey, mi == 1);
                }
            }
        }

        private void WriteSingleBrace(BraceCatalog cat, LayoutBrace lb, Level level,
            double sx, double sy, double ex, double ey, bool reversed)
        {
            // Reversal swaps which grid point sits at the bottom. Heights do not swap, so the
            // second member rises from the end grid up to the start grid.
            double ax = reversed ? ex : sx;
            double ay = reversed ? ey : sy;
            double bx = reversed ? sx : ex;
            double by = reversed ? sy : ey;

            // A brace spans from Distance + Offset_Start_Z up to Distance + story height +
            // Top_of_Beam_Offset + Offset_End_Z. Example: Distance 0, story 3500 and zero offsets
            // give a rise of 3500.
            double storyH = _cache.GetStoryHeight(lb.Floor);
            double baseZ = level.Distance + lb.Offset_Start_Z;
            double topZ = level.Distance + storyH + level.Top_of_Beam_Offset + lb.Offset_End_Z;

            // The plan delta includes the difference between end and start offsets, because the
            // start point itself is shifted by the start offset at placement.
            double dx = bx - ax + lb.Offset_End_X - lb.Offset_Start_X;
            double dy = by - ay + lb.Offset_End_Y - lb.Offset_Start_Y;
            double dz = topZ - baseZ;

            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Braces shorter than 1 unit in 3D are dropped without a warning.
            if (len < 1.0) return;

            var dims = GetDims(cat.Member_Type,
                cat.ShapeType_S, cat.ShapeType_RC,
                cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                cat.Section_Profile_W_Start);

            int bodyRepId;
            // For braces only the value "2" selects the tapered form; the end profile goes through
            // the raw overload with the end-section dims.
            if (cat.Number_Of_Sections != "2")
            {
                int profileId = WriteBraceProfile(cat, dims);
                int solidId = WriteExtrudedSolidAlongBeam(profileId, len);
                bodyRepId = solidId;
            }
            else
            {
                var dims2 = GetDims(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_S_End, cat.Section_Profile_RC_End,
                    cat.Section_Profile_W_End);
                int prof1 = WriteBraceProfile(cat, dims);
                int prof2 = WriteBraceProfileRaw(cat.Member_Type,
                    cat.ShapeType_S, cat.ShapeType_RC,
                    cat.Section_Profile_W_End, dims2);
                int solidId = WriteExtrudedSolidTaperedAlongBeam(prof1, prof2, len);
                bodyRepId = solidId;
            }

            int repId = WriteShapeRepresentation(bodyRepId, "Body", "SweptSolid");
            int prodId = WriteProdDefShape(repId);

            // ブレース軸方向ベクトル
            double ux = dx / len, uy = dy / len, uz = dz / len;
            // The brace's direction cosines become the placement reference direction, so the
            // beam-style extrusion follows the diagonal in 3D from the offset start point.
            int placementId = WriteBracePlacement(
                ax + lb.Offset_Start_X, ay + lb.Offset_Start_Y, baseZ,
                ux, uy, uz);

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCMEMBER('{IfcGuid.New()}',$,{IfcWriter.IfcText(lb.Type_ID)},$,$," +
                          $"#{placementId},#{prodId},$,.BRACE.);");

            AttachPsetRaw(id, lb.Type_ID, cat.Member_Type, cat.Material1, null);
            AddMember(lb.Floor, id);
        }

        // ----------------------------------------------------------------
        // 床スラブ (Layout_Slab + Catalog_Slab) IFCSLAB
        // ----------------------------------------------------------------
        private void WriteSlabs()
        {
            if (_data.Layout_Slab == null) return;

            // Tracks Floor|Area_Code pairs already exported, ignoring case. A second slab for the
            // same floor and area is skipped with a warning, and the first one in list order wins.
            var seenSlabPerArea = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var ls in _data.Layout_Slab)
            {
                if (ls.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Slab, ls.Type_ID) as SlabCatalog;
                if (cat == null) { Warn("Slab catalog not found: " + ls.Type_ID); continue; }

                if (!_cache.TryGetLevel(ls.Floor, out var level)) {
                    Warn("Level not found for slab: " + ls.Floor); continue; }

                if (!_cache.TryResolveAreaCode(ls.Area_Code,
                    out double xMin, out double yMin, out double xMax, out double yMax))
                { Warn("Area code not resolved (slab): " + ls.Area_Code); continue; }

                string dupKey = ls.Floor + "|" + ls.Area_Code;
                if (seenSlabPerArea.Contains(dupKey))
                {
                    Warn("[Slab] Duplicate Area_Code in Layout_Slab (skipped): " + ls.Floor + " " + ls.Area_Code);
                    continue;
                }
                seenSlabPerArea.Add(dupKey);

                // ノードオフセットに接するエリアはquad経路
                var areaQuad = default(MB_GridGeometry.GridQuad);
                bool isQuad = _cache.AreaTouchesNodeOffset(ls.Area_Code)
                              && _cache.TryGetAreaQuad(ls.Area_Code, out areaQuad);

                // The slab top is Distance + Top_of_Beam_Offset + SL_Offset + Offset_Z, raised by
                // cat.Thickness when the level places slabs on the beams. Example: Distance 3000,
                // Slab_On_Beam with Thickness 150 and other offsets 0 give 3150.
                double zOffset = level.Slab_On_Beam ? cat.Thickness : 0.0;
                double topZ = level.Distance + level.Top_of_Beam_Offset + zOffset + level.SL_Offset + ls.Offset_Z;
                // Both slab writers return 0 for a degenerate shape (a side under 1, or a quad
                // area under 1). Openings are only written for a slab that was actually created.
                int slabId = isQuad
                    ? WriteSingleSlabQuad(cat, ls.Floor, ls.Type_ID,
                        QuadCorners(areaQuad), topZ)
                    : WriteSingleSlab(cat, ls.Floor, ls.Type_ID,
                        xMin, yMin, xMax, yMax, topZ);

                if (slabId > 0)
                {
                    // Opening solids use the thickness parsed from Section_Profile_RC_Start, the
                    // same value the slab itself is extruded by, while the height shift above uses
                    // cat.Thickness.
                    double thickness = ResolveSlabThickness(cat);
                    // xMin and yMin are the area bounding-box corner; rectangular openings measure
                    // their centre from it, and xMax/yMax let the quad path normalise opening
                    // positions.
                    WriteSlabOpenings(slabId, ls.Floor, ls.Area_Code,
                        xMin, yMin, topZ, thickness, isQuad, areaQuad, xMax, yMax);
                }
            }
        }

        // ----------------------------------------------------------------
        // スラブ生成（小梁からのスラブ）
        //   小梁 beamIndex の手前の区間を出力し、最後の小梁では最終区間も追加
        // ----------------------------------------------------------------
        private void WriteSlabsFromSecBeam(
            LayoutSecondaryBeam ls, int beamIndex, int div,
            double xMin, double yMin, double xMax, double yMax, bool dirX,
            Level level, bool quadPath = false,
            MB_GridGeometry.GridQuad areaQuad = default)
        {
            // The effective span list may hold a trailing entry beyond the explicit spans. Strip s
            // reads entry s, falling back to the last entry.
            var eff = ls.GetSpansWithTrailing().ToList();

            // span上スラブは、この小梁に1つでもスラブが指定されているか
            bool anySlab = eff.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID));
            // If no entry names a slab type, the area yields no slabs at all. Otherwise a strip
            // whose entry has a blank slab type fails its catalog lookup and warns.
            if (!anySlab) return; // この小梁エリア全体でスラブなし

            // The map is built from the whole model on each call. Strips covered by a tertiary
            // beam are left for WriteSlabsFromTertiaryBeam to fill.
            var coverageMap = TertiarySpanCoverageMap.Build(_data);

            // beamIndex = 1..div, section = beamIndex-1 or beamIndex
            for (int p = 0; p <= 1; p++)
            {
                // 最終区間は最後の小梁のときだけ追加
                if (p == 1 && beamIndex < div) continue;

                // With div beams there are div+1 strips numbered 0..div. Beam i emits strip i-1,
                // and the last beam also emits strip div, so each strip is written once. Example:
                // div 2 means beam 1 writes strip 0 and beam 2 writes strips 1 and 2.
                int section = beamIndex - 1 + p;
                if (section > div) continue;
                // Coverage is queried with a 1-based span index, hence section + 1.
                if (coverageMap.IsCoveredByTertiary(ls, section + 1)) // 1-indexedに変換
                {
                    Warn($"[IFC] SecondaryBeam {ls.Floor}/{ls.Area_Code} Span_Index {section + 1} is covered by TertiaryBeam. Skipping parent slab.");
                    continue;
                }

                var spanOpt = section < eff.Count
                    ? eff[section]
                    : (eff.Count > 0 ? eff[eff.Count - 1] : null);

                string typeId = spanOpt?.Slab_Type_ID?.Trim() ?? "";
                var slabCat = FindCatalog(_data.Catalog_Slab, typeId) as SlabCatalog;
                if (slabCat == null) { Warn("Slab catalog not found (secbeam): " + typeId); continue; }

                double z2d = spanOpt?.Offset_Slab_Z ?? 0.0;

                // 範囲: StripInterval + 端セクションは小梁のスパン端に
                var interval = MB_GridGeometry.StripIntervalByStep(
                    dirX ? yMin : xMin, dirX ? yMax : xMax, div, section);
                double sLo = interval.Item1;
                double sHi = interval.Item2;
                // The outer strips are clamped to the area edges, so strip 0 starts at the area
                // minimum and strip div ends at the area maximum, whatever the interval gives.
                double xLo = section == 0 ? (dirX ? yMin : xMin) : sLo;
                double xHi = section == div ? (dirX ? yMax : xMax) : sHi;

                // The strip limits lie on the perpendicular axis, and the beam-direction extent is
                // the full area. For dirX the strip covers all of X and the interval in Y.
                double fxMin = dirX ? xMin : xLo;
                double fyMin = dirX ? xLo : yMin;
                double fxMax = dirX ? xMax : xHi;
                double fyMax = dirX ? xHi : yMax;

                double zOffset = level.Slab_On_Beam ? slabCat.Thickness : 0.0;
                double topZ = level.Distance + level.Top_of_Beam_Offset + zOffset + level.SL_Offset + z2d;

                if (quadPath)
                {
                    double parentLo = dirX ? yMin : xMin;
                    double parentHi = dirX ? yMax : xMax;
                    // Strip edges become 0–1 fractions of the parent range for the quad. Example:
                    // parent 0–6000 and strip 2000–4000 give t from 1/3 to 2/3.
                    double tLo = parentHi - parentLo != 0.0 ? (xLo - parentLo) / (parentHi - parentLo) : 0.0;
                    double tHi = parentHi - parentLo != 0.0 ? (xHi - parentLo) / (parentHi - parentLo) : 0.0;
                    WriteSingleSlabQuad(slabCat, ls.Floor, typeId,
                        QuadStripCorners(areaQuad, dirX, tLo, tHi), topZ);
                }
                else
                {
                    WriteSingleSlab(slabCat, ls.Floor, typeId,
                        fxMin, fyMin, fxMax, fyMax, topZ);
                }
            }
        }

        // ----------------------------------------------------------------
        // 単一矩形スラブ
        // ----------------------------------------------------------------
        private int WriteSingleSlab(SlabCatalog cat, string floor, string typeId,
            double xMin, double yMin, double xMax, double yMax, double zTop)
        {
            // Returns 0 without writing anything when either side is under 1 unit. Callers treat 0
            // as "no slab".
            double w = xMax - xMin;
            double d = yMax - yMin;
            if (w < 1.0 || d < 1.0) return 0;

            // Thickness is parsed from Section_Profile_RC_Start with invariant culture, defaulting
            // to 150 when it is blank or not a number.
            double thickness = 150.0;
            if (!string.IsNullOrWhiteSpace(cat.Section_Profile_RC_Start)
                && double.TryParse(cat.Section_Profile_RC_Start,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double th))
                thickness = th;

            // The profile id is reserved before its 2D placement is written. STEP references are
            // by number, so the order of lines in the file does not matter.
            int profileId = _writer.NextId();
            int axId = WriteAxis2Placement2DOrigin();
            _writer.AppendLine($"#{profileId}=IFCRECTANGLEPROFILEDEF(.AREA.,$," +
                          $"#{axId},{IfcWriter.R(w)},{IfcWriter.R(d)});");

            // スラブ下面 (zTop - 厚さ) に配置し、上方向に押し出す
            int solidId = WriteExtrudedSolid(profileId, thickness);
            int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
            int prodId = WriteProdDefShape(repId);

            // The rectangle is centred on its origin, so the placement point is the area centre at
            // the slab underside, and the extrusion rises to zTop.
            int ptId = _writer.NextId();
            _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT({IfcWriter.Pt3(xMin + w / 2, yMin + d / 2, zTop - thickness)});");
            int axPlacement = WriteAxis2Placement3DAtPoint(ptId);
            int localPlacement = _writer.NextId();
            _writer.AppendLine($"#{localPlacement}=IFCLOCALPLACEMENT($,#{axPlacement});");

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSLAB('{IfcGuid.New()}',$,{IfcWriter.IfcText(typeId)},$,$," +
                          $"#{localPlacement},#{prodId},$,.FLOOR.);");

            AttachPsetRaw(id, typeId, cat.Member_Type, cat.Material1, null);

            AddMember(floor, id);
            return id;
        }

        // ----------------------------------------------------------------
        // 単一quadスラブ IfcPolyline profile
        // ----------------------------------------------------------------
        private int WriteSingleSlabQuad(SlabCatalog cat, string floor, string typeId,
            (double X, double Y)[] corners, double zTop)
        {
            // A degenerate quad (area under 1 square unit) returns 0. The vertex average becomes
            // the local origin, and the profile points are written relative to it.
            if (!TryQuadCentroid(corners, out double cx, out double cy)) return 0;
            double thickness = ResolveSlabThickness(cat);

            int profileId = WritePolylineProfile(corners, cx, cy);
            int solidId = WriteExtrudedSolid(profileId, thickness);
            int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
            int prodId = WriteProdDefShape(repId);

            int ptId = _writer.NextId();
            _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT({IfcWriter.Pt3(cx, cy, zTop - thickness)});");
            int axPlacement = WriteAxis2Placement3DAtPoint(ptId);
            int localPlacement = _writer.NextId();
            _writer.AppendLine($"#{localPlacement}=IFCLOCALPLACEMENT($,#{axPlacement});");

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSLAB('{IfcGuid.New()}',$,{IfcWriter.IfcText(typeId)},$,$," +
                          $"#{localPlacement},#{prodId},$,.FLOOR.);");
            AttachPsetRaw(id, typeId, cat.Member_Type, cat.Material1, null);
            AddMember(floor, id);
            return id;
        }

        private int WritePolylineProfile(
            (double X, double Y)[] corners,
            double cx, double cy)
        {
            // Each corner becomes a 2D point relative to (cx, cy). The first point is repeated at
            // the end to close the polyline, as a closed profile needs a closed curve.
            var ptIds = new int[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                ptIds[i] = _writer.NextId();
                _writer.AppendLine($"#{ptIds[i]}=IFCCARTESIANPOINT({IfcWriter.Pt2(corners[i].X - cx, corners[i].Y - cy)});");
            }
            int polyId = _writer.NextId();
            _writer.AppendLine($"#{polyId}=IFCPOLYLINE(({string.Join(",", ptIds.Select(id => "#" + id))},#{ptIds[0]}));");
            int profileId = _writer.NextId();
            _writer.AppendLine($"#{profileId}=IFCARBITRARYCLOSEDPROFILEDEF(.AREA.,$,#{polyId});");
            return profileId;
        }

        private static (double X, double Y)[] QuadStripCorners(
            MB_GridGeometry.GridQuad quad, bool dirX, double tLo, double tHi)
        {
            // Returns the strip between fractions tLo and tHi as a four-point ring. For dirX the
            // two span lines at V=tLo and V=tHi are ordered a, b, d, c, so the ring runs out along
            // one line and back along the other; for U the order a, c, d, b does the same.
            if (dirX)
            {
                var (a, b) = quad.SpanLineAtV(tLo);
                var (c, d) = quad.SpanLineAtV(tHi);
                return new (double X, double Y)[] { a, b, d, c };
            }
            else
            {
                var (a, b) = quad.SpanLineAtU(tLo);
                var (c, d) = quad.SpanLineAtU(tHi);
                return new (double X, double Y)[] { a, c, d, b };
            }
        }

        /// <summary>
        /// The shoelace sum gives twice the signed area, and the ring is rejected when the absolute
        /// area is under 1. Example: square (0,0),(10,0),(10,10),(0,10) sums to 200, area 100,
        /// centre (5,5). The returned point is the vertex average, which matches the area centroid
        /// for parallelograms.
        /// </summary>
        private static bool TryQuadCentroid(
            (double X, double Y)[] corners, out double cx, out double cy)
        {
            cx = cy = 0.0;
            double area = 0.0;
            for (int i = 0; i < corners.Length; i++)
            {
                var p0 = corners[i];
                var p1 = corners[(i + 1) % corners.Length];
                area += p0.X * p1.Y - p1.X * p0.Y;
            }
            if (Math.Abs(area) * 0.5 < 1.0) return false;
            foreach (var p in corners) { cx += p.X; cy += p.Y; }
            cx /= corners.Length; cy /= corners.Length;
            return true;
        }

        // GridQuad → polyline corners 00-10-11-01
        private static (double X, double Y)[] QuadCorners(MB_GridGeometry.GridQuad q) =>
            new[]
            {
                (q.X00, q.Y00),
                (q.X10, q.Y10),
                (q.X11, q.Y11),
                (q.X01, q.Y01),
            };

        // ----------------------------------------------------------------
        // 片持ち床 (Layout_CantileverSlab + Catalog_Slab) IFCSLAB
        // ----------------------------------------------------------------
        private void WriteCantileverSlabs()
        {
            if (_data.Layout_CantileverSlab == null) return;

            foreach (var ls in _data.Layout_CantileverSlab)
            {
                if (ls.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Slab, ls.Type_ID) as SlabCatalog;
                if (cat == null) { Warn("CantileverSlab catalog not found: " + ls.Type_ID); continue; }

                if (!_cache.TryGetLevel(ls.Floor, out var level)) {
                    Warn("Level not found for cantilever slab: " + ls.Floor); continue; }

                {
                    // Precomputed quad corners from Export take priority. They are looked up with
                    // the layout object itself as the dictionary key.
                    if (_cantileverQuadCorners != null
                        && _cantileverQuadCorners.TryGetValue(ls, out var rawCorners))
                    {
                        // global (Origin_X/Origin_Y を差し引く) → IFCローカル
                        double orgX = _data.Global?.Origin_X ?? 0.0;
                        double orgY = _data.Global?.Origin_Y ?? 0.0;
                        // The top height follows the same rule as ordinary floor slabs.
                        double zOffsetQ = level.Slab_On_Beam ? cat.Thickness : 0.0;
                        double topZQ = level.Distance + level.Top_of_Beam_Offset + zOffsetQ
                                       + level.SL_Offset + ls.Offset_Z;
                        // The corners are shifted by the Global origin and taken in order 0,3,2,1,
                        // which reverses the ring direction of the computed corners before the
                        // quad slab writer gets them.
                        var localCorners = new[]
                        {
                            (rawCorners[0].X - orgX, rawCorners[0].Y - orgY),
                            (rawCorners[3].X - orgX, rawCorners[3].Y - orgY),
                            (rawCorners[2].X - orgX, rawCorners[2].Y - orgY),
                            (rawCorners[1].X - orgX, rawCorners[1].Y - orgY),
                        };
                        WriteSingleSlabQuad(cat, ls.Floor, ls.Type_ID, localCorners, topZQ);
                        continue;
                    }

                    // Rectangular fallback: Base_Grid is read as an area code, and the slab is a
                    // strip of width Length attached to the side named by Direction.
                    if (!_cache.TryResolveAreaCode(ls.Base_Grid,
                        out double bxMin, out double byMin, out double bxMax, out double byMax))
                    { Warn("CantileverSlab base grid not resolved: " + ls.Base_Grid); continue; }

                    double sxMin, syMin, sxMax, syMax;
                    switch (ls.Direction)
                    {
                        // Example: base area X 0–6000 and Y 0–4000 with X+ and Length 1500 gives a
                        // slab over X 6000–7500 and Y 0–4000. Any other Direction skips the slab
                        // without a warning.
                        case "X+":
                            sxMin = bxMax; syMin = byMin; sxMax = bxMax + ls.Length; syMax = byMax;
                            break;
                        case "X-":
                            sxMin = bxMin - ls.Length; syMin = byMin; sxMax = bxMin; syMax = byMax;
                            break;
                        case "Y+":
                            sxMin = bxMin; syMin = byMax; sxMax = bxMax; syMax = byMax + ls.Length;
                            break;
                        case "Y-":
                            sxMin = bxMin; syMin = byMin - ls.Length; sxMax = bxMax; syMax = byMin;
                            break;
                        default: continue;
                    }

                    double zOffset = level.Slab_On_Beam ? cat.Thickness : 0.0;
                    double topZA = level.Distance + level.Top_of_Beam_Offset + zOffset
                                   + level.SL_Offset + ls.Offset_Z;
                    WriteSingleSlab(cat, ls.Floor, ls.Type_ID, sxMin, syMin, sxMax, syMax, topZA);
                }
            }
        }

        // ----------------------------------------------------------------
        // 壁 (Layout_Wall + Catalog_Wall) IFCWALL
        // ----------------------------------------------------------------
        private void WriteWalls()
        {
            if (_data.Layout_Wall == null) return;

            foreach (var lw in _data.Layout_Wall)
            {
                if (lw.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Wall, lw.Type_ID) as WallCatalog;
                if (cat == null) { Warn("Wall catalog not found: " + lw.Type_ID); continue; }

                if (!_cache.TryGetLevel(lw.Floor, out var level)) {
                    Warn("Level not found for wall: " + lw.Floor); continue; }

                if (!_cache.TryResolveIntersection(lw.Start_Grid, out double sx, out double sy))
                { Warn("Wall start grid not resolved: " + lw.Start_Grid); continue; }

                if (!_cache.TryResolveIntersection(lw.End_Grid, out double ex, out double ey))
                { Warn("Wall end grid not resolved: " + lw.End_Grid); continue; }

                // Wall thickness is parsed from Section_Profile_RC_Start, defaulting to 200 when
                // blank or not a number.
                double wallThickness = 200.0;
                if (!string.IsNullOrWhiteSpace(cat.Section_Profile_RC_Start)
                    && double.TryParse(cat.Section_Profile_RC_Start,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double ws))
                    wallThickness = ws;

                // Wall height runs from this floor's top of beam to the upper floor's, falling
                // back to the story height when that difference is not positive.
                double baseZ = _cache.GetTopOfBeamLevel(lw.Floor);
                double storyH = _cache.GetUpperTopOfBeamLevel(lw.Floor) - baseZ;
                if (storyH <= 0) storyH = _cache.GetStoryHeight(lw.Floor);

                double x1 = sx + lw.Offset_Start_X;
                double y1 = sy + lw.Offset_Start_Y;
                double x2 = ex + lw.Offset_End_X;
                double y2 = ey + lw.Offset_End_Y;

                double wallLen = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                if (wallLen < 1.0) continue;

                // The profile runs along the wall for its length and across it for its thickness.
                // Because it is centred, it must be placed at the wall midpoint.
                int profileId = _writer.NextId();
                int axId = WriteAxis2Placement2DOrigin();
                _writer.AppendLine($"#{profileId}=IFCRECTANGLEPROFILEDEF(.AREA.,$," +
                              $"#{axId},{IfcWriter.R(wallLen)},{IfcWriter.R(wallThickness)});");

                int solidId = WriteExtrudedSolid(profileId, storyH);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);

                // 壁配置: 壁中心に置き、局所X軸を終点方向に向ける
                double cx2 = (x1 + x2) / 2.0;
                double cy2 = (y1 + y2) / 2.0;
                // Placed at the midpoint with its reference direction toward the end point. Both Z
                // values equal baseZ, so the axis stays vertical and the ordinary extrusion raises
                // the wall upward.
                int placementId = WriteBeamPlacement(cx2, cy2, baseZ, x2, y2, baseZ);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCWALL('{IfcGuid.New()}',$,{IfcWriter.IfcText(lw.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.STANDARD.);");

                AttachPsetRaw(id, lw.Type_ID, cat.Member_Type, cat.Material1, null);
                AddMember(lw.Floor, id);

                // Openings are written after the wall so they can reference its id in
                // IFCRELVOIDSELEMENT. Wall length and height are passed in for their bounds
                // checks.
                WriteWallOpenings(id, lw, x1, y1, x2, y2, wallLen, wallThickness, baseZ, storyH);
            }
        }

        // ----------------------------------------------------------------
        // 独立基礎 (Layout_IsolatedFoundation + Catalog_IsolatedFoundation) IFCFOOTING
        // ----------------------------------------------------------------
        private void WriteIsolatedFoundations()
        {
            if (_data.Layout_IsolatedFoundation == null) return;

            foreach (var lf in _data.Layout_IsolatedFoundation)
            {
                if (lf.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_IsolatedFoundation, lf.Type_ID)
                          as IsolatedFoundationCatalog;
                if (cat == null) { Warn("IsolatedFoundation catalog not found: " + lf.Type_ID); continue; }

                if (!_cache.TryResolveIntersection(lf.Grid_Intersection, out double gx, out double gy))
                { Warn("Grid not resolved (foundation): " + lf.Grid_Intersection); continue; }

                // Non-positive widths or depth skip the footing without a warning.
                if (cat.Width_X <= 0 || cat.Width_Y <= 0 || cat.Depth <= 0) continue;

                // ローカル座標：原点を基礎下端中心とする
                double topZ = _cache.GetTopOfBeamLevel(lf.Floor) + lf.Offset_Top;
                // The top is the floor's top of beam plus Offset_Top, and the pad extrudes upward
                // from Depth below it. Example: top 0, Offset_Top -200 and Depth 800 give a pad
                // from -1000 to -200.
                double baseZ = topZ - cat.Depth;

                int profileId = WriteDefaultRectProfile(cat.Width_X, cat.Width_Y);
                int solidId = WriteExtrudedSolid(profileId, cat.Depth);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);

                // The rectangle is centred, so the pad is centred on the offset grid point.
                int placementId = WritePlacement(gx + lf.Offset_X, gy + lf.Offset_Y, baseZ);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCFOOTING('{IfcGuid.New()}',$,{IfcWriter.IfcText(lf.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.PAD_FOOTING.);");

                AttachPsetRaw(id, lf.Type_ID, cat.Member_Type, cat.Material_RC, null);
                AddMember(lf.Floor, id);
            }
        }

        // ----------------------------------------------------------------
        // 布基礎 (Layout_StripFoundation + Catalog_StripFoundation) IFCFOOTING
        // ----------------------------------------------------------------
        private void WriteStripFoundations()
        {
            if (_data.Layout_StripFoundation == null) return;

            foreach (var lf in _data.Layout_StripFoundation)
            {
                if (lf.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_StripFoundation, lf.Type_ID)
                          as StripFoundationCatalog;
                if (cat == null) { Warn("StripFoundation catalog not found: " + lf.Type_ID); continue; }

                if (!_cache.TryResolveIntersection(lf.Start_Grid, out double sx, out double sy))
                { Warn("Grid not resolved: " + lf.Start_Grid); continue; }

                if (!_cache.TryResolveIntersection(lf.End_Grid, out double ex, out double ey))
                { Warn("Grid not resolved: " + lf.End_Grid); continue; }

                // Offset_Start / Offset_End で両端を縮める
                double dx0 = ex - sx, dy0 = ey - sy;
                // Grid points closer than 1e-6 give no direction and skip the footing.
                double dist0 = Math.Sqrt(dx0 * dx0 + dy0 * dy0);
                if (dist0 < 1e-6) continue;
                double ux = dx0 / dist0, uy = dy0 / dist0;
                // The ends are pulled inward along the grid line. Example: (0,0)→(6000,0) with
                // Offset_Start 300 and Offset_End 200 gives (300,0)→(5800,0), length 5500. A
                // remaining length under 1e-6 skips the footing.
                sx += ux * lf.Offset_Start;
                sy += uy * lf.Offset_Start;
                ex -= ux * lf.Offset_End;
                ey -= uy * lf.Offset_End;
                double spanLen = Math.Sqrt((ex - sx) * (ex - sx) + (ey - sy) * (ey - sy));
                if (spanLen < 1e-6) continue;

                double width = cat.Footing_Width;
                // The profile height is footing depth plus stem height, and its width is the
                // footing width. Both must be positive.
                double height = cat.Footing_Depth + cat.Stem_Height;
                if (width <= 0 || height <= 0) continue;

                double topZ = _cache.GetTopOfBeamLevel(lf.Floor) + lf.Offset_Top;
                // The profile is centred on the placement, so putting its centre half the height
                // below topZ puts the top face at topZ. Example: top 0 and height 900 put the
                // centre at -450 and the bottom at -900.
                double baseZ = topZ - height * 0.5; // centred in height

                // 基礎の平面回転角
                double angle = Math.Atan2(dy0, dx0) * 180.0 / Math.PI;

                // The angle comes from the original grid direction, in degrees. WritePlacementRot
                // aims local X along it, and the beam-style extrusion follows local X.
                int profileId = WriteDefaultRectProfile(width, height);
                int solidId = WriteExtrudedSolidAlongBeam(profileId, spanLen);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);

                int placementId = WritePlacementRot(sx, sy, baseZ, angle);

                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCFOOTING('{IfcGuid.New()}',$,{IfcWriter.IfcText(lf.Type_ID)},$,$," +
                              $"#{placementId},#{prodId},$,.STRIP_FOOTING.);");

                AttachPsetRaw(id, lf.Type_ID, cat.Member_Type, cat.Material_RC, null);
                AddMember(lf.Floor, id);
            }
        }

        // ----------------------------------------------------------------
        // ベタ基礎 (Layout_MatFoundation + Catalog_MatFoundation) IFCSLAB .BASESLAB.
        // ----------------------------------------------------------------
        private void WriteMatFoundations()
        {
            if (_data.Layout_MatFoundation == null) return;

            foreach (var lm in _data.Layout_MatFoundation)
            {
                if (lm.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_MatFoundation, lm.Type_ID)
                          as MatFoundationCatalog;
                if (cat == null) { Warn("MatFoundation catalog not found: " + lm.Type_ID); continue; }

                if (!_cache.TryResolveAreaCode(lm.Area_Code,
                    out double xMin, out double yMin, out double xMax, out double yMax))
                { Warn("Area not resolved (mat): " + lm.Area_Code); continue; }

                if (!_cache.TryGetLevel(lm.Floor, out var level))
                { Warn("Level not found (mat foundation): " + lm.Floor); continue; }

                var areaQuad = default(MB_GridGeometry.GridQuad);
                bool isQuad = _cache.AreaTouchesNodeOffset(lm.Area_Code)
                              && _cache.TryGetAreaQuad(lm.Area_Code, out areaQuad);

                // Areas touching offset nodes give a polygonal base slab; otherwise the slab is an
                // axis-aligned rectangle over the area bounding box.
                if (isQuad)
                {
                    if (cat.Slab_Thickness <= 0) continue;

                    var corners = QuadCorners(areaQuad);
                    if (!TryQuadCentroid(corners, out double qcx, out double qcy)) continue;

                    // 上面 = 階高 + SL_Offset + Offset_Z、下面はそこから Slab_Thickness 下
                    double topZ = level.Distance + level.SL_Offset + lm.Offset_Z;
                    // Unlike floor slabs, the mat top ignores Top_of_Beam_Offset and Slab_On_Beam.
                    // The solid extrudes Slab_Thickness upward from its underside.
                    double baseZ = topZ - cat.Slab_Thickness;

                    int profileId = WritePolylineProfile(corners, qcx, qcy);
                    int solidId = WriteExtrudedSolid(profileId, cat.Slab_Thickness);
                    int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                    int prodId = WriteProdDefShape(repId);
                    // The placement at the vertex average matches the polyline, whose points were
                    // written relative to that same point.
                    int placementId = WritePlacement(qcx, qcy, baseZ);

                    int id = _writer.NextId();
                    _writer.AppendLine($"#{id}=IFCSLAB('{IfcGuid.New()}',$,{IfcWriter.IfcText(lm.Type_ID)},$,$," +
                                  $"#{placementId},#{prodId},$,.BASESLAB.);");

                    AttachPsetRaw(id, lm.Type_ID, cat.Member_Type, cat.Material_RC, null);
                    AddMember(lm.Floor, id);
                }
                else
                {
                    double areaW = xMax - xMin;
                    double areaH = yMax - yMin;
                    if (areaW <= 0 || areaH <= 0 || cat.Slab_Thickness <= 0) continue;

                    double topZ = level.Distance + level.SL_Offset + lm.Offset_Z;
                    double baseZ = topZ - cat.Slab_Thickness;

                    // The rectangle branch places the centred profile at the bounding-box centre.
                    double px = (xMin + xMax) * 0.5;
                    double py = (yMin + yMax) * 0.5;

                    int profileId = WriteDefaultRectProfile(areaW, areaH);
                    int solidId = WriteExtrudedSolid(profileId, cat.Slab_Thickness);
                    int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                    int prodId = WriteProdDefShape(repId);
                    int placementId = WritePlacement(px, py, baseZ);

                    int id = _writer.NextId();
                    _writer.AppendLine($"#{id}=IFCSLAB('{IfcGuid.New()}',$,{IfcWriter.IfcText(lm.Type_ID)},$,$," +
                                  $"#{placementId},#{prodId},$,.BASESLAB.);");

                    AttachPsetRaw(id, lm.Type_ID, cat.Member_Type, cat.Material_RC, null);
                    AddMember(lm.Floor, id);
                }
            }
        }

        // ----------------------------------------------------------------
        // 杭基礎 (Layout_Pile + Catalog_Pile) IFCPILE
        // ----------------------------------------------------------------
        private void WritePiles()
        {
            if (_data.Layout_Pile == null) return;

            foreach (var lp in _data.Layout_Pile)
            {
                if (lp.Is_Void) continue;

                var cat = FindCatalog(_data.Catalog_Pile, lp.Type_ID) as PileCatalog;
                if (cat == null) { Warn("Pile catalog not found: " + lp.Type_ID); continue; }

                if (!_cache.TryResolveIntersection(lp.Grid_Intersection, out double gx, out double gy))
                { Warn("Grid not resolved (pile): " + lp.Grid_Intersection); continue; }

                // A non-positive diameter or length skips the whole pile group without a warning.
                if (cat.Diameter <= 0 || cat.Length <= 0) continue;

                // The pile top is the floor's top of beam plus Offset_Top, and each shaft extrudes
                // Length upward from its tip.
                double topZRaw = _cache.GetTopOfBeamLevel(lp.Floor) + lp.Offset_Top;
                double baseZ = topZRaw - cat.Length;

                string pileType = GetPilePredefinedType(cat.Pile_Type);

                // Each arrangement offset yields a separate IFCPILE with its own profile, solid
                // and property set, all at the same height.
                var arrangement = GetPileArrangementOffsetsIfc(
                    lp.Arrangement, lp.Pile_Cap_Width_X, lp.Pile_Cap_Width_Y);

                foreach (var (ox, oy) in arrangement)
                {
                    int profileId = WriteCircleProfileLocal(cat.Diameter * 0.5);
                    int solidId = WriteExtrudedSolid(profileId, cat.Length);
                    int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                    int prodId = WriteProdDefShape(repId);
                    int placementId = WritePlacement(gx + ox, gy + oy, baseZ);

                    int id = _writer.NextId();
                    _writer.AppendLine($"#{id}=IFCPILE('{IfcGuid.New()}',$,{IfcWriter.IfcText(lp.Type_ID)},$,$," +
                                  $"#{placementId},#{prodId},$,.{pileType}.,$);");

                    AttachPsetRaw(id, lp.Type_ID, cat.Member_Type, cat.Material_RC, null);
                    AddMember(lp.Floor, id);
                }
            }
        }

        /// <summary>
        /// Keyword match on the trimmed, upper-cased type, checked in this order. Example:
        /// "Cast-in-place" gives BORED, "PHC" gives DRIVEN, "Steel pipe" gives DRIVEN, and blank or
        /// unmatched gives USERDEFINED. The result is written between dots as an enumeration.
        /// </summary>
        private static string GetPilePredefinedType(string pileType)
        {
            if (string.IsNullOrWhiteSpace(pileType)) return "USERDEFINED";
            var pt = pileType.Trim().ToUpperInvariant();
            if (pt.Contains("BORE") || pt.Contains("CAST")) return "BORED";
            if (pt.Contains("DRIVEN")) return "DRIVEN";
            if (pt.Contains("PHC") || pt.Contains("PRECAST")) return "DRIVEN";
            if (pt.Contains("STEEL")) return "DRIVEN";
            return "USERDEFINED";
        }

        // Returns (X, Y) pile offsets from the cap centre.
        // Cap dimensions are read from Layout_Pile.Pile_Cap_Width_X / Y.
        private static System.Collections.Generic.List<(double X, double Y)> GetPileArrangementOffsetsIfc(
            string arrangement, double capWX, double capWY)
        {
            var offsets = new System.Collections.Generic.List<(double X, double Y)>();
            // A missing arrangement defaults to "1P", and an unknown code falls back to a single
            // central pile. Codes are compared after trimming and upper-casing.
            arrangement = (arrangement ?? "1P").Trim().ToUpperInvariant();

            switch (arrangement)
            {
                case "1P":
                    offsets.Add((0.0, 0.0));
                    break;

                // Two piles on the X axis at a quarter of the cap width from the centre. Example:
                // cap width 2000 gives ±500.
                case "2P":
                    {
                        double dx = capWX * 0.25;
                        offsets.Add((-dx, 0.0));
                        offsets.Add((dx, 0.0));
                        break;
                    }

                case "3P":
                    {
                        // Three piles on a circle whose radius is a quarter of the smaller cap
                        // side, one below the centre and two at ±120° from it; 0.866 and 0.5
                        // approximate sin 60° and cos 60°.
                        double r = Math.Min(capWX, capWY) * 0.25;
                        offsets.Add((0.0, -r));
                        offsets.Add((-r * 0.866, r * 0.5));
                        offsets.Add((r * 0.866, r * 0.5));
                        break;
                    }

                // Four piles at the corners of a rectangle a quarter of the cap width and depth
                // from the centre. Example: cap 2000 × 1600 gives (±500, ±400).
                case "4P":
                    {
                        double dx = capWX * 0.25;
                        double dy = capWY * 0.25;
                        offsets.Add((-dx, -dy));
                        offsets.Add((dx, -dy));
                        offsets.Add((-dx, dy));
                        offsets.Add((dx, dy));
                        break;
                    }

                // Two columns at a quarter of the width either side, times three rows at -1, 0 and
                // +1 thirds of the cap depth.
                case "6P":
                    {
                        double dx = capWX * 0.25;
                        double dy = capWY / 3.0;
                        for (int row = -1; row <= 1; row++)
                            for (int col = -1; col <= 1; col += 2)
                                offsets.Add((col > 0 ? dx : -dx, row * dy));
                        break;
                    }

                // A 3×3 grid at thirds of the cap in both directions, including the centre.
                case "9P":
                    {
                        double dx = capWX / 3.0;
                        double dy = capWY / 3.0;
                        for (int row = -1; row <= 1; row++)
                            for (int col = -1; col <= 1; col++)
                                offsets.Add((col * dx, row * dy));
                        break;
                    }

                // The four corners at a third of the cap plus the centre.
                case "5P":
                    {
                        double dx = capWX / 3.0;
                        double dy = capWY / 3.0;
                        offsets.Add((-dx, -dy));
                        offsets.Add((dx, -dy));
                        offsets.Add((-dx, dy));
                        offsets.Add((dx, dy));
                        offsets.Add((0.0, 0.0));
                        break;
                    }

                // The four corners at a third of the cap plus three piles along the middle row.
                case "7P":
                    {
                        double dx = capWX / 3.0;
                        double dy = capWY / 3.0;
                        offsets.Add((-dx, -dy));
                        offsets.Add((dx, -dy));
                        offsets.Add((-dx, 0.0));
                        offsets.Add((0.0, 0.0));
                        offsets.Add((dx, 0.0));
                        offsets.Add((-dx, dy));
                        offsets.Add((dx, dy));
                        break;
                    }

                // Four columns at ±0.125 and ±0.375 of the cap width, in two rows at a quarter of
                // the depth either side. Example: width 2000 gives X at -750, -250, 250 and 750.
                case "8P":
                    {
                        double dy = capWY * 0.25;
                        double[] xs = { -capWX * 0.375, -capWX * 0.125,
                                        capWX * 0.125,  capWX * 0.375 };
                        for (int i = 0; i < xs.Length; i++)
                        {
                            offsets.Add((xs[i], -dy));
                            offsets.Add((xs[i], dy));
                        }
                        break;
                    }

                default:
                    offsets.Add((0.0, 0.0));
                    break;
            }

            return offsets;
        }

        /// <summary>
        /// A circle centred on a fresh 2D origin placement, used for pile shafts and round slab
        /// openings.
        /// </summary>
        private int WriteCircleProfileLocal(double radius)
        {
            int axId = WriteAxis2Placement2DOrigin();
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCCIRCLEPROFILEDEF(.AREA.,$,#{axId},{IfcWriter.R(radius)});");
            return id;
        }

        // ================================================================
        // スラブ・開口の補助
        // ================================================================
        private static double ResolveSlabThickness(SlabCatalog cat)
        {
            // Same parsing as WriteSingleSlab: Section_Profile_RC_Start as an invariant-culture
            // number, otherwise 150. A null catalog also gives 150.
            double thickness = 150.0;
            if (cat != null
                && !string.IsNullOrWhiteSpace(cat.Section_Profile_RC_Start)
                && double.TryParse(cat.Section_Profile_RC_Start,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double th))
                thickness = th;
            return thickness;
        }

        private void WriteWallOpenings(int wallId, LayoutWall wall,
            double x1, double y1, double x2, double y2,
            double wallLen, double thick, double wallBase, double wallH)
        {
            // wallLen is at least 1 here because WriteWalls drops shorter walls, so the unit
            // vector below has finite components.
            if (_data.Layout_WallOpening == null) return;

            // 壁方向の単位ベクトル
            double ux = (x2 - x1) / wallLen, uy = (y2 - y1) / wallLen;

            // Every opening in the model is scanned for each wall, and IsWallOpeningParent decides
            // which belong to it.
            foreach (var op in _data.Layout_WallOpening)
            {
                if (op == null || op.Is_Void) continue; // is_void は IFC出力対象外（図面のみ）
                if (!IsWallOpeningParent(op, wall)) continue;

                if (op.Width <= 0 || op.Height <= 0)
                {
                    Warn($"WallOpening has invalid dimensions: W={op.Width}, H={op.Height}");
                    continue;
                }

                // 開口オフセット = 壁始点からの開口端の距離 (0 ～ wallLen)
                double centerDist = op.Offset_From_Start + op.Width / 2.0;
                // The opening must fit along the wall from the start point, with 1 unit of
                // tolerance. Example: wall 5000, offset 4000 and width 1000 fits; width 1002 is
                // rejected with a warning.
                if (op.Offset_From_Start < 0 || op.Offset_From_Start + op.Width > wallLen + 1)
                {
                    Warn($"WallOpening exceeds wall length: offset={op.Offset_From_Start}, " +
                         $"width={op.Width}, wallLen={wallLen}");
                    continue;
                }
                // Likewise, sill plus height must fit under the wall height with 1 unit of
                // tolerance.
                if (op.Sill_Height_From_FL < 0 || op.Sill_Height_From_FL + op.Height > wallH + 1)
                {
                    Warn($"WallOpening exceeds wall height: sill={op.Sill_Height_From_FL}, " +
                         $"height={op.Height}, wallH={wallH}");
                    continue;
                }

                // The opening centre sits centerDist along the wall from the offset-adjusted start
                // point, at sill height above the wall base.
                double openCx = x1 + ux * centerDist;
                double openCy = y1 + uy * centerDist;
                double openZ = wallBase + op.Sill_Height_From_FL;

                // 開口のプロフィール：壁長方向に幅，壁厚方向に（厚+余裕）
                double depth = thick + 10.0;
                // The opening depth is the wall thickness plus 10, reaching 5 past each face
                // because the profile is centred, so the void cuts right through.
                int profile = _writer.NextId();
                int ax2d = WriteAxis2Placement2DOrigin();
                _writer.AppendLine($"#{profile}=IFCRECTANGLEPROFILEDEF(.AREA.,$," +
                              $"#{ax2d},{IfcWriter.R(op.Width)},{IfcWriter.R(depth)});");

                int solid = WriteExtrudedSolid(profile, op.Height);
                int rep = WriteShapeRepresentation(solid, "Body", "SweptSolid");
                int prod = WriteProdDefShape(rep);
                // The reference point lies one unit along the wall, giving the opening the wall's
                // orientation so its width follows the wall length.
                int place = WriteBeamPlacement(openCx, openCy, openZ, openCx + ux, openCy + uy, openZ);

                // Opening_Type serves as both the name and the object type; when blank, "Opening"
                // is used.
                string type = string.IsNullOrEmpty(op.Opening_Type) ? "Opening" : op.Opening_Type;
                int openId = _writer.NextId();
                _writer.AppendLine($"#{openId}=IFCOPENINGELEMENT('{IfcGuid.New()}',$,{IfcWriter.IfcText(type)},$," +
                              $"{IfcWriter.IfcText(type)},#{place},#{prod},$,.OPENING.);");

                // The opening voids the wall and is also contained in the wall's storey.
                WriteRelVoidsElement(wallId, openId);
                AddMember(wall.Floor, openId);
            }
        }

        private static bool IsWallOpeningParent(LayoutWallOpening opening, LayoutWall wall)
        {
            // A matching Instance_ID wins outright. Otherwise the floor must match, and the grid
            // pair must match the wall's in either direction, all compared case-insensitively.
            // Example: a wall A1→A2 accepts openings listed as A1→A2 or A2→A1.
            if (!string.IsNullOrEmpty(opening.Parent_Instance_ID)
                && !string.IsNullOrEmpty(wall.Instance_ID)
                && string.Equals(opening.Parent_Instance_ID, wall.Instance_ID, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.Equals(opening.Floor, wall.Floor, StringComparison.OrdinalIgnoreCase))
                return false;

            bool sameDir = string.Equals(opening.Start_Grid, wall.Start_Grid, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(opening.End_Grid, wall.End_Grid, StringComparison.OrdinalIgnoreCase);
            bool revDir = string.Equals(opening.Start_Grid, wall.End_Grid, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(opening.End_Grid, wall.Start_Grid, StringComparison.OrdinalIgnoreCase);

            return sameDir || revDir;
        }

        private void WriteSlabOpenings(int slabId, string floor, string areaCode,
            double xMin, double yMin, double zTop, double thickness,
            bool quadPath = false,
            MB_GridGeometry.GridQuad areaQuad = default,
            double xMax = 0, double yMax = 0)
        {
            // Openings attach by floor and area code. The quad mapping divides opening coordinates
            // by the box width and height, so it needs a nonzero box and otherwise falls back to
            // box offsets.
            if (_data.Layout_SlabOpening == null) return;
            if (string.IsNullOrEmpty(areaCode)) return;

            var areaWidth = xMax - xMin;
            var areaHeight = yMax - yMin;
            bool quadOk = quadPath && areaWidth != 0 && areaHeight != 0;

            foreach (var op in _data.Layout_SlabOpening)
            {
                if (op == null || op.Is_Void) continue; // is_void は IFC出力対象外（図面のみ）
                if (!string.Equals(op.Floor, floor, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(op.Area_Code, areaCode, StringComparison.OrdinalIgnoreCase)) continue;

                if (op.Width <= 0)
                {
                    Warn($"SlabOpening has invalid Width: {op.Width}");
                    continue;
                }

                double cx, cy;
                if (quadOk)
                {
                    // Opening centre offsets are normalised by the area box and mapped through the
                    // quad. Example: width 6000, height 4000 and centre (1500, 2000) give
                    // parameters (0.25, 0.5).
                    var (wx, wy) = areaQuad.PointAt(op.Center_X / areaWidth, op.Center_Y / areaHeight);
                    cx = wx; cy = wy;
                }
                else
                {
                    // In rectangular areas the opening centre is measured from the area's minimum
                    // corner.
                    cx = xMin + op.Center_X;
                    cy = yMin + op.Center_Y;
                }

                // The solid starts 10 below the slab underside and is 20 taller than the slab, so
                // it passes 10 beyond both faces.
                double depth = thickness + 20; // 床下面より下まで貫通させる
                double baseZ = zTop - thickness - 10.0;

                bool isCircle = string.Equals(op.Shape, "Circle", StringComparison.OrdinalIgnoreCase);

                int profileId;
                if (isCircle)
                {
                    // Round openings use Width as the diameter, and their Depth is not checked;
                    // Depth is required only for rectangles.
                    double r = op.Width / 2.0;
                    profileId = WriteCircleProfileLocal(r);
                }
                else
                {
                    if (op.Depth <= 0) { Warn($"SlabOpening has invalid Depth: {op.Depth}"); continue; }
                    if (quadOk)
                    {
                        // In the quad path each rectangle corner is mapped on its own, so the
                        // opening follows the quad's skew. The corners are then written relative
                        // to the mapped centre.
                        double hw = op.Width / 2.0;
                        double hd = op.Depth / 2.0;
                        var cornerOffsets = new[]
                        {
                            (op.Center_X - hw, op.Center_Y - hd),
                            (op.Center_X + hw, op.Center_Y - hd),
                            (op.Center_X + hw, op.Center_Y + hd),
                            (op.Center_X - hw, op.Center_Y + hd),
                        };
                        var worldCorners = new (double X, double Y)[4];
                        for (int ci = 0; ci < 4; ci++)
                            worldCorners[ci] = areaQuad.PointAt(
                                cornerOffsets[ci].Item1 / areaWidth,
                                cornerOffsets[ci].Item2 / areaHeight);
                        profileId = WritePolylineProfile(worldCorners, cx, cy);
                    }
                    else
                    {
                        // In a rectangular area the opening is an axis-aligned Width × Depth
                        // rectangle centred at the opening centre.
                        profileId = _writer.NextId();
                        int axId = WriteAxis2Placement2DOrigin();
                        _writer.AppendLine($"#{profileId}=IFCRECTANGLEPROFILEDEF(.AREA.,$,#{axId},{IfcWriter.R(op.Width)},{IfcWriter.R(op.Depth)});");
                    }
                }

                int solidId = WriteExtrudedSolid(profileId, depth);
                int repId = WriteShapeRepresentation(solidId, "Body", "SweptSolid");
                int prodId = WriteProdDefShape(repId);

                int ptId = _writer.NextId();
                _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT({IfcWriter.Pt3(cx, cy, baseZ)});");
                int axPlace = WriteAxis2Placement3DAtPoint(ptId);
                int localPlace = _writer.NextId();
                _writer.AppendLine($"#{localPlace}=IFCLOCALPLACEMENT($,#{axPlace});");

                string type = isCircle ? "RoundOpening" : "RectOpening";
                int openId = _writer.NextId();
                _writer.AppendLine($"#{openId}=IFCOPENINGELEMENT('{IfcGuid.New()}',$,{IfcWriter.IfcText(type)},$," +
                              $"{IfcWriter.IfcText(type)},#{localPlace},#{prodId},$,.OPENING.);");

                WriteRelVoidsElement(slabId, openId);
                AddMember(floor, openId);
            }
        }

        /// <summary>
        /// Links a host element to the opening element that cuts it.
        /// </summary>
        private void WriteRelVoidsElement(int hostId, int openingId)
        {
            int rvId = _writer.NextId();
            _writer.AppendLine($"#{rvId}=IFCRELVOIDSELEMENT('{IfcGuid.New()}',$,$,$," +
                          $"#{hostId},#{openingId});");
        }

        // ================================================================
        // 構造荷重グループ (Layout_BeamPointLoad + Layout_BeamLineLoad)
        // ================================================================
        private void WriteStructuralLoads()
        {
            // Does nothing unless at least one point or line load list has entries. Both groups
            // are then written, even if one of them ends up with no actions.
            bool hasPoint = _data.Layout_BeamPointLoad != null && _data.Layout_BeamPointLoad.Count > 0;
            bool hasLine = _data.Layout_BeamLineLoad != null && _data.Layout_BeamLineLoad.Count > 0;
            if (!hasPoint && !hasLine) return;

            int dlGroupId = WriteStructuralLoadGroup("MBP_DeadLoads", "DL");
            int llGroupId = WriteStructuralLoadGroup("MBP_LiveLoads", "LL");

            var dlActionIds = new List<int>();
            var llActionIds = new List<int>();

            if (hasPoint)
            {
                foreach (var lp in _data.Layout_BeamPointLoad)
                {
                    if (lp == null) continue;
                    var cat = FindLoadCatalog<PointLoadCatalog>(_data.Catalog_PointLoad, lp.Load_ID);
                    if (cat == null) { Warn("PointLoad catalog not found: " + lp.Load_ID); continue; }

                    if (!ResolveBeamLoadPosition(lp.Floor, lp.Start_Grid, lp.End_Grid, lp.Position,
                        out double px, out double py, out double pz))
                    { Warn($"Cannot resolve BeamPointLoad position: {lp.Start_Grid} → {lp.End_Grid} @ {lp.Position}"); continue; }

                    // Dead and live parts become separate actions in their own groups, and a zero
                    // part is not written. Values are multiplied by 1000 before the sign change.
                    // Example: P_Dead 12 gives -12000.
                    if (cat.P_Dead != 0.0)
                    {
                        // 符号：IFCは上向き +Z が正。下向き荷重は負値で出力
                        int forceId = WriteStructuralLoadSingleForce("DL_" + lp.Load_ID, -cat.P_Dead * 1000.0);
                        int actId = WriteStructuralPointAction(px, py, pz, forceId, "PointLoad_DL_" + lp.Load_ID);
                        dlActionIds.Add(actId);
                        AddMember(lp.Floor, actId);
                    }
                    if (cat.P_Live.HasValue && cat.P_Live.Value != 0.0)
                    {
                        int forceId = WriteStructuralLoadSingleForce("LL_" + lp.Load_ID, -cat.P_Live.Value * 1000.0);
                        int actId = WriteStructuralPointAction(px, py, pz, forceId, "PointLoad_LL_" + lp.Load_ID);
                        llActionIds.Add(actId);
                        AddMember(lp.Floor, actId);
                    }
                }
            }

            if (hasLine)
            {
                foreach (var el in _data.Layout_BeamLineLoad)
                {
                    if (el == null) continue;
                    var cat = FindLoadCatalog<LineLoadCatalog>(_data.Catalog_LineLoad, el.Load_ID);
                    if (cat == null) { Warn("LineLoad catalog not found: " + el.Load_ID); continue; }
                    // A line load needs Range_End greater than Range_Start. Both range ends are
                    // then resolved on the same grid line.
                    if (el.Range_End <= el.Range_Start)
                    { Warn($"BeamLineLoad has invalid range: start={el.Range_Start}, end={el.Range_End}"); continue; }

                    if (!ResolveBeamLoadPosition(el.Floor, el.Start_Grid, el.End_Grid, el.Range_Start,
                        out double sx, out double sy, out double sz))
                    { Warn("Cannot resolve BeamLineLoad start: " + el.Start_Grid); continue; }
                    if (!ResolveBeamLoadPosition(el.Floor, el.Start_Grid, el.End_Grid, el.Range_End,
                        out double tx, out double ty, out double tz))
                    { Warn("Cannot resolve BeamLineLoad end: " + el.End_Grid); continue; }

                    // The same sign and scale rule as for point loads applies: W_Dead 5 gives
                    // -5000.
                    if (cat.W_Dead != 0.0)
                    {
                        // 下向き荷重は負値
                        int linForceId = WriteStructuralLoadLinearForce(
                            "DL_" + el.Load_ID, -cat.W_Dead * 1000.0);
                        int actId = WriteStructuralLinearAction(sx, sy, sz, tx, ty, tz,
                            linForceId, "LineLoad_DL_" + el.Load_ID);
                        dlActionIds.Add(actId);
                        AddMember(el.Floor, actId);
                    }
                    if (cat.W_Live.HasValue && cat.W_Live.Value != 0.0)
                    {
                        int linForceId = WriteStructuralLoadLinearForce(
                            "LL_" + el.Load_ID, -cat.W_Live.Value * 1000.0);
                        int actId = WriteStructuralLinearAction(sx, sy, sz, tx, ty, tz,
                            linForceId, "LineLoad_LL_" + el.Load_ID);
                        llActionIds.Add(actId);
                        AddMember(el.Floor, actId);
                    }
                }
            }

            // Group assignment is written only for a group that received actions.
            if (dlActionIds.Count > 0) WriteRelAssignsToGroup(dlGroupId, dlActionIds);
            if (llActionIds.Count > 0) WriteRelAssignsToGroup(llGroupId, llActionIds);
        }

        /// <summary>
        /// Reads a Load_ID property by reflection, so any catalog type with a string Load_ID works
        /// and types without one never match. Comparison ignores case, and the first match wins.
        /// </summary>
        private static T FindLoadCatalog<T>(List<T> catalogs, string loadId) where T : class
        {
            if (catalogs == null || string.IsNullOrEmpty(loadId)) return null;
            foreach (var c in catalogs)
            {
                if (c == null) continue;
                var typeIdProp = c.GetType().GetProperty("Load_ID");
                var val = typeIdProp?.GetValue(c) as string;
                if (string.Equals(val, loadId, StringComparison.OrdinalIgnoreCase))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// The position is a distance from the start grid point toward the end grid point, clamped
        /// to the segment. Example: (0,0)→(6000,0) at 1500 gives t 0.25 and (1500,0); 8000 clamps
        /// to (6000,0). Z is the floor's top of beam.
        /// </summary>
        private bool ResolveBeamLoadPosition(string floor, string startGrid, string endGrid,
            double distFromStart, out double x, out double y, out double z)
        {
            x = y = z = 0.0;
            if (!_cache.TryResolveIntersection(startGrid, out double sx, out double sy)) return false;
            if (!_cache.TryResolveIntersection(endGrid, out double ex, out double ey)) return false;

            double dx = ex - sx, dy = ey - sy;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) return false;

            double t = distFromStart / len;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            x = sx + dx * t;
            y = sy + dy * t;
            z = _cache.GetTopOfBeamLevel(floor);
            return true;
        }

        // IFCSTRUCTURALLOADGROUP
        private int WriteStructuralLoadGroup(string name, string actionType)
        {
            // DL maps to permanent actions and LL to variable actions; any other code gives not
            // defined.
            string loadType;
            if (string.Equals(actionType, "DL", StringComparison.OrdinalIgnoreCase))
                loadType = ".PERMANENT_G.";
            else if (string.Equals(actionType, "LL", StringComparison.OrdinalIgnoreCase))
                loadType = ".VARIABLE_Q.";
            else
                loadType = ".NOTDEFINED.";

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSTRUCTURALLOADGROUP('{IfcGuid.New()}',$,{IfcWriter.IfcText(name)},$,$," +
                          $".LOAD_GROUP.,{loadType},.NOTDEFINED.,$,$);");
            return id;
        }

        // IFCSTRUCTURALLOADSINGLEFORCE - Z方向の集中荷重（単位 N）
        private int WriteStructuralLoadSingleForce(string name, double forceZN)
        {
            // The force goes in the Z slot of the single-force entity; the X and Y force slots and
            // all moments are left unset.
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSTRUCTURALLOADSINGLEFORCE({IfcWriter.IfcText(name)},$,$," +
                          $"{IfcWriter.R(forceZN)},$,$,$);");
            return id;
        }

        // IFCSTRUCTURALLOADLINEARFORCE - Z方向の線荷重（単位 N/m）
        private int WriteStructuralLoadLinearForce(string name, double forceZNm)
        {
            string forceVal = IfcWriter.R(forceZNm);
            int id = _writer.NextId();
            // As with the single force, only the Z component is set and the other force and moment
            // slots stay unset.
            _writer.AppendLine($"#{id}=IFCSTRUCTURALLOADLINEARFORCE({IfcWriter.IfcText(name)},$,$," +
                          $"{forceVal},$,$,$);");
            return id;
        }

        // IFCSTRUCTURALPOINTACTION
        private int WriteStructuralPointAction(double x, double y, double z, int loadId, string name)
        {
            // The point action is placed at the load point and refers to its force entity. It is
            // given in global coordinates, with .F. written for the destabilising flag.
            int ptId = _writer.NextId();
            _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT({IfcWriter.Pt3(x, y, z)});");
            int axPlace = WriteAxis2Placement3DAtPoint(ptId);
            int localPlace = _writer.NextId();
            _writer.AppendLine($"#{localPlace}=IFCLOCALPLACEMENT($,#{axPlace});");

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSTRUCTURALPOINTACTION('{IfcGuid.New()}',$,{IfcWriter.IfcText(name)},$,$," +
                          $"#{localPlace},$,#{loadId}," +
                          $".GLOBAL_COORDS.,.F.,.NOTDEFINED.);");
            return id;
        }

        // IFCSTRUCTURALLINEARACTION（区間中点に配置）
        private int WriteStructuralLinearAction(
            double sx, double sy, double sz,
            double ex, double ey, double ez,
            int loadId, string name)
        {
            // The linear action is placed at the midpoint of its range, and the range ends
            // themselves are not written.
            double cx = (sx + ex) / 2.0, cy = (sy + ey) / 2.0, cz = (sz + ez) / 2.0;
            int ptId = _writer.NextId();
            _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT({IfcWriter.Pt3(cx, cy, cz)});");
            int axPlace = WriteAxis2Placement3DAtPoint(ptId);
            int localPlace = _writer.NextId();
            _writer.AppendLine($"#{localPlace}=IFCLOCALPLACEMENT($,#{axPlace});");

            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCSTRUCTURALLINEARACTION('{IfcGuid.New()}',$,{IfcWriter.IfcText(name)},$,$," +
                          $"#{localPlace},$,#{loadId}," +
                          $".GLOBAL_COORDS.,.F.,.NOTDEFINED.,.PROJECTED_LENGTH.);");
            return id;
        }

        private void WriteRelAssignsToGroup(int groupId, List<int> actionIds)
        {
            if (actionIds == null || actionIds.Count == 0) return;
            // Builds a comma-separated #id list of the actions. An empty list writes nothing.
            var sb = new StringBuilder();
            for (int i = 0; i < actionIds.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("#").Append(actionIds[i]);
            }
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCRELASSIGNSTOGROUP('{IfcGuid.New()}',$,$,$," +
                          $"({sb}),$,#{groupId});");
        }

        // ----------------------------------------------------------------
        // 三次梁 (Layout_TertiaryBeam + Catalog_SecondaryBeam) IFCBEAM
        // ----------------------------------------------------------------
        private void WriteTertiaryBeams()
        {
            if (_data.Layout_TertiaryBeam == null
                || _data.Layout_TertiaryBeam.Count == 0) return;

            // -- 親小梁を Instance_ID で引けるようにする --
            var parentMap = new Dictionary<string, LayoutSecondaryBeam>(StringComparer.OrdinalIgnoreCase);
            // Parents are indexed by Instance_ID, ignoring case; a later secondary beam with the
            // same id replaces an earlier one.
            if (_data.Layout_SecondaryBeam != null)
            {
                foreach (var ls in _data.Layout_SecondaryBeam)
                {
                    if (string.IsNullOrWhiteSpace(ls.Instance_ID)) continue;
                    parentMap[ls.Instance_ID] = ls;
                }
            }

            foreach (var tb in _data.Layout_TertiaryBeam)
            {
                if (tb.Is_Void) continue;

                // 親小梁は instance_idで直接解決、fallback：floor + area_code + direction
                LayoutSecondaryBeam parent = null;
                // The parent is looked up by Parent_Instance_ID first. Failing that, the first
                // secondary beam on the same floor with matching area code and direction is used.
                if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID))
                    parentMap.TryGetValue(tb.Parent_Instance_ID, out parent);

                if (parent == null && _data.Layout_SecondaryBeam != null)
                {
                    foreach (var ls in _data.Layout_SecondaryBeam)
                    {
                        if (!string.Equals(ls.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(ls.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(ls.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase)) continue;
                        parent = ls; break;
                    }
                }
                if (parent == null) { Warn("TertiaryBeam parent not resolved: " + tb.Floor + "/" + tb.Parent_Area_Code); continue; }

                if (!_cache.TryResolveAreaCode(parent.Area_Code,
                    out double tpxMin, out double tpyMin, out double tpxMax, out double tpyMax))
                { Warn("Area not resolved (tertiary parent): " + parent.Area_Code); continue; }

                // 親小梁のスパン区間（コンテナ）
                int spanIdx = Math.Max(1, tb.Parent_Span_Index);  // 1-indexed
                // The container is the parent's strip number spanIdx (1-based, at least 1), cut
                // with the parent's division count along the parent's perpendicular axis. The
                // other axis keeps the full area extent.
                int pDiv = Math.Max(1, parent.Division);
                // The parent direction is compared case-insensitively here, and the tertiary
                // beam's own direction below likewise.
                bool pDirX = parent.Direction.Equals("X", StringComparison.OrdinalIgnoreCase);
                double containerSpanXMin, containerSpanYMin, containerSpanXMax, containerSpanYMax;

                if (pDirX)
                {
                    var s = MB_GridGeometry.StripIntervalByStep(tpyMin, tpyMax, pDiv, spanIdx - 1);
                    containerSpanYMin = s.Item1; containerSpanYMax = s.Item2;
                    containerSpanXMin = tpxMin; containerSpanXMax = tpxMax;
                }
                else
                {
                    var s = MB_GridGeometry.StripIntervalByStep(tpxMin, tpxMax, pDiv, spanIdx - 1);
                    containerSpanXMin = s.Item1; containerSpanXMax = s.Item2;
                    containerSpanYMin = tpyMin; containerSpanYMax = tpyMax;
                }

                // -- 親エリアがquadならコンテナもquadで扱う --
                var parentQuad = default(MB_GridGeometry.GridQuad);
                // If the parent area is a quad, the container is the matching sub-quad strip of
                // it.
                bool parentQuadOk = _cache.AreaTouchesNodeOffset(parent.Area_Code)
                                    && _cache.TryGetAreaQuad(parent.Area_Code, out parentQuad);
                var containerQuad = default(MB_GridGeometry.GridQuad);
                if (parentQuadOk)
                {
                    containerQuad = pDirX
                        ? parentQuad.SubQuadV(pDiv, spanIdx - 1)
                        : parentQuad.SubQuadU(pDiv, spanIdx - 1);
                }

                // Tertiary beam heights start from the cache's top-of-beam level rather than from
                // the level fields the other beams read.
                double floorLevelOffset = _cache.GetTopOfBeamLevel(tb.Floor);

                // -- 三次梁ジオメトリ --
                int divCount = Math.Max(1, tb.Division);
                var spans = tb.Spans ?? new List<SpanEntry>();
                bool dirX = tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase);

                // 分割点
                var divPositions = MB_GridGeometry
                    .DivisionPositionsByStep(
                        dirX ? containerSpanYMin : containerSpanXMin,
                        dirX ? containerSpanYMax : containerSpanXMax,
                        divCount).ToList();

                for (int i = 1; i <= divCount; i++)
                {
                    // Span entries are reused as for secondary beams. A missing catalog skips that
                    // beam here without a warning.
                    var spanOpt = i - 1 < spans.Count
                        ? spans[i - 1]
                        : (spans.Count > 0 ? spans[spans.Count - 1] : null);
                    string typeId = spanOpt?.Type_ID?.Trim() ?? "";

                    var cat = FindCatalog(_data.Catalog_SecondaryBeam, typeId)
                              as SecondaryBeamCatalog;
                    if (cat == null) continue;

                    double div1 = divPositions[i - 1];
                    double x1b, y1b, x1e, y1e;
                    if (parentQuadOk)
                    {
                        // コンテナquad内の分割線から端点を取る
                        double lo = dirX ? containerSpanYMin : containerSpanXMin;
                        double hi = dirX ? containerSpanYMax : containerSpanXMax;
                        // This is the fraction of the container range. Example: container
                        // 2000–4000 with the position at 3000 gives t 0.5.
                        double tNorm = hi - lo != 0.0 ? (div1 - lo) / (hi - lo) : 0.0;
                        var (a, b) = dirX ? containerQuad.SpanLineAtV(tNorm)
                                          : containerQuad.SpanLineAtU(tNorm);
                        x1b = a.Item1; y1b = a.Item2; x1e = b.Item1; y1e = b.Item2;
                    }
                    else
                    {
                        // quad なしのときはbbox
                        x1b = dirX ? containerSpanXMin : div1;
                        y1b = dirX ? div1              : containerSpanYMin;
                        x1e = dirX ? containerSpanXMax : div1;
                        y1e = dirX ? div1              : containerSpanYMax;
                    }

                    double segDx = x1e - x1b;
                    double segDy = y1e - y1b;
                    double segLen = Math.Sqrt(segDx * segDx + segDy * segDy);
                    // Segments shorter than 1e-6 are skipped.
                    if (segLen < 1e-6) continue;

                    // 平面上の梁方向角
                    double angleXY = Math.Atan2(segDy, segDx) * 180.0 / Math.PI;

                    var secDims = GetDims(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_S_Start, cat.Section_Profile_RC_Start,
                        cat.Section_Profile_W_Start);
                    // Unlike secondary beams, the profile may be turned by the span entry's
                    // Rotation.
                    int profileId = WriteBeamProfile(cat.Member_Type,
                        cat.ShapeType_S, cat.ShapeType_RC,
                        cat.Section_Profile_W_Start, secDims, spanOpt?.Rotation ?? 0.0);
                    int bodyRepId = WriteExtrudedSolidAlongBeam(profileId, segLen);

                    int repId = WriteShapeRepresentation(bodyRepId, "Body", "SweptSolid");
                    int prodId = WriteProdDefShape(repId);

                    double jo = JustificationHelper.GetFloorLevelOffset(spanOpt?.Justification,
                        JustificationHelper.GetSectionDepth(cat), 1.0);
                    // The centre height is top of beam − half depth + the span's Offset_Start_Z +
                    // justification, the same rule as the other beams.
                    double z1 = floorLevelOffset - secDims.H / 2.0 + (spanOpt?.Offset_Start_Z ?? 0.0) + jo;

                    // The placement rotates only in plan, so tertiary beams are level. The
                    // extrusion along local X follows angleXY.
                    int placementId = WritePlacementRot(x1b, y1b, z1, angleXY);

                    int id = _writer.NextId();
                    // The object type "Tertiary" sets these apart from secondary beams that share
                    // the same catalog.
                    _writer.AppendLine($"#{id}=IFCBEAM('{IfcGuid.New()}',$,{IfcWriter.IfcText(typeId)},{IfcWriter.IfcText("Tertiary")},$," +
                                  $"#{placementId},#{prodId},$,.BEAM.);");

                    AttachPset(id, cat, typeId);
                    AddMember(tb.Floor, id);
                }

                // ---- スラブ作成（三次梁） ----
                WriteSlabsFromTertiaryBeam(tb, parent, containerSpanXMin,
                    containerSpanYMin, containerSpanXMax, containerSpanYMax, floorLevelOffset,
                    parentQuadOk, containerQuad);
            }
        }

        // 三次梁からスラブを作成する
        private void WriteSlabsFromTertiaryBeam(
            LayoutTertiaryBeam tb, LayoutSecondaryBeam parent,
            double subXMin, double subYMin, double subXMax, double subYMax,
            double tFloorLvl, bool quadPath = false,
            MB_GridGeometry.GridQuad subQuad = default)
        {
            if (tb == null) return;

            var eff = tb.GetSpansWithTrailing().ToList();

            bool anySlab = eff.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID));
            if (!anySlab) return;

            // The tertiary beams divide the container into div+1 sections, which are all written
            // in this one call.
            int div = Math.Max(1, tb.Division);
            int sectionCount = div + 1; // 区間数 = 分割数 + 1

            bool dirX = tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase);

            // Section s reads only entry s; sections beyond the effective list get no slab, and
            // there is no fallback to the last entry.
            for (int section = 0; section < eff.Count && section < sectionCount; section++)
            {
                var spanOpt = eff[section];
                string typeId = spanOpt.Slab_Type_ID?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(typeId)) continue;

                var slabCat = FindCatalog(_data.Catalog_Slab, typeId) as SlabCatalog;
                if (slabCat == null) { Warn("TertiarySlab catalog not found: " + typeId); continue; }

                // 区間範囲: StripInterval steps 使用
                double xMin, yMin, xMax, yMax;
                if (dirX)
                {
                    var interval = MB_GridGeometry.StripIntervalByStep(subYMin, subYMax, div, section);
                    double sLo = interval.Item1;
                    double sHi = interval.Item2;
                    xMin = subXMin; yMin = sLo;
                    xMax = subXMax; yMax = sHi;
                }
                else
                {
                    var interval = MB_GridGeometry.StripIntervalByStep(subXMin, subXMax, div, section);
                    double sLo = interval.Item1;
                    double sHi = interval.Item2;
                    xMin = sLo; yMin = subYMin;
                    xMax = sHi; yMax = subYMax;
                }

                // The level is looked up inside the loop, so an unknown floor skips every section
                // without a warning.
                if (!_cache.TryGetLevel(tb.Floor, out var level)) continue;

                double zOffset = level.Slab_On_Beam ? slabCat.Thickness : 0.0;
                // The top-of-slab formula matches other floor slabs, using the entry's
                // Offset_Slab_Z.
                double topZ = level.Distance + level.Top_of_Beam_Offset + zOffset + level.SL_Offset + spanOpt.Offset_Slab_Z;
                if (quadPath)
                {
                    // The quad path cuts the container quad into the same strips before writing
                    // each as a polygon slab.
                    var corners = dirX ? subQuad.SubQuadV(div, section) : subQuad.SubQuadU(div, section);
                    WriteSingleSlabQuad(slabCat, tb.Floor, typeId, QuadCorners(corners), topZ);
                }
                else
                {
                    WriteSingleSlab(slabCat, tb.Floor, typeId,
                        xMin, yMin, xMax, yMax, topZ);
                }
            }
        }

        // ----------------------------------------------------------------
        // 階－部材関係 (IFCRELCONTAINEDINSPATIALSTRUCTURE)
        // ----------------------------------------------------------------
        private void WriteRelationships()
        {
            // One containment relation is written per storey that received members. Ids under keys
            // missing from StoreyId, for example floors with no matching level, get no
            // containment.
            foreach (var kv in _storeyMembers)
            {
                if (kv.Value.Count == 0) continue;
                if (!_cache.StoreyId.TryGetValue(kv.Key, out int storyId)) continue;

                string memberRefs = string.Join(",", kv.Value.Select(id => "#" + id));
                int relId = _writer.NextId();
                _writer.AppendLine($"#{relId}=IFCRELCONTAINEDINSPATIALSTRUCTURE(" +
                              $"'{IfcGuid.New()}',$,$,$,({memberRefs}),#{storyId});");
            }
        }

        // ================================================================
        // プロファイル生成ヘルパー
        // ================================================================

        private int WriteColumnProfile(ColumnCatalog cat, IfcCache.ProfileDims dims)
        {
            // Delegates to the raw overload with the column catalog's member type, shapes and
            // start profile.
            return WriteColumnProfileFromRaw(cat.Member_Type,
                cat.ShapeType_S, cat.ShapeType_RC,
                cat.Section_Profile_W_Start, dims);
        }

        private int WriteColumnProfileFromRaw(string memberType,
            string shapeTypeS, string shapeTypeRC, string profileW, IfcCache.ProfileDims dims)
        {
            // The member type selects the profile family: S by steel shape, RC and SRC by concrete
            // shape, W as a rectangle with 120 defaults, and anything else a 300×300 rectangle.
            switch (memberType)
            {
                case "S":  return WriteProfileS(shapeTypeS, dims);
                case "RC": return WriteProfileRC(shapeTypeRC, dims);
                case "SRC":
                    if (string.IsNullOrWhiteSpace(shapeTypeRC))
                    { Warn("SRC column without ShapeType_RC"); return WriteDefaultRectProfile(300, 300); }
                    return WriteProfileRC(shapeTypeRC, dims);
                case "W":
                    double wB = dims.B > 0 ? dims.B : 120.0;
                    double wH = dims.H > 0 ? dims.H : 120.0;
                    return WriteDefaultRectProfile(wB, wH);
                default:
                    return WriteDefaultRectProfile(300, 300);
            }
        }

        private int WriteBeamProfile(string memberType,
            string shapeTypeS, string shapeTypeRC, string profileW,
            IfcCache.ProfileDims dims, double rotationDeg)
        {
            switch (memberType)
            {
                case "S":
                    // Rotations under 0.01 degrees are ignored. Only S members get a rotated
                    // profile, and within it only H and Box shapes actually turn.
                    if (Math.Abs(rotationDeg) < 0.01)
                        return WriteProfileS(shapeTypeS, dims);
                    else
                        return WriteProfileSRotated(shapeTypeS, dims, rotationDeg);
                case "RC":
                    return WriteProfileRC(shapeTypeRC, dims);
                case "SRC":
                    if (string.IsNullOrWhiteSpace(shapeTypeRC))
                    { Warn("SRC beam without ShapeType_RC"); return WriteDefaultRectProfile(400, 600); }
                    return WriteProfileRC(shapeTypeRC, dims);
                case "W":
                    double wB = dims.B > 0 ? dims.B : 120.0;
                    double wH = dims.H > 0 ? dims.H : 240.0;
                    return WriteDefaultRectProfile(wB, wH);
                default:
                    return WriteDefaultRectProfile(200, 400);
            }
        }

        private int WriteBraceProfile(BraceCatalog cat, IfcCache.ProfileDims dims)
        {
            return WriteBraceProfileRaw(cat.Member_Type,
                cat.ShapeType_S, cat.ShapeType_RC,
                cat.Section_Profile_W_Start, dims);
        }

        private int WriteBraceProfileRaw(string memberType,
            string shapeTypeS, string shapeTypeRC, string profileW, IfcCache.ProfileDims dims)
        {
            // Braces follow the column rules, with SRC lacking a concrete shape falling to
            // 300×300, W defaulting to 105, and anything else 150×150.
            switch (memberType)
            {
                case "S":  return WriteProfileS(shapeTypeS, dims);
                case "RC": return WriteProfileRC(shapeTypeRC, dims);
                case "SRC":
                    if (!string.IsNullOrWhiteSpace(shapeTypeRC)) return WriteProfileRC(shapeTypeRC, dims);
                    return WriteDefaultRectProfile(300, 300);
                case "W":
                    double wB = dims.B > 0 ? dims.B : 105.0;
                    double wH = dims.H > 0 ? dims.H : 105.0;
                    return WriteDefaultRectProfile(wB, wH);
                default:
                    return WriteDefaultRectProfile(150, 150);
            }
        }

        // ---- S造断面 ----
        private int WriteProfileS(string shapeType, IfcCache.ProfileDims d)
        {
            // An unknown or null shape gives a 200×200 rectangle. FB writes H as width and T as
            // depth, defaulting to 100 and 9.
            switch (shapeType)
            {
                case "H": return WriteIShapeProfile(d, WriteAxis2Placement2DOrigin());
                case "Box": return WriteRectHollowProfile(d, WriteAxis2Placement2DOrigin());
                case "Pipe": return WriteCircleHollowProfile(d);
                case "C": return WriteCShapeProfile(d);
                case "L": return WriteLShapeProfile(d);
                case "FB":
                    double fbH = d.H > 0 ? d.H : 100.0;
                    double fbT = d.T > 0 ? d.T : 9.0;
                    return WriteDefaultRectProfile(fbH, fbT);
                default:
                    return WriteDefaultRectProfile(200, 200);
            }
        }

        private int WriteProfileSRotated(string shapeType, IfcCache.ProfileDims d, double rotDeg)
        {
            // The rotated 2D position has reference direction (cos, sin). Example: 90° gives about
            // (0,1), turning the profile a quarter turn in its plane.
            double rad = rotDeg * Math.PI / 180.0;
            int ptOrigin = _writer.NextId();
            _writer.AppendLine($"#{ptOrigin}=IFCCARTESIANPOINT((0.,0.));");
            int refDir = _writer.NextId();
            _writer.AppendLine($"#{refDir}=IFCDIRECTION(({IfcWriter.R(Math.Cos(rad))},{IfcWriter.R(Math.Sin(rad))}));");
            int axRot = _writer.NextId();
            _writer.AppendLine($"#{axRot}=IFCAXIS2PLACEMENT2D(#{ptOrigin},#{refDir});");

            switch (shapeType)
            {
                case "H": return WriteIShapeProfile(d, axRot);
                case "Box": return WriteRectHollowProfile(d, axRot);
                default: return WriteProfileS(shapeType, d);
            }
        }

        private int WriteIShapeProfile(IfcCache.ProfileDims d, int axId)
        {
            // Zero or negative dimensions fall back to defaults. Values are written as overall
            // width, overall depth, web thickness and flange thickness, with the fillet left
            // unset.
            double b = d.B > 0 ? d.B : 200.0;
            double h = d.H > 0 ? d.H : 400.0;
            double tw = d.Tw > 0 ? d.Tw : 8.0;
            double tf = d.Tf > 0 ? d.Tf : 13.0;
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCISHAPEPROFILEDEF(.AREA.,$,#{axId}," +
                          $"{IfcWriter.R(b)},{IfcWriter.R(h)}," +
                          $"{IfcWriter.R(tw)},{IfcWriter.R(tf)},$);");
            return id;
        }

        private int WriteRectHollowProfile(IfcCache.ProfileDims d, int axId)
        {
            // Wall thickness prefers Tw, then T, then 9; fw uses Tf or the wall thickness. They
            // are written after H and B in that order.
            double h = d.H > 0 ? d.H : 200.0;
            double b = d.B > 0 ? d.B : 200.0;
            double wall = d.Tw > 0 ? d.Tw : (d.T > 0 ? d.T : 9.0);
            double fw = d.Tf > 0 ? d.Tf : wall;
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCRECTANGLEHOLLOWPROFILEDEF(.AREA.,$,#{axId}," +
                          $"{IfcWriter.R(h)},{IfcWriter.R(b)}," +
                          $"{IfcWriter.R(wall)},{IfcWriter.R(fw)},$,$);");
            return id;
        }

        private int WriteCircleHollowProfile(IfcCache.ProfileDims d)
        {
            // R is read as a diameter and halved. Example: R 200 gives radius 100, and a missing R
            // uses the same 200.
            double r = (d.R > 0 ? d.R : 200.0) / 2.0;
            double wall = d.T > 0 ? d.T : 6.0;
            int ppAx = WriteAxis2Placement2DOrigin();
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCCIRCLEHOLLOWPROFILEDEF(.AREA.,$,#{ppAx}," +
                          $"{IfcWriter.R(r)},{IfcWriter.R(wall)});");
            return id;
        }

        private int WriteCShapeProfile(IfcCache.ProfileDims d)
        {
            double h = d.H > 0 ? d.H : 150.0;
            double b = d.B > 0 ? d.B : 65.0;
            double wall = d.Tw > 0 ? d.Tw : 6.0;
            double fw = d.Tf > 0 ? d.Tf : 10.0;
            int axId = WriteAxis2Placement2DOrigin();
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCCSHAPEPROFILEDEF(.AREA.,$,#{axId}," +
                          $"{IfcWriter.R(h)},{IfcWriter.R(b)}," +
                          $"{IfcWriter.R(wall)},{IfcWriter.R(fw)},$,$);");
            return id;
        }

        private int WriteLShapeProfile(IfcCache.ProfileDims d)
        {
            double h = d.H > 0 ? d.H : 90.0;
            double b = d.B > 0 ? d.B : 90.0;
            double wall = d.T > 0 ? d.T : 10.0;
            int axId = WriteAxis2Placement2DOrigin();
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCLSHAPEPROFILEDEF(.AREA.,$,#{axId}," +
                          $"{IfcWriter.R(h)},{IfcWriter.R(b)},{IfcWriter.R(wall)},$,$,$);");
            return id;
        }

        // ---- RC造断面 ----
        private int WriteProfileRC(string shapeType, IfcCache.ProfileDims d)
        {
            // Only "Round" gives a circle; any other value, including null, gives a rectangle.
            // Round uses R, else B, else 600 as the diameter.
            if (shapeType == "Round")
            {
                double r = (d.R > 0 ? d.R : (d.B > 0 ? d.B : 600)) / 2.0;
                int ax = WriteAxis2Placement2DOrigin();
                int id = _writer.NextId();
                _writer.AppendLine($"#{id}=IFCCIRCLEPROFILEDEF(.AREA.,$,#{ax},{IfcWriter.R(r)});");
                return id;
            }
            else // Rectangle
            {
                double b = d.B > 0 ? d.B : 600;
                double h = d.H > 0 ? d.H : 600;
                return WriteDefaultRectProfile(b, h);
            }
        }

        /// <summary>
        /// Each rectangle is centred on a fresh 2D origin placement, with width along profile x and
        /// depth along profile y.
        /// </summary>
        private int WriteDefaultRectProfile(double width, double depth)
        {
            int ax = WriteAxis2Placement2DOrigin();
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCRECTANGLEPROFILEDEF(.AREA.,$,#{ax}," +
                          $"{IfcWriter.R(width)},{IfcWriter.R(depth)});");
            return id;
        }

        // ================================================================
        // 押出体生成ヘルパー
        // ================================================================
        private int WriteExtrudedSolid(int profileId, double depth)
        {
            // Extrudes upward along +Z of the element placement, using the shared world placement
            // as the solid's position.
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCEXTRUDEDAREASOLID(#{profileId}," +
                          $"#{_idAxis2Placement3DOrigin},#{_idDirectionZ},{IfcWriter.R(depth)});");
            return id;
        }

        private int WriteExtrudedSolidAlongBeam(int profileId, double length)
        {
            int id = _writer.NextId();
            // Beam-style extrusion: direction Z in a position whose Z is the element's local X, so
            // the solid runs from the placement point toward the end point.
            _writer.AppendLine($"#{id}=IFCEXTRUDEDAREASOLID(#{profileId}," +
                          $"#{_idAxis2Placement3DForBeams},#{_idDirectionZ},{IfcWriter.R(length)});");
            return id;
        }

        private int WriteExtrudedSolidTaperedAlongBeam(int profileStartId, int profileEndId, double length)
        {
            int id = _writer.NextId();
            // Same position as the straight beam solid; the end profile is blended in over the
            // full length.
            _writer.AppendLine($"#{id}=IFCEXTRUDEDAREASOLIDTAPERED(#{profileStartId}," +
                          $"#{_idAxis2Placement3DForBeams},#{_idDirectionZ},{IfcWriter.R(length)}," +
                          $"#{profileEndId});");
            return id;
        }

        private int WriteShapeRepresentation(int solidId, string identifier, string repType)
        {
            int id = _writer.NextId();
            // Every body representation is tied to the single model context written earlier.
            _writer.AppendLine($"#{id}=IFCSHAPEREPRESENTATION(#{_idGeomContext}," +
                          $"'{identifier}','{repType}',(#{solidId}));");
            return id;
        }

        private int WriteProdDefShape(int shapeId)
        {
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{shapeId}));");
            return id;
        }

        private int WriteAxis2Placement2DOrigin()
        {
            // A new 2D origin point and placement are written for each profile rather than one
            // shared pair.
            int ptId = _writer.NextId();
            _writer.AppendLine($"#{ptId}=IFCCARTESIANPOINT((0.,0.));");
            int id = _writer.NextId();
            _writer.AppendLine($"#{id}=IFCAXIS2PLACEMENT2D(#{ptId},$);");
            return id;
        }

        private int WriteAxis2Placement3DAtPoint(int ptId)
        {
            int id = _writer.NextId();
            // Axis placement with global Z up and X as reference at the given point, used for
            // unrotated placements.
            _writer.AppendLine($"#{id}=IFCAXIS2PLACEMENT3D(#{ptId},#{_idDirectionZ},#{_idDirectionX});");
            return id;
        }

        // ローカルプレイメント作成（位置のみ、回転なし）
        private int WritePlacement(double x, double y, double z)
        {
            // Absolute placement (no parent placement), translation only.
            int pt = _writer.NextId();
            _writer.AppendLine($"#{pt}=IFCCARTESIANPOINT({IfcWriter.Pt3(x, y, z)});");
            int ax = WriteAxis2Placement3DAtPoint(pt);
            int lp = _writer.NextId();
            _writer.AppendLine($"#{lp}=IFCLOCALPLACEMENT($,#{ax});");
            return lp;
        }

        // ローカルプレイメント作成（位置 + Z軸中心回転角度 rotDeg）
        private int WritePlacementRot(double x, double y, double z, double rotDeg)
        {
            // Reference direction (cos, sin, 0) from degrees. Example: rotDeg 30 gives (0.866,
            // 0.5, 0).
            double rad = rotDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);

            int pt = _writer.NextId();
            _writer.AppendLine($"#{pt}=IFCCARTESIANPOINT({IfcWriter.Pt3(x, y, z)});");

            int refDir = _writer.NextId();
            _writer.AppendLine($"#{refDir}=IFCDIRECTION(({IfcWriter.R(cos)},{IfcWriter.R(sin)},0.0));");

            int ax = _writer.NextId();
            _writer.AppendLine($"#{ax}=IFCAXIS2PLACEMENT3D(#{pt},#{_idDirectionZ},#{refDir});");

            int lp = _writer.NextId();
            _writer.AppendLine($"#{lp}=IFCLOCALPLACEMENT($,#{ax});");
            return lp;
        }

        // 大梁/小梁用の配置（始点に置き、局所X軸を始点→終点方向に向ける）
        // AXIS(Z軸)は梁方向に直交する鉛直面内の方向（水平な梁ではグローバル +Z）
        private int WriteBeamPlacement(double x1, double y1, double z1,
                                       double x2, double y2, double z2)
        {
            // When the points coincide, len is forced to 1 so the divisions below stay finite.
            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-9) len = 1.0;

            int pt = _writer.NextId();
            _writer.AppendLine($"#{pt}=IFCCARTESIANPOINT({IfcWriter.Pt3(x1, y1, z1)});");

            // 梁方向ベクトル (局所X軸)
            int refDir = _writer.NextId();
            _writer.AppendLine($"#{refDir}=IFCDIRECTION({IfcWriter.Dir3(dx / len, dy / len, dz / len)});");

            int axisId = _idDirectionZ;
            // The axis is global Z with its component along the beam removed: Z − bz·b. Level
            // beams (bz 0) reuse the shared +Z. Example: b = (0.6,0,0.8) gives (-0.48,0,0.36),
            // normalised (-0.8,0,0.6), which is perpendicular to the beam.
            double bux = dx / len, buy = dy / len, buz = dz / len;
            double axX = -buz * bux, axY = -buz * buy, axZ = 1.0 - buz * buz;
            double axL = Math.Sqrt(axX * axX + axY * axY + axZ * axZ);
            if (Math.Abs(buz) > 1e-9 && axL > 1e-9)
            {
                axisId = _writer.NextId();
                _writer.AppendLine($"#{axisId}=IFCDIRECTION({IfcWriter.Dir3(axX / axL, axY / axL, axZ / axL)});");
            }

            int ax = _writer.NextId();
            _writer.AppendLine($"#{ax}=IFCAXIS2PLACEMENT3D(#{pt},#{axisId},#{refDir});");

            int lp = _writer.NextId();
            _writer.AppendLine($"#{lp}=IFCLOCALPLACEMENT($,#{ax});");
            return lp;
        }

        // ブレース用の配置（斜めメンバー: AXIS=水平な直交方向、REF=ブレース方向）
        private int WriteBracePlacement(double x, double y, double z,
                                         double ux, double uy, double uz)
        {
            // AXIS方向 = ブレース方向の水平成分に直交する水平方向
            double rx = uy, ry = -ux, rz = 0.0;
            // Example: direction (0.6,0,0.8) gives (0,-0.6,0), normalised (0,-1,0). A brace with
            // no horizontal component takes +Z as its axis instead.
            double rl = Math.Sqrt(rx * rx + ry * ry);
            if (rl < 1e-9)
            {
                // 垂直ブレース: AXIS = Z方向
                rx = 0; ry = 0; rz = 1;
            }
            else
            {
                rx /= rl; ry /= rl;
            }

            int pt = _writer.NextId();
            _writer.AppendLine($"#{pt}=IFCCARTESIANPOINT({IfcWriter.Pt3(x, y, z)});");
            int axZ = _writer.NextId();
            _writer.AppendLine($"#{axZ}=IFCDIRECTION({IfcWriter.Dir3(rx, ry, rz)});");
            int refDir = _writer.NextId();
            _writer.AppendLine($"#{refDir}=IFCDIRECTION({IfcWriter.Dir3(ux, uy, uz)});");
            int ax = _writer.NextId();
            _writer.AppendLine($"#{ax}=IFCAXIS2PLACEMENT3D(#{pt},#{axZ},#{refDir});");
            int lp = _writer.NextId();
            _writer.AppendLine($"#{lp}=IFCLOCALPLACEMENT($,#{ax});");
            return lp;
        }

        // ================================================================
        // 材料・プロパティセットヘルパー
        // ================================================================

        // カタログに基づいてPsetを添加（property set）
        private void AttachPset(int entityId, ICatalog cat, string typeId)
        {
            // The material pair comes from the concrete catalog type and is then written like any
            // raw property set.
            var (mat1, mat2) = GetMaterials(cat);
            AttachPsetRaw(entityId, typeId, cat.Member_Type, mat1, mat2);
        }

        private static (string m1, string m2) GetMaterials(ICatalog cat)
        {
            // Slab and wall catalogs supply only a first material, and unknown catalog types give
            // none.
            switch (cat)
            {
                case ColumnCatalog c: return (c.Material1, c.Material2);
                case MainBeamCatalog m: return (m.Material1, m.Material2);
                case SecondaryBeamCatalog s: return (s.Material1, s.Material2);
                case BraceCatalog b: return (b.Material1, b.Material2);
                case PostCatalog p: return (p.Material1, p.Material2);
                case SlabCatalog sl: return (sl.Material1, null);
                case WallCatalog w: return (w.Material1, null);
                default: return (null, null);
            }
        }

        private void AttachPsetRaw(int entityId, string typeId, string memberType,
            string material, string material2)
        {
            // The property set always holds Type_ID, Member_Type and Material, with Material_S
            // added only when a second material is set. Each call writes a new set and relation
            // for one entity.
            var props = new List<int>();
            props.Add(WritePropText("Type_ID", typeId));
            props.Add(WritePropText("Member_Type", memberType));
            props.Add(WritePropText("Material", material));
            if (!string.IsNullOrWhiteSpace(material2))
                props.Add(WritePropText("Material_S", material2));

            string propRefs = string.Join(",", props.Select(id => "#" + id));

            int psetId = _writer.NextId();
            _writer.AppendLine($"#{psetId}=IFCPROPERTYSET('{IfcGuid.New()}',$," +
                          $"'Pset_DalviZo',$,({propRefs}));");

            int relId = _writer.NextId();
            _writer.AppendLine($"#{relId}=IFCRELDEFINESBYPROPERTIES('{IfcGuid.New()}',$,$,$," +
                          $"(#{entityId}),#{psetId});");
        }

        private int WritePropText(string name, string value)
        {
            int id = _writer.NextId();
            // Each property is a single text value with no unit.
            _writer.AppendLine($"#{id}=IFCPROPERTYSINGLEVALUE('{name}',$," +
                          $"IFCTEXT({IfcWriter.IfcText(value)}),$);");
            return id;
        }

        // ================================================================
        // ProfileDims の取得ヘルパー（memberType + catalog)
        // ================================================================
        private IfcCache.ProfileDims GetDims(string memberType,
            string shapeTypeS, string shapeTypeRC,
            string profileS, string profileRC, string profileW)
        {
            // Thin pass-through, so that every writer gets dims from the same cache lookup.
            return _cache.GetProfileDims(memberType, shapeTypeS, shapeTypeRC,
                                         profileS, profileRC, profileW);
        }

        // ================================================================
        // カタログ検索ヘルパー
        // ================================================================
        private static T FindCatalog<T>(IList<T> list, string typeId) where T : ICatalog
        {
            // Case-insensitive Type_ID match where the first match wins. A null list or blank id
            // returns default, which the callers' as-casts turn into null.
            if (list == null || string.IsNullOrWhiteSpace(typeId)) return default;
            foreach (var c in list)
                if (string.Equals(c.Type_ID, typeId, StringComparison.OrdinalIgnoreCase))
                    return c;
            return default;
        }

        // ================================================================
        // メンバー登録（ストーリー階に属する部材のid）
        // ================================================================
        private void AddMember(string floor, int entityId)
        {
            // The floor is normalised through ResolveFloorKey, falling back to the raw string.
            // Unknown keys still get a list, but WriteRelationships only writes those matching a
            // storey.
            string key = _cache.ResolveFloorKey(floor) ?? floor;
            if (!_storeyMembers.TryGetValue(key, out var list))
            {
                list = new List<int>();
                _storeyMembers[key] = list;
            }
            list.Add(entityId);
        }

        // ================================================================
        // 警告登録
        // ================================================================
        private void Warn(string msg) => _log.Add("[WARN] " + msg);

        // ---- スラッシュ区切りの値の取得（安全なパース） ---------------------
        private static double ParseSlashValue(string[] parts, int index)
        {
            // An index past the end reuses the last part, and unparsable text gives 0. Example:
            // with parts {"200","300"}, index 0 gives 200 and index 5 gives 300.
            if (parts == null || parts.Length == 0) return 0.0;
            string raw = (index < parts.Length ? parts[index] : parts[parts.Length - 1]).Trim();
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                return 0.0;
            return val;
        }

        private bool ResolveBasePoint(string baseGrid, string direction,
            out double bx, out double by)
        {
            // A grid intersection wins; an area code gives the midpoint of the side facing
            // Direction. Example: area X 0–6000 and Y 0–4000 with Y+ gives (3000,4000). An unknown
            // direction returns false.
            bx = by = 0;
            if (_cache.TryResolveIntersection(baseGrid, out bx, out by)) return true;
            if (_cache.TryResolveAreaCode(baseGrid,
                out double ax0, out double ay0, out double ax1, out double ay1))
            {
                switch (direction)
                {
                    case "X+": bx = ax1; by = (ay0 + ay1) / 2.0; return true;
                    case "X-": bx = ax0; by = (ay0 + ay1) / 2.0; return true;
                    case "Y+": bx = (ax0 + ax1) / 2.0; by = ay1; return true;
                    case "Y-": bx = (ax0 + ax1) / 2.0; by = ay0; return true;
                }
            }
            return false;
        }

        private static void DirToEndPoint(double bx, double by, string dir, double length,
            out double ex, out double ey)
        {
            // Unknown directions leave the end point equal to the base point.
            ex = bx; ey = by;
            switch (dir)
            {
                case "X+": ex = bx + length; break;
                case "X-": ex = bx - length; break;
                case "Y+": ey = by + length; break;
                case "Y-": ey = by - length; break;
            }
        }
    }
}
