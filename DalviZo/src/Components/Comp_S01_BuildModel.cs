/*
 * Turns a BuildingData object into Brep solids for every structural category and returns them on
 * twelve outputs. It draws a coloured preview and, for Pro licences with Sync on, writes the
 * placed members into the Rhino document. SolveInstance walks the layout tables in a fixed order:
 * columns, a post-footprint prepass, main beams, secondary beams with their lane slabs, walls,
 * slabs, cantilever beams and slabs, braces, posts, tertiary beams, foundations and piles. Earlier
 * passes fill lookups that later passes read: column and post plan footprints trim beams, walls
 * and cantilevers, and the beam registry feeds wall heights. Every Brep also passes through
 * ApplyHighlightColor into _previewGeometries, which the draw overrides and ClippingBox read after
 * the solve.
 */
using System;
using System.Linq;
namespace DalviZo.Components
{
    /// <summary>
    /// Grasshopper component whose only state kept between solves is _previewGeometries. The grid,
    /// height and registry helpers, footprint maps, counters and output lists are all created again
    /// inside each SolveInstance call, so nothing built from one input survives into the next solve
    /// except the preview list.
    /// </summary>
    public class Comp_S01_BuildModel : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// Preview entries gathered during the current solve and read by DrawViewportMeshes,
        /// DrawViewportWires and ClippingBox. It is cleared only after a Data item has been read,
        /// so a solve that returns early because Data is missing leaves the previous preview on
        /// screen.
        /// </summary>
        private System.Collections.Generic.List<PreviewGeometry> _previewGeometries = new System.Collections.Generic.List<PreviewGeometry>();
        /// <summary>
        /// Registers the component under tab "DalviZo", panel "4. Structure &amp; Model"; the first
        /// two strings are the display name and the nickname shown on the canvas.
        /// </summary>
        public Comp_S01_BuildModel() : base("Build Model", "Build", "Build 3D model (columns, beams, walls, slabs) from building data", "DalviZo", "4. Structure & Model")
        {
        }
        /// <summary>
        /// Input positions are fixed: SolveInstance reads index 0 as the BuildingData and index 1
        /// as the Sync flag, so reordering these calls needs the same change to the GetData
        /// indices.
        /// </summary>
        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            // Generic parameter, so any object can be wired in; SolveInstance stops with no output
            // when GetData yields no item at this index.
            pManager.AddGenericParameter("Data", "Data", "Building data object", Grasshopper.Kernel.GH_ParamAccess.item);
            // Defaults to false, so an unwired Sync input leaves the run in preview mode and
            // nothing is written to the document.
            pManager.AddBooleanParameter("Sync", "Sync", "Sync to Rhino document", Grasshopper.Kernel.GH_ParamAccess.item, false);
        }
        /// <summary>
        /// Output positions 0 to 10 are Brep lists and 11 is the Info text. The DA.SetDataList and
        /// DA.SetData calls in SolveInstance, including those in the catch blocks, address outputs
        /// by these positions, so adding or reordering parameters here needs the same change there.
        /// </summary>
        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Columns", "Columns", "Column geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("MainBeams", "MainBeams", "Main beam geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("SecondaryBeams", "SecBeams", "Secondary beam geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Walls", "Walls", "Wall geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Slabs", "Slabs", "Slab geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Cantilevers", "Cantilevers", "Cantilever geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Braces", "Braces", "Brace geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Posts", "Posts", "Post (stud column) geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            // One list holds isolated, strip and mat footings together; the Info text reports
            // their three counts separately.
            pManager.AddBrepParameter("Foundations", "Found", "Foundation geometry (Isolated / Strip / Mat)", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBrepParameter("Piles", "Piles", "Pile geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            // Tertiary beams get their own output, though their preview colour and highlight
            // category reuse those of secondary beams.
            pManager.AddBrepParameter("TertiaryBeams", "TerBeams", "Tertiary beam (孫梁) geometry", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Build information", Grasshopper.Kernel.GH_ParamAccess.item);
        }
        /// <summary>
        /// Runs one full build. Each layout table is processed in its own loop with a try/catch per
        /// row, so one bad row adds a runtime message and the loop moves on. Only the checks on
        /// data and data.Global, the count and lookup set-up outside the rows, and the output and
        /// sync steps can reach the outer catches. Counters such as columnCount track placed
        /// members, while the Brep lists may hold more items because one layout row can yield
        /// several Breps.
        /// </summary>
        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            Data.BuildingData data = null;
            bool sync = false;
            // GetData returns false when the input holds no item; the solve then ends with every
            // output left empty.
            if (!DA.GetData(0, ref data))
            {
                return;
            }
            // The return value is ignored, so a missing Sync item keeps the local false.
            DA.GetData(1, ref sync);
            _previewGeometries.Clear();
            // All output lists are declared outside the try so the catch blocks at the end can
            // still output whatever was built before a failure.
            System.Collections.Generic.List<Rhino.Geometry.Brep> columns = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> mainBeams = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> secBeams = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> walls = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> slabs = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> cantilevers = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> braces = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> posts = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> foundations = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> piles = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            System.Collections.Generic.List<Rhino.Geometry.Brep> tertiaryBeams = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            try
            {
                // A null item can still arrive through GetData; it becomes an MBDataException
                // handled by the outer catch, which outputs the still-empty lists and an "Error:"
                // text.
                if (data == null)
                {
                    string errorMsg = "Building data is null";
                    string internalMsg = "NullData";
                    throw new Exceptions.MBDataException(errorMsg, internalMsg, null, null, null, Name);
                }
                // Heights and unit handling depend on data.Global, so its absence stops the whole
                // build instead of a single row.
                if (data.Global == null)
                {
                    string errorMsg = "Global settings not found";
                    string internalMsg = "MissingGlobalSettings";
                    throw new Exceptions.MBDataException(errorMsg, internalMsg, null, null, null, Name);
                }
                // Grid, height and beam-registry helpers are created once per solve and shared by
                // every pass below. beamRegistry starts empty and is filled only by the main beam
                // pass, and CalculateWallHeight reads it, so the main beam pass must keep running
                // before the wall pass.
                Core.MB_GridSystem gridSystem = new Core.MB_GridSystem(data);
                Core.MB_HeightCalculator heightCalc = new Core.MB_HeightCalculator(data.Global, data.Levels);
                Core.MB_BeamRegistry beamRegistry = new Core.MB_BeamRegistry();
                // Collects one PlacedMember per placed element with a UUID, category, floor, type,
                // geometry, hash and string metadata; it gives the Total count and is the list
                // SyncMembers receives.
                System.Collections.Generic.List<Core.MB_ModelManager.PlacedMember> allMembers = new System.Collections.Generic.List<Core.MB_ModelManager.PlacedMember>();
                var doc = Rhino.RhinoDoc.ActiveDoc;
                // Scale from data units to the active document's model units, with millimetres
                // assumed when no document is open. Every grid coordinate, offset and catalog size
                // below is multiplied by it at the point of use; with a factor of 10, grid X 3
                // plus Offset_X 0.5 becomes 30 + 5 = 35.
                double conversionFactor = data.GetConversionFactor(doc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters);
                int columnCount = 0;
                int mainBeamCount = 0;
                int secBeamCount = 0;
                int wallCount = 0;
                int slabCount = 0;
                int cantileverBeamCount = 0;
                int cantileverSlabCount = 0;
                int braceCount = 0;
                // Plan footprints keyed "Floor_Grid", for example "2F_X1-Y1", filled by the column
                // pass and the post prepass and read when trimming main beams, walls and
                // cantilever beams. A later row with the same key overwrites the earlier
                // footprint.
                var columnProfiles2D = new System.Collections.Generic.Dictionary<string, Rhino.Geometry.Curve>();
                var postProfiles2D = new System.Collections.Generic.Dictionary<string, Rhino.Geometry.Curve>();
                // Keyed "Floor_StartGrid_EndGrid"; each key holds a list so several main beams on
                // one grid pair each add their plan strip.
                var beamProfiles2D = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Rhino.Geometry.Curve>>();
                // hasMoreColumns records that the free-plan cap stopped the loop; columnTotalCount
                // counts non-void rows so the warning at the end can report, for example, 50 of
                // 120 columns.
                bool hasMoreColumns = false;
                int columnTotalCount = 0;
                if (data.Layout_Column != null)
                {
                    columnTotalCount = data.Layout_Column.Count(c => !c.Is_Void);
                    // An index loop is used because i is passed to ApplyHighlightColor, so column
                    // highlight indices follow the row position in Layout_Column, void rows
                    // included, while the beam, wall and slab passes use counters of placed
                    // members instead.
                    for (int i = 0; i < data.Layout_Column.Count; i++)
                    {
                        var colLayout = data.Layout_Column[i];
                        if (colLayout.Is_Void)
                        {
                            continue;
                        }
                        // The free-plan cap counts Breps already in the columns list, not rows, so
                        // a catalog that yields several Breps per column reaches 50 after fewer
                        // rows. Void rows are skipped before this check and never count.
                        if (!Licensing.LicenseManager.IsPro && columns.Count >= 50)
                        {
                            hasMoreColumns = true;
                            break;
                        }
                        try
                        {
                            // FindCatalog returns null for an unknown Type_ID and may return a
                            // catalog of another kind; both cases raise the same
                            // CatalogNotFoundError, which the catches below turn into an error
                            // message for this row only.
                            var colCatalog = data.FindCatalog(colLayout.Type_ID, "Column");
                            if (colCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(colLayout.Type_ID, "Column", colLayout.Floor);
                            }
                            if (!(colCatalog is Data.ColumnCatalog columnCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(colLayout.Type_ID, "Column", colLayout.Floor);
                            }
                            // Columns start at the top-of-beam level of their own floor; their
                            // height comes separately from CalculateColumnHeight.
                            double baseZ = heightCalc.GetTopOfBeamLevel(colLayout.Floor) * conversionFactor;
                            Rhino.Geometry.Point3d intersection;
                            // Any failure inside GetIntersection is rethrown as a
                            // GridNotFoundError naming the grid and floor, so the message points
                            // at the bad reference instead of showing a raw exception.
                            try
                            {
                                intersection = gridSystem.GetIntersection(colLayout.Grid_Intersection);
                            }
                            catch (Exception)
                            {
                                throw Exceptions.MBGridException.GridNotFoundError(colLayout.Grid_Intersection, colLayout.Floor);
                            }
                            // Grid point and plan offsets are both scaled; Offset_Base lifts the
                            // column base above baseZ, which is already in document units.
                            var posX = (intersection.X * conversionFactor) + (colLayout.Offset_X * conversionFactor);
                            var posY = (intersection.Y * conversionFactor) + (colLayout.Offset_Y * conversionFactor);
                            var posZ = baseZ + (colLayout.Offset_Base * conversionFactor);
                            var point = new Rhino.Geometry.Point3d(posX, posY, posZ);
                            // CalculateColumnHeight receives the whole layout row, so its floor
                            // and its Offset_Base and Offset_Top can all enter the height; the
                            // result is scaled here.
                            double colHeight = heightCalc.CalculateColumnHeight(colLayout) * conversionFactor;
                            // One column may come back as several Breps; all of them go to the
                            // output and preview, but only the first is stored on the
                            // PlacedMember.
                            var colBreps = Core.MB_GeometryFactory.CreateColumnFromCatalog(point, columnCatalog, colHeight, colLayout.Rotation, conversionFactor);
                            if (colBreps != null && colBreps.Count > 0)
                            {
                                foreach (var colBrep in colBreps)
                                {
                                    if (colBrep != null)
                                    {
                                        ApplyHighlightColor(colBrep, "Column", i, GetDefaultColor("Column"));
                                        columns.Add(colBrep);
                                    }
                                }
                                // The footprint is built at Z 0 because the trimming helpers work
                                // in plan. It is stored under this column's own floor, so main
                                // beams and cantilever beams find it through GetBelowFloor from
                                // the next floor in data.Levels, while walls look it up under
                                // their own floor.
                                var profile2D = Core.MB_GeometryFactory.Get2DColumnProfile(new Rhino.Geometry.Point3d(posX, posY, 0), columnCatalog, colLayout.Rotation);
                                if (profile2D != null)
                                {
                                    string key = $"{colLayout.Floor}_{colLayout.Grid_Intersection}";
                                    columnProfiles2D[key] = profile2D;
                                }
                                // Hash over every layout field that shapes the column plus the
                                // node-offset signature of its grid point, so moving that node
                                // changes the hash even when the row itself is unchanged. A new
                                // field that affects column geometry needs to be added here as
                                // well.
                                string colHash = Core.MB_HashCalculator.ComputeHash($"{colLayout.Floor}_{colLayout.Grid_Intersection}_{colLayout.Type_ID}_{colLayout.Rotation}_{colLayout.Offset_X}_{colLayout.Offset_Y}_{colLayout.Offset_Base}_{colLayout.Offset_Top}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { colLayout.Grid_Intersection })}");
                                // UUID uses only floor and grid, so changing Type_ID, rotation or
                                // offsets keeps the member's identity and changes only its Hash.
                                var placedCol = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"COL_{colLayout.Floor}_{colLayout.Grid_Intersection}",
                                    Category = "Column",
                                    Floor = colLayout.Floor,
                                    TypeID = colLayout.Type_ID,
                                    Geometry = colBreps[0],
                                    Hash = colHash
                                };
                                placedCol.Metadata["Grid"] = colLayout.Grid_Intersection;
                                placedCol.Metadata["TypeID"] = colLayout.Type_ID;
                                // Metadata values are strings; Height is the scaled height with
                                // two decimals, for example "3200.00".
                                placedCol.Metadata["Height"] = colHeight.ToString("F2");
                                allMembers.Add(placedCol);
                                columnCount++;
                            }

                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            // Per-row errors are reported and the loop continues with the next
                            // column. Anything added before the throw, such as Breps already
                            // placed in columns, stays in place.
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions outside the MB family are wrapped so the user sees a
                            // short message with the floor and grid, while the internal text keeps
                            // the original message and stack trace.
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during column generation.\nPlease check the debug log for details.\nLocation: {colLayout.Floor}_{colLayout.Grid_Intersection}", $"UnexpectedError in Column generation at {colLayout.Floor}_{colLayout.Grid_Intersection}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                // Post footprints are needed before beams, walls and cantilevers are trimmed.
                if (data.Layout_Post != null)
                {
                    // The prepass only records post footprints; the post solids are built in the
                    // post pass further down. Post footprints use Position_X and Position_Y as
                    // plan offsets and the same "Floor_Grid" keys, and every lookup below tries
                    // the column map first, so a column at the same key takes precedence over a
                    // post.
                    foreach (var prePostLayout in data.Layout_Post)
                    {
                        if (prePostLayout.Is_Void)
                            continue;
                        try
                        {
                            // A missing or mismatched catalog skips the row silently here; the
                            // post pass later reports that case as an error.
                            if (!(data.FindCatalog(prePostLayout.Type_ID, "Post") is Data.PostCatalog prePostCatalog))
                                continue;
                            // GetIntersection is not wrapped in this prepass, so a bad grid
                            // reference ends in the empty catch and the post simply has no
                            // footprint for trimming.
                            var prePostPt = gridSystem.GetIntersection(prePostLayout.Grid_Intersection);
                            var prePostProfile = Core.MB_GeometryFactory.Get2DPostProfile(
                                new Rhino.Geometry.Point3d(
                                    (prePostPt.X * conversionFactor) + (prePostLayout.Position_X * conversionFactor),
                                    (prePostPt.Y * conversionFactor) + (prePostLayout.Position_Y * conversionFactor), 0),
                                prePostCatalog, prePostLayout.Rotation);
                            if (prePostProfile != null)
                                postProfiles2D[$"{prePostLayout.Floor}_{prePostLayout.Grid_Intersection}"] = prePostProfile;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Same cap pattern as columns: hasMoreBeams is set once 50 main-beam Breps exist
                // on the free plan, and mainBeamTotalCount feeds the warning.
                bool hasMoreBeams = false;
                int mainBeamTotalCount = 0;
                if (data.Layout_MainBeam != null)
                {
                    mainBeamTotalCount = data.Layout_MainBeam.Count(b => !b.Is_Void);
                    // Counts placed beams only and serves as the highlight index, so a row that
                    // fails or yields no Breps does not shift later indices; all Breps of one beam
                    // share one index.
                    int beamProcessedIndex = 0;
                    foreach (var beamLayout in data.Layout_MainBeam)
                    {
                        if (beamLayout.Is_Void)
                        {
                            continue;
                        }
                        if (!Licensing.LicenseManager.IsPro && mainBeams.Count >= 50)
                        {
                            hasMoreBeams = true;
                            break;
                        }
                        try
                        {
                            var beamCatalog = data.FindCatalog(beamLayout.Type_ID, "MainBeam");
                            if (beamCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(beamLayout.Type_ID, "MainBeam", beamLayout.Floor);
                            }
                            if (!(beamCatalog is Data.MainBeamCatalog mainBeamCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(beamLayout.Type_ID, "MainBeam", beamLayout.Floor);
                            }
                            Rhino.Geometry.Point3d startBase, endBase;
                            try
                            {
                                startBase = gridSystem.GetIntersection(beamLayout.Start_Grid);
                                endBase = gridSystem.GetIntersection(beamLayout.End_Grid);
                            }
                            catch (Exception)
                            {
                                throw Exceptions.MBGridException.GridNotFoundError($"{beamLayout.Start_Grid}-{beamLayout.End_Grid}", beamLayout.Floor);
                            }
                            // Only X and Y are scaled and offset here; the beam's height is
                            // supplied separately as baseZ when the solid is built.
                            startBase.X = (startBase.X * conversionFactor) + (beamLayout.Offset_Start_X * conversionFactor);
                            startBase.Y = (startBase.Y * conversionFactor) + (beamLayout.Offset_Start_Y * conversionFactor);
                            endBase.X = (endBase.X * conversionFactor) + (beamLayout.Offset_End_X * conversionFactor);
                            endBase.Y = (endBase.Y * conversionFactor) + (beamLayout.Offset_End_Y * conversionFactor);
                            // Footprints are looked up under the floor listed before this one in
                            // data.Levels. For a beam on the first listed level, or on a floor
                            // name not present in Levels, GetBelowFloor returns null and neither
                            // end is trimmed.
                            var belowFloor = GetBelowFloor(data.Levels, beamLayout.Floor);
                            Rhino.Geometry.Curve startProfile = null, endProfile = null;
                            double startCenterlineOffset = 0, endCenterlineOffset = 0;
                            if (!string.IsNullOrEmpty(belowFloor))
                            {
                                var startKey = $"{belowFloor}_{beamLayout.Start_Grid}";
                                var endKey = $"{belowFloor}_{beamLayout.End_Grid}";
                                // Each end is looked up on its own and column footprints win over
                                // post footprints at the same key, so a beam may be trimmed at one
                                // end only.
                                if (columnProfiles2D.ContainsKey(startKey))
                                    startProfile = columnProfiles2D[startKey];
                                else if (postProfiles2D.ContainsKey(startKey))
                                    startProfile = postProfiles2D[startKey];
                                if (columnProfiles2D.ContainsKey(endKey))
                                    endProfile = columnProfiles2D[endKey];
                                else if (postProfiles2D.ContainsKey(endKey))
                                    endProfile = postProfiles2D[endKey];
                            }
                            // When at least one end has a footprint, TrimLineAtColumnsWithOffsets
                            // returns the trimmed line together with usedLengthStart and
                            // usedLengthEnd. The trimmed end points replace startBase and endBase,
                            // and the two lengths go to the beam factory as centreline offsets.
                            if (startProfile != null || endProfile != null)
                            {
                                var trimResult = Core.MB_GeometryFactory.TrimLineAtColumnsWithOffsets(
                                    startBase, endBase, startProfile, endProfile);
                                var originalLine = trimResult.trimmedLine;
                                double startOffsetOriginal = trimResult.usedLengthStart;
                                double endOffsetOriginal = trimResult.usedLengthEnd;
                                startBase = originalLine.From;
                                endBase = originalLine.To;
                                startCenterlineOffset = startOffsetOriginal;
                                endCenterlineOffset = endOffsetOriginal;
                            }
                            // The beam level is the floor's top-of-beam level plus the mean of
                            // both end Z offsets plus a justification shift from the section
                            // depth. Only one Z is passed on, so the end offsets act through their
                            // average: Offset_Start_Z 0 and Offset_End_Z -100 lower the whole beam
                            // by 50 before scaling.
                            double baseZ = heightCalc.GetTopOfBeamLevel(beamLayout.Floor) * conversionFactor;
                            double verticalOffset = ((beamLayout.Offset_Start_Z + beamLayout.Offset_End_Z) / 2.0) * conversionFactor;
                            baseZ += verticalOffset;
                            baseZ += Core.JustificationHelper.GetFloorLevelOffset(beamLayout.Justification, Core.JustificationHelper.GetSectionDepth(mainBeamCatalog), conversionFactor);
                            var beamBreps = Core.MB_GeometryFactory.CreateMainBeamFromCatalogV2(
                                startBase, endBase, mainBeamCatalog, baseZ, conversionFactor,
                                beamLayout.Rotation, startCenterlineOffset, endCenterlineOffset);
                            if (beamBreps != null && beamBreps.Count > 0)
                            {
                                foreach (var beamBrep in beamBreps)
                                {
                                    ApplyHighlightColor(beamBrep, "MainBeam", beamProcessedIndex, GetDefaultColor("MainBeam"));
                                    mainBeams.Add(beamBrep);
                                }
                                // The beam's plan strip is built from the trimmed end points and
                                // the scaled catalog Width.
                                var beamKey = $"{beamLayout.Floor}_{beamLayout.Start_Grid}_{beamLayout.End_Grid}";
                                if (!beamProfiles2D.ContainsKey(beamKey))
                                    beamProfiles2D[beamKey] = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
                                var profile2D = Core.MB_GeometryFactory.CreateBeam2DProfile(startBase, endBase, mainBeamCatalog.Width * conversionFactor);
                                if (profile2D != null)
                                    beamProfiles2D[beamKey].Add(profile2D);
                                // The registry stores the trimmed plan line with top baseZ and
                                // bottom baseZ minus the shallowest parsed section depth. For a
                                // 600 deep start section and a 400 deep end section, the
                                // registered bottom lies 400 below baseZ. CalculateWallHeight
                                // reads this registry during the wall pass.
                                double beamDepth = GetMinimumBeamDepth(mainBeamCatalog, conversionFactor);
                                beamRegistry.RegisterBeam(beamLayout.Floor, startBase, endBase, baseZ, baseZ - beamDepth);
                                // The hash includes all six end offsets and the node signatures of
                                // both grid points, so moving either node changes it.
                                string beamHash = Core.MB_HashCalculator.ComputeHash($"{beamLayout.Floor}_{beamLayout.Start_Grid}_{beamLayout.End_Grid}_{beamLayout.Type_ID}_{beamLayout.Offset_Start_X}_{beamLayout.Offset_Start_Y}_{beamLayout.Offset_Start_Z}_{beamLayout.Offset_End_X}_{beamLayout.Offset_End_Y}_{beamLayout.Offset_End_Z}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { beamLayout.Start_Grid, beamLayout.End_Grid })}");
                                var placedBeam = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"BEAM_{beamLayout.Floor}_{beamLayout.Start_Grid}_{beamLayout.End_Grid}",
                                    Category = "MainBeam",
                                    Floor = beamLayout.Floor,
                                    TypeID = beamLayout.Type_ID,
                                    Geometry = beamBreps[0],
                                    Hash = beamHash
                                };
                                placedBeam.Metadata["StartGrid"] = beamLayout.Start_Grid;
                                placedBeam.Metadata["EndGrid"] = beamLayout.End_Grid;
                                placedBeam.Metadata["TypeID"] = beamLayout.Type_ID;
                                // Length is the distance between the trimmed end points, not
                                // between the two grid points.
                                placedBeam.Metadata["Length"] = startBase.DistanceTo(endBase).ToString("F2");
                                allMembers.Add(placedBeam);
                                mainBeamCount++;
                                beamProcessedIndex++;
                            }

                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during main beam generation.\nPlease check the debug log for details.\nLocation: {beamLayout.Floor}_{beamLayout.Start_Grid}-{beamLayout.End_Grid}", $"UnexpectedError in MainBeam generation at {beamLayout.Floor}_{beamLayout.Start_Grid}-{beamLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                // Same cap pattern as columns and main beams, counted over Breps already in
                // secBeams.
                bool hasMoreSecBeams = false;
                int secBeamTotalCount = 0;
                if (data.Layout_SecondaryBeam != null)
                {
                    secBeamTotalCount = data.Layout_SecondaryBeam.Count(b => !b.Is_Void);
                    foreach (var secBeamLayout in data.Layout_SecondaryBeam)
                    {
                        if (secBeamLayout.Is_Void)
                        {
                            continue;
                        }
                        // Division 0 means an area with no secondary beams and one slab over the
                        // whole area. Such a row goes straight to GenerateSlabsFromSecondaryBeam
                        // before the free-plan check, so it is never stopped by the secondary-beam
                        // cap and adds no secondary-beam PlacedMember.
                        if (secBeamLayout.Division == 0)
                        {
                            GenerateSlabsFromSecondaryBeam(secBeamLayout, data, gridSystem, heightCalc, conversionFactor, ref slabs, ref slabCount, ref allMembers);
                            continue;
                        }
                        // Rows with Division above 0 are checked against the cap before any of
                        // their lines are built; once 50 secondary Breps exist, the loop ends and
                        // later rows, including their lane slabs, are not processed.
                        if (!Licensing.LicenseManager.IsPro && secBeams.Count >= 50)
                        {
                            hasMoreSecBeams = true;
                            break;
                        }
                        try
                        {
                            // A null Spans list is read as empty, so a row with Division above 0
                            // and no Spans fails the count check below.
                            var subSpans = secBeamLayout.Spans ?? new System.Collections.Generic.List<Data.SpanEntry>();
                            int requiredSpanCount = secBeamLayout.Division;
                            // Each division line needs its own span entry: Division 3 requires
                            // exactly 3 Spans. A mismatch rejects the whole row with an
                            // MBDataException caught below, so no beam of that area is built.
                            if (subSpans.Count != requiredSpanCount)
                            {
                                throw new Exceptions.MBDataException($"Invalid number of Spans. Expected {requiredSpanCount} for Division={requiredSpanCount}, but got {subSpans.Count}.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}", $"Span count mismatch at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: expected {requiredSpanCount}, got {subSpans.Count}");
                            }
                            // The parsed area rectangle stays in data units; every coordinate
                            // taken from it is scaled where it is used.
                            var area = gridSystem.ParseAreaCode(secBeamLayout.Area_Code);
                            double topLevel = heightCalc.GetTopOfBeamLevel(secBeamLayout.Floor) * conversionFactor;
                            var secBeamPairs = new System.Collections.Generic.List<Rhino.Geometry.Point3d[]>();

                            // NodeOffset area: division lines follow the nominal lanes in (s,t)
                            // and both swath endpoints are re-projected with the SAME parameter.
                            var secQuadGrid = new Core.MB_GridGeometry.GridQuad();
                            // The quad path is taken only when the area touches an offset node and
                            // its quad can be built; otherwise, including when TryGetAreaQuad
                            // fails, the rectangle path below is used.
                            if (gridSystem.AreaTouchesNodeOffset(secBeamLayout.Area_Code)
                                && gridSystem.TryGetAreaQuad(secBeamLayout.Area_Code, out secQuadGrid))
                            {
                                var secQuad = secQuadGrid.Scaled(conversionFactor);
                                if (secBeamLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Beams along X: lanes run from South (min Y) to North;
                                    // the common Y of each line is the same t parameter.
                                    double yStart = area.Y.Min * conversionFactor;
                                    double yEnd = area.Y.Max * conversionFactor;
                                    // DivisionPositionsByStep yields the division positions
                                    // between yStart and yEnd; each is turned into a 0 to 1
                                    // fraction of the area depth and the line is taken across the
                                    // scaled quad at that fraction. With yStart 0, yEnd 6000 and a
                                    // position at 2000, vLeft is 1/3.
                                    foreach (var gY in Core.MB_GridGeometry.DivisionPositionsByStep(yStart, yEnd, secBeamLayout.Division))
                                    {
                                        // A zero-depth area gives parameter 0 instead of dividing
                                        // by zero.
                                        double vLeft = yEnd > yStart ? (gY - yStart) / (yEnd - yStart) : 0.0;
                                        var (p0, p1) = secQuad.SpanLineAtV(vLeft);
                                        secBeamPairs.Add(
                                            new Rhino.Geometry.Point3d[] {
                                                new Rhino.Geometry.Point3d(p0.Item1, p0.Item2, 0),
                                                new Rhino.Geometry.Point3d(p1.Item1, p1.Item2, 0)
                                            });
                                    }
                                }
                                else if (secBeamLayout.Direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Beams along Y: lanes run from West (min X) to East;
                                    // the common X of each line is the same s parameter.
                                    double xStart = area.X.Min * conversionFactor;
                                    double xEnd = area.X.Max * conversionFactor;
                                    foreach (var gX in Core.MB_GridGeometry.DivisionPositionsByStep(xStart, xEnd, secBeamLayout.Division))
                                    {
                                        double uBottom = xEnd > xStart ? (gX - xStart) / (xEnd - xStart) : 0.0;
                                        var (p0, p1) = secQuad.SpanLineAtU(uBottom);
                                        secBeamPairs.Add(
                                            new Rhino.Geometry.Point3d[] {
                                                new Rhino.Geometry.Point3d(p0.Item1, p0.Item2, 0),
                                                new Rhino.Geometry.Point3d(p1.Item1, p1.Item2, 0)
                                            });
                                    }
                                }
                            }
                            else
                            {
                            // Without node offsets each line spans the full area width at a fixed
                            // Y for direction X, or the full depth at a fixed X for direction Y. A
                            // Direction other than X or Y produces no lines on either path, so the
                            // row places nothing and reports nothing.
                            if (secBeamLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {

                                double yStart = area.Y.Min * conversionFactor;
                                double yEnd = area.Y.Max * conversionFactor;
                                var spacingPositions = Core.MB_GridGeometry.DivisionPositionsByStep(yStart, yEnd, secBeamLayout.Division);
                                foreach (var gY in spacingPositions)
                                {
                                    var start = new Rhino.Geometry.Point3d(area.X.Min * conversionFactor, gY, 0);
                                    var end = new Rhino.Geometry.Point3d(area.X.Max * conversionFactor, gY, 0);
                                    secBeamPairs.Add(new Rhino.Geometry.Point3d[] { start, end });
                                }
                            }
                            else if (secBeamLayout.Direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                            {
                                double xStart = area.X.Min * conversionFactor;
                                double xEnd = area.X.Max * conversionFactor;
                                var spacingPositions = Core.MB_GridGeometry.DivisionPositionsByStep(xStart, xEnd, secBeamLayout.Division);
                                foreach (var gX in spacingPositions)
                                {
                                    var start = new Rhino.Geometry.Point3d(gX, area.Y.Min * conversionFactor, 0);
                                    var end = new Rhino.Geometry.Point3d(gX, area.Y.Max * conversionFactor, 0);
                                    secBeamPairs.Add(new Rhino.Geometry.Point3d[] { start, end });
                                }
                            }
                            } // end: rectangle mode else

                            // subBeamIndex advances only when Breps are produced, so span entries
                            // are chosen by the number of beams placed so far rather than by line
                            // position; after a line that yields nothing, the next line uses the
                            // same span entry.
                            int subBeamIndex = 0;
                            foreach (var points in secBeamPairs)
                            {
                                // Past the end of Spans the last entry is reused; with no entries
                                // every field falls back to the defaults on the next lines.
                                var subSpan = (subBeamIndex < subSpans.Count) ? subSpans[subBeamIndex] :
                                              (subSpans.Count > 0) ? subSpans[subSpans.Count - 1] : null;
                                // Type_ID is trimmed, so surrounding spaces do not affect the
                                // catalog lookup; a missing Type_ID becomes the empty string and
                                // fails that lookup.
                                string subTypeID = subSpan?.Type_ID?.Trim() ?? "";
                                // Each span carries its own start and end Z offsets added to the
                                // floor's top-of-beam level, so secondary beams receive separate
                                // end heights; justification defaults to "Top" and rotation to 0.
                                double subBaseZ = topLevel + (subSpan?.Offset_Start_Z ?? 0.0) * conversionFactor;
                                double subEndZ = topLevel + (subSpan?.Offset_End_Z ?? 0.0) * conversionFactor;
                                double subRotation = subSpan?.Rotation ?? 0.0;
                                string subJustification = subSpan?.Justification ?? "Top";
                                // A missing catalog on any line throws out of the line loop, so
                                // later lines in the same area are not built while lines already
                                // built stay in the outputs.
                                var subCatalog = data.FindCatalog(subTypeID, "SecondaryBeam");
                                if (subCatalog == null)
                                {
                                    throw Exceptions.MBGeometryException.CatalogNotFoundError(subTypeID, "SecondaryBeam", secBeamLayout.Floor);
                                }
                                if (!(subCatalog is Data.SecondaryBeamCatalog subSecBeamCatalog))
                                {
                                    throw Exceptions.MBGeometryException.CatalogNotFoundError(subTypeID, "SecondaryBeam", secBeamLayout.Floor);
                                }
                                var subStart = points[0];
                                var subEnd = points[1];
                                // The same justification shift is added at both ends because both
                                // ends share one section depth.
                                double subBaseZOffset = subBaseZ + Core.JustificationHelper.GetFloorLevelOffset(subJustification, Core.JustificationHelper.GetSectionDepth(subSecBeamCatalog), conversionFactor);
                                double subEndZOffset = subEndZ + Core.JustificationHelper.GetFloorLevelOffset(subJustification, Core.JustificationHelper.GetSectionDepth(subSecBeamCatalog), conversionFactor);
                                // The two trailing zeros are the centreline offsets; secondary
                                // beams are not trimmed against footprints.
                                var subBeamBreps = Core.MB_GeometryFactory.CreateSecondaryBeamFromCatalogV2(subStart, subEnd, subSecBeamCatalog, subBaseZOffset, subEndZOffset, conversionFactor, subRotation, 0, 0);
                                if (subBeamBreps != null && subBeamBreps.Count > 0)
                                {
                                    foreach (var subBeamBrep in subBeamBreps)
                                    {
                                        ApplyHighlightColor(subBeamBrep, "SecondaryBeam", subBeamIndex, GetDefaultColor("SecondaryBeam"));
                                        secBeams.Add(subBeamBrep);
                                    }
                                    // The hash includes the signatures of all four area corner
                                    // nodes, because moving any corner node moves every line in
                                    // the area.
                                    string subBeamHash = Core.MB_HashCalculator.ComputeHash($"{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{subTypeID}_{secBeamLayout.Direction}_{secBeamLayout.Division}_{subBeamIndex}{Core.MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(secBeamLayout.Area_Code))}");
                                    var placedSubBeam = new Core.MB_ModelManager.PlacedMember
                                    {
                                        UUID = $"SECBEAM_{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{subBeamIndex}",
                                        Category = "SecondaryBeam",
                                        Floor = secBeamLayout.Floor,
                                        TypeID = subTypeID,
                                        Geometry = subBeamBreps[0],
                                        Hash = subBeamHash
                                    };
                                    placedSubBeam.Metadata["AreaCode"] = secBeamLayout.Area_Code;
                                    placedSubBeam.Metadata["Direction"] = secBeamLayout.Direction;
                                    placedSubBeam.Metadata["TypeID"] = subTypeID;
                                    placedSubBeam.Metadata["Length"] = subStart.DistanceTo(subEnd).ToString("F2");
                                    allMembers.Add(placedSubBeam);
                                    secBeamCount++;
                                    subBeamIndex++;
                                }
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during secondary beam generation.\nPlease check the debug log for details.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}", $"UnexpectedError in SecondaryBeam generation at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                        // Runs after the beam try/catch, so lane slabs are still attempted when
                        // the beams of this area failed. The check here requires some span with a
                        // Slab_Type_ID before calling, while Division 0 rows were sent to the slab
                        // helper earlier regardless.
                        bool hasSpanSlabs = secBeamLayout.Spans?.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID)) ?? false;
                        if (secBeamLayout.Division > 0 && hasSpanSlabs)
                        {
                            GenerateSlabsFromSecondaryBeam(secBeamLayout, data, gridSystem, heightCalc, conversionFactor, ref slabs, ref slabCount, ref allMembers);
                        }
                    }
                }
                bool hasMoreWalls = false;
                int wallTotalCount = 0;
                // Openings grouped by parent wall Instance_ID, built once before the loop and
                // looked up per wall.
                var wallOpeningIndex = BuildWallOpeningIndex(data);
                if (data.Layout_Wall != null)
                {
                    wallTotalCount = data.Layout_Wall.Count(w => !w.Is_Void);
                    int wallProcessedIndex = 0;
                    foreach (var wallLayout in data.Layout_Wall)
                    {
                        if (wallLayout.Is_Void)
                        {
                            continue;
                        }
                        // Same free-plan cap pattern, counted over Breps already in walls; each
                        // wall adds one Brep, so the cap here matches the row count.
                        if (!Licensing.LicenseManager.IsPro && walls.Count >= 50)
                        {
                            hasMoreWalls = true;
                            break;
                        }
                        try
                        {
                            var wallCatalog = data.FindCatalog(wallLayout.Type_ID, "Wall");
                            if (wallCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(wallLayout.Type_ID, "Wall", wallLayout.Floor);
                            }
                            if (!(wallCatalog is Data.WallCatalog wallTypeCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(wallLayout.Type_ID, "Wall", wallLayout.Floor);
                            }
                            Rhino.Geometry.Point3d wallStartPt, wallEndPt;
                            try
                            {
                                wallStartPt = gridSystem.GetIntersection(wallLayout.Start_Grid);
                                wallEndPt = gridSystem.GetIntersection(wallLayout.End_Grid);
                            }
                            catch (Exception)
                            {
                                throw Exceptions.MBGridException.GridNotFoundError($"{wallLayout.Start_Grid}-{wallLayout.End_Grid}", wallLayout.Floor);
                            }
                            wallStartPt.X = (wallStartPt.X * conversionFactor) + (wallLayout.Offset_Start_X * conversionFactor);
                            wallStartPt.Y = (wallStartPt.Y * conversionFactor) + (wallLayout.Offset_Start_Y * conversionFactor);
                            wallEndPt.X = (wallEndPt.X * conversionFactor) + (wallLayout.Offset_End_X * conversionFactor);
                            wallEndPt.Y = (wallEndPt.Y * conversionFactor) + (wallLayout.Offset_End_Y * conversionFactor);
                            // Walls look up footprints on their own floor, unlike main beams which
                            // use the floor below, and trim with TrimLineAtColumns, which returns
                            // only the shortened line with no end offsets.
                            var wallStartKey = $"{wallLayout.Floor}_{wallLayout.Start_Grid}";
                            var wallEndKey = $"{wallLayout.Floor}_{wallLayout.End_Grid}";
                            Rhino.Geometry.Curve wallStartProfile = null, wallEndProfile = null;
                            if (columnProfiles2D.ContainsKey(wallStartKey))
                                wallStartProfile = columnProfiles2D[wallStartKey];
                            else if (postProfiles2D.ContainsKey(wallStartKey))
                                wallStartProfile = postProfiles2D[wallStartKey];
                            if (columnProfiles2D.ContainsKey(wallEndKey))
                                wallEndProfile = columnProfiles2D[wallEndKey];
                            else if (postProfiles2D.ContainsKey(wallEndKey))
                                wallEndProfile = postProfiles2D[wallEndKey];
                            if (wallStartProfile != null || wallEndProfile != null)
                            {
                                var trimmedLine = Core.MB_GeometryFactory.TrimLineAtColumns(
                                    wallStartPt, wallEndPt, wallStartProfile, wallEndProfile);
                                wallStartPt = trimmedLine.From;
                                wallEndPt = trimmedLine.To;
                            }
                            // CalculateWallHeight receives the scaled trimmed points, the scaled
                            // thickness, the factor and the beam registry filled by the main beam
                            // pass; its bottom and top heights are multiplied by the factor on the
                            // following lines.
                            double wallThickness = wallTypeCatalog.Thickness * conversionFactor;
                            var wallHeights = heightCalc.CalculateWallHeight(
                                wallLayout, beamRegistry, wallStartPt, wallEndPt, wallThickness, conversionFactor);
                            double wallBaseH = wallHeights.bottomHeight;
                            double wallTopH = wallHeights.topHeight;
                            wallBaseH *= conversionFactor;
                            wallTopH *= conversionFactor;
                            // The solid uses the scaled catalog Width, while ApplyWallOpenings
                            // sizes its cutters from the scaled Thickness.
                            var wallBrep = Core.MB_GeometryFactory.CreateWall(
                                wallStartPt, wallEndPt, wallTypeCatalog.Width * conversionFactor,
                                wallBaseH, wallTopH);
                            if (wallBrep != null)
                            {
                                // A wall with no Instance_ID looks up the empty key, which
                                // BuildWallOpeningIndex never stores, so such walls get no
                                // openings.
                                if (wallOpeningIndex.TryGetValue(wallLayout.Instance_ID ?? "", out var openings)
                                    && openings.Count > 0)
                                {
                                    // The opened wall replaces the solid for the output, the
                                    // preview and the PlacedMember. Opening offsets are measured
                                    // from the trimmed start point, and if the Boolean fails the
                                    // uncut wall comes back.
                                    wallBrep = ApplyWallOpenings(wallBrep, openings, wallStartPt, wallEndPt,
                                        wallThickness, wallBaseH, conversionFactor);
                                }
                                ApplyHighlightColor(wallBrep, "Wall", wallProcessedIndex, GetDefaultColor("Wall"));
                                walls.Add(wallBrep);
                                string wallHash = Core.MB_HashCalculator.ComputeHash($"{wallLayout.Floor}_{wallLayout.Start_Grid}_{wallLayout.End_Grid}_{wallLayout.Type_ID}_{wallLayout.Offset_Start_X}_{wallLayout.Offset_Start_Y}_{wallLayout.Offset_End_X}_{wallLayout.Offset_End_Y}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { wallLayout.Start_Grid, wallLayout.End_Grid })}");
                                var placedWall = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"WALL_{wallLayout.Floor}_{wallLayout.Start_Grid}_{wallLayout.End_Grid}",
                                    Category = "Wall",
                                    Floor = wallLayout.Floor,
                                    TypeID = wallLayout.Type_ID,
                                    Geometry = wallBrep,
                                    Hash = wallHash
                                };
                                placedWall.Metadata["StartGrid"] = wallLayout.Start_Grid;
                                placedWall.Metadata["EndGrid"] = wallLayout.End_Grid;
                                placedWall.Metadata["TypeID"] = wallLayout.Type_ID;
                                placedWall.Metadata["Length"] = wallStartPt.DistanceTo(wallEndPt).ToString("F2");
                                // Height is the difference of the scaled top and bottom heights,
                                // written with two decimals.
                                placedWall.Metadata["Height"] = (wallTopH - wallBaseH).ToString("F2");
                                allMembers.Add(placedWall);
                                wallCount++;
                                wallProcessedIndex++;
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during wall generation.\nPlease check the debug log for details.\nLocation: {wallLayout.Floor}_{wallLayout.Start_Grid}-{wallLayout.End_Grid}", $"UnexpectedError in Wall generation at {wallLayout.Floor}_{wallLayout.Start_Grid}-{wallLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                bool hasMoreSlabs = false;
                int slabTotalCount = 0;
                // Openings grouped by "Floor|AreaCode", matched case-insensitively to each slab
                // row below.
                var slabOpeningIndex = BuildSlabOpeningIndex(data);
                if (data.Layout_Slab != null)
                {
                    slabTotalCount = data.Layout_Slab.Count(s => !s.Is_Void);
                    int slabProcessedIndex = 0;
                    foreach (var slabLayout in data.Layout_Slab)
                    {
                        if (slabLayout.Is_Void)
                        {
                            continue;
                        }
                        // This cap counts every slab already in the list, including lane slabs
                        // made during the secondary beam pass, so those can use up the free-plan
                        // allowance before any Layout_Slab row is processed.
                        if (!Licensing.LicenseManager.IsPro && slabs.Count >= 50)
                        {
                            hasMoreSlabs = true;
                            break;
                        }
                        try
                        {
                            var slabCatalog = data.FindCatalog(slabLayout.Type_ID, "Slab");
                            if (slabCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(slabLayout.Type_ID, "Slab", slabLayout.Floor);
                            }
                            if (!(slabCatalog is Data.SlabCatalog slabTypeCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(slabLayout.Type_ID, "Slab", slabLayout.Floor);
                            }
                            var areaRect = gridSystem.ParseAreaCode(slabLayout.Area_Code);
                            var areaRectConverted = new Rhino.Geometry.Rectangle3d(
                                Rhino.Geometry.Plane.WorldXY,
                                new Rhino.Geometry.Interval(areaRect.X.Min * conversionFactor, areaRect.X.Max * conversionFactor),
                                new Rhino.Geometry.Interval(areaRect.Y.Min * conversionFactor, areaRect.Y.Max * conversionFactor)
                            );
                            // The slab top comes from GetSlabTopLevel given the catalog Depth,
                            // scaled, and then Offset_Z is added after scaling.
                            double floorLevel = heightCalc.GetSlabTopLevel(slabLayout.Floor, slabTypeCatalog.Depth) * conversionFactor;
                            floorLevel += slabLayout.Offset_Z * conversionFactor;

                            Core.MB_GridGeometry.GridQuad slabQuad = new Core.MB_GridGeometry.GridQuad();
                            // The slab follows the area quad only when the area touches an offset
                            // node and the quad can be built; slabQuadConv is read only when
                            // slabOnQuad is true.
                            bool slabOnQuad = gridSystem.AreaTouchesNodeOffset(slabLayout.Area_Code)
                                              && gridSystem.TryGetAreaQuad(slabLayout.Area_Code, out slabQuad);
                            var slabQuadConv = slabOnQuad ? slabQuad.Scaled(conversionFactor) : default;

                            // On a quad the slab is built from the four scaled corners in the
                            // order 00, 10, 11, 01 from QuadCornerArray; otherwise from the scaled
                            // rectangle. Both use the scaled Depth and floorLevel.
                            Rhino.Geometry.Brep slabBrep = slabOnQuad
                                ? Core.MB_GeometryFactory.CreateSlab(
                                    QuadCornerArray(slabQuadConv).ToList(),
                                    slabTypeCatalog.Depth * conversionFactor, floorLevel)
                                : Core.MB_GeometryFactory.CreateSlab(
                                    areaRectConverted,
                                    slabTypeCatalog.Depth * conversionFactor,
                                    floorLevel
                                );
                            if (slabBrep != null)
                            {
                                string slabIndexKey = $"{slabLayout.Floor}|{slabLayout.Area_Code}";
                                if (slabOpeningIndex.TryGetValue(slabIndexKey, out var openings)
                                    && openings.Count > 0)
                                {
                                    double slabThickness = slabTypeCatalog.Depth * conversionFactor;
                                    // A quad slab maps its openings through the nominal area size;
                                    // when that size cannot be found, the openings are cut with
                                    // the rectangle method instead.
                                    if (slabOnQuad
                                        && TryGetNominalAreaSize(gridSystem, slabLayout.Area_Code,
                                            out double nomW, out double nomH))
                                    {
                                        // NodeOffset slab: opening offsets are mapped onto the
                                        // quad through the nominal area size.
                                        slabBrep = ApplySlabOpeningsOnQuad(slabBrep, openings,
                                            slabQuadConv, nomW * conversionFactor, nomH * conversionFactor,
                                            floorLevel, slabThickness, conversionFactor);
                                    }
                                    else
                                    {
                                        slabBrep = ApplySlabOpenings(slabBrep, openings, areaRectConverted,
                                            floorLevel, slabThickness, conversionFactor);
                                    }
                                }
                                ApplyHighlightColor(slabBrep, "Slab", slabProcessedIndex, GetDefaultColor("Slab"));
                                slabs.Add(slabBrep);
                                string slabHash = Core.MB_HashCalculator.ComputeHash($"{slabLayout.Floor}_{slabLayout.Area_Code}_{slabLayout.Type_ID}{Core.MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(slabLayout.Area_Code))}");
                                var placedSlab = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"SLAB_{slabLayout.Floor}_{slabLayout.Area_Code}",
                                    Category = "Slab",
                                    Floor = slabLayout.Floor,
                                    TypeID = slabLayout.Type_ID,
                                    Geometry = slabBrep,
                                    Hash = slabHash
                                };
                                placedSlab.Metadata["AreaCode"] = slabLayout.Area_Code;
                                placedSlab.Metadata["TypeID"] = slabLayout.Type_ID;
                                // Area metadata is the unscaled rectangle's width times height, in
                                // squared data units; openings and the quad shape do not enter it.
                                placedSlab.Metadata["Area"] = (areaRect.Width * areaRect.Height).ToString("F2");
                                allMembers.Add(placedSlab);
                                slabCount++;
                                slabProcessedIndex++;
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during slab generation.\nPlease check the debug log for details.\nLocation: {slabLayout.Floor}_{slabLayout.Area_Code}", $"UnexpectedError in Slab generation at {slabLayout.Floor}_{slabLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                if (data.Layout_CantileverBeam != null)
                {
                // Highlight index for placed cantilever beams; this pass has no free-plan cap.
                int cantBeamProcessedIndex = 0;
                    foreach (var cantBeamLayout in data.Layout_CantileverBeam)
                    {
                        if (cantBeamLayout.Is_Void)
                        {
                            continue;
                        }
                        try
                        {
                            var cantBeamCatalog = data.FindCatalog(cantBeamLayout.Type_ID, "CantileverBeam");
                            if (cantBeamCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(cantBeamLayout.Type_ID, "CantileverBeam", cantBeamLayout.Floor);
                            }
                            // Cantilever beams use SecondaryBeam catalogs; any other catalog kind
                            // for the Type_ID raises the same not-found error.
                            if (!(cantBeamCatalog is Data.SecondaryBeamCatalog cantSecBeamCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(cantBeamLayout.Type_ID, "CantileverBeam", cantBeamLayout.Floor);
                            }
                            double cantTopLevel = heightCalc.GetTopOfBeamLevel(cantBeamLayout.Floor) * conversionFactor;
                            Rhino.Geometry.Brep cantBeamBrep = null;
                            // Type is compared with case; a value other than "Beam" or "BeamNose"
                            // leaves cantBeamBrep null, so the row places nothing and adds no
                            // message.
                            if (cantBeamLayout.Type == "Beam")
                            {
                                // No GridNotFoundError wrapping here, so a bad Base_Grid reaches
                                // the general catch as an unexpected error.
                                var cantBaseGridPt = gridSystem.GetIntersection(cantBeamLayout.Base_Grid);
                                cantBaseGridPt.X = cantBaseGridPt.X * conversionFactor + cantBeamLayout.Offset_Start_X * conversionFactor;
                                cantBaseGridPt.Y = cantBaseGridPt.Y * conversionFactor + cantBeamLayout.Offset_Start_Y * conversionFactor;
                                var cantBaseZ = cantTopLevel + (cantBeamLayout.Offset_Start_Z * conversionFactor);
                                cantBaseGridPt.Z = cantBaseZ;
                                var cantDir = Core.MB_GeometryFactory.ParseDirection(cantBeamLayout.Direction);
                                // The tip is Length along the parsed direction from the offset
                                // base, then shifted by the end offsets. With a factor of 1, a
                                // direction along +X, a base at X 4000 and Length 1500, the tip
                                // starts at X 5500 before the End offsets are added.
                                var cantTipPt = cantBaseGridPt + (cantDir * cantBeamLayout.Length * conversionFactor);
                                cantTipPt.X += cantBeamLayout.Offset_End_X * conversionFactor;
                                cantTipPt.Y += cantBeamLayout.Offset_End_Y * conversionFactor;
                                var cantTipZ = cantTopLevel + (cantBeamLayout.Offset_End_Z * conversionFactor);
                                cantTipPt.Z = cantTipZ;
                                // Only the base end is trimmed, against a footprint on the floor
                                // before this one in data.Levels as for main beams; the tip end is
                                // never trimmed.
                                var belowFloorForCantilever = GetBelowFloor(data.Levels, cantBeamLayout.Floor);
                                Rhino.Geometry.Curve baseProfile = null;
                                double startCenterlineOffset = 0;
                                if (!string.IsNullOrEmpty(belowFloorForCantilever))
                                {
                                    var baseKey = $"{belowFloorForCantilever}_{cantBeamLayout.Base_Grid}";
                                    if (columnProfiles2D.ContainsKey(baseKey))
                                        baseProfile = columnProfiles2D[baseKey];
                                    else if (postProfiles2D.ContainsKey(baseKey))
                                        baseProfile = postProfiles2D[baseKey];
                                }
                                if (baseProfile != null)
                                {
                                    var trimmedCantLine = Core.MB_GeometryFactory.TrimLineAtColumnsWithOffsets(
                                        cantBaseGridPt, cantTipPt, baseProfile, null);
                                    var trimmedLineObj = trimmedCantLine.trimmedLine;
                                    startCenterlineOffset = trimmedCantLine.usedLengthStart;
                                    cantBaseGridPt = trimmedLineObj.From;
                                }
                                // The beam gets the mean of the base and tip Z plus the
                                // justification shift; this absolute level is passed where the
                                // main beam pass passes baseZ.
                                double verticalOffsetCant = (cantBaseZ + cantTipZ) / 2.0;
                                verticalOffsetCant += Core.JustificationHelper.GetFloorLevelOffset(cantBeamLayout.Justification, Core.JustificationHelper.GetSectionDepth(cantSecBeamCatalog), conversionFactor);
                                var cantBreps = Core.MB_GeometryFactory.CreateSecondaryBeamFromCatalogV2(
                                    cantBaseGridPt, cantTipPt, cantSecBeamCatalog,
                                    verticalOffsetCant, conversionFactor, cantBeamLayout.Rotation, startCenterlineOffset, 0);
                                // Only the first Brep from the factory is kept for a cantilever
                                // beam.
                                if (cantBreps != null && cantBreps.Count > 0)
                                    cantBeamBrep = cantBreps[0];
                            }
                            else if (cantBeamLayout.Type == "BeamNose")
                            {
                                // BeamNose Base_Grid holds two grid specs joined by '-', each
                                // written with '/' in place of its own '-': "X1/Y1-X2/Y1" yields
                                // "X1-Y1" and "X2-Y1". Any other number of parts skips the row
                                // without a message.
                                var noseGridParts = cantBeamLayout.Base_Grid.Split('-');
                                if (noseGridParts.Length == 2)
                                {
                                    string noseStartSpec = noseGridParts[0].Replace("/", "-");
                                    string noseEndSpec = noseGridParts[1].Replace("/", "-");
                                    var noseBasePt = gridSystem.GetIntersection(noseStartSpec);
                                    var noseTipBasePt = gridSystem.GetIntersection(noseEndSpec);
                                    noseBasePt.X *= conversionFactor;
                                    noseBasePt.Y *= conversionFactor;
                                    noseTipBasePt.X *= conversionFactor;
                                    noseTipBasePt.Y *= conversionFactor;
                                    var noseDirExt = Core.MB_GeometryFactory.ParseDirection(cantBeamLayout.Direction);

                                    // An unparsable direction comes back as Vector3d.Unset and the
                                    // row places nothing.
                                    if (noseDirExt != Rhino.Geometry.Vector3d.Unset)
                                    {
                                        // The reference length is the Length of the first non-void
                                        // "Beam" cantilever with the same floor and direction,
                                        // scaled, or 0 when there is none.
                                        double mainBeamWidth = data.Layout_CantileverBeam?.FirstOrDefault(c => c.Type == "Beam" && c.Floor == cantBeamLayout.Floor && c.Direction == cantBeamLayout.Direction && !c.Is_Void)?.Length * conversionFactor ?? 0;

                                        // Both nose ends are pushed along the direction by that
                                        // length minus the nose's own Length: with 1500 and 300
                                        // they move 1200; with no matching cantilever beam they
                                        // move back by the nose's Length.
                                        double extensionDistance = mainBeamWidth - (cantBeamLayout.Length * conversionFactor);

                                        noseBasePt += noseDirExt * extensionDistance;
                                        noseTipBasePt += noseDirExt * extensionDistance;
                                        
                                        noseBasePt.X += cantBeamLayout.Offset_Start_X * conversionFactor;
                                        noseBasePt.Y += cantBeamLayout.Offset_Start_Y * conversionFactor;
                                        var noseBaseZ = cantTopLevel + (cantBeamLayout.Offset_Start_Z * conversionFactor);
                                        noseBasePt.Z = noseBaseZ;

                                        noseTipBasePt.X += cantBeamLayout.Offset_End_X * conversionFactor;
                                        noseTipBasePt.Y += cantBeamLayout.Offset_End_Y * conversionFactor;
                                        var noseTip_tZ = cantTopLevel + (cantBeamLayout.Offset_End_Z * conversionFactor);
                                        noseTipBasePt.Z = noseTip_tZ;

                                        double noseVerticalOffset = (noseBaseZ + noseTip_tZ) / 2.0;
                                        noseVerticalOffset += Core.JustificationHelper.GetFloorLevelOffset(cantBeamLayout.Justification, Core.JustificationHelper.GetSectionDepth(cantSecBeamCatalog), conversionFactor);
                                        // BeamNose is built with CreateBeamFromCatalog rather than
                                        // the V2 factory and gets no trim offset.
                                        cantBeamBrep = Core.MB_GeometryFactory.CreateBeamFromCatalog(noseBasePt, noseTipBasePt, cantSecBeamCatalog, noseVerticalOffset, conversionFactor, cantBeamLayout.Rotation);
                                    }
                                }
                            }
                            if (cantBeamBrep != null)
                            {
                                ApplyHighlightColor(cantBeamBrep, "CantileverBeam", cantBeamProcessedIndex, GetDefaultColor("CantileverBeam"));
                                cantilevers.Add(cantBeamBrep);
                                string cantHash = Core.MB_HashCalculator.ComputeHash($"{cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}_{cantBeamLayout.Direction}_{cantBeamLayout.Length}_{cantBeamLayout.Type_ID}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { cantBeamLayout.Base_Grid })}");
                                var placedCant = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"CANT_BEAM_{cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}_{cantBeamLayout.Direction}",
                                    Category = "Cantilever",
                                    Floor = cantBeamLayout.Floor,
                                    TypeID = cantBeamLayout.Type_ID,
                                    Geometry = cantBeamBrep,
                                    Hash = cantHash
                                };
                                placedCant.Metadata["Type"] = cantBeamLayout.Type;
                                placedCant.Metadata["BaseGrid"] = cantBeamLayout.Base_Grid;
                                placedCant.Metadata["TypeID"] = cantBeamLayout.Type_ID;
                                placedCant.Metadata["Direction"] = cantBeamLayout.Direction;
                                placedCant.Metadata["Length"] = cantBeamLayout.Length.ToString("F2");
                                allMembers.Add(placedCant);
                                cantileverBeamCount++;
                                cantBeamProcessedIndex++;
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during cantilever beam generation.\nPlease check the debug log for details.\nLocation: {cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}", $"UnexpectedError in CantileverBeam generation at {cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                if (data.Layout_CantileverSlab != null)
                {
                    var cantAdjLog = new System.Collections.Generic.List<string>();
                    // BuildQuadCorners returns mitred corner sets keyed by layout row and writes
                    // adjustment notes into cantAdjLog, which are shown as warnings before any
                    // cantilever slab is built.
                    var cantQuadMap = Core.MB_CantileverMiter.BuildQuadCorners(
                        data, gridSystem, cantAdjLog);
                    foreach (var msg in cantAdjLog)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, msg);
                    }
                    int cantSlabProcessedIndex = 0;
                    foreach (var cantSlabLayout in data.Layout_CantileverSlab)
                    {
                        if (cantSlabLayout.Is_Void)
                        {
                            continue;
                        }
                        try
                        {
                            var cantSlabCatalog = data.FindCatalog(cantSlabLayout.Type_ID, "CantileverSlab");
                            if (cantSlabCatalog == null)
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(cantSlabLayout.Type_ID, "CantileverSlab", cantSlabLayout.Floor);
                            }
                            if (!(cantSlabCatalog is Data.SlabCatalog cantSlabTypeCatalog))
                            {
                                throw Exceptions.MBGeometryException.CatalogNotFoundError(cantSlabLayout.Type_ID, "CantileverSlab", cantSlabLayout.Floor);
                            }
                            // Level works as for ordinary slabs: GetSlabTopLevel with the catalog
                            // Depth, scaled, plus the scaled Offset_Z.
                            double cantSlabTopLevel = heightCalc.GetSlabTopLevel(cantSlabLayout.Floor, cantSlabTypeCatalog.Depth) * conversionFactor;
                            cantSlabTopLevel += cantSlabLayout.Offset_Z * conversionFactor;
                            Rhino.Geometry.Brep cantSlabBrep;
                            // Rows with an entry in the map use its four corners, scaled here;
                            // other rows are built from the area parsed from Base_Grid, extended
                            // by Direction and Length inside CreateCantileverSlab.
                            if (cantQuadMap.TryGetValue(cantSlabLayout, out var mittedCorners))
                            {
                                cantSlabBrep = Core.MB_GeometryFactory.CreateCantileverSlabQuad(
                                    new Rhino.Geometry.Point3d(mittedCorners[0].X * conversionFactor, mittedCorners[0].Y * conversionFactor, 0),
                                    new Rhino.Geometry.Point3d(mittedCorners[1].X * conversionFactor, mittedCorners[1].Y * conversionFactor, 0),
                                    new Rhino.Geometry.Point3d(mittedCorners[2].X * conversionFactor, mittedCorners[2].Y * conversionFactor, 0),
                                    new Rhino.Geometry.Point3d(mittedCorners[3].X * conversionFactor, mittedCorners[3].Y * conversionFactor, 0),
                                    cantSlabTypeCatalog.Depth * conversionFactor, cantSlabTopLevel);
                            }
                            else
                            {
                            var cantAreaRect = gridSystem.ParseAreaCode(cantSlabLayout.Base_Grid);
                            var cantAreaRectConv = new Rhino.Geometry.Rectangle3d(
                                Rhino.Geometry.Plane.WorldXY,
                                new Rhino.Geometry.Interval(cantAreaRect.X.Min * conversionFactor, cantAreaRect.X.Max * conversionFactor),
                                new Rhino.Geometry.Interval(cantAreaRect.Y.Min * conversionFactor, cantAreaRect.Y.Max * conversionFactor));
                            cantSlabBrep = Core.MB_GeometryFactory.CreateCantileverSlab(
                                cantAreaRectConv,
                                cantSlabLayout.Direction, cantSlabLayout.Length * conversionFactor,
                                cantSlabTypeCatalog.Depth * conversionFactor, cantSlabTopLevel);
                            }
                            if (cantSlabBrep != null)
                            {
                                ApplyHighlightColor(cantSlabBrep, "CantileverSlab", cantSlabProcessedIndex, GetDefaultColor("CantileverSlab"));
                                cantilevers.Add(cantSlabBrep);
                                string cantSlabHash;
                                // mittedCorners is null when TryGetValue failed, so the corner
                                // branch of the signature applies only to mitred slabs.
                                if (mittedCorners != null)
                                {
                                    // Corners are written with the round-trip "R" format and
                                    // invariant culture, so the text is the same in every locale
                                    // and any change in a corner changes the hash.
                                    var sb = new System.Text.StringBuilder("|Q");
                                    foreach (var c in mittedCorners)
                                    {
                                        sb.Append(c.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                                          .Append(c.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                                    }
                                    cantSlabHash = sb.ToString();
                                }
                                else
                                {
                                    cantSlabHash = Core.MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(cantSlabLayout.Base_Grid));
                                }
                                // The final hash combines floor, base grid, direction, length and
                                // type with the corner or node signature built above.
                                cantSlabHash = Core.MB_HashCalculator.ComputeHash($"{cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}_{cantSlabLayout.Direction}_{cantSlabLayout.Length}_{cantSlabLayout.Type_ID}{cantSlabHash}");
                                var placedCantSlab = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"CANT_SLAB_{cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}_{cantSlabLayout.Direction}",
                                    Category = "Cantilever",
                                    Floor = cantSlabLayout.Floor,
                                    TypeID = cantSlabLayout.Type_ID,
                                    Geometry = cantSlabBrep,
                                    Hash = cantSlabHash
                                };
                                placedCantSlab.Metadata["BaseGrid"] = cantSlabLayout.Base_Grid;
                                placedCantSlab.Metadata["TypeID"] = cantSlabLayout.Type_ID;
                                placedCantSlab.Metadata["Direction"] = cantSlabLayout.Direction;
                                placedCantSlab.Metadata["Length"] = cantSlabLayout.Length.ToString("F2");
                                // Area here comes from AreaMassProperties over the whole solid, so
                                // it is the total surface area, whereas GenerateSingleSlab halves
                                // that value; "0" is stored when the computation fails.
                                var cantAreaProps = Rhino.Geometry.AreaMassProperties.Compute(cantSlabBrep);
                                placedCantSlab.Metadata["Area"] = cantAreaProps?.Area.ToString("F2") ?? "0";
                                allMembers.Add(placedCantSlab);
                                cantileverSlabCount++;
                                cantSlabProcessedIndex++;
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during cantilever slab generation.\nPlease check the debug log for details.\nLocation: {cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}", $"UnexpectedError in CantileverSlab generation at {cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                if (data.Layout_Brace != null)
                {
                int braceProcessedIndex = 0;
                    foreach (var braceLayout in data.Layout_Brace)
                    {
                        if (braceLayout.Is_Void)
                        {
                            continue;
                        }
                        try
                        {
                            var braceCatalog = data.FindCatalog(braceLayout.Type_ID, "Brace");
                            // Brace rows with a missing catalog, a catalog of another kind or an
                            // unsupported Type get only a warning and are skipped; none of them
                            // raises an error.
                            if (braceCatalog == null)
                            {
                                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, $"Catalog not found: {braceLayout.Type_ID}");
                                continue;
                            }
                            if (!(braceCatalog is Data.BraceCatalog braceTypeCatalog))
                            {
                                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, $"Catalog not found: {braceLayout.Type_ID}");
                                continue;
                            }

                            // IsSupported, IsSingle and IsDouble come from LayoutBraceHelper; the
                            // warning text lists the Type values it accepts.
                            if (!Core.LayoutBraceHelper.IsSupported(braceLayout.Type))
                            {
                                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, $"Invalid Type: {braceLayout.Type}. Must be 'Single' or 'Double' (also accepts 'X'/'Cross' as Double aliases, case-insensitive).");
                                continue;
                            }

                            // Neither grid lookup is wrapped, so a bad grid reference reaches the
                            // general catch as an unexpected error.
                            var braceStartPt = gridSystem.GetIntersection(braceLayout.Start_Grid);
                            var braceEndPt = gridSystem.GetIntersection(braceLayout.End_Grid);
                            
                            double towerBaseZ = heightCalc.GetTopOfBeamLevel(braceLayout.Floor) * conversionFactor;

                            // A LayoutColumn carrying only the floor and start grid with zero
                            // offsets lets the brace reuse CalculateColumnHeight, so a brace spans
                            // the same height as a plain column on that floor.
                            var colLayoutForBrace = new Data.LayoutColumn
                            {
                                Floor = braceLayout.Floor,
                                Grid_Intersection = braceLayout.Start_Grid,
                                Offset_Base = 0,
                                Offset_Top = 0
                            };
                            double towerHeight = heightCalc.CalculateColumnHeight(colLayoutForBrace) * conversionFactor;

                            // The start sits at the floor's top-of-beam level and the end at that
                            // level plus the storey height, each with its own offsets: a 3000
                            // storey with zero offsets gives a diagonal rising 3000 from the start
                            // grid to the end grid.
                            var braceStartPtConverted = new Rhino.Geometry.Point3d(
                                braceStartPt.X * conversionFactor + braceLayout.Offset_Start_X * conversionFactor,
                                braceStartPt.Y * conversionFactor + braceLayout.Offset_Start_Y * conversionFactor,
                                towerBaseZ + braceLayout.Offset_Start_Z * conversionFactor);

                            var braceEndPtConverted = new Rhino.Geometry.Point3d(
                                braceEndPt.X * conversionFactor + braceLayout.Offset_End_X * conversionFactor,
                                braceEndPt.Y * conversionFactor + braceLayout.Offset_End_Y * conversionFactor,
                                towerBaseZ + towerHeight + braceLayout.Offset_End_Z * conversionFactor);

                            if (Core.LayoutBraceHelper.IsSingle(braceLayout.Type))
                            {
                                // Single brace: one diagonal from the start grid at the floor
                                // level to the end grid at the top of the storey.
                                var fromStart = Core.MB_GeometryFactory.CreateBraceFromCatalogV2(
                                    braceStartPtConverted,
                                    braceEndPtConverted,
                                    braceTypeCatalog, conversionFactor);

                                Rhino.Geometry.Brep topBraceBrep = (fromStart != null && fromStart.Count > 0) ? fromStart[0] : null;
                                if (topBraceBrep != null)
                                {
                                    ApplyHighlightColor(topBraceBrep, "Brace", braceProcessedIndex, GetDefaultColor("Brace"));
                                    braces.Add(topBraceBrep);

                                    string braceHash = Core.MB_HashCalculator.ComputeHash($"{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_{braceLayout.Type_ID}_{braceLayout.Type}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { braceLayout.Start_Grid, braceLayout.End_Grid })}");
                                    var placedBrace = new Core.MB_ModelManager.PlacedMember
                                    {
                                        UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_1",
                                        Category = "Brace",
                                        Floor = braceLayout.Floor,
                                        TypeID = braceLayout.Type_ID,
                                        Geometry = topBraceBrep,
                                        Hash = braceHash
                                    };
                                    placedBrace.Metadata["Type"] = braceLayout.Type;
                                    placedBrace.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                    placedBrace.Metadata["EndGrid"] = braceLayout.End_Grid;
                                    placedBrace.Metadata["TypeID"] = braceLayout.Type_ID;
                                    placedBrace.Metadata["Length"] = braceStartPtConverted.DistanceTo(braceEndPtConverted).ToString("F2");
                                    allMembers.Add(placedBrace);
                                    braceCount++;
                                    braceProcessedIndex++;
                                }
                            }
                            else if (Core.LayoutBraceHelper.IsDouble(braceLayout.Type))
                            {
                                // Double brace: 2 crossing diagonals.
                                // brace1: from start grid (bottom) to end grid (top)
                                // brace2: from end grid (bottom) to start grid (top)
                                var from1Start = Core.MB_GeometryFactory.CreateBraceFromCatalogV2(
                                    braceStartPtConverted,
                                    braceEndPtConverted,
                                    braceTypeCatalog, conversionFactor);

                                // The second diagonal swaps the grids but keeps the offset roles:
                                // its bottom end at End_Grid uses the Start offsets and its top
                                // end at Start_Grid uses the End offsets.
                                var from1EndReverse = new Rhino.Geometry.Point3d(
                                    braceEndPt.X * conversionFactor + braceLayout.Offset_Start_X * conversionFactor,
                                    braceEndPt.Y * conversionFactor + braceLayout.Offset_Start_Y * conversionFactor,
                                    towerBaseZ + braceLayout.Offset_Start_Z * conversionFactor);

                                var from1StartReverse = new Rhino.Geometry.Point3d(
                                    braceStartPt.X * conversionFactor + braceLayout.Offset_End_X * conversionFactor,
                                    braceStartPt.Y * conversionFactor + braceLayout.Offset_End_Y * conversionFactor,
                                    towerBaseZ + towerHeight + braceLayout.Offset_End_Z * conversionFactor);

                                var from1Reverse = Core.MB_GeometryFactory.CreateBraceFromCatalogV2(
                                    from1EndReverse,
                                    from1StartReverse,
                                    braceTypeCatalog, conversionFactor);

                                Rhino.Geometry.Brep topBraceBrep1 = (from1Start != null && from1Start.Count > 0) ? from1Start[0] : null;
                                Rhino.Geometry.Brep topBraceBrep2 = (from1Reverse != null && from1Reverse.Count > 0) ? from1Reverse[0] : null;

                                // Both diagonals must build; if either fails, neither is added and
                                // the row places nothing.
                                if (topBraceBrep1 != null && topBraceBrep2 != null)
                                {
                                    ApplyHighlightColor(topBraceBrep1, "Brace", braceProcessedIndex, GetDefaultColor("Brace"));
                                    ApplyHighlightColor(topBraceBrep2, "Brace", braceProcessedIndex + 1, GetDefaultColor("Brace"));
                                    braces.Add(topBraceBrep1);
                                    braces.Add(topBraceBrep2);

                                    // Both diagonals share this hash and differ only by the _1 and
                                    // _2 UUID suffixes and the Index metadata.
                                    string braceHash1 = Core.MB_HashCalculator.ComputeHash($"{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_{braceLayout.Type_ID}_{braceLayout.Type}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { braceLayout.Start_Grid, braceLayout.End_Grid })}");
                                    var placedBrace1 = new Core.MB_ModelManager.PlacedMember
                                    {
                                        UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_1",
                                        Category = "Brace",
                                        Floor = braceLayout.Floor,
                                        TypeID = braceLayout.Type_ID,
                                        Geometry = topBraceBrep1,
                                        Hash = braceHash1
                                    };
                                    placedBrace1.Metadata["Type"] = braceLayout.Type;
                                    placedBrace1.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                    placedBrace1.Metadata["EndGrid"] = braceLayout.End_Grid;
                                    placedBrace1.Metadata["TypeID"] = braceLayout.Type_ID;
                                    // Length is the first diagonal's length and is stored on both
                                    // entries.
                                    placedBrace1.Metadata["Length"] = braceStartPtConverted.DistanceTo(braceEndPtConverted).ToString("F2");
                                    placedBrace1.Metadata["Index"] = "1";
                                    allMembers.Add(placedBrace1);

                                    var placedBrace2 = new Core.MB_ModelManager.PlacedMember
                                    {
                                        UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_2",
                                        Category = "Brace",
                                        Floor = braceLayout.Floor,
                                        TypeID = braceLayout.Type_ID,
                                        Geometry = topBraceBrep2,
                                        Hash = braceHash1
                                    };
                                    placedBrace2.Metadata["Type"] = braceLayout.Type;
                                    placedBrace2.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                    placedBrace2.Metadata["EndGrid"] = braceLayout.End_Grid;
                                    placedBrace2.Metadata["TypeID"] = braceLayout.Type_ID;
                                    placedBrace2.Metadata["Length"] = braceStartPtConverted.DistanceTo(braceEndPtConverted).ToString("F2");
                                    placedBrace2.Metadata["Index"] = "2";
                                    allMembers.Add(placedBrace2);
                                    braceCount += 2;
                                    braceProcessedIndex += 2;
                                }
                            }
                        }
                        catch (Exceptions.MBGeometryException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during brace generation.\nPlease check the debug log for details.\nLocation: {braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}", $"UnexpectedError in Brace generation at {braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }
                int postCount = 0;
                if (data.Layout_Post != null)
                {
                    // Posts have no free-plan cap; postCount counts placed posts and serves as
                    // their highlight index.
                    foreach (var postLayout in data.Layout_Post)
                    {
                        if (postLayout.Is_Void)
                        {
                            continue;
                        }
                        try
                        {
                            var postCatalogInfo = data.FindCatalog(postLayout.Type_ID, "Post");
                            // Here a missing or mismatched catalog raises an MBDataException
                            // reported as an error, while the prepass skipped such rows without a
                            // message.
                            if (postCatalogInfo == null)
                            {
                                string errorMsg = $"Post catalog not found: {postLayout.Type_ID}\n" +
                                                 $"Floor: {postLayout.Floor}, Grid: {postLayout.Grid_Intersection}";
                                string internalMsg = $"PostCatalogNotFound: {postLayout.Type_ID}";
                                throw new Exceptions.MBDataException(errorMsg, internalMsg, null, null, null, Name);
                            }
                            if (!(postCatalogInfo is Data.PostCatalog postTypeCatalog))
                            {
                                string errorMsg = $"Post catalog not found: {postLayout.Type_ID}\n" +
                                                 $"Floor: {postLayout.Floor}, Grid: {postLayout.Grid_Intersection}";
                                string internalMsg = $"PostCatalogNotFound: {postLayout.Type_ID}";
                                throw new Exceptions.MBDataException(errorMsg, internalMsg, null, null, null, Name);
                            }
                            // Posts start at the top-of-beam level of their own floor like
                            // columns, with Position_X and Position_Y as plan offsets.
                            double baseZ = heightCalc.GetTopOfBeamLevel(postLayout.Floor) * conversionFactor;
                            var intersection = gridSystem.GetIntersection(postLayout.Grid_Intersection);
                            var posX = (intersection.X * conversionFactor) + (postLayout.Position_X * conversionFactor);
                            var posY = (intersection.Y * conversionFactor) + (postLayout.Position_Y * conversionFactor);
                            var posZ = baseZ + (postLayout.Offset_Base * conversionFactor);
                            var point = new Rhino.Geometry.Point3d(posX, posY, posZ);
                            // Height uses a LayoutColumn with the post's floor and offsets but no
                            // grid, so CalculateColumnHeight works from the floor and offsets
                            // alone.
                            var colLayoutForPostHeight = new Data.LayoutColumn
                            {
                                Floor = postLayout.Floor,
                                Offset_Base = postLayout.Offset_Base,
                                Offset_Top = postLayout.Offset_Top
                            };
                            double postHeight = heightCalc.CalculateColumnHeight(colLayoutForPostHeight) * conversionFactor;
                            var postBreps = Core.MB_GeometryFactory.CreatePostFromCatalogV2(point, postTypeCatalog, postHeight, postLayout.Rotation, conversionFactor);
                            if (postBreps != null && postBreps.Count > 0)
                            {
                                foreach (var postBrep in postBreps)
                                {
                                    if (postBrep != null)
                                    {
                                        ApplyHighlightColor(postBrep, "Post", postCount, GetDefaultColor("Post"));
                                        posts.Add(postBrep);
                                    }
                                }
                                // Hash covers grid, type and plan position plus the grid node's
                                // signature.
                                string postHash = Core.MB_HashCalculator.ComputeHash($"{postLayout.Floor}_{postLayout.Grid_Intersection}_{postLayout.Type_ID}_{postLayout.Position_X}_{postLayout.Position_Y}{Core.MB_GridSystem.NodeOffsetHashSig(data, new[] { postLayout.Grid_Intersection })}");
                                var placedPost = new Core.MB_ModelManager.PlacedMember
                                {
                                    UUID = $"POST_{postLayout.Floor}_{postLayout.Grid_Intersection}",
                                    Category = "Post",
                                    Floor = postLayout.Floor,
                                    TypeID = postLayout.Type_ID,
                                    Geometry = postBreps[0],
                                    Hash = postHash
                                };
                                placedPost.Metadata["GridIntersection"] = postLayout.Grid_Intersection;
                                placedPost.Metadata["TypeID"] = postLayout.Type_ID;
                                // The post height is stored under the key Length.
                                placedPost.Metadata["Length"] = postHeight.ToString("F2");
                                placedPost.Metadata["Position_X"] = postLayout.Position_X.ToString("F2");
                                placedPost.Metadata["Position_Y"] = postLayout.Position_Y.ToString("F2");
                                allMembers.Add(placedPost);
                                postCount++;
                            }

                        }
                        catch (Exceptions.MBGridException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBDataException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exceptions.MBException ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var mbEx = new Exceptions.MBException($"An unexpected error occurred during post generation.\nPlease check the debug log for details.\nLocation: {postLayout.Floor}_{postLayout.Grid_Intersection}", $"UnexpectedError in Post generation at {postLayout.Floor}_{postLayout.Grid_Intersection}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        }
                    }
                }

                int tertiaryBeamCount = 0;
                // Tertiary beams need Layout_SecondaryBeam to find their parent strip; without it
                // the whole pass is skipped.
                if (data.Layout_TertiaryBeam != null && data.Layout_SecondaryBeam != null)
                {
                    // Parents indexed by Instance_ID; when several rows share one ID, GroupBy
                    // keeps the first in table order.
                    var spanParentMap = data.Layout_SecondaryBeam
                        .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                        .GroupBy(sb => sb.Instance_ID)
                        .ToDictionary(g => g.Key, g => g.First());

                    foreach (var tb in data.Layout_TertiaryBeam)
                    {
                        if (tb.Is_Void)
                            continue;
                        try
                        {
                            Data.LayoutSecondaryBeam parentBeam = null;
                            // A Parent_Instance_ID match wins; otherwise the first secondary beam
                            // with the same floor, area code and direction is used, ignoring case.
                            // With neither, a warning is added and the row is skipped.
                            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID)
                                && spanParentMap.TryGetValue(tb.Parent_Instance_ID, out var directParent))
                            {
                                parentBeam = directParent;
                            }
                            else
                            {
                                parentBeam = data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                                    string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                            }
                            if (parentBeam == null)
                            {
                                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                    $"TertiaryBeam parent not resolved (Floor={tb.Floor}, Area={tb.Parent_Area_Code}, Span_Index={tb.Parent_Span_Index})");
                                continue;
                            }
                            var parentArea = gridSystem.ParseAreaCode(parentBeam.Area_Code);
                            // Parent_Span_Index is 1-based and values below 1 are read as 1; a
                            // parent Division below 1 is also read as 1.
                            int targetSpanIndex = Math.Max(1, tb.Parent_Span_Index);
                            int parentDiv = Math.Max(1, parentBeam.Division);

                            // Extent of the parent span strip (unconverted units).
                            double stripXMin, stripXMax, stripYMin, stripYMax;
                            // The parent area is cut into Division+1 equal strips across its
                            // direction, and any direction other than X is handled as Y. Area Y 0
                            // to 6000 with Division 2 gives strips of 2000, so span index 2 covers
                            // Y 2000 to 4000 over the full X range; an index past the last strip
                            // gives a strip beyond the area.
                            if (parentBeam.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {
                                double yMin = parentArea.Y.Min;
                                double stripWidth = (parentArea.Y.Max - yMin) / (parentDiv + 1);
                                stripYMin = yMin + (targetSpanIndex - 1) * stripWidth;
                                stripYMax = yMin + targetSpanIndex * stripWidth;
                                stripXMin = parentArea.X.Min;
                                stripXMax = parentArea.X.Max;
                            }
                            else
                            {
                                double xMin = parentArea.X.Min;
                                double stripWidth = (parentArea.X.Max - xMin) / (parentDiv + 1);
                                stripXMin = xMin + (targetSpanIndex - 1) * stripWidth;
                                stripXMax = xMin + targetSpanIndex * stripWidth;
                                stripYMin = parentArea.Y.Min;
                                stripYMax = parentArea.Y.Max;
                            }

                            // NodeOffset: resolve the parent beam's span strip as a
                            // sub-quad of its own area quad.
                            var tStripQuad = new Core.MB_GridGeometry.GridQuad();
                            // The strip follows the parent's area quad only when that area touches
                            // an offset node and its quad can be built.
                            bool tStripOnQuad = gridSystem.AreaTouchesNodeOffset(parentBeam.Area_Code)
                                                && gridSystem.TryGetAreaQuad(parentBeam.Area_Code, out tStripQuad);
                            if (tStripOnQuad)
                            {
                                // SubQuadV and SubQuadU take the division count and a 0-based
                                // lane, hence targetSpanIndex - 1.
                                tStripQuad = parentBeam.Direction.Equals("X", StringComparison.OrdinalIgnoreCase)
                                    ? tStripQuad.SubQuadV(parentDiv, targetSpanIndex - 1)
                                    : tStripQuad.SubQuadU(parentDiv, targetSpanIndex - 1);
                            }

                            // Tertiary beams take the top-of-beam level of their own floor.
                            double childTopLevel = heightCalc.GetTopOfBeamLevel(tb.Floor) * conversionFactor;
                            var childSpans = tb.Spans ?? new System.Collections.Generic.List<Data.SpanEntry>();
                            int childDiv = Math.Max(1, tb.Division);

                            var childLinePairs = new System.Collections.Generic.List<Rhino.Geometry.Point3d[]>();
                            if (tStripOnQuad)
                            {
                                var tStripQuadConv = tStripQuad.Scaled(conversionFactor);
                                if (tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Children run along X (common t parameter).
                                    foreach (var y in Core.MB_GridGeometry.DivisionPositionsByStep(stripYMin, stripYMax, childDiv))
                                    {
                                        // Positions are in the strip's unscaled range, so the
                                        // fraction is computed there and then applied to the
                                        // scaled quad, keeping each line at the same fraction even
                                        // when the quad is skewed.
                                        double tParam = stripYMax > stripYMin ? (y - stripYMin) / (stripYMax - stripYMin) : 0.0;
                                        var (q0, q1) = tStripQuadConv.SpanLineAtV(tParam);
                                        childLinePairs.Add(new Rhino.Geometry.Point3d[] {
                                            new Rhino.Geometry.Point3d(q0.Item1, q0.Item2, 0),
                                            new Rhino.Geometry.Point3d(q1.Item1, q1.Item2, 0) });
                                    }
                                }
                                else
                                {
                                    // Children run along Y (common s parameter).
                                    foreach (var x in Core.MB_GridGeometry.DivisionPositionsByStep(stripXMin, stripXMax, childDiv))
                                    {
                                        double sParam = stripXMax > stripXMin ? (x - stripXMin) / (stripXMax - stripXMin) : 0.0;
                                        var (q0, q1) = tStripQuadConv.SpanLineAtU(sParam);
                                        childLinePairs.Add(new Rhino.Geometry.Point3d[] {
                                            new Rhino.Geometry.Point3d(q0.Item1, q0.Item2, 0),
                                            new Rhino.Geometry.Point3d(q1.Item1, q1.Item2, 0) });
                                    }
                                }
                            }
                            else if (tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var y in Core.MB_GridGeometry.DivisionPositionsByStep(stripYMin, stripYMax, childDiv))
                                {
                                    // On the rectangle path each position is scaled directly and
                                    // the line spans the full strip.
                                    double yConv = y * conversionFactor;
                                    childLinePairs.Add(new Rhino.Geometry.Point3d[] {
                                        new Rhino.Geometry.Point3d(stripXMin * conversionFactor, yConv, 0),
                                        new Rhino.Geometry.Point3d(stripXMax * conversionFactor, yConv, 0) });
                                }
                            }
                            else
                            {
                                foreach (var x in Core.MB_GridGeometry.DivisionPositionsByStep(stripXMin, stripXMax, childDiv))
                                {
                                    double xConv = x * conversionFactor;
                                    childLinePairs.Add(new Rhino.Geometry.Point3d[] {
                                        new Rhino.Geometry.Point3d(xConv, stripYMin * conversionFactor, 0),
                                        new Rhino.Geometry.Point3d(xConv, stripYMax * conversionFactor, 0) });
                                }
                            }

                            int childIdx = 0;
                            foreach (var cp in childLinePairs)
                            {
                                // Child spans are picked by line order, with the same last-entry
                                // fallback as secondary beams.
                                var childSpan = childIdx < childSpans.Count ? childSpans[childIdx]
                                                : childSpans.Count > 0 ? childSpans[childSpans.Count - 1]
                                                : null;
                                string childTypeID = childSpan?.Type_ID?.Trim() ?? "";
                                double cBaseZ = childTopLevel + (childSpan?.Offset_Start_Z ?? 0.0) * conversionFactor;
                                double cEndZ = childTopLevel + (childSpan?.Offset_End_Z ?? 0.0) * conversionFactor;
                                double cRotation = childSpan?.Rotation ?? 0.0;
                                string cJust = childSpan?.Justification ?? "Top";
                                // The lookup uses category "TertiaryBeam" and requires a
                                // SecondaryBeamCatalog; otherwise a warning is added, the line is
                                // skipped and childIdx still advances, so the next line keeps its
                                // own span entry.
                                var childCatalog = data.FindCatalog(childTypeID, "TertiaryBeam") as Data.SecondaryBeamCatalog;
                                if (childCatalog == null)
                                {
                                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                        $"TertiaryBeam Type_ID '{childTypeID}' not found in Catalog_SecondaryBeam (Floor={tb.Floor})");
                                    childIdx++;
                                    continue;
                                }

                                double cOffsetStart = cBaseZ + Core.JustificationHelper.GetFloorLevelOffset(
                                    cJust, Core.JustificationHelper.GetSectionDepth(childCatalog), conversionFactor);
                                double cOffsetEnd = cEndZ + Core.JustificationHelper.GetFloorLevelOffset(
                                    cJust, Core.JustificationHelper.GetSectionDepth(childCatalog), conversionFactor);

                                var childBreps = Core.MB_GeometryFactory.CreateSecondaryBeamFromCatalogV2(
                                    cp[0], cp[1], childCatalog,
                                    cOffsetStart, cOffsetEnd,
                                    conversionFactor, cRotation, 0, 0);
                                if (childBreps != null)
                                {
                                    foreach (var cb in childBreps)
                                    {
                                        if (cb != null)
                                        {
                                            // Colour and highlight category are those of secondary
                                            // beams. tertiaryBeamCount counts lines whose factory
                                            // call returned a list, not Breps, and no PlacedMember
                                            // is added for tertiary beams.
                                            ApplyHighlightColor(cb, "SecondaryBeam", tertiaryBeamCount, GetDefaultColor("SecondaryBeam"));
                                            tertiaryBeams.Add(cb);
                                        }
                                    }
                                    tertiaryBeamCount++;
                                }
                                childIdx++;
                            }
                            // Slabs between the tertiary beams inside the parent span strip.
                            try
                            {
                                // Slabs between tertiary beams have their own try, so a slab
                                // failure becomes a warning and leaves the beams already built in
                                // place.
                                var allChildSpans = tb.GetSpansWithTrailing().ToList();
                                bool hasAnyChildSlab = allChildSpans.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID));
                                if (hasAnyChildSlab)
                                {
                                    // childDiv beams make childDiv+1 slab lanes, and a lane is
                                    // built only when its span entry has a Slab_Type_ID.
                                    int childSlabCount = childDiv + 1;
                                    for (int slabIdx = 0; slabIdx < allChildSpans.Count && slabIdx < childSlabCount; slabIdx++)
                                    {
                                        var s = allChildSpans[slabIdx];
                                        var slabTypeID = s.Slab_Type_ID?.Trim() ?? "";
                                        if (string.IsNullOrWhiteSpace(slabTypeID))
                                            continue;

                                        var childSlabCatalog = data.FindCatalog(slabTypeID, "Slab") as Data.SlabCatalog;
                                        if (childSlabCatalog == null)
                                        {
                                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                                $"TertiarySlab Type_ID '{slabTypeID}' not found in Catalog_Slab");
                                            continue;
                                        }

                                        double childSlabXMin, childSlabXMax, childSlabYMin, childSlabYMax;
                                        if (tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The strip is split into equal lanes: a 2000 deep
                                            // strip with childDiv 1 gives two 1000 lanes, lane 0
                                            // covering stripYMin to stripYMin + 1000.
                                            double spacing = (stripYMax - stripYMin) / childSlabCount;
                                            childSlabXMin = stripXMin;
                                            childSlabXMax = stripXMax;
                                            childSlabYMin = stripYMin + slabIdx * spacing;
                                            childSlabYMax = stripYMin + (slabIdx + 1) * spacing;
                                        }
                                        else
                                        {
                                            double spacing = (stripXMax - stripXMin) / childSlabCount;
                                            childSlabXMin = stripXMin + slabIdx * spacing;
                                            childSlabXMax = stripXMin + (slabIdx + 1) * spacing;
                                            childSlabYMin = stripYMin;
                                            childSlabYMax = stripYMax;
                                        }

                                        var childSlabRect = new Rhino.Geometry.Rectangle3d(
                                            Rhino.Geometry.Plane.WorldXY,
                                            new Rhino.Geometry.Interval(childSlabXMin * conversionFactor, childSlabXMax * conversionFactor),
                                            new Rhino.Geometry.Interval(childSlabYMin * conversionFactor, childSlabYMax * conversionFactor));

                                        // On a NodeOffset strip the slab lane is a sub-quad of the strip quad.
                                        Rhino.Geometry.Point3d[] childSlabCorners = null;
                                        // On a quad strip the lane corners take precedence over
                                        // the rectangle inside GenerateSingleSlab.
                                        if (tStripOnQuad)
                                        {
                                            Core.MB_GridGeometry.GridQuad childSlabSub =
                                                tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase)
                                                ? tStripQuad.SubQuadV(childDiv, slabIdx)
                                                : tStripQuad.SubQuadU(childDiv, slabIdx);
                                            childSlabCorners = QuadCornerArray(childSlabSub.Scaled(conversionFactor));
                                        }

                                        // A LayoutSecondaryBeam built here carries floor, parent
                                        // area, child direction, division and spans into
                                        // GenerateSingleSlab. The "_T" tag with the parent span
                                        // number keeps these slabs' UUID and hash apart from the
                                        // parent's own lane slabs with the same index.
                                        GenerateSingleSlab(
                                            new Data.LayoutSecondaryBeam
                                            {
                                                Floor = tb.Floor,
                                                Area_Code = parentBeam.Area_Code,
                                                Direction = tb.Direction,
                                                Division = childDiv,
                                                Spans = childSpans
                                            },
                                            slabTypeID, s.Offset_Slab_Z, slabIdx,
                                            data, gridSystem, heightCalc, conversionFactor,
                                            subArea: childSlabRect, quadCorners: childSlabCorners,
                                            ref slabs, ref slabCount, ref allMembers, $"_T{targetSpanIndex}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                    $"TertiarySlab generation failed (Floor={tb.Floor}): {ex.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                $"TertiaryBeam generation failed (Floor={tb.Floor}): {ex.Message}");
                        }
                    }
                }

                // ===== Foundations =====
                int foundParam = 0, foundStrip = 0, foundMat = 0;
                // foundParam, foundStrip and foundMat count placed isolated, strip and mat
                // footings and serve as their highlight indices; pileCount counts single piles.
                // The foundation and pile passes add no PlacedMember, so Sync and the Total line
                // leave them out.
                int pileCount = 0;

                // --- Isolated foundation ---
                if (data.Layout_IsolatedFoundation != null)
                {
                    foreach (var foundLayout in data.Layout_IsolatedFoundation)
                    {
                        if (foundLayout.Is_Void) continue;
                        try
                        {
                            var isoCatalog = data.FindCatalog(foundLayout.Type_ID, "IsolatedFoundation")
                                as Data.IsolatedFoundationCatalog;
                            // A missing catalog or a non-positive size skips the row without a
                            // message; thrown errors become warnings.
                            if (isoCatalog == null) continue;

                            var gridPt = gridSystem.GetIntersection(foundLayout.Grid_Intersection);
                            double topZ = heightCalc.GetTopOfBeamLevel(foundLayout.Floor) * conversionFactor
                                          + foundLayout.Offset_Top * conversionFactor;
                            double wxx = isoCatalog.Width_X * conversionFactor;
                            double wyy = isoCatalog.Width_Y * conversionFactor;
                            double dz = isoCatalog.Depth * conversionFactor;
                            if (wxx <= 0 || wyy <= 0 || dz <= 0) continue;

                            // The box is centred half its depth below topZ, so its top face lies
                            // at topZ: a 1000 deep footing spans topZ - 1000 to topZ.
                            var foundBreps = CreateAxisAlignedBox(
                                new Rhino.Geometry.Point3d(
                                    gridPt.X * conversionFactor + foundLayout.Offset_X * conversionFactor,
                                    gridPt.Y * conversionFactor + foundLayout.Offset_Y * conversionFactor,
                                    topZ - dz / 2.0),
                                wxx, wyy, dz);
                            if (foundBreps != null)
                            {
                                ApplyHighlightColor(foundBreps, "Foundation", foundParam, GetDefaultColor("Foundation"));
                                foundations.Add(foundBreps);
                                foundParam++;
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                $"IsolatedFoundation generation failed (Floor={foundLayout.Floor}, Grid={foundLayout.Grid_Intersection}): {ex.Message}");
                        }
                    }
                }

                // --- Strip foundation ---
                if (data.Layout_StripFoundation != null)
                {
                    foreach (var foundLayout in data.Layout_StripFoundation)
                    {
                        if (foundLayout.Is_Void) continue;
                        try
                        {
                            var stripCatalog = data.FindCatalog(foundLayout.Type_ID, "StripFoundation")
                                as Data.StripFoundationCatalog;
                            if (stripCatalog == null) continue;

                            // Grid points stay unscaled while the end offsets are applied along
                            // the unit direction, so Offset_Start and Offset_End are in data
                            // units; the centre and length are scaled afterwards.
                            var startPt = gridSystem.GetIntersection(foundLayout.Start_Grid);
                            var endPt = gridSystem.GetIntersection(foundLayout.End_Grid);
                            double topZ = heightCalc.GetTopOfBeamLevel(foundLayout.Floor) * conversionFactor
                                          + foundLayout.Offset_Top * conversionFactor;

                            var dir = endPt - startPt;
                            double fullLen = dir.Length;
                            // Coincident grid points skip the row before Unitize.
                            if (fullLen < 1e-6) continue;
                            dir.Unitize();

                            startPt += dir * foundLayout.Offset_Start;
                            endPt -= dir * foundLayout.Offset_End;

                            var dirUpd = endPt - startPt;
                            double len = dirUpd.Length;
                            // Offsets that leave less than 1e-6 skip the row: a 6000 run with
                            // Offset_Start 3000 and Offset_End 3000 leaves 0.
                            if (len < 1e-6) continue;

                            var mid = (startPt + endPt) * 0.5;
                            // Rotation follows the grid direction, and the box's long axis follows
                            // it.
                            double angle = Math.Atan2(dir.Y, dir.X);
                            double width = stripCatalog.Footing_Width * conversionFactor;
                            // The total height stacks footing depth and stem height, and the box
                            // hangs below topZ like the isolated footing.
                            double totalH = (stripCatalog.Footing_Depth + stripCatalog.Stem_Height) * conversionFactor;
                            if (width <= 0 || totalH <= 0) continue;

                            var breps = CreateRotatedBox(
                                new Rhino.Geometry.Point3d(
                                    mid.X * conversionFactor,
                                    mid.Y * conversionFactor,
                                    topZ - totalH / 2.0),
                                len * conversionFactor, width, totalH, angle);
                            if (breps != null)
                            {
                                ApplyHighlightColor(breps, "Foundation", foundStrip, GetDefaultColor("Foundation"));
                                foundations.Add(breps);
                                foundStrip++;
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                $"StripFoundation generation failed (Floor={foundLayout.Floor}): {ex.Message}");
                        }
                    }
                }

                // --- Mat foundation (Slab_Thickness) ---
                if (data.Layout_MatFoundation != null)
                {
                    foreach (var foundLayout in data.Layout_MatFoundation)
                    {
                        if (foundLayout.Is_Void) continue;
                        try
                        {
                            var matCatalog = data.FindCatalog(foundLayout.Type_ID, "MatFoundation")
                                as Data.MatFoundationCatalog;
                            if (matCatalog == null) continue;

                            var area = gridSystem.ParseAreaCode(foundLayout.Area_Code);
                            double topZ = heightCalc.GetTopOfBeamLevel(foundLayout.Floor) * conversionFactor
                                          + foundLayout.Offset_Z * conversionFactor;
                            double thk = matCatalog.Slab_Thickness * conversionFactor;
                            if (thk <= 0) continue;

                            Rhino.Geometry.Brep matBrep;
                            var matQuad = new Core.MB_GridGeometry.GridQuad();
                            // A mat on an area touching an offset node follows the area quad;
                            // otherwise it is an axis-aligned box over the parsed area.
                            if (gridSystem.AreaTouchesNodeOffset(foundLayout.Area_Code)
                                && gridSystem.TryGetAreaQuad(foundLayout.Area_Code, out matQuad))
                            {
                                // NodeOffset mat: slab on the area quad.
                                matBrep = Core.MB_GeometryFactory.CreateSlab(
                                    QuadCornerArray(matQuad.Scaled(conversionFactor)).ToList(), thk, topZ);
                            }
                            else
                            {
                            // Box aligned to the rectangular area, extending down from the top level.
                            var bbox = area.BoundingBox;
                            // Width and depth are the scaled extents of the parsed area; the box
                            // is centred on the area and thk/2 below topZ, so its top sits at
                            // topZ.
                            double boxW = (bbox.Max.X - bbox.Min.X) * conversionFactor;
                            double boxD = (bbox.Max.Y - bbox.Min.Y) * conversionFactor;
                            if (boxW <= 0 || boxD <= 0) continue;

                            matBrep = CreateAxisAlignedBox(
                                new Rhino.Geometry.Point3d(
                                    ((bbox.Min.X + bbox.Max.X) * 0.5) * conversionFactor,
                                    ((bbox.Min.Y + bbox.Max.Y) * 0.5) * conversionFactor,
                                    topZ - thk / 2.0),
                                boxW, boxD, thk);
                            }
                            if (matBrep != null)
                            {
                                ApplyHighlightColor(matBrep, "Foundation", foundMat, GetDefaultColor("Foundation"));
                                foundations.Add(matBrep);
                                foundMat++;
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                $"MatFoundation generation failed (Floor={foundLayout.Floor}, Area={foundLayout.Area_Code}): {ex.Message}");
                        }
                    }
                }

                // --- Piles (cylinders in the pile-group arrangement) ---
                if (data.Layout_Pile != null)
                {
                    foreach (var pileLayout in data.Layout_Pile)
                    {
                        if (pileLayout.Is_Void) continue;
                        try
                        {
                            var pileCatalog = data.FindCatalog(pileLayout.Type_ID, "Pile")
                                as Data.PileCatalog;
                            if (pileCatalog == null) continue;

                            var intersection = gridSystem.GetIntersection(pileLayout.Grid_Intersection);
                            double topZ = heightCalc.GetTopOfBeamLevel(pileLayout.Floor) * conversionFactor
                                          + pileLayout.Offset_Top * conversionFactor;
                            double diameter = pileCatalog.Diameter * conversionFactor;
                            double length = pileCatalog.Length * conversionFactor;
                            if (diameter <= 0 || length <= 0) continue;

                            // Arrangement offsets
                            var arrangementOffsets = GetPileArrangementOffsets(
                                pileLayout.Arrangement,
                                pileLayout.Pile_Cap_Width_X * conversionFactor,
                                pileLayout.Pile_Cap_Width_Y * conversionFactor);
                            // Offsets are derived from the scaled cap widths; a null or empty list
                            // skips the row.
                            if (arrangementOffsets == null || arrangementOffsets.Count == 0) continue;

                            // Pile positions are the scaled grid point plus each arrangement
                            // offset.
                            double baseX = intersection.X * conversionFactor;
                            double baseY = intersection.Y * conversionFactor;

                            foreach (var offset in arrangementOffsets)
                            {
                                // Each pile runs straight down from topZ by the scaled catalog
                                // Length.
                                var topPt = new Rhino.Geometry.Point3d(
                                    baseX + offset.X, baseY + offset.Y, topZ);
                                var btmPt = new Rhino.Geometry.Point3d(
                                    baseX + offset.X, baseY + offset.Y, topZ - length);

                                var cylBrep = CreateCylinderBrep(topPt, btmPt, diameter / 2.0);
                                if (cylBrep != null)
                                {
                                    ApplyHighlightColor(cylBrep, "Pile", pileCount, GetDefaultColor("Pile"));
                                    piles.Add(cylBrep);
                                    // pileCount counts single piles, so a "4P" group adds 4.
                                    pileCount++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                                $"Pile generation failed (Floor={pileLayout.Floor}, Grid={pileLayout.Grid_Intersection}): {ex.Message}");
                        }
                    }
                }

                // License limit notices
                if (!DalviZo.Licensing.LicenseManager.IsPro)
                {
                    // A category gets its warning only when its loop hit the cap and its non-void
                    // row count exceeds 50.
                    if (hasMoreColumns && columnTotalCount > 50)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing {50} of {columnTotalCount} columns. " +
                            $"Your data is safe. Upgrade to Pro for unlimited processing.");
                    }
                    if (hasMoreBeams && mainBeamTotalCount > 50)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing {50} of {mainBeamTotalCount} main beams. " +
                            $"Your data is safe. Upgrade to Pro for unlimited processing.");
                    }
                    if (hasMoreSecBeams && secBeamTotalCount > 50)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing {50} of {secBeamTotalCount} secondary beams. " +
                            $"Your data is safe. Upgrade to Pro for unlimited processing.");
                    }
                    if (hasMoreWalls && wallTotalCount > 50)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing {50} of {wallTotalCount} walls. " +
                            $"Your data is safe. Upgrade to Pro for unlimited processing.");
                    }
                    if (hasMoreSlabs && slabTotalCount > 50)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing {50} of {slabTotalCount} slabs. " +
                            $"Your data is safe. Upgrade to Pro for unlimited processing.");
                    }
                }

                // Trial users without a valid licence see the days remaining as a remark on every
                // solve.
                if (DalviZo.Licensing.LicenseManager.IsTrialPeriod &&
                    !DalviZo.Licensing.LicenseManager.HasValidLicense)
                {
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark,
                        $"Trial: {DalviZo.Licensing.LicenseManager.TrialDaysRemaining} days remaining. " +
                        $"Enjoying Pro features? Subscribe to keep them!");
                }

                // Geometry outputs are set before the sync step, so a sync failure still leaves
                // every Brep list on the outputs.
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetDataList(8, foundations);
                DA.SetDataList(9, piles);
                DA.SetDataList(10, tertiaryBeams);
                string info = "";
                // Sync is switched off without Pro, and the Info text then takes the preview
                // branch.
                if (sync && !DalviZo.Licensing.LicenseManager.IsPro)
                {
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                        "Sync to Rhino is a Pro feature. Enable Sync with a Pro license.");
                    sync = false;
                }

                // With no placed members the preview branch also runs, even when Sync is on.
                if (sync && allMembers.Count > 0)
                {
                    try
                    {
                        // SyncMembers gets every PlacedMember, the data and the root layer name
                        // "MBP_3D"; the Info text describes the layers as
                        // MBP_3D::{Floor}::{Category}.
                        Core.MB_ModelManager.SyncMembers(allMembers,
                            data, "MBP_3D");
                        int totalCantilever = cantileverBeamCount + cantileverSlabCount;
                        string unitName = Core.MB_UnitConverter.GetUnitSystemName(
                            doc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters);
                        info = $"=== Build Model (Synced) ===\n";
                        info += $"Excel Unit: {data.Global?.UnitSystem ?? "metric"}\n";
                        info += $"Rhino Unit: {unitName}\n";
                        info += $"Conversion Factor: {conversionFactor:F6}\n";
                        info += $"\n";
                        info += $"Columns: {columnCount}\n";
                        info += $"Main Beams: {mainBeamCount}\n";
                        info += $"Secondary Beams: {secBeamCount}\n";
                        info += $"Walls: {wallCount}\n";
                        info += $"Slabs: {slabCount}\n";
                        info += $"Cantilevers: {totalCantilever} (Beams: {cantileverBeamCount}, Slabs: {cantileverSlabCount})\n";
                        info += $"Braces: {braceCount}\n";
                        info += $"Posts: {postCount}\n";
                        info += $"Foundations: Isolated={foundParam}, Strip={foundStrip}, Mat={foundMat}\n";
                        info += $"Piles: {pileCount}\n";
                        info += $"Tertiary Beams: {tertiaryBeamCount}\n";
                        info += $"Total: {allMembers.Count}\n";
                        info += "\nSynced to Rhino layer: MBP_3D";
                        info += "\n  Structure: MBP_3D::{Floor}::{Category}";
                        info += $"\n  e.g. MBP_3D::1F::Column ({columnCount})";
                        info += $"\n       MBP_3D::1F::MainBeam ({mainBeamCount})";
                        info += $"\n       MBP_3D::1F::SecondaryBeam ({secBeamCount})";
                        info += $"\n       ... Wall / Slab / Brace / Post / CantileverBeam / CantileverSlab";
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark,
                            $"Synced {allMembers.Count} members to Rhino (MBP_3D).");
                    }
                    catch (Exceptions.MBDataException ex)
                    {
                        // A failed sync keeps the geometry outputs already set and replaces Info
                        // with the error text.
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        info = $"Sync error: {ex.UserMessage}";
                    }
                    catch (Exceptions.MBException ex)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        info = $"Sync error: {ex.UserMessage}";
                    }
                    catch (Exception ex)
                    {
                        var mbEx = new Exceptions.MBException($"An error occurred during synchronization with Rhino document.\nPlease check the debug log for details.", $"UnexpectedError in Sync: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                        info = $"Sync error: {mbEx.UserMessage}";
                    }
                }
                else
                {
                    // Same counts as the synced branch, ending with a hint to enable Sync.
                    int totalCantilever = cantileverBeamCount + cantileverSlabCount;
                    string unitName = Core.MB_UnitConverter.GetUnitSystemName(
                        doc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters);
                    info = $"=== Build Model (Preview Only) ===\n";
                    info += $"Excel Unit: {data.Global?.UnitSystem ?? "metric"}\n";
                    info += $"Rhino Unit: {unitName}\n";
                    info += $"Conversion Factor: {conversionFactor:F6}\n";
                    info += $"\n";
                    info += $"Columns: {columnCount}\n";
                    info += $"Main Beams: {mainBeamCount}\n";
                    info += $"Secondary Beams: {secBeamCount}\n";
                    info += $"Walls: {wallCount}\n";
                    info += $"Slabs: {slabCount}\n";
                    info += $"Cantilevers: {totalCantilever} (Beams: {cantileverBeamCount}, Slabs: {cantileverSlabCount})\n";
                    info += $"Braces: {braceCount}\n";
                    info += $"Posts: {postCount}\n";
                    info += $"Foundations: Isolated={foundParam}, Strip={foundStrip}, Mat={foundMat}\n";
                    info += $"Piles: {pileCount}\n";
                    info += $"Tertiary Beams: {tertiaryBeamCount}\n";
                    info += $"Total: {allMembers.Count}\n";
                    info += "\nSet Sync=true to bake to Rhino.";
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark,
                        $"Generated {allMembers.Count} members (preview mode).");
                }
                // Info is set only on the normal path; each outer catch sets its own "Error:" text
                // instead.
                DA.SetData(11, info);
            }
            catch (Exceptions.MBGeometryException ex)
            {
                // Outer failures, such as missing data or Global, output whatever the lists hold
                // and an "Error:" text. Outputs 8 to 10 are not set here, so foundations, piles
                // and tertiary beams stay empty.
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetData(11, $"Error: {ex.UserMessage}");
            }
            catch (Exceptions.MBGridException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetData(11, $"Error: {ex.UserMessage}");
            }
            catch (Exceptions.MBDataException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetData(11, $"Error: {ex.UserMessage}");
            }
            catch (Exceptions.MBException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetData(11, $"Error: {ex.UserMessage}");
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped so the user sees a short message while the
                // internal text keeps the original message and stack trace.
                var mbEx = new Exceptions.MBException($"An unexpected error occurred during building model generation.\nPlease check the debug log for details.", $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetDataList(0, columns);
                DA.SetDataList(1, mainBeams);
                DA.SetDataList(2, secBeams);
                DA.SetDataList(3, walls);
                DA.SetDataList(4, slabs);
                DA.SetDataList(5, cantilevers);
                DA.SetDataList(6, braces);
                DA.SetDataList(7, posts);
                DA.SetData(11, $"Error: {mbEx.UserMessage}");
            }
        }
        /// <summary>
        /// Queues a Brep for preview. HighlightManager may return a colour for this category and
        /// index; if so it is used with transparency 0.20, otherwise the category default with
        /// 0.40. Null Breps are ignored, so callers can pass factory results without checking.
        /// </summary>
        private void ApplyHighlightColor(Rhino.Geometry.Brep brep, string category, int index, System.Drawing.Color defaultColor)
        {
            if (brep == null)
                return;
            var highlightColor = UI.HighlightManager.Instance.GetHighlightColor(category, index);
            var finalColor = highlightColor ?? defaultColor;
            double transparency = highlightColor.HasValue ? 0.20 : 0.40;
            _previewGeometries.Add(new PreviewGeometry
            {
                Geometry = brep,
                Category = category,
                Index = index,
                Color = finalColor,
                Transparency = transparency
            });
        }
        /// <summary>
        /// Fixed colour per category: SecondaryBeam shares with CantileverBeam, Slab with
        /// CantileverSlab, and any unknown category gets grey.
        /// </summary>
        private System.Drawing.Color GetDefaultColor(string category)
        {
            switch (category)
            {
                case "Column": return System.Drawing.Color.FromArgb(30, 80, 180);
                case "MainBeam": return System.Drawing.Color.FromArgb(200, 50, 50);
                case "SecondaryBeam":
                case "CantileverBeam": return System.Drawing.Color.FromArgb(220, 180, 60);
                case "CantileverSlab":
                case "Slab": return System.Drawing.Color.FromArgb(160, 190, 200);
                case "Wall": return System.Drawing.Color.FromArgb(100, 160, 100);
                case "Brace": return System.Drawing.Color.FromArgb(160, 80, 160);
                case "Post": return System.Drawing.Color.FromArgb(80, 180, 180);
                case "Foundation": return System.Drawing.Color.FromArgb(140, 100, 70);
                case "Pile": return System.Drawing.Color.FromArgb(100, 70, 50);
                default: return System.Drawing.Color.FromArgb(120, 120, 120);
            }
        }
        /// <summary>
        /// One preview entry; the draw methods take its Geometry and Color, and the mesh pass also
        /// passes Transparency to the display material.
        /// </summary>
        private struct PreviewGeometry
        {
            public Rhino.Geometry.Brep Geometry;
            public string Category;
            public int Index;
            public System.Drawing.Color Color;
            public double Transparency;
        }
        // ==================== WallOpening / SlabOpening ヘルパー ====================

        /// <summary>
        /// 開口テーブルを親壁キー（Parent_Instance_ID、なければフロア＋グリッドで見つけた壁の Instance_ID）でグループ化。
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DalviZo.Data.LayoutWallOpening>> BuildWallOpeningIndex(DalviZo.Data.BuildingData data)
        {
            // Keys ignore case, so openings whose parent IDs differ only in case are grouped
            // together.
            var dict = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DalviZo.Data.LayoutWallOpening>>(System.StringComparer.OrdinalIgnoreCase);
            // An empty dictionary comes back when there are no openings, so callers can always
            // call TryGetValue.
            if (data?.Layout_WallOpening == null || data.Layout_WallOpening.Count == 0) return dict;
            var walls = data.Layout_Wall ?? new System.Collections.Generic.List<DalviZo.Data.LayoutWall>();
            foreach (var op in data.Layout_WallOpening)
            {
                if (op.Is_Void) continue;
                string key = op.Parent_Instance_ID;
                if (string.IsNullOrWhiteSpace(key))
                {
                    // フォールバック：フロア＋グリッド組合せの最初の壁を探す
                    var parent = walls.FirstOrDefault(w =>
                        string.Equals(w.Floor, op.Floor, System.StringComparison.OrdinalIgnoreCase)
                        && string.Equals(w.Start_Grid, op.Start_Grid, System.StringComparison.OrdinalIgnoreCase)
                        && string.Equals(w.End_Grid, op.End_Grid, System.StringComparison.OrdinalIgnoreCase));
                    // An opening with no parent ID and no matching wall is dropped; a matching
                    // wall with an empty Instance_ID is dropped at the next check.
                    if (parent == null) continue;
                    key = parent.Instance_ID ?? "";
                }
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (!dict.TryGetValue(key, out var list))
                {
                    list = new System.Collections.Generic.List<DalviZo.Data.LayoutWallOpening>();
                    dict[key] = list;
                }
                list.Add(op);
            }
            return dict;
        }

        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DalviZo.Data.LayoutSlabOpening>> BuildSlabOpeningIndex(DalviZo.Data.BuildingData data)
        {
            var dict = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DalviZo.Data.LayoutSlabOpening>>(System.StringComparer.OrdinalIgnoreCase);
            if (data?.Layout_SlabOpening == null || data.Layout_SlabOpening.Count == 0) return dict;
            foreach (var op in data.Layout_SlabOpening)
            {
                if (op.Is_Void) continue;
                // Floor and area are joined with '|' and compared ignoring case; the Layout_Slab
                // pass builds the same key for each slab row.
                string key = op.Floor + "|" + op.Area_Code;
                if (!dict.TryGetValue(key, out var list))
                {
                    list = new System.Collections.Generic.List<DalviZo.Data.LayoutSlabOpening>();
                    dict[key] = list;
                }
                list.Add(op);
            }
            return dict;
        }

        /// <summary>
        /// 壁ベース Brep を開口本数ぶん四角い Brep で布林差分。
        /// (1) Cutter bounding-box vs Wall bounding-box で早期スクリーニング
        /// (2) 最後の BooleanDifference 後に IsValid チェック
        /// 失敗時は元の壁 Brep を返す。
        /// </summary>
        private static Rhino.Geometry.Brep ApplyWallOpenings(
            Rhino.Geometry.Brep wallBrep,
            System.Collections.Generic.List<DalviZo.Data.LayoutWallOpening> openings,
            Rhino.Geometry.Point3d wallStart,
            Rhino.Geometry.Point3d wallEnd,
            double wallThickness,
            double baseZ,
            double conversionFactor)
        {
            if (wallBrep == null || openings == null || openings.Count == 0) return wallBrep;

            // The wall box is taken once and used to screen every cutter.
            var wallBBox = wallBrep.GetBoundingBox(true);

            // 壁ベクトル（X/Y）→ 回転角
            var wallDir = new Rhino.Geometry.Vector3d(
                wallEnd.X - wallStart.X, wallEnd.Y - wallStart.Y, 0);
            // A zero-length wall returns unchanged because there is no direction to place the
            // cutters along.
            if (wallDir.Length < 1e-6) return wallBrep;
            wallDir.Unitize();
            // Plan angle of the wall, used to turn each cutter so its length runs along the wall.
            double angle = System.Math.Atan2(wallDir.Y, wallDir.X);

            var cutters = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            foreach (var op in openings)
            {
                if (op.Is_Void || op.Width <= 0 || op.Height <= 0) continue;
                double w = op.Width * conversionFactor;
                double h = op.Height * conversionFactor;
                double wt = wallThickness * 1.5; // 壁厚より少し厚くして確実に貫通
                // Offset_From_Start is measured from the wallStart passed in, which in
                // SolveInstance is the start point after footprint trimming.
                double offset = op.Offset_From_Start * conversionFactor;
                double sill = op.Sill_Height_From_FL * conversionFactor;

                // Centre along the wall: Offset 1000 and Width 900 put it 1450 from the start;
                // vertically, baseZ plus Sill 800 plus half of Height 2100 gives baseZ + 1850.
                double cx = offset + w / 2.0;
                double px = wallStart.X + wallDir.X * cx;
                double py = wallStart.Y + wallDir.Y * cx;
                double pz = baseZ + sill + h / 2.0;

                var plane = new Rhino.Geometry.Plane(
                    new Rhino.Geometry.Point3d(px, py, pz),
                    Rhino.Geometry.Vector3d.ZAxis);
                plane.Rotate(angle, Rhino.Geometry.Vector3d.ZAxis);
                // Box intervals are local to the rotated plane: X along the wall, Y across it, Z
                // vertical, each symmetric about the centre.
                var box = new Rhino.Geometry.Box(plane,
                    new Rhino.Geometry.Interval(-w / 2.0, w / 2.0),
                    new Rhino.Geometry.Interval(-wt / 2.0, wt / 2.0),
                    new Rhino.Geometry.Interval(-h / 2.0, h / 2.0));
                var brep = box.ToBrep();
                if (brep == null) continue;

                // BBox スクリーニング：Cutter と Wall の BBox が交差するもののみ追加
                var cutBBox = brep.GetBoundingBox(true);
                if (BoundingBoxIntersects(wallBBox, cutBBox))
                    cutters.Add(brep);
            }

            if (cutters.Count == 0) return wallBrep; // すべて壁外なら差分不要

            try
            {
                // A fallback tolerance is used when no document is open; otherwise the document's
                // absolute tolerance.
                double tol = 1.490116119385e-08;
                var mainDoc = Rhino.RhinoDoc.ActiveDoc;
                if (mainDoc != null)
                    tol = mainDoc.ModelAbsoluteTolerance;

                // All cutters go into one Boolean call; only the first result is kept and only if
                // valid, so a wall split into pieces keeps just one of them.
                var result = Rhino.Geometry.Brep.CreateBooleanDifference(
                    new[] { wallBrep }, cutters, tol);
                if (result != null && result.Length > 0
                    && result[0] != null
                    && result[0].IsValid)
                    return result[0];
            }
            catch (System.Exception)
            {
                // 差分失敗時は元の壁を返す
            }
            return wallBrep;
        }

        /// <summary>
        /// スラブベース Brep を開口ぶん Z 方向押し出しカッターで布林差分。
        /// </summary>
        private static Rhino.Geometry.Brep ApplySlabOpenings(
            Rhino.Geometry.Brep slabBrep,
            System.Collections.Generic.List<DalviZo.Data.LayoutSlabOpening> openings,
            Rhino.Geometry.Rectangle3d areaRectConverted,
            double floorLevel,
            double slabThickness,
            double conversionFactor)
        {
            if (slabBrep == null || openings == null || openings.Count == 0) return slabBrep;

            var slabBBox = slabBrep.GetBoundingBox(true);
            // Opening centres are offsets from the area's min X and min Y corner: Center_X 1500 on
            // an area starting at 6000 gives 7500 with a factor of 1.
            double areaStartX = areaRectConverted.X.Min;
            double areaStartY = areaRectConverted.Y.Min;
            // Cutters are 1.5 times the slab thickness and centred on the slab's mid-depth cz, so
            // they stick out a quarter of the thickness past each face.
            double cutterH = slabThickness * 1.5;

            var cutters = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            foreach (var op in openings)
            {
                if (op.Is_Void || op.Width <= 0 || op.Depth <= 0) continue;
                double w = op.Width * conversionFactor;
                double d = op.Depth * conversionFactor;
                double cx = areaStartX + op.Center_X * conversionFactor;
                double cy = areaStartY + op.Center_Y * conversionFactor;
                double cz = floorLevel - slabThickness * 0.5;

                Rhino.Geometry.Brep cutterBrep = null;
                if (string.Equals(op.Shape, "Circle", System.StringComparison.OrdinalIgnoreCase))
                {
                    // 円形開口: 簡易 Cylinder カッター
                    double r = System.Math.Min(w, d) * 0.5;
                    var cylPlane = new Rhino.Geometry.Plane(
                        new Rhino.Geometry.Point3d(cx, cy, cz - cutterH / 2.0),
                        Rhino.Geometry.Vector3d.ZAxis);
                    var cylCircle = new Rhino.Geometry.Circle(cylPlane, r);
                    var cyl = new Rhino.Geometry.Cylinder(cylCircle, cutterH);
                    cutterBrep = cyl.ToBrep(true, true);
                }
                else
                {
                    var box = new Rhino.Geometry.Box(
                        Rhino.Geometry.Plane.WorldXY,
                        new Rhino.Geometry.Interval(cx - w / 2.0, cx + w / 2.0),
                        new Rhino.Geometry.Interval(cy - d / 2.0, cy + d / 2.0),
                        new Rhino.Geometry.Interval(cz - cutterH / 2.0, cz + cutterH / 2.0));
                    cutterBrep = box.ToBrep();
                }
                if (cutterBrep == null) continue;

                var cutBBox = cutterBrep.GetBoundingBox(true);
                if (BoundingBoxIntersects(slabBBox, cutBBox))
                    cutters.Add(cutterBrep);
            }

            if (cutters.Count == 0) return slabBrep;

            try
            {
                double tol = 1.490116119385e-08;
                var mainDoc = Rhino.RhinoDoc.ActiveDoc;
                if (mainDoc != null)
                    tol = mainDoc.ModelAbsoluteTolerance;

                var result = Rhino.Geometry.Brep.CreateBooleanDifference(
                    new[] { slabBrep }, cutters, tol);
                if (result != null && result.Length > 0
                    && result[0] != null
                    && result[0].IsValid)
                    return result[0];
            }
            catch (System.Exception)
            {
                // 差分失敗時は元のスラブを返す
            }
            return slabBrep;
        }

        /// <summary>
        /// AreaCode を分解して4隅の GridRef ("X{col}-Y{row}") を返す。
        /// NodeOffsetHashSig 用。パースに失敗した場合は空配列。
        /// </summary>
        private static string[] AreaCornerGridRefs(string areaCode)
        {
            if (string.IsNullOrWhiteSpace(areaCode))
                return System.Array.Empty<string>();
            // Accepts only "X<digits>Y<digits>-X<digits>Y<digits>", ignoring case, after trimming:
            // "X1Y1-X3Y2" yields X1-Y1, X3-Y1, X3-Y2 and X1-Y2.
            var match = System.Text.RegularExpressions.Regex.Match(
                areaCode.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return System.Array.Empty<string>();
            // Group values keep the input's case, and Distinct then ignores case, so "X1Y1-X1Y2"
            // collapses to X1-Y1 and X1-Y2.
            var xStart = match.Groups[1].Value;
            var yStart = match.Groups[2].Value;
            var xEnd   = match.Groups[3].Value;
            var yEnd   = match.Groups[4].Value;
            // 4 corners SW/SE/NE/NW. Distinct removes duplicates safely.
            return new[]
            {
                xStart + "-" + yStart,
                xEnd + "-" + yStart,
                xEnd + "-" + yEnd,
                xStart + "-" + yEnd
            }.Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Area quad → 4 corner points at Z=0 for the slab renderer.
        /// </summary>
        private static Rhino.Geometry.Point3d[] QuadCornerArray(Core.MB_GridGeometry.GridQuad quad)
        {
            // Corner order 00, 10, 11, 01 walks the quad boundary, so the points form a closed
            // loop when joined in order.
            return new[]
            {
                new Rhino.Geometry.Point3d(quad.X00, quad.Y00, 0),
                new Rhino.Geometry.Point3d(quad.X10, quad.Y10, 0),
                new Rhino.Geometry.Point3d(quad.X11, quad.Y11, 0),
                new Rhino.Geometry.Point3d(quad.X01, quad.Y01, 0)
            };
        }

        /// <summary>
        /// Nominal width/height of an AreaCode from its grid points —
        /// the parameter space the NodeOffset quad is normalised against.
        /// </summary>
        private static bool TryGetNominalAreaSize(
            Core.MB_GridSystem gridSystem, string areaCode,
            out double width, out double height)
        {
            // Width is the absolute X difference of the third and first groups' points and height
            // the Y difference of the fourth and second: for "X1Y1-X3Y2" with X1 at 0, X3 at 6000,
            // Y1 at 0 and Y2 at 4000 that is 6000 by 4000. A GetPoint failure or a zero side
            // returns false.
            width = height = 0;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            var m = System.Text.RegularExpressions.Regex.Match(
                areaCode.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            try
            {
                width = System.Math.Abs(
                    gridSystem.GetPoint(m.Groups[3].Value).X - gridSystem.GetPoint(m.Groups[1].Value).X);
                height = System.Math.Abs(
                    gridSystem.GetPoint(m.Groups[4].Value).Y - gridSystem.GetPoint(m.Groups[2].Value).Y);
            }
            catch { return false; }
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Slab openings on a NodeOffset area: each opening footprint is
        /// mapped from its offsets (0..nominal size) through the area quad,
        /// so the opening follows the quad's shape.
        /// </summary>
        private static Rhino.Geometry.Brep ApplySlabOpeningsOnQuad(
            Rhino.Geometry.Brep slabBrep,
            System.Collections.Generic.List<DalviZo.Data.LayoutSlabOpening> openings,
            Core.MB_GridGeometry.GridQuad quadConverted,
            double nominalWidth,
            double nominalHeight,
            double floorLevel,
            double slabThickness,
            double conversionFactor)
        {
            if (slabBrep == null || openings == null || openings.Count == 0) return slabBrep;
            // A zero nominal size would divide by zero in the mapping, so the slab returns
            // unchanged.
            if (nominalWidth <= 0 || nominalHeight <= 0) return slabBrep;

            var slabBBox = slabBrep.GetBoundingBox(true);
            double cutterH = slabThickness * 1.5;

            var cutters = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
            foreach (var op in openings)
            {
                if (op.Is_Void || op.Width <= 0 || op.Depth <= 0) continue;
                // op.Width/Depth along X/Y treated as u/v extents on the quad.
                double w = op.Width * conversionFactor;
                double d = op.Depth * conversionFactor;
                // Centres are not shifted by an area start: dividing by the nominal size turns
                // them into quad fractions, so Center_X 1500 in a 6000 wide area maps to u 0.25.
                double cx = op.Center_X * conversionFactor;
                double cy = op.Center_Y * conversionFactor;
                // Here cz is the bottom of the cutter, half a cutter below mid-depth, because both
                // cutter shapes below grow upward from it.
                double cz = floorLevel - slabThickness * 0.5 - cutterH / 2.0;

                Rhino.Geometry.Brep cutterBrep = null;
                if (string.Equals(op.Shape, "Circle", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the centre is mapped through the quad and the radius is kept, so
                    // circular openings stay round on a skewed quad.
                    double r = System.Math.Min(w, d) * 0.5;
                    var (pcx, pcy) = quadConverted.PointAt(cx / nominalWidth, cy / nominalHeight);
                    var cylPlane = new Rhino.Geometry.Plane(
                        new Rhino.Geometry.Point3d(pcx, pcy, cz),
                        Rhino.Geometry.Vector3d.ZAxis);
                    var cylCircle = new Rhino.Geometry.Circle(cylPlane, r);
                    var cyl = new Rhino.Geometry.Cylinder(cylCircle, cutterH);
                    cutterBrep = cyl.ToBrep(true, true);
                }
                else
                {
                    // u/v corners mapped through the quad, extruded upward.
                    var (p00x, p00y) = quadConverted.PointAt(
                        (cx - w / 2.0) / nominalWidth, (cy - d / 2.0) / nominalHeight);
                    // Each corner of the opening is mapped separately, so its outline becomes a
                    // quadrilateral that follows the area's skew.
                    var (p10x, p10y) = quadConverted.PointAt(
                        (cx + w / 2.0) / nominalWidth, (cy - d / 2.0) / nominalHeight);
                    var (p11x, p11y) = quadConverted.PointAt(
                        (cx + w / 2.0) / nominalWidth, (cy + d / 2.0) / nominalHeight);
                    var (p01x, p01y) = quadConverted.PointAt(
                        (cx - w / 2.0) / nominalWidth, (cy + d / 2.0) / nominalHeight);
                    var curve = new Rhino.Geometry.Polyline(new[]
                    {
                        new Rhino.Geometry.Point3d(p00x, p00y, cz),
                        new Rhino.Geometry.Point3d(p10x, p10y, cz),
                        new Rhino.Geometry.Point3d(p11x, p11y, cz),
                        new Rhino.Geometry.Point3d(p01x, p01y, cz),
                        new Rhino.Geometry.Point3d(p00x, p00y, cz)
                    }).ToNurbsCurve();
                    // The closed outline is extruded up by cutterH and capped; if capping fails
                    // the uncapped extrusion is used as the cutter.
                    var srf = Rhino.Geometry.Surface.CreateExtrusion(curve, new Rhino.Geometry.Vector3d(0, 0, cutterH));
                    cutterBrep = srf?.ToBrep();
                    if (cutterBrep != null) cutterBrep = cutterBrep.CapPlanarHoles(0.01) ?? cutterBrep;
                }
                if (cutterBrep == null) continue;

                var cutBBox = cutterBrep.GetBoundingBox(true);
                if (BoundingBoxIntersects(slabBBox, cutBBox))
                    cutters.Add(cutterBrep);
            }

            if (cutters.Count == 0) return slabBrep;

            try
            {
                double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1.490116119385e-08;
                var result = Rhino.Geometry.Brep.CreateBooleanDifference(
                    new[] { slabBrep }, cutters, tol);
                if (result != null && result.Length > 0
                    && result[0] != null
                    && result[0].IsValid)
                    return result[0];
            }
            catch (System.Exception)
            {
                // 差分失敗時は元のスラブを返す
            }
            return slabBrep;
        }

        private static bool BoundingBoxIntersects(Rhino.Geometry.BoundingBox a, Rhino.Geometry.BoundingBox b)
        {
            // Overlap on all three axes with inclusive bounds, so boxes that only touch still
            // count and that cutter is kept.
            return a.Max.X >= b.Min.X && b.Max.X >= a.Min.X
                && a.Max.Y >= b.Min.Y && b.Max.Y >= a.Min.Y
                && a.Max.Z >= b.Min.Z && b.Max.Z >= a.Min.Z;
        }

        /// <summary>軸方向 Box Brep（中心指定）を作成。</summary>
        private static Rhino.Geometry.Brep CreateAxisAlignedBox(Rhino.Geometry.Point3d center, double w, double d, double h)
        {
            // A non-positive size returns null, which every caller tests before adding the result.
            if (w <= 0 || d <= 0 || h <= 0) return null;
            var box = new Rhino.Geometry.Box(
                Rhino.Geometry.Plane.WorldXY,
                new Rhino.Geometry.Interval(center.X - w / 2.0, center.X + w / 2.0),
                new Rhino.Geometry.Interval(center.Y - d / 2.0, center.Y + d / 2.0),
                new Rhino.Geometry.Interval(center.Z - h / 2.0, center.Z + h / 2.0));
            return box.ToBrep();
        }

        /// <summary>指定角度で Z 軸回りに回転した Box Brep。</summary>
        private static Rhino.Geometry.Brep CreateRotatedBox(
            Rhino.Geometry.Point3d center, double length, double width, double depth, double angleRad)
        {
            if (length <= 0 || width <= 0 || depth <= 0) return null;
            // The plane sits at the centre and is turned about world Z; the box's length runs
            // along the plane's X axis, so angle 0 aligns it with world X.
            var plane = new Rhino.Geometry.Plane(center, Rhino.Geometry.Vector3d.ZAxis);
            plane.Rotate(angleRad, Rhino.Geometry.Vector3d.ZAxis);
            var box = new Rhino.Geometry.Box(
                plane,
                new Rhino.Geometry.Interval(-length / 2.0, length / 2.0),
                new Rhino.Geometry.Interval(-width / 2.0, width / 2.0),
                new Rhino.Geometry.Interval(-depth / 2.0, depth / 2.0));
            return box.ToBrep();
        }

        /// <summary>上端点と下端点を結ぶ円柱 Brep を作成。</summary>
        private static Rhino.Geometry.Brep CreateCylinderBrep(
            Rhino.Geometry.Point3d topPt, Rhino.Geometry.Point3d btmPt, double radius)
        {
            if (radius <= 0) return null;
            var cylAxis = topPt - btmPt;
            double axisLen = cylAxis.Length;
            // Coincident ends return null; otherwise the cylinder starts at btmPt, runs along the
            // unit axis for the full distance and is capped at both ends.
            if (axisLen < 1e-6) return null;
            cylAxis.Unitize();
            var cylPlane = new Rhino.Geometry.Plane(btmPt, cylAxis);
            var circle = new Rhino.Geometry.Circle(cylPlane, radius);
            var cyl = new Rhino.Geometry.Cylinder(circle, axisLen);
            return cyl.ToBrep(true, true);
        }

        /// <summary>
        /// 群杭配列から XY 方向のオフセットリストを生成。
        /// 戻り値の Point3d.Z は常に 0（XY オフセットのみ）。
        /// </summary>
        private static System.Collections.Generic.List<Rhino.Geometry.Point3d> GetPileArrangementOffsets(
            string arrangement, double capWX, double capWY)
        {
            var result = new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
            // A blank arrangement means one pile; names are trimmed and matched ignoring case, and
            // an unknown name also gives one centred pile.
            if (string.IsNullOrWhiteSpace(arrangement)) arrangement = "1P";
            switch (arrangement.Trim().ToUpperInvariant())
            {
                case "1P":
                    result.Add(new Rhino.Geometry.Point3d(0, 0, 0));
                    break;
                case "2P":
                {
                    // "2P": two piles a quarter of the cap's X width either side of the centre; a
                    // 2000 cap gives x = -500 and +500.
                    double d = capWX * 0.25;
                    result.Add(new Rhino.Geometry.Point3d(-d, 0, 0));
                    result.Add(new Rhino.Geometry.Point3d(d, 0, 0));
                    break;
                }
                case "3P":
                {
                    // "3P": three piles on a circle whose radius is a quarter of the smaller cap
                    // side, 120 degrees apart, one straight toward -Y.
                    double rr = System.Math.Min(capWX, capWY) * 0.25;
                    result.Add(new Rhino.Geometry.Point3d(0, -rr, 0));
                    result.Add(new Rhino.Geometry.Point3d(-rr * 0.866, rr * 0.5, 0));
                    result.Add(new Rhino.Geometry.Point3d(rr * 0.866, rr * 0.5, 0));
                    break;
                }
                case "4P":
                {
                    // "4P": one pile in each quadrant at a quarter of each cap width: a 2000 by
                    // 3000 cap gives (±500, ±750).
                    double dx4 = capWX * 0.25;
                    double dy4 = capWY * 0.25;
                    result.Add(new Rhino.Geometry.Point3d(-dx4, -dy4, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx4, -dy4, 0));
                    result.Add(new Rhino.Geometry.Point3d(-dx4, dy4, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx4, dy4, 0));
                    break;
                }
                case "6P":
                {
                    // "6P": two columns at ±capWX/4 and three rows at -capWY/3, 0 and +capWY/3,
                    // six piles in all.
                    double dx6 = capWX * 0.25;
                    double dy6 = capWY / 3.0;
                    for (int row = -1; row <= 1; row++)
                        for (int sign = -1; sign <= 1; sign += 2)
                            result.Add(new Rhino.Geometry.Point3d(sign > 0 ? dx6 : -dx6, row * dy6, 0));
                    break;
                }
                case "9P":
                {
                    // "9P": a 3 by 3 grid at -1/3, 0 and +1/3 of each cap width.
                    double dx9 = capWX / 3.0;
                    double dy9 = capWY / 3.0;
                    for (int row = -1; row <= 1; row++)
                        for (int col = -1; col <= 1; col++)
                            result.Add(new Rhino.Geometry.Point3d(col * dx9, row * dy9, 0));
                    break;
                }
                case "5P":
                {
                    // "5P": four corner piles at ±1/3 of each cap width plus one at the centre.
                    double dx5 = capWX / 3.0;
                    double dy5 = capWY / 3.0;
                    result.Add(new Rhino.Geometry.Point3d(-dx5, -dy5, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx5, -dy5, 0));
                    result.Add(new Rhino.Geometry.Point3d(-dx5, dy5, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx5, dy5, 0));
                    result.Add(new Rhino.Geometry.Point3d(0, 0, 0));
                    break;
                }
                case "7P":
                {
                    // "7P": corner piles in the outer rows and three piles across the middle row,
                    // all at ±1/3 of the cap widths.
                    double dx7 = capWX / 3.0;
                    double dy7 = capWY / 3.0;
                    result.Add(new Rhino.Geometry.Point3d(-dx7, -dy7, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx7, -dy7, 0));
                    result.Add(new Rhino.Geometry.Point3d(-dx7, 0, 0));
                    result.Add(new Rhino.Geometry.Point3d(0, 0, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx7, 0, 0));
                    result.Add(new Rhino.Geometry.Point3d(-dx7, dy7, 0));
                    result.Add(new Rhino.Geometry.Point3d(dx7, dy7, 0));
                    break;
                }
                case "8P":
                {
                    // "8P": four columns at ±3/8 and ±1/8 of the cap's X width in two rows at
                    // ±capWY/4; a 4000 cap puts the columns at -1500, -500, 500 and 1500.
                    double dy8 = capWY * 0.25;
                    var xOffs = new[] { -capWX * 0.375, -capWX * 0.125, capWX * 0.125, capWX * 0.375 };
                    for (int i = 0; i < xOffs.Length; i++)
                    {
                        double x = xOffs[i];
                        result.Add(new Rhino.Geometry.Point3d(x, -dy8, 0));
                        result.Add(new Rhino.Geometry.Point3d(x, dy8, 0));
                    }
                    break;
                }
                default:
                    result.Add(new Rhino.Geometry.Point3d(0, 0, 0));
                    break;
            }
            return result;
        }
        
        /// <summary>
        /// Builds the lane slabs for one secondary beam row: one slab over the whole area when
        /// Division is 0, otherwise one per lane between the beams, Division+1 lanes. Slabs, the
        /// slab counter and placed members are added through the ref parameters, and errors are
        /// reported here instead of reaching the caller.
        /// </summary>
        private void GenerateSlabsFromSecondaryBeam(Data.LayoutSecondaryBeam secBeamLayout, Data.BuildingData data, Core.MB_GridSystem gridSystem, Core.MB_HeightCalculator heightCalc, double conversionFactor, ref System.Collections.Generic.List<Rhino.Geometry.Brep> slabs, ref int slabCount, ref System.Collections.Generic.List<Core.MB_ModelManager.PlacedMember> placedMembers)
        {
            try
            {
                var spans = secBeamLayout.GetSpansWithTrailing().ToList();
                bool hasAnySpanSlab = spans.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID));
                // SolveInstance calls this for every Division 0 row, so such a row with no
                // Slab_Type_ID in any span reports this error, while rows with Division above 0
                // arrive here only after a slab type was found.
                if (!hasAnySpanSlab)
                {
                    throw new Exceptions.MBGeometryException("Slab_Type_ID is required for SecondaryBeam.\nLocation: " + secBeamLayout.Floor + "_" + secBeamLayout.Area_Code, $"Slab_Type_ID is required for SecondaryBeam at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}", null, null, null, null);
                }
                // Division=0 mode: single slab for entire area (skip per-span slab generation)
                if (secBeamLayout.Division == 0)
                {
                    // Division 0 uses only the first span; an empty type there returns without a
                    // message. No sub-area or corners are passed, so GenerateSingleSlab falls back
                    // to the area's boundary grid lines.
                    var firstSpan = spans.FirstOrDefault();
                    string slabTypeID = firstSpan?.Slab_Type_ID?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(slabTypeID))
                    {
                        return;
                    }
                    double offsetSlabZ = firstSpan?.Offset_Slab_Z ?? 0.0;
                    GenerateSingleSlab(secBeamLayout, slabTypeID, offsetSlabZ, 0, data, gridSystem, heightCalc, conversionFactor, null, null, ref slabs, ref slabCount, ref placedMembers);
                    return;
                }
                // SecondaryBeam with Division: one slab per lane, Division+1 lanes.
                int expectedSlabCount = secBeamLayout.Division + 1;
                var area = gridSystem.ParseAreaCode(secBeamLayout.Area_Code);

                // NodeOffset area: each lane is a sub-quad of the area quad.
                var slabQuad = new Core.MB_GridGeometry.GridQuad();
                bool slabOnQuad = gridSystem.AreaTouchesNodeOffset(secBeamLayout.Area_Code)
                                  && gridSystem.TryGetAreaQuad(secBeamLayout.Area_Code, out slabQuad);
                // The coverage map marks parent spans that carry tertiary beams; those lanes are
                // skipped below because the tertiary pass builds their slabs, using a 1-based span
                // index.
                var coverageMap = Core.TertiarySpanCoverageMap.Build(data);

                // Span i feeds lane i; entries beyond Division+1 are ignored.
                for (int i = 0; i < spans.Count && i < expectedSlabCount; i++)
                {
                    var s = spans[i];
                    string subTypeID = s.Slab_Type_ID?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(subTypeID))
                    {
                        continue;
                    }

                    // Skip per-Span slab generation for Spans covered by a TertiaryBeam.
                    if (coverageMap.IsCoveredByTertiary(secBeamLayout, i + 1))
                    {
                        continue;
                    }

                    double subOffsetSlabZ = s.Offset_Slab_Z;

                    // CalculateSubArea returns null for a direction other than X or Y or on
                    // failure, and that lane is skipped.
                    var subArea = CalculateSubArea(area, secBeamLayout.Direction, i, secBeamLayout.Division, conversionFactor);
                    if (subArea == null) continue;

                    // For a quad slab the lane corners override the rectangle.
                    Rhino.Geometry.Point3d[] overrideCorners = null;
                    if (slabOnQuad)
                    {
                        Core.MB_GridGeometry.GridQuad laneSub = secBeamLayout.Direction
                            .Equals("X", StringComparison.OrdinalIgnoreCase)
                            ? slabQuad.SubQuadV(secBeamLayout.Division, i)
                            : slabQuad.SubQuadU(secBeamLayout.Division, i);
                        overrideCorners = QuadCornerArray(laneSub.Scaled(conversionFactor));
                    }

                    GenerateSingleSlab(secBeamLayout, subTypeID, subOffsetSlabZ, i, data, gridSystem, heightCalc, conversionFactor,
                        subArea: subArea.Value,
                        quadCorners: overrideCorners,
                        ref slabs, ref slabCount, ref placedMembers);
                }
            }
            catch (Exceptions.MBGeometryException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exceptions.MBGridException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exceptions.MBException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exception ex)
            {
                var mbEx = new Exceptions.MBException($"An unexpected error occurred during slab generation.\nPlease check the debug log for details.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}", $"UnexpectedError in GenerateSlabsFromSecondaryBeam at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
            }
        }
        /// <summary>
        /// Takes the area in data units and returns the index-th lane scaled: for direction X the
        /// lanes split the Y range and span the full X range, for direction Y the reverse, matching
        /// the beams that separate them. Any other direction or a failure returns null.
        /// </summary>
        private Rhino.Geometry.Rectangle3d? CalculateSubArea(Rhino.Geometry.Rectangle3d area, string direction, int index, int division, double conversionFactor)
        {
            try
            {
                // Split the area into lanes in parameter space, then emit the
                // index-th lane as a Rectangle3d in converted units.
                if (direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                {
                    var (sMin, sMax) = DalviZo.Core.MB_GridGeometry.StripIntervalByStep(
                        area.Y.Min, area.Y.Max, division, index);
                    var subArea = new Rhino.Geometry.Rectangle3d(
                        Rhino.Geometry.Plane.WorldXY,
                        new Rhino.Geometry.Interval(area.X.Min * conversionFactor, area.X.Max * conversionFactor),
                        new Rhino.Geometry.Interval(sMin * conversionFactor, sMax * conversionFactor)
                    );
                    return subArea;
                }
                else if (direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    var (sMin, sMax) = DalviZo.Core.MB_GridGeometry.StripIntervalByStep(
                        area.X.Min, area.X.Max, division, index);
                    var subArea = new Rhino.Geometry.Rectangle3d(
                        Rhino.Geometry.Plane.WorldXY,
                        new Rhino.Geometry.Interval(sMin * conversionFactor, sMax * conversionFactor),
                        new Rhino.Geometry.Interval(area.Y.Min * conversionFactor, area.Y.Max * conversionFactor)
                    );
                    return subArea;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Builds one slab solid from the first available outline: quadCorners when four or more
        /// are given, otherwise subArea, otherwise the area's boundary grid lines. The slab top is
        /// GetSlabTopLevel plus offsetSlabZ and its bottom one catalog Thickness lower;
        /// tertiarySpanTag is appended to the UUID and hash to keep tertiary lane slabs apart.
        /// </summary>
        private void GenerateSingleSlab(Data.LayoutSecondaryBeam secBeamLayout, string slabTypeID, double offsetSlabZ, int subIndex, Data.BuildingData data, Core.MB_GridSystem gridSystem, Core.MB_HeightCalculator heightCalc, double conversionFactor, Rhino.Geometry.Rectangle3d? subArea, Rhino.Geometry.Point3d[] quadCorners, ref System.Collections.Generic.List<Rhino.Geometry.Brep> slabs, ref int slabCount, ref System.Collections.Generic.List<Core.MB_ModelManager.PlacedMember> placedMembers, string tertiarySpanTag = "")
        {
            try
            {
                var slabCatalog = data.FindCatalog(slabTypeID, "Slab");
                if (slabCatalog == null)
                {
                    throw Exceptions.MBGeometryException.CatalogNotFoundError(slabTypeID, "Slab", secBeamLayout.Floor);
                }
                if (!(slabCatalog is Data.SlabCatalog slabTypeCatalog))
                {
                    throw Exceptions.MBGeometryException.CatalogNotFoundError(slabTypeID, "Slab", secBeamLayout.Floor);
                }

                // Catalog Thickness is used both for the level call and for the solid, while the
                // Layout_Slab pass uses Depth.
                double floorLevel = heightCalc.GetSlabTopLevel(secBeamLayout.Floor, slabTypeCatalog.Thickness) * conversionFactor;
                floorLevel += offsetSlabZ * conversionFactor;
                double slabThickness = slabTypeCatalog.Thickness * conversionFactor;

                // Only the first four corners are used, and the first is repeated to close the
                // polyline.
                var closedCurve = quadCorners != null && quadCorners.Length >= 4
                    ? (Rhino.Geometry.Curve)new Rhino.Geometry.PolylineCurve(new[] {
                        new Rhino.Geometry.Point3d(quadCorners[0].X, quadCorners[0].Y, 0),
                        new Rhino.Geometry.Point3d(quadCorners[1].X, quadCorners[1].Y, 0),
                        new Rhino.Geometry.Point3d(quadCorners[2].X, quadCorners[2].Y, 0),
                        new Rhino.Geometry.Point3d(quadCorners[3].X, quadCorners[3].Y, 0),
                        new Rhino.Geometry.Point3d(quadCorners[0].X, quadCorners[0].Y, 0)
                    })
                    : subArea.HasValue
                        ? (Rhino.Geometry.Curve)new Rhino.Geometry.PolylineCurve(new[] {
                            new Rhino.Geometry.Point3d(subArea.Value.Corner(0).X, subArea.Value.Corner(0).Y, 0),
                            new Rhino.Geometry.Point3d(subArea.Value.Corner(1).X, subArea.Value.Corner(1).Y, 0),
                            new Rhino.Geometry.Point3d(subArea.Value.Corner(2).X, subArea.Value.Corner(2).Y, 0),
                            new Rhino.Geometry.Point3d(subArea.Value.Corner(3).X, subArea.Value.Corner(3).Y, 0),
                            new Rhino.Geometry.Point3d(subArea.Value.Corner(0).X, subArea.Value.Corner(0).Y, 0)
                        })
                        : null;
                if (closedCurve == null)

                {
                    // The boundary path needs exactly four grid lines that join into one closed
                    // curve; anything else throws a geometry error caught below.
                    var areaBoundaries = gridSystem.GetAreaBoundaryGridLines(secBeamLayout.Area_Code, conversionFactor);
                    if (areaBoundaries.Count != 4)
                    {
                        throw new Exceptions.MBGeometryException("Failed to retrieve area boundary.\nArea_Code: " + secBeamLayout.Area_Code, $"Failed to get 4 boundary lines for area {secBeamLayout.Area_Code}. Got {areaBoundaries.Count} lines.", null, null, null, null);
                    }
                    var curves = Rhino.Geometry.Curve.JoinCurves(areaBoundaries.Select(lc => (Rhino.Geometry.Curve)lc).ToArray());
                    if (curves.Length == 0 || !curves[0].IsClosed)
                    {
                        throw new Exceptions.MBGeometryException("Area boundary does not form a closed shape.\nArea_Code: " + secBeamLayout.Area_Code, $"Boundary curves for area {secBeamLayout.Area_Code} do not form a closed loop.", null, null, null, null);
                    }
                    closedCurve = curves[0];
                }
                // upperZ is the bottom face level, floorLevel minus thickness: a level of 3000
                // with thickness 150 puts the faces at 2850 and 3000.
                double upperZ = floorLevel - slabThickness;
                var slabBottom = closedCurve.DuplicateCurve();
                slabBottom.Translate(new Rhino.Geometry.Vector3d(0, 0, upperZ));
                var slabTop = closedCurve.DuplicateCurve();
                slabTop.Translate(new Rhino.Geometry.Vector3d(0, 0, floorLevel));
                var bottomFaces = Rhino.Geometry.Brep.CreatePlanarBreps(new[] { slabBottom }, 0.001);
                var topFaces = Rhino.Geometry.Brep.CreatePlanarBreps(new[] { slabTop }, 0.001);
                if (bottomFaces == null || bottomFaces.Length == 0 || topFaces == null || topFaces.Length == 0)
                {
                    throw new Exceptions.MBGeometryException("Failed to generate planar slab.\nArea_Code: " + secBeamLayout.Area_Code, $"Failed to create planar breps for area {secBeamLayout.Area_Code}", null, null, null, null);
                }
                // A straight loft between the bottom and top outlines gives flat side faces
                // between the corners.
                var sideFaces = Rhino.Geometry.Brep.CreateFromLoft(
                    new[] { slabBottom, slabTop },
                    Rhino.Geometry.Point3d.Unset,
                    Rhino.Geometry.Point3d.Unset,
                    Rhino.Geometry.LoftType.Straight,
                    false
                );
                if (sideFaces == null || sideFaces.Length == 0)
                {
                    throw new Exceptions.MBGeometryException("Failed to generate slab geometry.\nArea_Code: " + secBeamLayout.Area_Code, $"Failed to loft slab geometry for area {secBeamLayout.Area_Code}", null, null, null, null);
                }
                // Bottom, sides and top are joined with a 0.001 tolerance, and only the first
                // joined Brep is used.
                var joined = Rhino.Geometry.Brep.JoinBreps(
                    new System.Collections.Generic.List<Rhino.Geometry.Brep> { bottomFaces[0], sideFaces[0], topFaces[0] },
                    0.001
                );
                if (joined == null || joined.Length == 0)
                {
                    throw new Exceptions.MBGeometryException("Failed to join slab Breps.\nArea_Code: " + secBeamLayout.Area_Code, $"Failed to join slab breps for area {secBeamLayout.Area_Code}", null, null, null, null);
                }
                var slabBrep = joined[0];
                // slabCount is both the highlight index and the running total shared with the
                // Layout_Slab pass.
                ApplyHighlightColor(slabBrep, "Slab", slabCount, GetDefaultColor("Slab"));
                slabs.Add(slabBrep);
                // The hash combines floor, area, type, lane index, the tertiary tag and the area
                // corner node signatures.
                string slabHash = Core.MB_HashCalculator.ComputeHash($"{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{slabTypeID}_SUB{subIndex}{tertiarySpanTag}_SLAB_FROM_SECBEAM{Core.MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(secBeamLayout.Area_Code))}");
                var placedSlab = new Core.MB_ModelManager.PlacedMember
                {
                    UUID = $"SLAB_{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_SUB{subIndex}{tertiarySpanTag}_SECBEAM",
                    Category = "Slab",
                    Floor = secBeamLayout.Floor,
                    TypeID = slabTypeID,
                    Geometry = slabBrep,
                    Hash = slabHash
                };
                placedSlab.Metadata["AreaCode"] = secBeamLayout.Area_Code;
                placedSlab.Metadata["SubIndex"] = subIndex.ToString();
                placedSlab.Metadata["TypeID"] = slabTypeID;
                placedSlab.Metadata["Thickness"] = slabTypeCatalog.Thickness.ToString();
                placedSlab.Metadata["Area"] = CalculateSlabArea(slabBrep).ToString("F2");
                placedSlab.Metadata["Source"] = secBeamLayout.Division == 0 ? "SecondaryBeam_Division0" : $"SecondaryBeam_Division{secBeamLayout.Division}";
                placedSlab.Metadata["Division"] = secBeamLayout.Division.ToString();
                placedMembers.Add(placedSlab);
                slabCount++;
            }
            catch (Exceptions.MBGeometryException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exceptions.MBGridException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exceptions.MBException ex)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exception ex)
            {
                var mbEx = new Exceptions.MBException($"An unexpected error occurred during slab generation.\nPlease check the debug log for details.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}, SubIndex={subIndex}", $"UnexpectedError in GenerateSingleSlab at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}_SUB{subIndex}: {ex.Message}\nStackTrace: {ex.StackTrace}", Name, ex);
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
            }
        }
        /// <summary>
        /// Returns the name of the level listed before currentFloor; null when there are no levels,
        /// the name is unknown or it is the first level. Names are compared exactly, with case.
        /// </summary>
        private string GetBelowFloor(System.Collections.Generic.List<Data.Level> levels, string currentFloor)
        {
            if (levels == null || levels.Count == 0)
            {
                return null;
            }
            int currentIndex = levels.FindIndex(l => l.Name == currentFloor);
            if (currentIndex <= 0)
            {
                return null;
            }
            return levels[currentIndex - 1].Name;
        }
        /// <summary>
        /// Mirror of GetBelowFloor: null when there are no levels, the name is unknown or it is the
        /// last level.
        /// </summary>
        private string GetAboveFloor(System.Collections.Generic.List<Data.Level> levels, string currentFloor)
        {
            if (levels == null || levels.Count == 0)
            {
                return null;
            }
            int currentIndex = levels.FindIndex(l => l.Name == currentFloor);
            if (currentIndex < 0 || currentIndex >= levels.Count - 1)
            {
                return null;
            }
            return levels[currentIndex + 1].Name;
        }
        /// <summary>
        /// Returns half the total surface area of a valid slab solid, or 0 when it is invalid or
        /// the computation fails. For a 6000 by 4000 by 200 box the surface is 2 × 24,000,000 + 2 ×
        /// (6000 + 4000) × 200 = 52,000,000, so the value is 26,000,000.
        /// </summary>
        private double CalculateSlabArea(Rhino.Geometry.Brep slabBrep)
        {
            if (slabBrep == null || !slabBrep.IsValid)
            {
                return 0;
            }
            var massProps = Rhino.Geometry.AreaMassProperties.Compute(slabBrep);
            if (massProps == null)
            {
                return 0;
            }
            return massProps.Area / 2.0;
        }
        /// <summary>
        /// Meshes each valid preview Brep on every redraw with FastRenderMesh settings and shades
        /// it with its colour and transparency; no mesh is kept between redraws.
        /// </summary>
        public override void DrawViewportMeshes(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            if (_previewGeometries == null || _previewGeometries.Count == 0)
            {
                return;
            }
            foreach (var previewGeom in _previewGeometries)
            {
                if (previewGeom.Geometry != null && previewGeom.Geometry.IsValid)
                {
                    var displayMaterial = new Rhino.Display.DisplayMaterial(previewGeom.Color);
                    displayMaterial.Transparency = previewGeom.Transparency;
                    var meshes = Rhino.Geometry.Mesh.CreateFromBrep(previewGeom.Geometry, Rhino.Geometry.MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0)
                    {
                        foreach (var mesh in meshes)
                        {
                            if (mesh != null && mesh.IsValid)
                            {
                                args.Display.DrawMeshShaded(mesh, displayMaterial);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws the edges of each valid preview Brep in its colour with thickness 1; transparency
        /// is not applied to wires.
        /// </summary>
        public override void DrawViewportWires(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            if (_previewGeometries == null || _previewGeometries.Count == 0)
            {
                return;
            }
            foreach (var previewGeom in _previewGeometries)
            {
                if (previewGeom.Geometry != null && previewGeom.Geometry.IsValid)
                {
                    args.Display.DrawBrepWires(previewGeom.Geometry, previewGeom.Color, 1);
                }
            }
        }
        /// <summary>
        /// Union of the boxes of all valid preview Breps, so the viewport clipping planes enclose
        /// the whole preview; it stays empty when nothing was built.
        /// </summary>
        public override Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                var bbox = Rhino.Geometry.BoundingBox.Empty;
                if (_previewGeometries != null)
                {
                    foreach (var previewGeom in _previewGeometries)
                    {
                        if (previewGeom.Geometry != null && previewGeom.Geometry.IsValid)
                        {
                            bbox.Union(previewGeom.Geometry.GetBoundingBox(true));
                        }
                    }
                }
                return bbox;
            }
        }
        /// <summary>
        /// Returns the shallowest parsed section depth of a main beam catalog, scaled; the main
        /// beam pass uses it as the beam's bottom in the registry. With no parsed depth, or on an
        /// exception, the catalog Depth is used instead, and a null catalog gives 0.
        /// </summary>
        private double GetMinimumBeamDepth(Data.MainBeamCatalog catalog, double conversionFactor)
        {
            if (catalog == null)
            {
                return 0;
            }
            string numberOfSectionsStr = catalog.Number_Of_Sections ?? "1";
            // Member_Type is upper-cased with "RC" as the default; RC and SRC share the RC
            // profiles, and any other type collects nothing and falls back to Depth.
            string memberType = catalog.Member_Type?.ToUpper() ?? "RC";
            var depths = new System.Collections.Generic.List<double>();
            try
            {
                switch (memberType)
                {
                    case "S":
                        CollectDepthsFromProfiles(depths, catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                            catalog.Section_Profile_S_Middle, catalog.Section_Profile_S_End, numberOfSectionsStr);
                        break;
                    case "RC":
                    case "SRC":
                        CollectDepthsFromProfiles(depths, catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                            catalog.Section_Profile_RC_Middle, catalog.Section_Profile_RC_End, numberOfSectionsStr);
                        break;
                    case "W":
                        CollectDepthsFromProfiles(depths, catalog.ShapeType_W, catalog.Section_Profile_W_Start,
                            catalog.Section_Profile_W_Middle, catalog.Section_Profile_W_End, numberOfSectionsStr);
                        break;
                }
                // Min picks the shallowest of the collected profiles, for example 400 from start
                // 600 and end 400.
                if (depths.Count > 0)
                {
                    return depths.Min() * conversionFactor;
                }
                else
                {
                    return catalog.Depth * conversionFactor;
                }
            }
            catch (Exception)
            {
                return catalog.Depth * conversionFactor;
            }
        }
        /// <summary>
        /// Number_Of_Sections selects which profiles count: "1" start only, "2" start and end, "3"
        /// start, middle and end; any other string adds nothing. Blank profiles are skipped and a
        /// profile that fails to parse is ignored without a message.
        /// </summary>
        private void CollectDepthsFromProfiles(
            System.Collections.Generic.List<double> depths,
            string shapeType,
            string profileStart,
            string profileMiddle,
            string profileEnd,
            string numberOfSections)
        {
            if (numberOfSections == "1")
            {
                if (!string.IsNullOrWhiteSpace(profileStart))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileStart);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (numberOfSections == "2")
            {
                if (!string.IsNullOrWhiteSpace(profileStart))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileStart);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!string.IsNullOrWhiteSpace(profileEnd))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileEnd);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (numberOfSections == "3")
            {
                if (!string.IsNullOrWhiteSpace(profileStart))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileStart);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!string.IsNullOrWhiteSpace(profileMiddle))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileMiddle);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!string.IsNullOrWhiteSpace(profileEnd))
                {
                    try
                    {
                        var profile = Core.SectionProfileParser.Parse(shapeType, profileEnd);
                        if (profile != null)
                        {
                            double depth = GetProfileDepth(profile);
                            depths.Add(depth);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Depth by section kind: Height for an H section, Depth for rectangle and box, outer
        /// diameter for a pipe; any other kind and null give 0. Values are in data units and scaled
        /// by the caller.
        /// </summary>
        private double GetProfileDepth(Core.SectionProfile profile)
        {
            if (profile == null)
            {
                return 0;
            }
            if (profile is Core.HSection hSection)
            {
                return hSection.Height;
            }
            else if (profile is Core.RectSection rectSection)
            {
                return rectSection.Depth;
            }
            else if (profile is Core.BoxSection boxSection)
            {
                return boxSection.Depth;
            }
            else if (profile is Core.PipeSection pipeSection)
            {
                return pipeSection.OuterDiameter;
            }
            return 0;
        }
        /// <summary>
        /// Fixed identity of this component type; saved definitions refer to it, so it must stay
        /// unchanged.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("A1B2C3D4-0003-0000-0000-000000000003");
        protected override System.Drawing.Bitmap Icon => DalviZo.Util.IconLoader.LoadIcon("Icon_BuildStructuralModel.png");
    }
}
