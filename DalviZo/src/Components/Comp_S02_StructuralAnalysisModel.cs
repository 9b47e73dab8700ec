/*
 * Turns a building data object into analysis-model geometry. It builds vertical column and post
 * centerlines, level beam centerlines, diagonal brace lines, wall and slab mid-surfaces, and
 * display-only load, foundation and pile symbols. SolveInstance validates the data, creates one
 * grid system, one height calculator and one unit factor, then runs one pass per layout list; each
 * pass reports a bad row as a runtime message and moves on to the next. Every centerline and
 * surface is also recorded as a StructuralMember with a UUID, hash and metadata, which the Sync
 * input hands to MB_ModelManager. The results fill the outputs and the preview caches that
 * DrawViewportWires draws between solves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.Exceptions;
using DalviZo.Licensing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace DalviZo.Components
{
    /// <summary>
    /// Component to generate structural analysis model geometry (centerlines for columns/beams, surfaces for walls/slabs)
    /// </summary>
    public class Comp_S02_StructuralAnalysisModel : GH_Component
    {
        // Preview lists
        private readonly List<Line> _previewModelLines = new List<Line>();
        /// <summary>
        /// Walls and slabs share this one cache, so in the viewport they are drawn with the same
        /// colour and the same wire weight, and only their shapes tell them apart.
        /// </summary>
        private readonly List<Surface> _previewModelSurfaces = new List<Surface>();
        /// <summary>
        /// Point-load arrows and line-load arrow bands are kept together here and drawn in the blue
        /// tone; they come from the last solve that reached the output step.
        /// </summary>
        private readonly List<Curve> _previewLoadCurves = new List<Curve>();
        /// <summary>
        /// Foundation outlines and pile symbols share this cache and the brown tone. None of these
        /// curves is ever registered as a StructuralMember, so they never reach the sync step.
        /// </summary>
        private readonly List<Curve> _previewFoundationCurves = new List<Curve>();

        /// <summary>
        /// Initializes a new instance of the Structure Model component class
        /// </summary>
        public Comp_S02_StructuralAnalysisModel()
            : base(
                "Structural Model",
                "StrModel",
                "Generate structural analysis model (centerlines for columns/beams, surfaces for walls/slabs)",
                "DalviZo",
                "4. Structure & Model")
        {
        }

        /// <summary>
        /// Returning true lets Grasshopper treat this component as one with a preview, so the
        /// viewport calls DrawViewportWires, which draws from the cached lists.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Draws only what the four caches hold; nothing is recomputed here. The caches are
        /// refilled near the end of SolveInstance, so the viewport shows the last solve that got
        /// that far, even if later solves failed earlier.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // The base implementation runs first, and the cached geometry below is drawn after it
            // on every redraw.
            base.DrawViewportWires(args);

            // Nothing is drawn when the component is disabled or hidden, but the cached lists
            // stay.
            if (Locked || Hidden)
                return;

            // Selection only lightens the red. Model lines and wall or slab wires both use this
            // colour, so the two kinds differ in weight only: 2 for centerlines and 1 for surface
            // wires.
            Color lineColor = Attributes != null && Attributes.Selected
                ? Color.FromArgb(255, 220, 50, 50)
                : Color.FromArgb(255, 200, 30, 30);
            // This blue is used only for the load symbol curves drawn below; the surfaces
            // themselves are drawn with lineColor.
            Color surfaceColor = Attributes != null && Attributes.Selected
                ? Color.FromArgb(255, 50, 100, 220)
                : Color.FromArgb(255, 30, 80, 200);

            // Draw line geometry (Columns, Posts, Beams, Braces)
            foreach (var line in _previewModelLines)
            {
                // Centerlines are drawn at width 2, twice the width used for the surface wires, so
                // beams stay readable over slab outlines.
                args.Display.DrawLine(line, lineColor, 2);
            }

            // Draw surface geometry as wireframe (Wall, Slab)
            foreach (var surface in _previewModelSurfaces)
            {
                // Null entries are skipped, so one missing surface does not stop the rest of the
                // preview from drawing.
                if (surface != null)
                {
                    // A Brep is built from every surface on every redraw only to draw its wires.
                    Brep brep = Brep.CreateFromSurface(surface);
                    // CreateFromSurface can return null for a surface it cannot convert; such a
                    // surface is left out of the preview without a message.
                    if (brep != null)
                    {
                        // Surface wires use the same red as the lines but at width 1.
                        args.Display.DrawBrepWires(brep, lineColor, 1);
                    }
                }
            }

            // Draw load symbol curves (PointLoad arrows, LineLoad arrow bands)
            foreach (var curve in _previewLoadCurves)
            {
                // A null curve is skipped rather than passed to the display pipeline.
                if (curve != null)
                {
                    // Point-load and line-load curves share this colour and width, so the two load
                    // kinds look alike apart from their shapes.
                    args.Display.DrawCurve(curve, surfaceColor, 2);
                }
            }

            // Draw foundation symbol curves (Isolated / Strip / Mat outlines)
            Color foundationColor = Attributes != null && Attributes.Selected
                ? Color.FromArgb(255, 180, 120, 50)
                : Color.FromArgb(255, 140, 90, 30);
            // Isolated, strip and mat outlines, pile shafts and pile head circles all come from
            // this one cache and use this single colour.
            foreach (var curve in _previewFoundationCurves)
            {
                if (curve != null)
                {
                    // Foundation curves are drawn at width 2, the same width as the model lines.
                    args.Display.DrawCurve(curve, foundationColor, 2);
                }
            }
        }

        /// <summary>
        /// Registers all the input parameters for this component
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input: Building data object
            pManager.AddGenericParameter(
                "Data",
                "Data",
                "Building data object",
                GH_ParamAccess.item);

            // Input: Sync to Rhino
            pManager.AddBooleanParameter(
                "Sync",
                "Sync",
                "Sync structural model to Rhino document",
                GH_ParamAccess.item,
                false);
        }

        /// <summary>
        /// Registers all the output parameters for this component
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output: Column centerlines (Line3d)
            pManager.AddLineParameter(
                "ColumnLines",
                "Columns",
                "Column centerlines (vertical)",
                GH_ParamAccess.list);

            // Output: Post centerlines (Line3d)
            pManager.AddLineParameter(
                "PostLines",
                "Posts",
                "Post centerlines (vertical)",
                GH_ParamAccess.list);

            // Output: Beam centerlines (Line3d)
            pManager.AddLineParameter(
                "BeamLines",
                "Beams",
                "Beam centerlines (horizontal)",
                GH_ParamAccess.list);

            // Output: Wall mid-surfaces (Surface)
            pManager.AddSurfaceParameter(
                "WallSurfaces",
                "Walls",
                "Wall mid-surfaces (no thickness)",
                GH_ParamAccess.list);

            // Output: Slab surfaces (Surface)
            pManager.AddSurfaceParameter(
                "SlabSurfaces",
                "Slabs",
                "Slab mid-surfaces (no thickness)",
                GH_ParamAccess.list);

            // Output: Brace centerlines (Line3d)
            pManager.AddLineParameter(
                "BraceLines",
                "Braces",
                "Brace centerlines (diagonal)",
                GH_ParamAccess.list);

            // Output: PointLoad symbol curves (Curve)
            pManager.AddCurveParameter(
                "PointLoadSymbols",
                "PtLoads",
                "Beam point load symbols (arrows)",
                GH_ParamAccess.list);

            // Output: LineLoad symbol curves (Curve)
            pManager.AddCurveParameter(
                "LineLoadSymbols",
                "LnLoads",
                "Beam line load symbols (arrow bands)",
                GH_ParamAccess.list);

            // Output: Generation information (string)
            pManager.AddTextParameter(
                "Info",
                "Info",
                "Generation information",
                GH_ParamAccess.item);

            // Output: Foundation symbol curves (Curve, outline + construction lines)
            pManager.AddCurveParameter(
                "FoundationSymbols",
                "Fnds",
                "Foundation symbols (isolated/strip/mat outlines, display only)",
                GH_ParamAccess.list);

            // Output: Pile symbol curves (pile heads + shafts, display only)
            pManager.AddCurveParameter(
                "PileSymbols",
                "PileSym",
                "Pile symbols (head circle + shaft line, display only)",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Main solver method - generates structural analysis model geometry
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Stays null when the input holds nothing; the return value of GetData decides whether
            // the solve goes on at all.
            BuildingData data = null;
            // Starts false, matching the default given to the Sync input in RegisterInputParams.
            bool sync = false;

            // 1. Get input data
            if (!DA.GetData(0, ref data))
                return;

            // The return value is ignored, so an empty Sync input simply leaves sync false.
            DA.GetData(1, ref sync);

            // This outer try catches what the per-row handlers do not: the validation throws just
            // below, failures while building the core classes, and anything in the output and sync
            // steps that escapes their own catches. A throw from validation leaves every output
            // unset.
            try
            {
                // 2. Data validation
                if (data == null)
                    throw new MBDataException("Building data is null", "NullData", componentName: this.Name);

                // Global feeds the height calculator built below, so it must exist before any
                // geometry is attempted.
                if (data.Global == null)
                    throw new MBDataException("Global settings not found", "MissingGlobalSettings", componentName: this.Name);

                // A null list and an empty list are rejected with the same grid error, which stops
                // the whole solve rather than a single row.
                if (data.Grids == null || data.Grids.Count == 0)
                    throw new MBGridException(
                        "Grid information not found.\nPlease check the Grids sheet in the Excel file.",
                        "MissingGrids",
                        componentName: this.Name);

                // The height calculator needs levels; a missing or empty list ends the solve with
                // a data error before any pass runs.
                if (data.Levels == null || data.Levels.Count == 0)
                    throw new MBDataException(
                        "Level information not found.\nPlease check the Levels sheet in the Excel file.",
                        "MissingLevels",
                        componentName: this.Name);

                // License check: Free plan limit (Column/Post/MainBeam/Secondary = 50)
                bool isFreePlan = !LicenseManager.IsPro;
                // Under the free plan this warning is added on every solve, whether or not any cap
                // is actually reached.
                if (isFreePlan)
                {
                    // These counts are used only in the warning text. The loops enforce the caps
                    // on their own, against the output list sizes.
                    int totalColumns = data.Layout_Column?.Count(c => !c.Is_Void) ?? 0;
                    // Void rows are left out so the "of N" figures count only rows the passes
                    // would try to build.
                    int totalMainBeams = data.Layout_MainBeam?.Count(b => !b.Is_Void) ?? 0;
                    int totalSecondaryBeams = data.Layout_SecondaryBeam?.Count(b => !b.Is_Void) ?? 0;

                    // The beam figure adds main and secondary beams, matching the single beamLines
                    // count that both of those passes test; tertiary and cantilever beams are not
                    // in this figure.
                    this.AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        $"Free plan: Structural Analysis Model limited to {50} items per category.\n" +
                        $"Showing {Math.Min(50, totalColumns)} of {totalColumns} column centerlines.\n" +
                        $"Showing {Math.Min(50, totalMainBeams + totalSecondaryBeams)} of {totalMainBeams + totalSecondaryBeams} beam centerlines.\n" +
                        "Your data is safe. Upgrade to Pro for full structural analysis model.");
                }

                // Shown only during a trial without a valid licence, as a remark rather than a
                // warning.
                if (LicenseManager.IsTrialPeriod && !LicenseManager.HasValidLicense)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Trial: {LicenseManager.TrialDaysRemaining} days remaining. " +
                        "Enjoying Pro features? Subscribe to keep them!");
                }

                // 3. Initialize core classes
                var gridSystem = new MB_GridSystem(data);
                // Built once and shared by every pass. Each pass multiplies the calculator's
                // results by conversionFactor, so its levels and heights come back in the data's
                // base unit.
                var heightCalc = new MB_HeightCalculator(data.Global, data.Levels);
                // Only the wall pass uses this registry; it is handed to CalculateWallHeight
                // together with the wall ends.
                var beamRegistry = new MB_BeamRegistry();

                // 3.5. Calculate unit conversion factor (Global sheet Unit → model document unit scale).
                //      Excel base unit is meters; the active model unit (mm / cm / m / ...) decides scale.
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // The default is millimetres when no document is active. All Excel values are
                // meters times this factor; for example, 3.6 m with a millimetre model gives 3600.
                double conversionFactor = data.GetConversionFactor(doc?.ModelUnitSystem ?? UnitSystem.Millimeters);

                // === Output lists ===
                var columnLines       = new List<Line>();
                // Each list feeds one output index in step 15. beamLines collects main, secondary,
                // tertiary and cantilever beams alike, so the free-plan beam cap sees all beams
                // built before it.
                var postLines         = new List<Line>();
                var beamLines         = new List<Line>();
                var wallSurfaces      = new List<Surface>();
                // slabSurfaces collects Layout_Slab slabs, slabs from secondary-beam spans,
                // tertiary slab strips and cantilever slabs in that order.
                var slabSurfaces      = new List<Surface>();
                var braceLines        = new List<Line>();
                var loadSymbolCurves  = new List<Curve>();
                var lineLoadCurves    = new List<Curve>();
                var foundationCurves  = new List<Curve>();
                // Piles get their own output but join the foundation curves in the preview cache.
                var pileCurves        = new List<Curve>();

                // UUID registry (for sync)
                var structuralMembers = new List<StructuralMember>();

                // 4. Generate Column centerlines
                int columnCount = 0;
                // A null list skips the pass; an empty list simply yields zero columns.
                if (data.Layout_Column != null)
                {
                    foreach (var columnLayout in data.Layout_Column)
                    {
                        // Void rows are skipped before the cap test, so they never use up one of
                        // the 50 free-plan slots.
                        if (columnLayout.Is_Void) continue;

                        // Free plan limit check
                        if (isFreePlan && columnLines.Count >= 50)
                            break;

                        // Any error in one column is reported by the catches below, and the loop
                        // then goes on with the next row.
                        try
                        {
                            // 4.1. Find catalog
                            var columnCatalog = data.FindCatalog(columnLayout.Type_ID, "Column");
                            // A missing catalog entry and an entry of another catalog type are
                            // both reported as "catalog not found", naming type, category and
                            // floor.
                            if (columnCatalog == null || !(columnCatalog is ColumnCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    columnLayout.Type_ID,
                                    "Column",
                                    columnLayout.Floor);
                            }

                            // 4.2. Parse grid intersection
                            Point3d columnPosition;
                            try
                            {
                                // Any lookup failure is rethrown as a grid error so the message
                                // names the intersection and floor.
                                columnPosition = gridSystem.GetIntersection(columnLayout.Grid_Intersection);
                            }
                            catch (Exception)
                            {
                                throw MBGridException.GridNotFoundError(
                                    columnLayout.Grid_Intersection,
                                    columnLayout.Floor);
                            }

                            // Apply unit conversion (Excel millimetres → model document unit)
                            columnPosition.X *= conversionFactor;
                            // Only X and Y are scaled here; Z is replaced just below by the
                            // top-of-beam level, so the grid point's own Z plays no part.
                            columnPosition.Y *= conversionFactor;

                            // 4.3. Calculate heights (converted to model unit)
                            var beamTop = heightCalc.GetTopOfBeamLevel(columnLayout.Floor) * conversionFactor;

                            // 4.4. Set column base at FL position (bottom = beam top level)
                            columnPosition.Z = beamTop;

                            // The height comes from CalculateColumnHeight on the layout row
                            // itself, so any base or top offsets of the row are handled there, and
                            // only the result is scaled.
                            var columnHeight = heightCalc.CalculateColumnHeight(columnLayout) * conversionFactor;

                            // 4.5. Calculate top point (vertical in Z direction only)
                            var topPoint = new Point3d(
                                columnPosition.X,
                                columnPosition.Y,
                                columnPosition.Z + columnHeight
                            );

                            // 4.6. Create centerline
                            var columnLine = new Line(columnPosition, topPoint);
                            // columnLines also drives the free-plan test at the top of this loop
                            // and the combined column-and-post test in the post loop.
                            columnLines.Add(columnLine);

                            // 4.7. Register in UUID registry
                            string columnHash = MB_HashCalculator.ComputeHash(
                                $"{columnLayout.Floor}_{columnLayout.Grid_Intersection}_{columnLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, columnLayout.Grid_Intersection)}");
                            // The UUID uses only floor and intersection, while the hash also
                            // covers Type_ID and the node-offset signature. A type change or a
                            // moved node therefore keeps the member's UUID but changes its hash.
                            var structuralMember = new StructuralMember
                            {
                                UUID = $"COL_{columnLayout.Floor}_{columnLayout.Grid_Intersection}",
                                Category = "Column",
                                Floor = columnLayout.Floor,
                                TypeID = columnLayout.Type_ID,
                                Geometry = columnLine.ToNurbsCurve(),
                                Hash = columnHash
                            };
                            // Metadata values are plain strings. Height uses the F1 format in the
                            // current culture and is already in model units.
                            structuralMember.Metadata["Grid"] = columnLayout.Grid_Intersection;
                            structuralMember.Metadata["TypeID"] = columnLayout.Type_ID;
                            structuralMember.Metadata["Height"] = columnHeight.ToString("F1");
                            structuralMembers.Add(structuralMember);

                            // Counts only rows that reached registration; rows that threw add an
                            // error message instead and are not counted.
                            columnCount++;
                        }
                        catch (MBGeometryException ex)
                        {
                            // Each typed catch shows the exception's UserMessage at Error level;
                            // the specific types are listed before MBException.
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is wrapped so the shown message names the floor
                            // and intersection; only UserMessage is displayed, while the detailed
                            // text with the stack trace stays in the wrapper.
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during column centerline generation.\nPlease check the debug log for details.\nLocation: {columnLayout.Floor}_{columnLayout.Grid_Intersection}",
                                $"UnexpectedError in Column centerline generation at {columnLayout.Floor}_{columnLayout.Grid_Intersection}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 5. Generate Post centerlines
                int postCount = 0;
                // Posts run after columns and share their 50-item free-plan cap, so every column
                // already built reduces how many posts may follow.
                if (data.Layout_Post != null)
                {
                    foreach (var postLayout in data.Layout_Post)
                    {
                        // Void posts are skipped before the shared cap is tested, so they do not
                        // count against it.
                        if (postLayout.Is_Void) continue;

                        // Free plan limit check (combined with Column=50)
                        if (isFreePlan && columnLines.Count + postLines.Count >= 50)
                            break;

                        // Unlike the column pass, the post grid lookup below is not wrapped, so an
                        // unknown intersection falls through to the generic catch and is shown as
                        // an unexpected error with the location.
                        try
                        {
                            // 5.1. Find catalog
                            var postCatalog = data.FindCatalog(postLayout.Type_ID, "Post");
                            if (postCatalog == null || !(postCatalog is PostCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    postLayout.Type_ID,
                                    "Post",
                                    postLayout.Floor);
                            }

                            // 5.2. Parse grid intersection + Position offset
                            var baseIntersection = gridSystem.GetIntersection(postLayout.Grid_Intersection);
                            // The position offset is in meters and is scaled together with the
                            // grid point.
                            var postPosition = new Point3d(
                                baseIntersection.X * conversionFactor + postLayout.Position_X * conversionFactor,
                                baseIntersection.Y * conversionFactor + postLayout.Position_Y * conversionFactor,
                                0
                            );

                            // 5.3. Calculate heights using unified Offset_Base/Offset_Top (converted to model unit)
                            var beamTop = heightCalc.GetTopOfBeamLevel(postLayout.Floor) * conversionFactor;

                            // Convert Offset_Base/Offset_Top (millimetres → model unit)
                            var offsetBase = postLayout.Offset_Base * conversionFactor;

                            // A temporary LayoutColumn reuses the column height rule. The offsets
                            // are passed here in millimetres; the base offset is added again below in model units.
                            var postHeight = heightCalc.CalculateColumnHeight(new LayoutColumn
                            {
                                Floor = postLayout.Floor,
                                Offset_Base = postLayout.Offset_Base,
                                Offset_Top = postLayout.Offset_Top
                            }) * conversionFactor; // converted to model unit

                            // 5.4. Calculate base/top points (vertical in Z direction only)
                            var basePoint = new Point3d(
                                postPosition.X,
                                postPosition.Y,
                                beamTop + offsetBase
                            );
                            // Base and top share X and Y, so the post is vertical; the top sits
                            // postHeight above the offset base.
                            var topPoint = new Point3d(
                                postPosition.X,
                                postPosition.Y,
                                beamTop + offsetBase + postHeight
                            );

                            // 5.4. Create centerline
                            var postLine = new Line(basePoint, topPoint);
                            // postLines joins columnLines in the combined free-plan count tested
                            // at the top of this loop.
                            postLines.Add(postLine);

                            // 5.5. Register in UUID registry
                            string postHash = MB_HashCalculator.ComputeHash(
                                $"{postLayout.Floor}_{postLayout.Grid_Intersection}_{postLayout.Position_X}_{postLayout.Position_Y}_{postLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, postLayout.Grid_Intersection)}");
                            // The UUID adds Position_X and Position_Y, so several posts at one
                            // intersection with different offsets get separate IDs. These numbers
                            // are formatted with the current culture.
                            var structuralMember = new StructuralMember
                            {
                                UUID = $"POST_{postLayout.Floor}_{postLayout.Grid_Intersection}_{postLayout.Position_X}_{postLayout.Position_Y}",
                                Category = "Post",
                                Floor = postLayout.Floor,
                                TypeID = postLayout.Type_ID,
                                Geometry = postLine.ToNurbsCurve(),
                                Hash = postHash
                            };
                            structuralMember.Metadata["GridIntersection"] = postLayout.Grid_Intersection;
                            structuralMember.Metadata["TypeID"] = postLayout.Type_ID;
                            structuralMember.Metadata["Position_X"] = postLayout.Position_X.ToString();
                            structuralMember.Metadata["Position_Y"] = postLayout.Position_Y.ToString();
                            // Rotation is recorded only as metadata; the centerline itself does
                            // not depend on it.
                            structuralMember.Metadata["Rotation"] = postLayout.Rotation.ToString();
                            structuralMembers.Add(structuralMember);

                            postCount++;
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during post centerline generation.\nPlease check the debug log for details.\nLocation: {postLayout.Floor}_{postLayout.Grid_Intersection}",
                                $"UnexpectedError in Post centerline generation at {postLayout.Floor}_{postLayout.Grid_Intersection}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 6. Generate MainBeam centerlines
                int mainBeamCount = 0;
                // Main beams have a free-plan cap of 50 counted on beamLines; the secondary pass
                // continues testing the same list, so both kinds share the 50.
                if (data.Layout_MainBeam != null)
                {
                    foreach (var mainBeamLayout in data.Layout_MainBeam)
                    {
                        if (mainBeamLayout.Is_Void) continue;

                        // Free plan limit check
                        if (isFreePlan && beamLines.Count >= 50)
                            break;

                        // A failure in one main-beam row is reported by the catches below and the
                        // next row still runs.
                        try
                        {
                            // 6.1. Find catalog
                            var mainBeamCatalog = data.FindCatalog(mainBeamLayout.Type_ID, "MainBeam");
                            if (mainBeamCatalog == null || !(mainBeamCatalog is MainBeamCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    mainBeamLayout.Type_ID,
                                    "MainBeam",
                                    mainBeamLayout.Floor);
                            }

                            // 6.2. Parse grid intersections
                            Point3d startPosition, endPosition;
                            try
                            {
                                startPosition = gridSystem.GetIntersection(mainBeamLayout.Start_Grid);
                                // Both ends share one catch, so the message names the grid pair
                                // rather than the end that failed.
                                endPosition = gridSystem.GetIntersection(mainBeamLayout.End_Grid);
                            }
                            catch (Exception)
                            {
                                throw MBGridException.GridNotFoundError(
                                    $"{mainBeamLayout.Start_Grid}-{mainBeamLayout.End_Grid}",
                                    mainBeamLayout.Floor);
                            }

                            // Apply unit conversion (Excel millimetres → model document unit)
                            startPosition.X *= conversionFactor;
                            startPosition.Y *= conversionFactor;
                            endPosition.X *= conversionFactor;
                            // Both ends are scaled in X and Y only; their Z values are set to the
                            // beam top just below.
                            endPosition.Y *= conversionFactor;

                            // 6.3. Calculate beam top level and set beams at FL position (bottom = beam top level)
                            var beamTop = heightCalc.GetTopOfBeamLevel(mainBeamLayout.Floor) * conversionFactor;

                            // Both ends share one Z, so every main beam lies level at its floor's
                            // top-of-beam height.
                            startPosition.Z = beamTop;
                            endPosition.Z = beamTop;

                            // A row whose start and end name the same intersection gives a
                            // zero-length line, which is still added and registered.
                            var beamLine = new Line(startPosition, endPosition);
                            beamLines.Add(beamLine);

                            // 6.5. Register in UUID registry
                            string mainBeamHash = MB_HashCalculator.ComputeHash(
                                $"{mainBeamLayout.Floor}_{mainBeamLayout.Start_Grid}_{mainBeamLayout.End_Grid}_{mainBeamLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, mainBeamLayout.Start_Grid, mainBeamLayout.End_Grid)}");
                            // The UUID keys on floor and the two grid names in their written
                            // order, so swapping Start_Grid and End_Grid gives a different UUID
                            // for the same line.
                            var structuralMember = new StructuralMember
                            {
                                UUID = $"MAINBEAM_{mainBeamLayout.Floor}_{mainBeamLayout.Start_Grid}_{mainBeamLayout.End_Grid}",
                                Category = "MainBeam",
                                Floor = mainBeamLayout.Floor,
                                TypeID = mainBeamLayout.Type_ID,
                                Geometry = beamLine.ToNurbsCurve(),
                                Hash = mainBeamHash
                            };
                            structuralMember.Metadata["StartGrid"] = mainBeamLayout.Start_Grid;
                            structuralMember.Metadata["EndGrid"] = mainBeamLayout.End_Grid;
                            structuralMember.Metadata["TypeID"] = mainBeamLayout.Type_ID;
                            // Length is measured on the converted line, so it is in model units,
                            // written with F1.
                            structuralMember.Metadata["Length"] = beamLine.Length.ToString("F1");
                            structuralMember.Metadata["Rotation"] = mainBeamLayout.Rotation.ToString();
                            structuralMembers.Add(structuralMember);

                            mainBeamCount++;
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during main beam centerline generation.\nPlease check the debug log for details.\nLocation: {mainBeamLayout.Floor}_{mainBeamLayout.Start_Grid}-{mainBeamLayout.End_Grid}",
                                $"UnexpectedError in MainBeam centerline generation at {mainBeamLayout.Floor}_{mainBeamLayout.Start_Grid}-{mainBeamLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 7. Generate SecondaryBeam centerlines (with Division subdivision + bay-local)
                int secondaryBeamCount = 0;
                // The secondary pass places Division beams inside each area; the slab pass in step
                // 10 reads the same rows again for slabs.
                if (data.Layout_SecondaryBeam != null)
                {
                    foreach (var secBeamLayout in data.Layout_SecondaryBeam)
                    {
                        if (secBeamLayout.Is_Void) continue;
                        // Division == 0: no structural centerline (slab/spacing only).
                        if (secBeamLayout.Division == 0) continue;
                        // A row is skipped quietly unless at least one span names a beam type.
                        // Rows that only carry slab types still reach the slab pass in step 10.
                        if (!(secBeamLayout.Spans?.Any(s => !string.IsNullOrWhiteSpace(s.Type_ID)) ?? false)) continue;

                        // Free plan limit check
                        if (isFreePlan && beamLines.Count >= 50)
                            break;

                        try
                        {
                            // By this point Spans holds at least one entry with a beam type, since
                            // rows without one were skipped above.
                            var spans = secBeamLayout.Spans ?? new List<SpanEntry>();
                            // Division beams are expected to have exactly Division span entries,
                            // one per beam. The slab pass instead uses Division+1 bays.
                            int expectedSpanCount = secBeamLayout.Division;
                            // Example: Division=3 with only 2 span entries throws here, and the
                            // whole row builds nothing.
                            if (spans.Count != expectedSpanCount)
                            {
                                throw new MBDataException(
                                    $"Invalid number of Spans. Expected {expectedSpanCount} for Division={expectedSpanCount}, but got {spans.Count}.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}",
                                    $"Span count mismatch at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: expected {expectedSpanCount}, got {spans.Count}");
                            }

                            // The area is in unscaled grid coordinates; every value taken from it
                            // below is multiplied by conversionFactor.
                            var area = gridSystem.ParseAreaCode(secBeamLayout.Area_Code);
                            // One level serves every beam of the row.
                            var beamTop = heightCalc.GetTopOfBeamLevel(secBeamLayout.Floor) * conversionFactor;

                            // Each entry is a two-point array holding the start and end of one
                            // beam at beamTop. A Direction other than X or Y leaves the list
                            // empty, so the row adds nothing and reports nothing.
                            var dividedBeams = new List<Point3d[]>();
                            // Node-offset quads are used only when the area both touches an offset
                            // node and yields a quad. Otherwise the axis-aligned rectangle is
                            // split.
                            if (gridSystem.AreaTouchesNodeOffset(secBeamLayout.Area_Code) &&
                                gridSystem.TryGetAreaQuad(secBeamLayout.Area_Code, out var baseQuadSb))
                            {
                                // Scaled converts the quad to model units, so the ratios below
                                // feed already-converted coordinates.
                                var quadM = baseQuadSb.Scaled(conversionFactor);
                                // X-direction beams are placed at division positions along Y and
                                // span the quad from one side to the other.
                                if (secBeamLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The bounds are scaled, so the positions and the ratios below
                                    // are all worked out in model units.
                                    double startV = area.Y.Min * conversionFactor;
                                    double endV = area.Y.Max * conversionFactor;
                                    // Each returned position becomes one beam, and its index i
                                    // later picks the span entry and appears in the UUID.
                                    var positions = MB_GridGeometry.DivisionPositionsByStep(startV, endV, secBeamLayout.Division);
                                    foreach (var nodeV in positions)
                                    {
                                        // The ratio within the range maps a division position onto
                                        // the possibly skewed quad. A zero-width area gives ratio
                                        // 0 rather than NaN.
                                        double ratioV = endV - startV != 0 ? (nodeV - startV) / (endV - startV) : 0;
                                        // The two deconstructed pairs are taken as the beam's
                                        // ends; both get the row's beamTop as Z.
                                        var ((lx, ly), (rx, ry)) = quadM.SpanLineAtV(ratioV);
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(lx, ly, beamTop),
                                            new Point3d(rx, ry, beamTop)
                                        });
                                    }
                                }
                                else if (secBeamLayout.Direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Y-direction beams sit at positions along X and run between
                                    // the quad's two opposite sides along Y.
                                    double startU = area.X.Min * conversionFactor;
                                    double endU = area.X.Max * conversionFactor;
                                    var positions = MB_GridGeometry.DivisionPositionsByStep(startU, endU, secBeamLayout.Division);
                                    foreach (var nodeU in positions)
                                    {
                                        // The same zero-width guard as in the X branch gives ratio
                                        // 0 for a degenerate area.
                                        double ratioU = endU - startU != 0 ? (nodeU - startU) / (endU - startU) : 0;
                                        var ((bx, by), (tx, ty)) = quadM.SpanLineAtU(ratioU);
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(bx, by, beamTop),
                                            new Point3d(tx, ty, beamTop)
                                        });
                                    }
                                }
                            }
                            else
                            {
                            // Without node offsets the beams are straight lines across the
                            // axis-aligned area.
                            if (secBeamLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {
                                // X-direction beams divided along Y-axis
                                double startY = area.Y.Min * conversionFactor;
                                // Example: an area from Y 0 to 6 with factor 1000 gives bounds 0
                                // and 6000, and the positions are computed between these scaled
                                // bounds.
                                double endY = area.Y.Max * conversionFactor;
                                var positions = MB_GridGeometry.DivisionPositionsByStep(startY, endY, secBeamLayout.Division);
                                foreach (var posY in positions)
                                {
                                    // X always runs the full area width; only Y changes from beam
                                    // to beam.
                                    var startPoint = new Point3d(
                                        area.X.Min * conversionFactor, posY, beamTop);
                                    var endPoint = new Point3d(
                                        area.X.Max * conversionFactor, posY, beamTop);
                                    dividedBeams.Add(new[] { startPoint, endPoint });
                                }
                            }
                            else if (secBeamLayout.Direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                            {
                                // Y-direction beams divided along X-axis
                                double startX = area.X.Min * conversionFactor;
                                double endX = area.X.Max * conversionFactor;
                                var positions = MB_GridGeometry.DivisionPositionsByStep(startX, endX, secBeamLayout.Division);
                                foreach (var posX in positions)
                                {
                                    // Y always runs the full area depth; only X changes from beam
                                    // to beam.
                                    var startPoint = new Point3d(
                                        posX, area.Y.Min * conversionFactor, beamTop);
                                    var endPoint = new Point3d(
                                        posX, area.Y.Max * conversionFactor, beamTop);
                                    dividedBeams.Add(new[] { startPoint, endPoint });
                                }
                            }

                            }

                            // i is both the span index and the beam's index in its UUID and hash,
                            // so reordering span entries changes which type each beam gets but not
                            // which UUID it carries.
                            for (int i = 0; i < dividedBeams.Count; i++)
                            {
                                var beamPoints = dividedBeams[i];
                                // A missing span reuses the last entry, although the count check
                                // above normally guarantees a match.
                                var span = (i < spans.Count)
                                    ? spans[i]
                                    : (spans.Count > 0 ? spans[spans.Count - 1] : null);
                                // A missing or blank type becomes an empty string, which then goes
                                // to the catalog check below.
                                string beamTypeID = span?.Type_ID?.Trim() ?? "";
                                // The catalog is checked once per divided beam. A failure throws
                                // out of the row and skips the remaining beams of that row, though
                                // beams already added stay in the output.
                                if (data.FindCatalog(beamTypeID, "SecondaryBeam") is not SecondaryBeamCatalog)
                                {
                                    throw MBGeometryException.CatalogNotFoundError(
                                        beamTypeID,
                                        "SecondaryBeam",
                                        secBeamLayout.Floor);
                                }

                                var startPoint = beamPoints[0];
                                var endPoint = beamPoints[1];
                                var beamLine = new Line(startPoint, endPoint);
                                // Adding to the shared beamLines also advances the free-plan count
                                // tested at the start of the next row.
                                beamLines.Add(beamLine);

                                // The hash uses the node signature of all four area corners, so
                                // moving any corner node changes the hash of every beam in that
                                // area.
                                string secBeamHash = MB_HashCalculator.ComputeHash(
                                    $"{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{secBeamLayout.Direction}_{i}_{beamTypeID}{MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(secBeamLayout.Area_Code))}");
                                // The UUID has floor, area, direction and index but no type, so a
                                // type change alters only the hash.
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"SECBEAM_{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{secBeamLayout.Direction}_{i}",
                                    Category = "SecondaryBeam",
                                    Floor = secBeamLayout.Floor,
                                    TypeID = beamTypeID,
                                    Geometry = beamLine.ToNurbsCurve(),
                                    Hash = secBeamHash
                                };
                                structuralMember.Metadata["AreaCode"] = secBeamLayout.Area_Code;
                                structuralMember.Metadata["TypeID"] = beamTypeID;
                                structuralMember.Metadata["Direction"] = secBeamLayout.Direction;
                                structuralMember.Metadata["Index"] = i.ToString();
                                structuralMember.Metadata["Length"] = beamLine.Length.ToString("F1");
                                // Rotation is written with the invariant culture, so its text does
                                // not depend on the machine's locale, unlike the other numeric
                                // metadata here.
                                structuralMember.Metadata["Rotation"] = (span?.Rotation ?? 0).ToString(CultureInfo.InvariantCulture);
                                structuralMembers.Add(structuralMember);

                                // Counts individual beams, not rows.
                                secondaryBeamCount++;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during secondary beam centerline generation.\nPlease check the debug log for details.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}",
                                $"UnexpectedError in SecondaryBeam centerline generation at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // These counters start here so the info string can report them even when their
                // passes are skipped by the free plan or by missing lists.
                int tertiaryBeamCount = 0;
                int cantileverBeamCount = 0;
                int wallCount = 0;
                int slabCount = 0;
                int cantileverSlabCount = 0;
                int braceCount = 0;

                // Tertiary beams need the secondary list, because every tertiary row is placed
                // inside one bay of a parent secondary row.
                if (data.Layout_TertiaryBeam != null && data.Layout_SecondaryBeam != null)
                {
                    // When several secondary beams share an Instance_ID, the first one wins. Rows
                    // with a blank ID are left out, so those children resolve through the
                    // Floor/Area/Direction fallback.
                    var parentSB = data.Layout_SecondaryBeam
                        .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                        .GroupBy(sb => sb.Instance_ID)
                        .ToDictionary(g => g.Key, g => g.First());

                    // Failures in this pass are shown as warnings, not errors, unlike most of the
                    // other passes.
                    foreach (var tb in data.Layout_TertiaryBeam)
                    {
                        // Tertiary beams have no catalog check and no free-plan cap, unlike the
                        // secondary beams above.
                        if (tb.Is_Void || tb.Division == 0) continue;
                        try
                        {
                            // Parent resolution tries Parent_Instance_ID first and falls back to
                            // matching fields only when that ID is blank or not in the map.
                            LayoutSecondaryBeam? parentSBLayout = null;
                            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) &&
                                parentSB.TryGetValue(tb.Parent_Instance_ID, out var foundSB))
                            {
                                parentSBLayout = foundSB;
                            }
                            else
                            {
                                // The fallback matches case-insensitively on Floor, Area_Code and
                                // Direction and takes the first match. It ignores Is_Void, so a
                                // voided parent can still place children.
                                parentSBLayout = data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                                    string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                            }

                            // An unresolved parent gives a warning and skips the row, so no
                            // tertiary beam is built for it.
                            if (parentSBLayout == null)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"TertiaryBeam parent not resolved (Floor={tb.Floor}, Area={tb.Parent_Area_Code}, Span_Index={tb.Parent_Span_Index})");
                                continue;
                            }

                            // The parent area stays in unscaled grid units; the bay bounds below
                            // are unscaled too and are scaled only when points are built.
                            var area = gridSystem.ParseAreaCode(parentSBLayout.Area_Code);
                            // Both values are clamped to at least 1, so Division 0 or span index 0
                            // on a tertiary beam falls back to the first bay instead of dividing
                            // by one bay or going negative.
                            int sbDivision = Math.Max(1, parentSBLayout.Division);
                            int spanIndex = Math.Max(1, tb.Parent_Span_Index);

                            // startCoord and endCoord bound the Y range and startNarrow and
                            // endNarrow the X range of the parent bay; the parent direction
                            // decides which of the two ranges is cut down to the bay.
                            double startCoord, endCoord, startNarrow, endNarrow;
                            if (parentSBLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {
                                // The stride divides the parent area into Division+1 bays, so
                                // secondary-beam Division=2 gives 3 bays. For example, a 9 m span
                                // gives 3 m bays, and span index 2 covers 3..6 m from the minimum.
                                double stride = (area.Y.Max - area.Y.Min) / (sbDivision + 1);
                                startCoord = area.Y.Min + (spanIndex - 1) * stride;
                                endCoord = area.Y.Min + spanIndex * stride;
                                startNarrow = area.X.Min;
                                endNarrow = area.X.Max;
                            }
                            else
                            {
                                // For a Y-direction parent the bay is cut along X and the full Y
                                // range is kept. Example: X from 0 to 8 with Division 1 gives two
                                // 4-unit bays, and span index 2 covers 4 to 8.
                                double stride = (area.X.Max - area.X.Min) / (sbDivision + 1);
                                startNarrow = area.X.Min + (spanIndex - 1) * stride;
                                endNarrow = area.X.Min + spanIndex * stride;
                                startCoord = area.Y.Min;
                                endCoord = area.Y.Max;
                            }

                            // Stays null unless the parent area has node offsets; then the bay is
                            // taken as a sub-quad of the parent quad, using the same Division and
                            // zero-based bay index as the rectangle math above.
                            MB_GridGeometry.GridQuad? subSpanQuad = null;
                            if (gridSystem.AreaTouchesNodeOffset(parentSBLayout.Area_Code) &&
                                gridSystem.TryGetAreaQuad(parentSBLayout.Area_Code, out var sbQuad))
                            {
                                subSpanQuad = parentSBLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase)
                                    ? sbQuad.SubQuadV(sbDivision, spanIndex - 1)
                                    : sbQuad.SubQuadU(sbDivision, spanIndex - 1);
                            }

                            // The tertiary row's own floor sets the beam level, not the parent
                            // row's floor.
                            double beamTop = heightCalc.GetTopOfBeamLevel(tb.Floor) * conversionFactor;
                            var spans = tb.Spans ?? new List<SpanEntry>();
                            // Rows with Division 0 were skipped at the loop top, so the clamp here
                            // does not change the value.
                            int tertDivision = Math.Max(1, tb.Division);

                            // Each entry holds the two ends of one tertiary beam, already in model
                            // units.
                            var dividedBeams = new List<Point3d[]>();
                            if (subSpanQuad.HasValue)
                            {
                                var q = subSpanQuad.Value;
                                // The bay sub-quad is scaled to model units once, before the
                                // positions are mapped into it.
                                var quadM = q.Scaled(conversionFactor);
                                if (tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The division positions come from the unscaled coordinates;
                                    // only the ratio inside the range goes into the scaled quad,
                                    // so no conversion factor is applied twice here.
                                    foreach (var y in MB_GridGeometry.DivisionPositionsByStep(startCoord, endCoord, tertDivision))
                                    {
                                        // Example: a bay from 3 to 6 with a position at 4.5 gives
                                        // ratio 0.5, which is the cross-line halfway through the
                                        // sub-quad.
                                        double ratio = (endCoord - startCoord) != 0
                                            ? (y - startCoord) / (endCoord - startCoord) : 0;
                                        var ((x1, y1), (x2, y2)) = quadM.SpanLineAtV(ratio);
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(x1, y1, beamTop),
                                            new Point3d(x2, y2, beamTop)
                                        });
                                    }
                                }
                                else
                                {
                                    // Y-direction tertiary beams sit at positions across the
                                    // narrow X range and run across the sub-quad along Y.
                                    foreach (var x in MB_GridGeometry.DivisionPositionsByStep(startNarrow, endNarrow, tertDivision))
                                    {
                                        double ratio = (endNarrow - startNarrow) != 0
                                            ? (x - startNarrow) / (endNarrow - startNarrow) : 0;
                                        var ((x1, y1), (x2, y2)) = quadM.SpanLineAtU(ratio);
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(x1, y1, beamTop),
                                            new Point3d(x2, y2, beamTop)
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Without a sub-quad the tertiary beams are axis-aligned lines
                                // across the parent bay.
                                if (tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    foreach (var y in MB_GridGeometry.DivisionPositionsByStep(startCoord, endCoord, tertDivision))
                                    {
                                        // In this branch the positions are in meters, so each
                                        // coordinate is scaled once here. The quad branch above
                                        // relies on Scaled instead.
                                        double yM = y * conversionFactor;
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(startNarrow * conversionFactor, yM, beamTop),
                                            new Point3d(endNarrow * conversionFactor, yM, beamTop)
                                        });
                                    }
                                }
                                else
                                {
                                    foreach (var x in MB_GridGeometry.DivisionPositionsByStep(startNarrow, endNarrow, tertDivision))
                                    {
                                        // Positions along X are scaled here, and each beam runs
                                        // the full scaled Y range of the bay.
                                        double xM = x * conversionFactor;
                                        dividedBeams.Add(new[]
                                        {
                                            new Point3d(xM, startCoord * conversionFactor, beamTop),
                                            new Point3d(xM, endCoord * conversionFactor, beamTop)
                                        });
                                    }
                                }
                            }

                            // bi is the beam's index within its parent bay and appears as T{bi} in
                            // the UUID and hash.
                            for (int bi = 0; bi < dividedBeams.Count; bi++)
                            {
                                // When a row has fewer spans than beams, the last span is reused.
                                // With no spans at all the type ID is empty, and no catalog check
                                // rejects it.
                                var span = bi < spans.Count ? spans[bi] : (spans.Count > 0 ? spans[spans.Count - 1] : null);
                                // Unlike secondary beams, the type ID goes into the member as is,
                                // even when it is empty.
                                string beamTypeID = span?.Type_ID?.Trim() ?? "";

                                var pts = dividedBeams[bi];
                                var beamLine = new Line(pts[0], pts[1]);
                                beamLines.Add(beamLine);

                                // The hash and UUID are keyed by the parent area, the parent span
                                // index and the beam index, so tertiary rows in different bays of
                                // the same area and direction get distinct IDs.
                                string tbHash = MB_HashCalculator.ComputeHash(
                                    $"{tb.Floor}_{tb.Parent_Area_Code}_{tb.Direction}_S{spanIndex}_T{bi}_{beamTypeID}{MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(parentSBLayout.Area_Code))}");
                                // Category TertiaryBeam keeps these members apart from secondary
                                // beams in the sync data.
                                var sm = new StructuralMember
                                {
                                    UUID = $"TERTBEAM_{tb.Floor}_{tb.Parent_Area_Code}_{tb.Direction}_S{spanIndex}_T{bi}",
                                    Category = "TertiaryBeam",
                                    Floor = tb.Floor,
                                    TypeID = beamTypeID,
                                    Geometry = beamLine.ToNurbsCurve(),
                                    Hash = tbHash
                                };
                                sm.Metadata["AreaCode"] = tb.Parent_Area_Code;
                                sm.Metadata["TypeID"] = beamTypeID;
                                sm.Metadata["Direction"] = tb.Direction;
                                sm.Metadata["Index"] = bi.ToString();
                                sm.Metadata["Length"] = beamLine.Length.ToString("F1");
                                // The parent instance ID is recorded as blank when the parent was
                                // found by the fallback on a row without an ID.
                                sm.Metadata["ParentInstanceID"] = parentSBLayout.Instance_ID ?? "";
                                // spanIndex is the clamped one-based bay, so a Parent_Span_Index
                                // of 0 is recorded as 1.
                                sm.Metadata["ParentSpanIndex"] = spanIndex.ToString();
                                structuralMembers.Add(sm);

                                tertiaryBeamCount++;
                            }
                        }
                        catch (MBException ex)
                        {
                            // MB exceptions from this pass are shown as warnings rather than
                            // errors.
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure names only the exception message, not the floor or
                            // area of the row.
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"TertiaryBeam centerline generation failed: {ex.Message}");
                        }
                    }
                }

                // 7.5. Generate CantileverBeam centerlines
                if (data.Layout_CantileverBeam != null)
                {
                    // Cantilever beams have no free-plan cap and are added to beamLines after the
                    // tertiary beams.
                    foreach (var cantBeamLayout in data.Layout_CantileverBeam)
                    {
                        if (cantBeamLayout.Is_Void) continue;

                        try
                        {
                            // 7.5.1. Find catalog
                            var cantBeamCatalog = data.FindCatalog(cantBeamLayout.Type_ID, "CantileverBeam");
                            // The lookup uses the CantileverBeam category but must resolve to a
                            // SecondaryBeamCatalog; any other catalog type is reported as not
                            // found.
                            if (cantBeamCatalog == null || !(cantBeamCatalog is SecondaryBeamCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    cantBeamLayout.Type_ID,
                                    "CantileverBeam",
                                    cantBeamLayout.Floor);
                            }

                            // 7.5.2. Calculate cantilever beam geometry
                            double beamTop = heightCalc.GetTopOfBeamLevel(cantBeamLayout.Floor) * conversionFactor;
                            // beamLine stays at its default unless one of the two modes below
                            // builds it and sets hasBeam.
                            Line beamLine = default;
                            bool hasBeam = false;

                            // The Type match is exact and case-sensitive; any other value makes no
                            // geometry and adds no message.
                            if (cantBeamLayout.Type == "Beam")
                            {
                                // Beam mode: Base_Grid is single intersection (e.g., "X0Y1")
                                // Beam extends from base grid in the direction given
                                var basePos = gridSystem.GetIntersection(cantBeamLayout.Base_Grid);
                                // Apply unit conversion (Excel millimetres → model document unit)
                                basePos.X *= conversionFactor;
                                basePos.Y *= conversionFactor;
                                // The direction string is parsed by ParseDirection; Vector3d.Unset
                                // marks a string it does not accept.
                                var direction = MB_GeometryFactory.ParseDirection(cantBeamLayout.Direction);

                                if (direction == Vector3d.Unset)
                                {
                                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        $"Invalid direction: {cantBeamLayout.Direction}");
                                    // This continue skips the member without an error, and the
                                    // warning names only the direction.
                                    continue;
                                }

                                // The direction comes from ParseDirection, and Length is in meters
                                // scaled by the factor. The base Z is set after the offset so the
                                // end ends up level.
                                var endPos = basePos + direction * cantBeamLayout.Length * conversionFactor;
                                basePos.Z = beamTop;
                                endPos.Z = beamTop;
                                beamLine = new Line(basePos, endPos);
                                hasBeam = true;
                            }
                            else if (cantBeamLayout.Type == "BeamNose")
                            {
                                // BeamNose mode: Base_Grid is area code (e.g., "X0Y1-X0Y2")
                                var cornerLabelsNose = cantBeamLayout.Base_Grid.Split('-');
                                // Base_Grid must split into exactly two parts on '-'; otherwise
                                // hasBeam stays false and the row yields nothing, without a
                                // message.
                                if (cornerLabelsNose.Length == 2)
                                {
                                    // Each part has '/' turned into '-' before the lookup, so a
                                    // corner written as X0/Y1 is looked up as X0-Y1.
                                    var gridANose = cornerLabelsNose[0].Replace("/", "-");
                                    var gridBNose = cornerLabelsNose[1].Replace("/", "-");

                                    // A failed lookup here throws, and the catches of this row
                                    // report it.
                                    var posANose = gridSystem.GetIntersection(gridANose);
                                    var posBNose = gridSystem.GetIntersection(gridBNose);

                                    // Apply unit conversion (Excel millimetres → model document unit)
                                    posANose.X *= conversionFactor;
                                    posANose.Y *= conversionFactor;
                                    posBNose.X *= conversionFactor;
                                    posBNose.Y *= conversionFactor;

                                    var directionNose = MB_GeometryFactory.ParseDirection(cantBeamLayout.Direction);

                                    // An unparsed direction in nose mode silently makes nothing,
                                    // while Beam mode warns about it.
                                    if (directionNose != Vector3d.Unset)
                                    {
                                        // Shift the nose line by (matching cantilever beam length - nose Length)
                                        var beamLinesNose = data.Layout_CantileverBeam?.Where(c =>
                                            c.Type == "Beam" &&
                                            c.Floor == cantBeamLayout.Floor &&
                                            c.Direction == cantBeamLayout.Direction &&
                                            !c.Is_Void).ToList();
                                        // The first matching Beam row on the same floor with the
                                        // same direction string supplies the span. Its Length is
                                        // in layout units and is scaled together with the
                                        // difference below.
                                        double baseSpan = 0;
                                        if (beamLinesNose != null && beamLinesNose.Count > 0)
                                        {
                                            // With no matching beam the base span is 0, so the
                                            // offset is negative and the nose moves backward by
                                            // its own length.
                                            baseSpan = beamLinesNose[0].Length;
                                        }

                                        // Example: a Beam of 2.0 with a nose of 0.5 and factor
                                        // 1000 gives (2.0 − 0.5) × 1000 = 1500, so both nose
                                        // corners move 1500 along the direction.
                                        var noseOffsetMeters = (baseSpan - cantBeamLayout.Length) * conversionFactor;
                                        posANose += directionNose * noseOffsetMeters;
                                        posBNose += directionNose * noseOffsetMeters;

                                        // Z is set after the shift so the nose line lies at
                                        // beamTop.
                                        posANose.Z = beamTop;
                                        posBNose.Z = beamTop;
                                        beamLine = new Line(posANose, posBNose);
                                        hasBeam = true;
                                    }
                                }
                            }

                            // hasBeam is false for unknown types, malformed nose codes and
                            // unparsed nose directions; such rows are neither drawn nor counted.
                            if (hasBeam)
                            {
                                beamLines.Add(beamLine);

                                // The hash covers Length, so changing the length changes the hash,
                                // while the UUID (floor, type, base grid, direction) stays the
                                // same.
                                string cantBeamHash = MB_HashCalculator.ComputeHash(
                                    $"{cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}_{cantBeamLayout.Direction}_{cantBeamLayout.Length}_{cantBeamLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, cantBeamLayout.Base_Grid)}");
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"CANTBEAM_{cantBeamLayout.Floor}_{cantBeamLayout.Type}_{cantBeamLayout.Base_Grid}_{cantBeamLayout.Direction}",
                                    Category = "CantileverBeam",
                                    Floor = cantBeamLayout.Floor,
                                    TypeID = cantBeamLayout.Type_ID,
                                    Geometry = beamLine.ToNurbsCurve(),
                                    Hash = cantBeamHash
                                };
                                structuralMember.Metadata["Type"] = cantBeamLayout.Type;
                                structuralMember.Metadata["TypeID"] = cantBeamLayout.Type_ID;
                                structuralMember.Metadata["BaseGrid"] = cantBeamLayout.Base_Grid;
                                structuralMember.Metadata["Direction"] = cantBeamLayout.Direction;
                                // Length is measured on the built line, in model units.
                                structuralMember.Metadata["Length"] = beamLine.Length.ToString("F1");
                                structuralMember.Metadata["Rotation"] = cantBeamLayout.Rotation.ToString();
                                structuralMembers.Add(structuralMember);

                                cantileverBeamCount++;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during cantilever beam centerline generation.\nPlease check the debug log for details.\nLocation: {cantBeamLayout.Floor}_{cantBeamLayout.Base_Grid}",
                                $"UnexpectedError in CantileverBeam centerline generation at {cantBeamLayout.Floor}_{cantBeamLayout.Base_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 8. Generate Wall mid-surfaces
                if (data.Layout_Wall != null && !isFreePlan)
                {
                    // Walls are built only with a Pro licence; under the free plan wallSurfaces
                    // stays empty and the Walls output is an empty list.
                    foreach (var wallLayout in data.Layout_Wall)
                    {
                        if (wallLayout.Is_Void) continue;

                        try
                        {
                            // 8.1. Find catalog
                            var wallCatalog = data.FindCatalog(wallLayout.Type_ID, "Wall") as WallCatalog;
                            // The as-cast folds "missing" and "wrong type" into one null check.
                            if (wallCatalog == null)
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    wallLayout.Type_ID,
                                    "Wall",
                                    wallLayout.Floor);
                            }

                            // 8.2. Parse grid intersections
                            Point3d startPosition, endPosition;
                            try
                            {
                                startPosition = gridSystem.GetIntersection(wallLayout.Start_Grid);
                                endPosition = gridSystem.GetIntersection(wallLayout.End_Grid);
                            }
                            catch (Exception)
                            {
                                throw MBGridException.GridNotFoundError(
                                    $"{wallLayout.Start_Grid}-{wallLayout.End_Grid}",
                                    wallLayout.Floor);
                            }

                            // Apply unit conversion (Excel millimetres → model document unit)
                            startPosition.X *= conversionFactor;
                            startPosition.Y *= conversionFactor;
                            endPosition.X *= conversionFactor;
                            endPosition.Y *= conversionFactor;

                            // 8.3. Calculate floor level and wall height
                            var floorLevel = heightCalc.GetTopOfBeamLevel(wallLayout.Floor) * conversionFactor;
                            // Thickness is handed to the height calculator already in model units,
                            // as are the wall end points.
                            var wallThickness = wallCatalog.Thickness * conversionFactor;

                            // 8.4. Calculate wall height using MB_HeightCalculator
                            // CalculateWallHeight returns (startHeight, endHeight) in meters, so convert to model unit
                            var (startHeight, endHeight) = heightCalc.CalculateWallHeight(
                                wallLayout,
                                beamRegistry,
                                startPosition,
                                endPosition,
                                wallThickness,
                                conversionFactor
                            );
                            // Unlike the positions and the thickness, the returned heights need
                            // this extra scaling.
                            startHeight *= conversionFactor; // converted to model unit
                            endHeight *= conversionFactor; // converted to model unit

                            // 8.5. Calculate extrusion height
                            double extrusionHeight = endHeight - startHeight;

                            // 8.6. Set Z coordinates at FL position (bottom = floor level)
                            startPosition.Z = floorLevel;
                            // Both ends sit at the floor level, so the wall's height comes only
                            // from the extrusion below.
                            endPosition.Z = floorLevel;

                            // 8.7. Create wall surface by extruding line upward
                            var wallLine = new Line(startPosition, endPosition);
                            // Only the difference endHeight − startHeight sets the extrusion
                            // length; a negative difference points the vector downward.
                            var extrusionVector = Vector3d.ZAxis * extrusionHeight;

                            // The base line is extruded along Z, so the surface stands vertical
                            // over the wall's plan line.
                            var wallSurface = Surface.CreateExtrusion(wallLine.ToNurbsCurve(), extrusionVector);
                            // A null extrusion is dropped without a message and is not counted.
                            if (wallSurface != null)
                            {
                                wallSurfaces.Add(wallSurface);

                                // 8.8. Register in UUID registry
                                string wallHash = MB_HashCalculator.ComputeHash(
                                    $"{wallLayout.Floor}_{wallLayout.Start_Grid}_{wallLayout.End_Grid}_{wallLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, wallLayout.Start_Grid, wallLayout.End_Grid)}");
                                // The UUID uses floor and both grid names; the surface itself is
                                // stored as the member geometry.
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"WALL_{wallLayout.Floor}_{wallLayout.Start_Grid}_{wallLayout.End_Grid}",
                                    Category = "Wall",
                                    Floor = wallLayout.Floor,
                                    TypeID = wallLayout.Type_ID,
                                    Geometry = wallSurface,
                                    Hash = wallHash
                                };
                                structuralMember.Metadata["StartGrid"] = wallLayout.Start_Grid;
                                structuralMember.Metadata["EndGrid"] = wallLayout.End_Grid;
                                structuralMember.Metadata["TypeID"] = wallLayout.Type_ID;
                                // Height metadata is the extrusion height in model units, written
                                // with F1.
                                structuralMember.Metadata["Height"] = extrusionHeight.ToString("F1");
                                structuralMembers.Add(structuralMember);

                                wallCount++;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during wall surface generation.\nPlease check the debug log for details.\nLocation: {wallLayout.Floor}_{wallLayout.Start_Grid}-{wallLayout.End_Grid}",
                                $"UnexpectedError in Wall surface generation at {wallLayout.Floor}_{wallLayout.Start_Grid}-{wallLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 9. Generate Slab surfaces (LayoutSlab)
                if (data.Layout_Slab != null && !isFreePlan)
                {
                    // Layout_Slab rows are built only with a Pro licence.
                    foreach (var slabLayout in data.Layout_Slab)
                    {
                        if (slabLayout.Is_Void) continue;

                        try
                        {
                            // 9.1. Find catalog and validate type
                            var slabCatalog = data.FindCatalog(slabLayout.Type_ID, "Slab");
                            if (slabCatalog == null || !(slabCatalog is SlabCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    slabLayout.Type_ID,
                                    "Slab",
                                    slabLayout.Floor);
                            }

                            // 9.2. Parse area code
                            var area = gridSystem.ParseAreaCode(slabLayout.Area_Code);

                            // 9.3. Calculate floor level
                            var floorLevel = heightCalc.GetTopOfBeamLevel(slabLayout.Floor) * conversionFactor;

                            // 9.4. Floor plane
                            var plane = new Plane(new Point3d(0, 0, floorLevel), Vector3d.ZAxis);

                            // 9.5. Create slab surface from area corners (4 corners) - use floorLevel for Z-coordinate
                            var point1 = new Point3d(area.Corner(0).X * conversionFactor, area.Corner(0).Y * conversionFactor, floorLevel);
                            // Corners follow Rectangle3d's corner order: 0 at min X and min Y, 1
                            // at max X and min Y, 2 at max X and max Y, 3 at min X and max Y, all
                            // at the floor level.
                            var point2 = new Point3d(area.Corner(1).X * conversionFactor, area.Corner(1).Y * conversionFactor, floorLevel);
                            var point3 = new Point3d(area.Corner(2).X * conversionFactor, area.Corner(2).Y * conversionFactor, floorLevel);
                            var point4 = new Point3d(area.Corner(3).X * conversionFactor, area.Corner(3).Y * conversionFactor, floorLevel);

                            // With node offsets the quad corners replace the rectangle ones; X00,
                            // X10, X11 and X01 follow the same perimeter order.
                            if (gridSystem.AreaTouchesNodeOffset(slabLayout.Area_Code) &&
                                gridSystem.TryGetAreaQuad(slabLayout.Area_Code, out var slabQuad))
                            {
                                var s = slabQuad.Scaled(conversionFactor);
                                point1 = new Point3d(s.X00, s.Y00, floorLevel);
                                point2 = new Point3d(s.X10, s.Y10, floorLevel);
                                point3 = new Point3d(s.X11, s.Y11, floorLevel);
                                point4 = new Point3d(s.X01, s.Y01, floorLevel);
                            }

                            var slabSurface = NurbsSurface.CreateFromCorners(point1, point2, point3, point4);
                            // A null surface is dropped without a message and not counted.
                            if (slabSurface != null)
                            {
                                slabSurfaces.Add(slabSurface);

                                // The hash includes the corner node signature, so moving any
                                // corner node forces a resync of the slab.
                                string slabHash = MB_HashCalculator.ComputeHash($"{slabLayout.Floor}_{slabLayout.Area_Code}_{slabLayout.Type_ID}{MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(slabLayout.Area_Code))}");
                                // The UUID is only floor and area code; the type appears in the
                                // hash and the metadata.
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"SLAB_{slabLayout.Floor}_{slabLayout.Area_Code}",
                                    Category = "Slab",
                                    Floor = slabLayout.Floor,
                                    TypeID = slabLayout.Type_ID,
                                    Geometry = slabSurface,
                                    Hash = slabHash
                                };
                                structuralMember.Metadata["AreaCode"] = slabLayout.Area_Code;
                                structuralMember.Metadata["TypeID"] = slabLayout.Type_ID;
                                structuralMembers.Add(structuralMember);

                                slabCount++;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during slab surface generation.\nPlease check the debug log for details.\nLocation: {slabLayout.Floor}_{slabLayout.Area_Code}",
                                $"UnexpectedError in Slab surface generation at {slabLayout.Floor}_{slabLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 10. Generate Slab surfaces from SecondaryBeam with Slab_Type_ID in spans
                if (data.Layout_SecondaryBeam != null && !isFreePlan)
                {
                    // This slab pass runs over every non-void secondary row, including Division 0
                    // rows and rows without beam types that the beam pass skipped.
                    foreach (var secBeamLayout in data.Layout_SecondaryBeam)
                    {
                        if (secBeamLayout.Is_Void) continue;
                        // The slab loop indexes this list from GetSpansWithTrailing, not Spans
                        // directly, so its length can differ from the beam pass's span count.
                        var slabSpans = secBeamLayout.GetSpansWithTrailing().ToList();
                        // Rows without any slab type produce no slabs.
                        if (!slabSpans.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID)))
                            continue;

                        try
                        {
                            var slabSpansList = slabSpans;

                            // The area quad is taken once per row and cut per bay below.
                            MB_GridGeometry.GridQuad? baseQuadSb = null;
                            if (gridSystem.AreaTouchesNodeOffset(secBeamLayout.Area_Code) &&
                                gridSystem.TryGetAreaQuad(secBeamLayout.Area_Code, out var sbQuadForSlab))
                            {
                                baseQuadSb = sbQuadForSlab;
                            }

                            // With Division 0 the whole area becomes one slab. Only the first
                            // span's type and Z offset apply.
                            if (secBeamLayout.Division == 0)
                            {
                                // Division=0: 1 slab with the first span's Slab_Type_ID
                                var firstSpan = slabSpansList.FirstOrDefault();
                                var slabTypeID = firstSpan?.Slab_Type_ID?.Trim() ?? "";

                                // This continue runs inside the try and moves on to the next
                                // secondary row.
                                if (string.IsNullOrWhiteSpace(slabTypeID))
                                    continue;

                                // Offset_Slab_Z shifts the slab from the top-of-beam level;
                                // GenerateSingleSlabSurface scales it.
                                double offsetSlabZ = firstSpan?.Offset_Slab_Z ?? 0;
                                // Sub index 0 and no sub-area make the helper use the whole parsed
                                // area code.
                                GenerateSingleSlabSurface(secBeamLayout, slabTypeID, offsetSlabZ, 0, null,
                                    data, gridSystem, heightCalc, conversionFactor, ref slabSurfaces, ref slabCount, ref structuralMembers,
                                    quadArea: baseQuadSb);
                            }
                            else
                            {
                                // divisions: one slab per span entry (index-matched like Layout)
                                var divisions = secBeamLayout.Division + 1;
                                var area = gridSystem.ParseAreaCode(secBeamLayout.Area_Code);
                                // The coverage map is rebuilt for every secondary-beam row. Spans
                                // that a tertiary beam covers are skipped here because the
                                // tertiary slab pass draws them.
                                var coverageMap = TertiarySpanCoverageMap.Build(data);
                                // There are at most Division+1 slabs, one per bay, even if more
                                // span entries exist.
                                for (var i = 0; i < slabSpansList.Count && i < divisions; i++)
                                {
                                    var spanEntry = slabSpansList[i];
                                    var slabTypeID = spanEntry.Slab_Type_ID?.Trim() ?? "";
                                    // A blank slab type leaves that bay without a slab.
                                    if (string.IsNullOrWhiteSpace(slabTypeID)) continue;
                                    // The coverage lookup uses a 1-based span number while i is
                                    // 0-based.
                                    if (coverageMap.IsCoveredByTertiary(secBeamLayout, i + 1)) continue;
                                    double offsetSlabZ = spanEntry.Offset_Slab_Z;

                                    // The sub-area is the bay rectangle in unscaled grid units; a
                                    // null result skips the bay without a message.
                                    var subArea = CalculateSubAreaForStructuralModel(area, secBeamLayout.Direction, i, secBeamLayout.Division);
                                    if (subArea.HasValue)
                                    {
                                        // With node offsets the bay is cut from the area quad
                                        // using the same Division and zero-based index as the
                                        // rectangle.
                                        MB_GridGeometry.GridQuad? spanSlabQuad = null;
                                        if (baseQuadSb.HasValue)
                                        {
                                            spanSlabQuad = secBeamLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase)
                                                ? baseQuadSb.Value.SubQuadV(secBeamLayout.Division, i)
                                                : baseQuadSb.Value.SubQuadU(secBeamLayout.Division, i);
                                        }

                                        // Each bay's slab gets its index i as sub index, which
                                        // keeps the UUIDs apart within one row.
                                        GenerateSingleSlabSurface(secBeamLayout, slabTypeID, offsetSlabZ, i, subArea.Value,
                                            data, gridSystem, heightCalc, conversionFactor, ref slabSurfaces, ref slabCount, ref structuralMembers,
                                            quadArea: spanSlabQuad);
                                    }
                                }
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during slab surface generation from SecondaryBeam.\nPlease check the debug log for details.\nLocation: {secBeamLayout.Floor}_{secBeamLayout.Area_Code}",
                                $"UnexpectedError in SecondaryBeam Slab surface generation at {secBeamLayout.Floor}_{secBeamLayout.Area_Code}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // Tertiary slabs need Pro and the secondary list, since every row is placed inside
                // a parent bay.
                if (data.Layout_TertiaryBeam != null && data.Layout_SecondaryBeam != null && !isFreePlan)
                {
                    // This is the same parent map as in the tertiary beam pass, built again here.
                    var parentSBMap = data.Layout_SecondaryBeam
                        .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                        .GroupBy(sb => sb.Instance_ID)
                        .ToDictionary(g => g.Key, g => g.First());

                    foreach (var tb in data.Layout_TertiaryBeam)
                    {
                        if (tb.Is_Void) continue;
                        try
                        {
                            var spansWithTrailing = tb.GetSpansWithTrailing().ToList();
                            // Rows without slab types are skipped before any parent lookup.
                            if (!spansWithTrailing.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID)))
                                continue;

                            LayoutSecondaryBeam? parentSBLayout = null;
                            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) &&
                                parentSBMap.TryGetValue(tb.Parent_Instance_ID, out var foundSB))
                            {
                                parentSBLayout = foundSB;
                            }
                            else
                            {
                                parentSBLayout = data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                                    string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                            }

                            // An unresolved parent is skipped without a message here; the tertiary
                            // beam pass is the one that warns about it.
                            if (parentSBLayout == null) continue;

                            var area = gridSystem.ParseAreaCode(parentSBLayout.Area_Code);
                            // The clamps match the beam pass, so beams and slab strips are
                            // computed for the same bay.
                            int sbDivision = Math.Max(1, parentSBLayout.Division);
                            int spanIndex = Math.Max(1, tb.Parent_Span_Index);

                            double startCoord, endCoord, startNarrow, endNarrow;
                            // These bay bounds repeat the tertiary beam computation; if one
                            // changes, the other must change with it, or the slab strips and the
                            // beams will come from different bays.
                            if (parentSBLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                            {
                                double stride = (area.Y.Max - area.Y.Min) / (sbDivision + 1);
                                startCoord = area.Y.Min + (spanIndex - 1) * stride;
                                endCoord = area.Y.Min + spanIndex * stride;
                                startNarrow = area.X.Min;
                                endNarrow = area.X.Max;
                            }
                            else
                            {
                                double stride = (area.X.Max - area.X.Min) / (sbDivision + 1);
                                startNarrow = area.X.Min + (spanIndex - 1) * stride;
                                endNarrow = area.X.Min + spanIndex * stride;
                                startCoord = area.Y.Min;
                                endCoord = area.Y.Max;
                            }

                            MB_GridGeometry.GridQuad? subSpanQuad = null;
                            if (gridSystem.AreaTouchesNodeOffset(parentSBLayout.Area_Code) &&
                                gridSystem.TryGetAreaQuad(parentSBLayout.Area_Code, out var sbQuad))
                            {
                                subSpanQuad = parentSBLayout.Direction.Equals("X", StringComparison.OrdinalIgnoreCase)
                                    ? sbQuad.SubQuadV(sbDivision, spanIndex - 1)
                                    : sbQuad.SubQuadU(sbDivision, spanIndex - 1);
                            }

                            int tertDivision = Math.Max(1, tb.Division);
                            // Example: a tertiary Division of 0 clamps to 1 and gives 2 strips,
                            // even though the beam pass built no beams for that row.
                            int numTertSpans = tertDivision + 1;
                            // tertAlongX decides whether the strips are cut across the Y range or
                            // across the X range.
                            bool tertAlongX = tb.Direction.Equals("X", StringComparison.OrdinalIgnoreCase);

                            double slabTopLevel = heightCalc.GetTopOfBeamLevel(tb.Floor) * conversionFactor;

                            // At most numTertSpans strips are made, even when more span entries
                            // exist.
                            for (int ti = 0; ti < spansWithTrailing.Count && ti < numTertSpans; ti++)
                            {
                                var span = spansWithTrailing[ti];
                                string stID = span.Slab_Type_ID?.Trim() ?? "";
                                if (string.IsNullOrWhiteSpace(stID)) continue;

                                double pStart, pEnd, sStart, sEnd;
                                if (tertAlongX)
                                {
                                    // Each tertiary slab strip is one of Division+1 bays inside
                                    // the parent bay. For example, a 3 m bay with tertiary
                                    // Division=2 gives 1 m strips.
                                    double bayStride = (endCoord - startCoord) / numTertSpans;
                                    // For an X-direction tertiary row each strip keeps the full
                                    // narrow X range, and only Y is cut.
                                    pStart = startNarrow;
                                    pEnd = endNarrow;
                                    sStart = startCoord + ti * bayStride;
                                    sEnd = startCoord + (ti + 1) * bayStride;
                                }
                                else
                                {
                                    // For a Y-direction tertiary row each strip keeps the Y range,
                                    // and the narrow X range is cut.
                                    double bayStride = (endNarrow - startNarrow) / numTertSpans;
                                    pStart = startNarrow + ti * bayStride;
                                    pEnd = startNarrow + (ti + 1) * bayStride;
                                    sStart = startCoord;
                                    sEnd = endCoord;
                                }

                                // The strip level is the top of beam in model units plus this
                                // span's Z offset, also scaled.
                                double slabTopMm = slabTopLevel + span.Offset_Slab_Z * conversionFactor;
                                // The axis-aligned corners are built first as the fallback. When
                                // the parent area has node offsets, the sub-quad below replaces
                                // them.
                                var slabBrep = Brep.CreateFromCornerPoints(
                                    new Point3d(pStart * conversionFactor, sStart * conversionFactor, slabTopMm),
                                    new Point3d(pEnd * conversionFactor, sStart * conversionFactor, slabTopMm),
                                    new Point3d(pEnd * conversionFactor, sEnd * conversionFactor, slabTopMm),
                                    new Point3d(pStart * conversionFactor, sEnd * conversionFactor, slabTopMm),
                                    0.001);
                                // The sub-quad index ti comes from the same Division+1 bay count
                                // used above, so the quad and the rectangle describe the same
                                // strip.
                                if (subSpanQuad.HasValue)
                                {
                                    var q = tertAlongX
                                        ? subSpanQuad.Value.SubQuadV(tertDivision, ti)
                                        : subSpanQuad.Value.SubQuadU(tertDivision, ti);
                                    var quadM = q.Scaled(conversionFactor);
                                    // The quad corners replace the rectangle in the same perimeter
                                    // order, with the same 0.001 tolerance.
                                    slabBrep = Brep.CreateFromCornerPoints(
                                        new Point3d(quadM.X00, quadM.Y00, slabTopMm),
                                        new Point3d(quadM.X10, quadM.Y10, slabTopMm),
                                        new Point3d(quadM.X11, quadM.Y11, slabTopMm),
                                        new Point3d(quadM.X01, quadM.Y01, slabTopMm),
                                        0.001);
                                }

                                // A failed Brep skips the strip without a message.
                                if (slabBrep == null || slabBrep.Faces.Count == 0)
                                    continue;

                                // Only the first face is kept. A four-corner planar Brep is
                                // expected to yield a single face.
                                var slabSurface = slabBrep.Faces[0].DuplicateSurface();
                                // The surface goes to the Slabs output, while the member below
                                // stores a Brep made from it.
                                slabSurfaces.Add(slabSurface);

                                // The UUID uses the parent area, the one-based parent bay
                                // S{spanIndex} and the zero-based strip T_{ti}; Category
                                // TertiarySlab keeps these apart from plain slabs.
                                var sm = new StructuralMember
                                {
                                    UUID = $"TERTSLAB_{tb.Floor}_{tb.Parent_Area_Code}_S{spanIndex}_T_{ti}",
                                    Category = "TertiarySlab",
                                    Floor = tb.Floor,
                                    TypeID = stID,
                                    Geometry = slabSurface.ToBrep(),
                                    Hash = MB_HashCalculator.ComputeHash($"{tb.Floor}_{tb.Parent_Area_Code}_S{spanIndex}_T_{ti}_{stID}{MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(parentSBLayout.Area_Code))}")
                                };
                                sm.Metadata["AreaCode"] = tb.Parent_Area_Code;
                                sm.Metadata["ParentSpanIndex"] = spanIndex.ToString();
                                sm.Metadata["TertiarySubIndex"] = ti.ToString();
                                structuralMembers.Add(sm);

                                slabCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in a tertiary slab row, including MB exceptions, becomes
                            // a warning naming only the message.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"TertiarySlab surface generation failed: {ex.Message}");
                        }
                    }
                }

                // 10.5. Generate CantileverSlab surfaces
                if (data.Layout_CantileverSlab != null)
                {
                    // Cantilever slabs are built on every plan, unlike the other slab passes.
                    foreach (var cantSlabLayout in data.Layout_CantileverSlab)
                    {
                        if (cantSlabLayout.Is_Void) continue;

                        try
                        {
                            // 10.5.1. Find catalog
                            var cantSlabCatalog = data.FindCatalog(cantSlabLayout.Type_ID, "CantileverSlab");
                            // The lookup uses the CantileverSlab category and requires a
                            // SlabCatalog.
                            if (cantSlabCatalog == null || !(cantSlabCatalog is SlabCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    cantSlabLayout.Type_ID,
                                    "CantileverSlab",
                                    cantSlabLayout.Floor);
                            }

                            // 10.5.2. Parse base area
                            var baseArea = gridSystem.ParseAreaCode(cantSlabLayout.Base_Grid);

                            // 10.5.3. Calculate floor level
                            var floorLevel = heightCalc.GetTopOfBeamLevel(cantSlabLayout.Floor) * conversionFactor;

                            // 10.5.4. Parse direction
                            var direction = MB_GeometryFactory.ParseDirection(cantSlabLayout.Direction);
                            if (direction == Vector3d.Unset)
                            {
                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"Invalid direction: {cantSlabLayout.Direction}");
                                // An invalid direction warns and skips the row.
                                continue;
                            }

                            // 10.5.5. Create cantilever slab surface (extends from base area in Direction by length)
                            // The base area edge facing the direction is extruded outward
                            // Determine affected grid corners so node offsets apply to cantilever slabs.
                            string? cantCornerA = null;
                            string? cantCornerB = null;
                            // Corner labels stay null unless Base_Grid parses as a two-corner area
                            // code.
                            if (TryGetAreaCornerLabels(cantSlabLayout.Base_Grid, out var cxLo, out var cxHi, out var yLo, out var yHi))
                            {
                                // The dominant axis of the direction picks the extruded edge. For
                                // example, direction (1,0.2) is treated as +X and uses the xHi
                                // column; the same test appears in CreateCantileverSlabSurface and
                                // in the edge choice below, and they must stay in step.
                                if (Math.Abs(direction.X) > Math.Abs(direction.Y))
                                {
                                    // For +X the xHi column is the base edge and for −X the xLo
                                    // column. Example: "X1Y2-X3Y5" with +X gives corners X3-Y2 and
                                    // X3-Y5.
                                    var baseX = direction.X > 0 ? cxHi : cxLo;
                                    cantCornerA = baseX + "-" + yLo;
                                    cantCornerB = baseX + "-" + yHi;
                                }
                                else
                                {
                                    // For +Y the yHi row is the base edge and for −Y the yLo row,
                                    // each paired with both X labels.
                                    var baseY = direction.Y > 0 ? yHi : yLo;
                                    cantCornerA = cxLo + "-" + baseY;
                                    cantCornerB = cxHi + "-" + baseY;
                                }
                            }
                            // The signature stays empty when the base code has no "X#Y#-X#Y#"
                            // form. An empty signature also turns off the quad-based override
                            // below, so the member hash and the geometry path both rely on the
                            // same corner test.
                            string cantNodeSig = cantCornerA is not null
                                ? MB_GridSystem.NodeOffsetHashSig(data, cantCornerA, cantCornerB)
                                : "";

                            // The rectangle surface is built first and stays the result whenever
                            // the quad path below is not taken or returns null.
                            var cantSlabSurface = CreateCantileverSlabSurface(
                                baseArea,
                                direction,
                                cantSlabLayout.Length * conversionFactor,
                                floorLevel,
                                conversionFactor);

                            // The quad replaces the rectangle only when a node signature exists,
                            // so this path can follow shifted corners. When
                            // CreateCantileverSlabSurfaceFromEdge returns null, the rectangle
                            // surface built above is kept.
                            if (cantNodeSig.Length > 0 && gridSystem.TryGetAreaQuad(cantSlabLayout.Base_Grid, out var cantBaseQuad))
                            {
                                // The quad is scaled once, and its side is picked by the same
                                // dominant-axis test as above.
                                var cbq = cantBaseQuad.Scaled(conversionFactor);
                                Point3d base1, base2;
                                if (Math.Abs(direction.X) > Math.Abs(direction.Y))
                                {
                                    if (direction.X > 0)
                                    {
                                        // +X uses the 10–11 side of the quad, which matches the
                                        // xHi edge of the rectangle path.
                                        base1 = new Point3d(cbq.X10, cbq.Y10, floorLevel);
                                        base2 = new Point3d(cbq.X11, cbq.Y11, floorLevel);
                                    }
                                    else
                                    {
                                        // −X uses the 00–01 side, matching the xLo edge.
                                        base1 = new Point3d(cbq.X00, cbq.Y00, floorLevel);
                                        base2 = new Point3d(cbq.X01, cbq.Y01, floorLevel);
                                    }
                                }
                                else
                                {
                                    if (direction.Y > 0)
                                    {
                                        // +Y uses the 01–11 side, matching the yHi edge.
                                        base1 = new Point3d(cbq.X01, cbq.Y01, floorLevel);
                                        base2 = new Point3d(cbq.X11, cbq.Y11, floorLevel);
                                    }
                                    else
                                    {
                                        // −Y uses the 00–10 side, matching the yLo edge.
                                        base1 = new Point3d(cbq.X00, cbq.Y00, floorLevel);
                                        base2 = new Point3d(cbq.X10, cbq.Y10, floorLevel);
                                    }
                                }
                                // The edge helper extrudes perpendicular to the possibly shifted
                                // edge, so a skewed base edge gives a skewed slab.
                                var quadCantSurface = CreateCantileverSlabSurfaceFromEdge(
                                    base1,
                                    base2,
                                    direction,
                                    cantSlabLayout.Length * conversionFactor);
                                if (quadCantSurface != null)
                                    cantSlabSurface = quadCantSurface;
                            }

                            if (cantSlabSurface != null)
                            {
                                slabSurfaces.Add(cantSlabSurface);

                                // The hash covers Length, type and the node signature; the UUID
                                // has only floor, base grid and direction.
                                string cantSlabHash = MB_HashCalculator.ComputeHash($"{cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}_{cantSlabLayout.Direction}_{cantSlabLayout.Length}_{cantSlabLayout.Type_ID}{cantNodeSig}");
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"CANT_SLAB_{cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}_{cantSlabLayout.Direction}",
                                    Category = "CantileverSlab",
                                    Floor = cantSlabLayout.Floor,
                                    TypeID = cantSlabLayout.Type_ID,
                                    Geometry = cantSlabSurface,
                                    Hash = cantSlabHash
                                };
                                structuralMember.Metadata["BaseGrid"] = cantSlabLayout.Base_Grid;
                                structuralMember.Metadata["TypeID"] = cantSlabLayout.Type_ID;
                                structuralMember.Metadata["Direction"] = cantSlabLayout.Direction;
                                // Length metadata is the layout value, not a measured length,
                                // written with F1.
                                structuralMember.Metadata["Length"] = cantSlabLayout.Length.ToString("F1");
                                structuralMembers.Add(structuralMember);

                                cantileverSlabCount++;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during cantilever slab surface generation.\nPlease check the debug log for details.\nLocation: {cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}",
                                $"UnexpectedError in CantileverSlab surface generation at {cantSlabLayout.Floor}_{cantSlabLayout.Base_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 11. Generate Brace centerlines (Single and Double)
                if (data.Layout_Brace != null)
                {
                    // Braces have no free-plan cap.
                    foreach (var braceLayout in data.Layout_Brace)
                    {
                        if (braceLayout.Is_Void) continue;

                        try
                        {
                            // 11.1. Find catalog
                            var braceCatalog = data.FindCatalog(braceLayout.Type_ID, "Brace");
                            if (braceCatalog == null || !(braceCatalog is BraceCatalog))
                            {
                                throw MBGeometryException.CatalogNotFoundError(
                                    braceLayout.Type_ID,
                                    "Brace",
                                    braceLayout.Floor);
                            }

                            // 11.2. Check Type
                            if (!LayoutBraceHelper.IsSupported(braceLayout.Type))
                            {
                                // Unsupported types warn and skip the row; the message lists the
                                // accepted spellings.
                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"Invalid Type: {braceLayout.Type}. Must be 'Single' or 'Double' (also accepts 'X'/'Cross' as Double aliases, case-insensitive).");
                                continue;
                            }

                            // 11.3. Parse grid intersections
                            Point3d startPosition = gridSystem.GetIntersection(braceLayout.Start_Grid);
                            // These lookups are not wrapped, so an unknown grid reaches the
                            // generic catch and is shown as an unexpected error.
                            Point3d endPosition = gridSystem.GetIntersection(braceLayout.End_Grid);

                            // Apply unit conversion (Excel millimetres → model document unit)
                            startPosition.X *= conversionFactor;
                            startPosition.Y *= conversionFactor;
                            endPosition.X *= conversionFactor;
                            endPosition.Y *= conversionFactor;

                            // 11.4. Calculate floor level and column height
                            var floorLevel = heightCalc.GetTopOfBeamLevel(braceLayout.Floor) * conversionFactor;
                            // The brace height uses the column rule at Start_Grid with zero
                            // offsets, so it runs from the floor to the next level at top-of-beam
                            // height.
                            var columnLayoutForHeight = new LayoutColumn
                            {
                                Floor = braceLayout.Floor,
                                Grid_Intersection = braceLayout.Start_Grid,
                                Offset_Base = 0,
                                Offset_Top = 0
                            };
                            var columnHeight = heightCalc.CalculateColumnHeight(columnLayoutForHeight) * conversionFactor;

                            // 11.5. Create brace geometry based on Type
                            var bottomPoint = new Point3d(startPosition.X, startPosition.Y, floorLevel);
                            // The bottom sits at the start grid on the floor and the top at the
                            // end grid one storey up, so Start and End decide the lean. Example:
                            // start at (0,0) and end at (6,0) rises toward x = 6.
                            var topPoint = new Point3d(endPosition.X, endPosition.Y, floorLevel + columnHeight);

                            // The helper tests pick the branch; a supported type that matches
                            // neither builds nothing and is not counted.
                            if (LayoutBraceHelper.IsSingle(braceLayout.Type))
                            {
                                // Single brace: From Start_Grid to End_Grid
                                var braceLine = new Line(bottomPoint, topPoint);
                                braceLines.Add(braceLine);

                                // The hash covers Type, so switching a row between Single and
                                // Double changes it.
                                string braceHash = MB_HashCalculator.ComputeHash(
                                    $"{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_{braceLayout.Type_ID}_{braceLayout.Type}{MB_GridSystem.NodeOffsetHashSig(data, braceLayout.Start_Grid, braceLayout.End_Grid)}");
                                // A Single brace takes suffix _1, the same UUID as the first brace
                                // of a Double on the same floor and grids.
                                var structuralMember = new StructuralMember
                                {
                                    UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_1",
                                    Category = "Brace",
                                    Floor = braceLayout.Floor,
                                    TypeID = braceLayout.Type_ID,
                                    Geometry = braceLine.ToNurbsCurve(),
                                    Hash = braceHash
                                };
                                structuralMember.Metadata["Type"] = braceLayout.Type;
                                structuralMember.Metadata["TypeID"] = braceLayout.Type_ID;
                                structuralMember.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                structuralMember.Metadata["EndGrid"] = braceLayout.End_Grid;
                                structuralMember.Metadata["Length"] = braceLine.Length.ToString("F1");
                                structuralMember.Metadata["Rotation"] = braceLayout.Rotation.ToString();
                                structuralMembers.Add(structuralMember);

                                braceCount++;
                            }
                            else if (LayoutBraceHelper.IsDouble(braceLayout.Type))
                            {
                                // Double brace: 1st Brace from Start_Grid to End_Grid, 2nd Brace from End_Grid to Start_Grid
                                var braceLine1 = new Line(bottomPoint, topPoint); // Start_Grid → End_Grid
                                braceLines.Add(braceLine1);

                                // The second brace mirrors the first, with its bottom at the end
                                // grid and its top at the start grid, so the pair forms an X.
                                var bottomPoint2 = new Point3d(endPosition.X, endPosition.Y, floorLevel);
                                var topPoint2 = new Point3d(startPosition.X, startPosition.Y, floorLevel + columnHeight);
                                var braceLine2 = new Line(bottomPoint2, topPoint2); // End_Grid → Start_Grid
                                braceLines.Add(braceLine2);

                                // Register both braces in UUID registry
                                string brace1Hash = MB_HashCalculator.ComputeHash(
                                    $"{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_{braceLayout.Type_ID}_{braceLayout.Type}{MB_GridSystem.NodeOffsetHashSig(data, braceLayout.Start_Grid, braceLayout.End_Grid)}");
                                var structuralMember1 = new StructuralMember
                                {
                                    UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_1",
                                    Category = "Brace",
                                    Floor = braceLayout.Floor,
                                    TypeID = braceLayout.Type_ID,
                                    Geometry = braceLine1.ToNurbsCurve(),
                                    Hash = brace1Hash
                                };
                                structuralMember1.Metadata["Type"] = braceLayout.Type;
                                structuralMember1.Metadata["TypeID"] = braceLayout.Type_ID;
                                structuralMember1.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                structuralMember1.Metadata["EndGrid"] = braceLayout.End_Grid;
                                structuralMember1.Metadata["Index"] = "1";
                                structuralMember1.Metadata["Length"] = braceLine1.Length.ToString("F1");
                                structuralMember1.Metadata["Rotation"] = braceLayout.Rotation.ToString();
                                structuralMembers.Add(structuralMember1);

                                // Suffix _2 separates the second brace; its hash is the same value
                                // as the first brace's hash.
                                var structuralMember2 = new StructuralMember
                                {
                                    UUID = $"BRACE_{braceLayout.Floor}_{braceLayout.Start_Grid}_{braceLayout.End_Grid}_2",
                                    Category = "Brace",
                                    Floor = braceLayout.Floor,
                                    TypeID = braceLayout.Type_ID,
                                    Geometry = braceLine2.ToNurbsCurve(),
                                    Hash = brace1Hash
                                };
                                structuralMember2.Metadata["Type"] = braceLayout.Type;
                                structuralMember2.Metadata["TypeID"] = braceLayout.Type_ID;
                                structuralMember2.Metadata["StartGrid"] = braceLayout.Start_Grid;
                                structuralMember2.Metadata["EndGrid"] = braceLayout.End_Grid;
                                structuralMember2.Metadata["Index"] = "2";
                                structuralMember2.Metadata["Length"] = braceLine2.Length.ToString("F1");
                                structuralMember2.Metadata["Rotation"] = braceLayout.Rotation.ToString();
                                structuralMembers.Add(structuralMember2);

                                // Each Double row counts as two braces.
                                braceCount += 2;
                            }
                        }
                        catch (MBGeometryException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBGridException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (MBException ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        }
                        catch (Exception ex)
                        {
                            var structureModelException = new MBException(
                                $"An unexpected error occurred during brace centerline generation.\nPlease check the debug log for details.\nLocation: {braceLayout.Floor}_{braceLayout.Start_Grid}-{braceLayout.End_Grid}",
                                $"UnexpectedError in Brace centerline generation at {braceLayout.Floor}_{braceLayout.Start_Grid}-{braceLayout.End_Grid}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                                this.Name,
                                ex);
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        }
                    }
                }

                // 13. Generate LoadSymbols (arrow glyphs at Excel-entered positions).
                //     Beam-only loads (PointLoad / LineLoad) - the centerline lookup filters
                //     non-beam Parent_Member_Type and silently skips unresolved items.
                int pointLoadSymbolCount = 0;
                int lineLoadSymbolCount = 0;

                // Point loads are drawn only as symbols; they are never registered or synced.
                if (data.Layout_BeamPointLoad != null)
                {
                    // Load rows have no void check here; every row is attempted.
                    foreach (var load in data.Layout_BeamPointLoad)
                    {
                        try
                        {
                            // The parent line is rebuilt from the load's own floor and grids, not
                            // looked up among the beams built above.
                            var parentLine = ResolveBeamLineForLoad(
                                data, load.Parent_Member_Type, load.Floor,
                                load.Start_Grid, load.End_Grid,
                                gridSystem, heightCalc, conversionFactor);
                            if (parentLine == null) continue; // Cantilever / unresolved - skip silently

                            // The position is in meters along the beam from the start grid.
                            // CreatePointLoadArrow clamps it to the beam.
                            double positionMm = load.Position * conversionFactor; // meters → model unit
                            var arrow = CreatePointLoadArrow(parentLine.Value, positionMm, conversionFactor);
                            if (arrow != null)
                            {
                                // Each arrow holds three curves: the shaft and two head strokes.
                                foreach (var c in arrow)
                                {
                                    if (c != null) loadSymbolCurves.Add(c);
                                }
                                pointLoadSymbolCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure names the floor and Load_ID, and the loop goes on.
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"PointLoad symbol generation failed (Floor={load.Floor}, Load_ID={load.Load_ID}): {ex.Message}");
                        }
                    }
                }

                // Line loads resolve their parent line the same way as point loads.
                if (data.Layout_BeamLineLoad != null)
                {
                    foreach (var load in data.Layout_BeamLineLoad)
                    {
                        try
                        {
                            var parentLine = ResolveBeamLineForLoad(
                                data, load.Parent_Member_Type, load.Floor,
                                load.Start_Grid, load.End_Grid,
                                gridSystem, heightCalc, conversionFactor);
                            if (parentLine == null) continue;

                            // Range values are scaled into model units so they can be compared
                            // with the beam's length.
                            double startMm = load.Range_Start * conversionFactor;
                            double endMm = load.Range_End * conversionFactor;
                            // Zero-length or reversed ranges are reported and skipped, even though
                            // CreateLineLoadArrowBand would also return nothing for them.
                            if (endMm <= startMm)
                            {
                                // Skip invalid ranges so the geometry loop keeps going.
                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"LineLoad symbol skipped: Range_End ({load.Range_End}) must be greater than Range_Start ({load.Range_Start}) " +
                                    $"(Floor={load.Floor}, Load_ID={load.Load_ID}). Run V01 Validator to fix the load range.");
                                continue;
                            }

                            // The band clamps the range to the beam, so a range lying beyond the
                            // beam end comes back as an empty list.
                            var band = CreateLineLoadArrowBand(parentLine.Value, startMm, endMm, conversionFactor);
                            if (band != null)
                            {
                                foreach (var c in band)
                                {
                                    if (c != null) lineLoadCurves.Add(c);
                                }
                                lineLoadSymbolCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"LineLoad symbol generation failed (Floor={load.Floor}, Load_ID={load.Load_ID}): {ex.Message}");
                        }
                    }
                }

                // 14. Generate foundation / pile SYMBOLS (display only - never appended
                //     to the StructuralMember registry: no Hash/UUID/Sync).
                if (data.Layout_IsolatedFoundation != null)
                {
                    foreach (var fnd in data.Layout_IsolatedFoundation)
                    {
                        if (fnd.Is_Void) continue;
                        try
                        {
                            // A missing or wrong-type catalog skips the foundation without any
                            // message.
                            if (!(data.FindCatalog(fnd.Type_ID, "IsolatedFoundation") is IsolatedFoundationCatalog fndCat)) continue;

                            // This lookup is not wrapped; a bad grid reaches the warning catch
                            // below.
                            var fndPos = gridSystem.GetIntersection(fnd.Grid_Intersection);
                            // Foundation top = beam top level + Offset_Top
                            double fndTop = heightCalc.GetTopOfBeamLevel(fnd.Floor) * conversionFactor
                                          + fnd.Offset_Top * conversionFactor;
                            // Width_X runs along world X and Width_Y along world Y, since the
                            // symbol is drawn at angle 0.
                            double fw = fndCat.Width_X * conversionFactor;
                            double fd = fndCat.Width_Y * conversionFactor;
                            // Zero or negative sizes skip the symbol without a message.
                            if (fw <= 0 || fd <= 0) continue;

                            // The grid point and offset are both in meters, so the sum is scaled
                            // once here.
                            var center = new Point3d(
                                fndPos.X * conversionFactor + fnd.Offset_X * conversionFactor,
                                fndPos.Y * conversionFactor + fnd.Offset_Y * conversionFactor,
                                fndTop);

                            // Draws four outline edges plus two diagonals, six curves per
                            // foundation.
                            AddRectSymbol(foundationCurves, center, fw, fd, 0, withDiagonals: true);
                        }
                        catch (Exception ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"IsolatedFoundation symbol generation failed (Floor={fnd.Floor}, Grid={fnd.Grid_Intersection}): {ex.Message}");
                        }
                    }
                }

                if (data.Layout_StripFoundation != null)
                {
                    foreach (var fnd in data.Layout_StripFoundation)
                    {
                        if (fnd.Is_Void) continue;
                        try
                        {
                            // A missing or wrong-type catalog skips the strip without a message.
                            if (!(data.FindCatalog(fnd.Type_ID, "StripFoundation") is StripFoundationCatalog fndCat)) continue;

                            var ptA = gridSystem.GetIntersection(fnd.Start_Grid);
                            var ptB = gridSystem.GetIntersection(fnd.End_Grid);
                            double fndTop = heightCalc.GetTopOfBeamLevel(fnd.Floor) * conversionFactor
                                          + fnd.Offset_Top * conversionFactor;

                            // The direction is taken in unscaled grid units, from the start grid
                            // toward the end grid.
                            var stripDirRaw = ptB - ptA;
                            // Coincident grids give no direction, and the strip is skipped.
                            if (stripDirRaw.Length < 1e-6) continue;
                            stripDirRaw.Unitize();
                            // The start and end offsets are applied in meters before scaling,
                            // since ptA and ptB are still unconverted grid coordinates.
                            ptA += stripDirRaw * fnd.Offset_Start;
                            // Offset_Start trims from the start end and Offset_End from the far
                            // end, both along the strip.
                            ptB -= stripDirRaw * fnd.Offset_End;
                            double stripLength = (ptB - ptA).Length;
                            // Drops a strip whose trimmed ends coincide.
                            if (stripLength < 1e-6) continue;

                            double stripWidth = fndCat.Footing_Width * conversionFactor;
                            if (stripWidth <= 0) continue;

                            // The midpoint is still unscaled; it is scaled when ptMid is built.
                            var midPt = (ptA + ptB) / 2.0;
                            // The plan angle in radians turns the rectangle to follow the strip.
                            // Example: a strip along +Y gives π/2.
                            double angle = Math.Atan2(stripDirRaw.Y, stripDirRaw.X);

                            var ptMid = new Point3d(midPt.X * conversionFactor, midPt.Y * conversionFactor, fndTop);
                            // stripLength is in meters and scaled here; stripWidth was already
                            // scaled above.
                            AddRectSymbol(foundationCurves, ptMid, stripLength * conversionFactor, stripWidth, angle, withDiagonals: false);
                            var p0 = new Point3d(ptA.X * conversionFactor, ptA.Y * conversionFactor, fndTop);
                            var p1 = new Point3d(ptB.X * conversionFactor, ptB.Y * conversionFactor, fndTop);
                            // A centerline between the trimmed ends is drawn over the outline;
                            // strips have no diagonals.
                            foundationCurves.Add(new LineCurve(p0, p1));
                        }
                        catch (Exception ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"StripFoundation symbol generation failed (Floor={fnd.Floor}): {ex.Message}");
                        }
                    }
                }

                if (data.Layout_MatFoundation != null)
                {
                    foreach (var fnd in data.Layout_MatFoundation)
                    {
                        if (fnd.Is_Void) continue;
                        try
                        {
                            // Only the catalog type is checked; no catalog size enters the mat
                            // symbol.
                            if (!(data.FindCatalog(fnd.Type_ID, "MatFoundation") is MatFoundationCatalog)) continue;

                            // Mat foundations are raised by Offset_Z, not Offset_Top.
                            double fndTop = heightCalc.GetTopOfBeamLevel(fnd.Floor) * conversionFactor
                                          + fnd.Offset_Z * conversionFactor;

                            Point3d[] corners;
                            // The same node-offset rule as the slabs applies: the quad is used
                            // only when the area touches an offset node.
                            if (gridSystem.AreaTouchesNodeOffset(fnd.Area_Code) &&
                                gridSystem.TryGetAreaQuad(fnd.Area_Code, out var fndQuad))
                            {
                                var q = fndQuad.Scaled(conversionFactor);
                                corners = new[]
                                {
                                    new Point3d(q.X00, q.Y00, fndTop), new Point3d(q.X10, q.Y10, fndTop),
                                    new Point3d(q.X11, q.Y11, fndTop), new Point3d(q.X01, q.Y01, fndTop)
                                };
                            }
                            else
                            {
                                // BoundingBox gives the min and max points, and the corners are
                                // built counter-clockwise from the min.
                                var bbox = gridSystem.ParseAreaCode(fnd.Area_Code).BoundingBox;
                                corners = new Point3d[4];
                                corners[0] = new Point3d(bbox.Min.X * conversionFactor, bbox.Min.Y * conversionFactor, fndTop);
                                corners[1] = new Point3d(bbox.Max.X * conversionFactor, bbox.Min.Y * conversionFactor, fndTop);
                                corners[2] = new Point3d(bbox.Max.X * conversionFactor, bbox.Max.Y * conversionFactor, fndTop);
                                corners[3] = new Point3d(bbox.Min.X * conversionFactor, bbox.Max.Y * conversionFactor, fndTop);
                            }

                            // The perimeter corner order is what the diagonals in AddQuadSymbol
                            // rely on.
                            AddQuadSymbol(foundationCurves, corners, withDiagonals: true);
                        }
                        catch (Exception ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"MatFoundation symbol generation failed (Floor={fnd.Floor}, Area={fnd.Area_Code}): {ex.Message}");
                        }
                    }
                }

                if (data.Layout_Pile != null)
                {
                    foreach (var pile in data.Layout_Pile)
                    {
                        if (pile.Is_Void) continue;
                        try
                        {
                            // A missing or wrong-type catalog skips the pile without a message.
                            if (!(data.FindCatalog(pile.Type_ID, "Pile") is PileCatalog pileCat)) continue;

                            var pilePos = gridSystem.GetIntersection(pile.Grid_Intersection);
                            double pileTopZ = heightCalc.GetTopOfBeamLevel(pile.Floor) * conversionFactor
                                            + pile.Offset_Top * conversionFactor;
                            // The head circle radius is half the scaled diameter. The shaft runs
                            // straight down by the pile length from the pile top.
                            double pileR = pileCat.Diameter * conversionFactor * 0.5;
                            double pileLen = pileCat.Length * conversionFactor;
                            // A zero or negative diameter or length skips the pile.
                            if (pileR <= 0 || pileLen <= 0) continue;

                            // The cap widths are scaled before the call, so the returned offsets
                            // are in model units and are added directly.
                            var offsets = MB_GeometryFactory.GetPileArrangementOffsets(
                                pile.Arrangement, pile.Pile_Cap_Width_X * conversionFactor,
                                pile.Pile_Cap_Width_Y * conversionFactor);
                            // An unknown arrangement gives no offsets and the pile draws nothing
                            // without a warning.
                            if (offsets == null || offsets.Count == 0) continue;

                            double baseX = pilePos.X * conversionFactor;
                            double baseY = pilePos.Y * conversionFactor;

                            // Each offset adds one shaft and one head circle, so n offsets add 2n
                            // curves.
                            foreach (var off in offsets)
                            {
                                var head = new Point3d(baseX + off.X, baseY + off.Y, pileTopZ);
                                // The tip lies straight below the head.
                                var tip = new Point3d(head.X, head.Y, pileTopZ - pileLen);

                                pileCurves.Add(new LineCurve(head, tip));

                                // The circle lies in a horizontal plane at the pile top.
                                var headCircle = new Circle(new Plane(head, Vector3d.ZAxis), pileR);
                                pileCurves.Add(new ArcCurve(headCircle));
                            }
                        }
                        catch (Exception ex)
                        {
                            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Pile symbol generation failed (Floor={pile.Floor}, Grid={pile.Grid_Intersection}): {ex.Message}");
                        }
                    }
                }

                // 15. Set output
                DA.SetDataList(0, columnLines);
                // Each of these outputs is set even when its list is empty.
                DA.SetDataList(1, postLines);
                DA.SetDataList(2, beamLines);
                DA.SetDataList(3, wallSurfaces);
                DA.SetDataList(4, slabSurfaces);
                DA.SetDataList(5, braceLines);
                DA.SetDataList(6, loadSymbolCurves);
                DA.SetDataList(7, lineLoadCurves);
                // Output 8 is the Info text, set at the end after sync. Indices follow the
                // registration order in RegisterOutputParams.
                DA.SetDataList(9, foundationCurves);
                // Piles have their own output even though they share the foundation preview cache.
                DA.SetDataList(10, pileCurves);

                // Cache for preview
                _previewModelLines.Clear();
                // The caches are refilled only when the solve reaches this point; a validation
                // failure above leaves the previous preview in place.
                _previewModelLines.AddRange(columnLines);
                _previewModelLines.AddRange(postLines);
                _previewModelLines.AddRange(beamLines);
                // Braces join the line cache after the beams and are drawn the same way.
                _previewModelLines.AddRange(braceLines);
                _previewModelSurfaces.Clear();
                if (wallSurfaces != null) _previewModelSurfaces.AddRange(wallSurfaces);
                if (slabSurfaces != null) _previewModelSurfaces.AddRange(slabSurfaces);
                _previewLoadCurves.Clear();
                if (loadSymbolCurves != null) _previewLoadCurves.AddRange(loadSymbolCurves);
                if (lineLoadCurves != null) _previewLoadCurves.AddRange(lineLoadCurves);
                _previewFoundationCurves.Clear();
                if (foundationCurves != null) _previewFoundationCurves.AddRange(foundationCurves);
                // Piles are added after the foundation outlines in the same cache.
                if (pileCurves != null) _previewFoundationCurves.AddRange(pileCurves);

                // 16. Generate info message
                string infoString = "";

                // 17. Handle sync
                if (sync && isFreePlan)
                {
                    // Setting sync to false here sends the flow to the else branch below, so Info
                    // reports "not synced".
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Sync to Rhino is a Pro feature. Enable Sync with a Pro license.");
                    sync = false;
                }

                // Sync sends every registered member. Foundations, piles and loads are never in
                // the list, so they are never synced.
                if (sync && structuralMembers.Count > 0)
                {
                    // A sync failure only marks the info string as not synced; the geometry
                    // outputs set above remain.
                    try
                    {
                        // Each member is copied into a PlacedMember with its own Metadata
                        // dictionary; the geometry object itself is passed as is.
                        var syncMembers = structuralMembers.Select(sm => new MB_ModelManager.PlacedMember
                        {
                            UUID = sm.UUID,
                            Category = sm.Category,
                            Floor = sm.Floor,
                            TypeID = sm.TypeID,
                            Geometry = sm.Geometry,
                            Hash = sm.Hash,
                            Metadata = new Dictionary<string, string>(sm.Metadata)
                        }).ToList();

                        // The layer name must match the one printed by BuildInfoString.
                        MB_ModelManager.SyncMembers(syncMembers, null, "MB_Str_AnalysisModel");

                        infoString = BuildInfoString(
                            columnCount, postCount, mainBeamCount, secondaryBeamCount, cantileverBeamCount,
                            wallCount, slabCount, cantileverSlabCount, braceCount, synced: true, tertiaryBeamCount);
                        // The remark counts every registered member, including tertiary slabs and
                        // both braces of each Double row.
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Synced {structuralMembers.Count} members to Rhino.");
                    }
                    catch (MBDataException ex)
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        infoString = BuildInfoString(
                            columnCount, postCount, mainBeamCount, secondaryBeamCount, cantileverBeamCount,
                            wallCount, slabCount, cantileverSlabCount, braceCount, synced: false, tertiaryBeamCount);
                    }
                    catch (MBException ex)
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                        infoString = BuildInfoString(
                            columnCount, postCount, mainBeamCount, secondaryBeamCount, cantileverBeamCount,
                            wallCount, slabCount, cantileverSlabCount, braceCount, synced: false, tertiaryBeamCount);
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are wrapped so only the short user message is shown.
                        var structureModelException = new MBException(
                            "An error occurred during synchronization with Rhino document.\nPlease check the debug log for details.",
                            $"UnexpectedError in Sync: {ex.Message}\nStackTrace: {ex.StackTrace}",
                            this.Name,
                            ex);
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
                        infoString = BuildInfoString(
                            columnCount, postCount, mainBeamCount, secondaryBeamCount, cantileverBeamCount,
                            wallCount, slabCount, cantileverSlabCount, braceCount, synced: false, tertiaryBeamCount);
                    }
                }
                else
                {
                    // This branch covers sync turned off, the free plan and an empty member list.
                    infoString = BuildInfoString(
                        columnCount, postCount, mainBeamCount, secondaryBeamCount, cantileverBeamCount,
                        wallCount, slabCount, cantileverSlabCount, braceCount, synced: false, tertiaryBeamCount);
                }

                // Info is set last; any exception that reaches the outer catch leaves it unset.
                DA.SetData(8, infoString);
            }
            catch (MBGeometryException ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (MBGridException ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (MBDataException ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (MBException ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
            }
            catch (Exception ex)
            {
                // The generic wrapper shows one message for any failure not caught in a pass.
                var structureModelException = new MBException(
                    "An unexpected error occurred during structural analysis model generation.\nPlease check the debug log for details.",
                    $"UnexpectedError in {this.Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    this.Name,
                    ex);
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, structureModelException.UserMessage);
            }
        }

        /// <summary>
        /// Creates a cantilever slab surface extending from a base area in a specified direction
        /// </summary>
        /// <param name="baseArea">Base area rectangle</param>
        /// <param name="direction">Extension direction</param>
        /// <param name="length">Cantilever length in model units</param>
        /// <param name="floorLevel">Floor level in model units</param>
        /// <param name="conversionFactor">Unit conversion factor</param>
        /// <returns>Surface representing the cantilever slab, or null if creation fails</returns>
        private Surface CreateCantileverSlabSurface(Rectangle3d baseArea, Vector3d direction, double length, double floorLevel, double conversionFactor)
        {
            // The four corners are filled in an order that keeps them a perimeter loop for
            // CreateFromCorners.
            var points = new Point3d[4];

            // The cantilever extends from the base area in the given direction
            // Base area corners
            var baseMin = new Point3d(baseArea.Corner(0).X * conversionFactor, baseArea.Corner(0).Y * conversionFactor, floorLevel);
            // baseArea is in unscaled grid units and each corner is scaled here, while length
            // arrives already scaled.
            var baseMax = new Point3d(baseArea.Corner(1).X * conversionFactor, baseArea.Corner(1).Y * conversionFactor, floorLevel);
            var baseCorner2 = new Point3d(baseArea.Corner(2).X * conversionFactor, baseArea.Corner(2).Y * conversionFactor, floorLevel);
            var baseCorner3 = new Point3d(baseArea.Corner(3).X * conversionFactor, baseArea.Corner(3).Y * conversionFactor, floorLevel);

            // Cantilever offset
            direction.Unitize();
            // Vector3d is a struct, so Unitize changed only this copy; the offset has the given
            // length along the direction.
            var offset = direction * length;

            // The cantilever slab extends from the edge of the base area facing the direction
            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
            {
                // X direction cantilever
                if (direction.X > 0)
                {
                    // Extend from max X edge
                    points[0] = baseMax;  // min Y, max X
                    // Example: area 0..6 by 0..4, factor 1, +X and length 2 give corners (6,0),
                    // (8,0), (8,4) and (6,4).
                    points[1] = baseMax + offset; // min Y, max X + offset
                    points[2] = baseCorner2 + offset; // max Y, max X + offset
                    points[3] = baseCorner2; // max Y, max X
                }
                else
                {
                    // Extend from min X edge
                    points[0] = baseMin;  // min Y, min X
                    // −X uses corners 0 and 3 on the min X edge.
                    points[1] = baseMin + offset; // min Y, min X + offset
                    points[2] = baseCorner3 + offset; // max Y, min X + offset
                    points[3] = baseCorner3; // max Y, min X
                }
            }
            else
            {
                // Y direction cantilever
                if (direction.Y > 0)
                {
                    // Extend from max Y edge
                    points[0] = baseCorner2; // max X, max Y
                    // The +Y edge runs from corner 2 to corner 3, and the offset corners follow in
                    // reverse so the loop stays closed.
                    points[1] = baseCorner3; // min X, max Y
                    points[2] = baseCorner3 + offset; // min X, max Y + offset
                    points[3] = baseCorner2 + offset; // max X, max Y + offset
                }
                else
                {
                    // Extend from min Y edge
                    points[0] = baseMin; // min X, min Y
                    // −Y uses corners 0 and 1 on the min Y edge.
                    points[1] = baseMax; // max X, min Y
                    points[2] = baseMax + offset; // max X, min Y + offset
                    points[3] = baseMin + offset; // min X, min Y + offset
                }
            }

            // The caller checks for null before adding the result.
            return NurbsSurface.CreateFromCorners(points[0], points[1], points[2], points[3]);
        }

        /// <summary>
        /// Creates a cantilever slab from an explicit base edge (<paramref name="baseA"/>-<paramref name="baseB"/>),
        /// extruded perpendicular to that edge so node offsets are followed.
        /// </summary>
        /// <param name="baseA">One endpoint of the slab base edge (absolute coordinates, floor level)</param>
        /// <param name="baseB">Other endpoint of the slab base edge</param>
        /// <param name="nominalDirection">Nominal extension direction; only used to pick the side of the edge</param>
        /// <param name="length">Cantilever length (absolute coordinates)</param>
        /// <returns>Extruded surface, or null if the extension direction is degenerate</returns>
        private static Surface? CreateCantileverSlabSurfaceFromEdge(
            Point3d baseA, Point3d baseB, Vector3d nominalDirection, double length)
        {
            var edge = baseB - baseA;
            // Zeroing Z keeps the perpendicular horizontal even when the two points differ in
            // height.
            edge.Z = 0;

            // Perpendicular to the edge in plan
            var ext = new Vector3d(edge.Y, -edge.X, 0);
            // Unitize fails on a zero-length edge, which happens when both base corners coincide,
            // and null then signals no surface.
            if (!ext.Unitize()) return null;

            // Align sign with the nominal direction
            if ((ext * nominalDirection) < 0) ext = -ext;

            // The dot product only picks the side; a nominal direction along the edge gives zero
            // and keeps the clockwise side. Example: edge (0,5,0) gives ext (1,0,0); nominal
            // (−1,0,0) flips it, so length 2 moves both corners by (−2,0,0).
            var offset = ext * length;
            // The order A, A+offset, B+offset, B forms a perimeter loop.
            return NurbsSurface.CreateFromCorners(baseA, baseA + offset, baseB + offset, baseB);
        }

        /// <summary>
        /// Extracts grid intersection labels (xLo, xHi, yLo, yHi) from an area-code string of the
        /// form "X#Y#-X#Y#", normalized so that lo &lt; hi on both axes.
        /// </summary>
        private static bool TryGetAreaCornerLabels(string areaCode, out string xLo, out string xHi, out string yLo, out string yHi)
        {
            // The outs are assigned first because every out parameter must be set before the early
            // false return; callers must test the return value before using any label.
            xLo = xHi = yLo = yHi = null;
            // A null code becomes empty and fails the match.
            var trimmed = (areaCode ?? "").Trim();
            // The whole string must be two X#Y# corners joined by '-'; IgnoreCase accepts lower
            // case, and the labels keep the case as written.
            var m = System.Text.RegularExpressions.Regex.Match(
                trimmed,
                @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;

            // Groups 1 and 2 are the first corner and groups 3 and 4 the second; they are sorted
            // just below.
            xLo = m.Groups[1].Value;
            yLo = m.Groups[2].Value;
            xHi = m.Groups[3].Value;
            yHi = m.Groups[4].Value;

            // The labels sort by their integer index, not as text, so "X10" ranks above "X9". For
            // example "X3Y5-X1Y2" becomes xLo=X1, xHi=X3, yLo=Y2, yHi=Y5.
            if (int.Parse(xHi.Substring(1)) < int.Parse(xLo.Substring(1)))
            { var t = xLo; xLo = xHi; xHi = t; }
            // Example: "X1Y5-X3Y2" keeps the X order and swaps Y, giving yLo Y2 and yHi Y5. A
            // digit run beyond int range makes int.Parse throw to the caller.
            if (int.Parse(yHi.Substring(1)) < int.Parse(yLo.Substring(1)))
            { var t = yLo; yLo = yHi; yHi = t; }
            return true;
        }

        /// <summary>
        /// Returns the four corner grid refs of an area code (labels only), or an empty array
        /// when the code does not match "X#Y#-X#Y#".
        /// </summary>
        private static string[] AreaCornerGridRefs(string areaCode)
        {
            // This uses the same pattern as TryGetAreaCornerLabels, so both accept the same codes.
            var m = System.Text.RegularExpressions.Regex.Match(
                (areaCode ?? "").Trim(),
                @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // An empty array still flows into NodeOffsetHashSig, so callers hash nothing
            // grid-specific for codes that do not match.
            if (!m.Success) return Array.Empty<string>();

            var xLo = m.Groups[1].Value;
            var yLo = m.Groups[2].Value;
            var xHi = m.Groups[3].Value;
            var yHi = m.Groups[4].Value;
            // The corners come out in the order (xLo,yLo), (xHi,yLo), (xHi,yHi), (xLo,yHi), with
            // each label written as "X#-Y#". Unlike TryGetAreaCornerLabels, the labels are not
            // sorted here, so the order follows the code as written.
            return new[] { xLo + "-" + yLo, xHi + "-" + yLo, xHi + "-" + yHi, xLo + "-" + yHi };
        }

        /// <summary>
        /// Calculates a subArea rectangle for the structural model
        /// </summary>
        private Rectangle3d? CalculateSubAreaForStructuralModel(Rectangle3d area, string direction, int index, int division)
        {
            // Any failure in the strip computation lands in the catch below.
            try
            {
                // For X-direction rows the bay is cut along Y and keeps the full X range.
                if (direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                {
                    // X-direction span: strips are divided along the Y-axis
                    var (startY, endY) = MB_GridGeometry.StripIntervalByStep(
                        area.Y.Min, area.Y.Max, division, index);

                    // WorldXY makes the intervals plain world X and Y ranges, in unscaled grid
                    // units.
                    var subPlane = Plane.WorldXY;
                    var subXInterval = new Interval(area.X.Min, area.X.Max);
                    var subYInterval = new Interval(startY, endY);

                    return new Rectangle3d(subPlane, subXInterval, subYInterval);
                }
                else if (direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // Y-direction span: strips are divided along the X-axis
                    var (startX, endX) = MB_GridGeometry.StripIntervalByStep(
                        area.X.Min, area.X.Max, division, index);

                    var subPlane = Plane.WorldXY;
                    var subXInterval = new Interval(startX, endX);
                    var subYInterval = new Interval(area.Y.Min, area.Y.Max);

                    return new Rectangle3d(subPlane, subXInterval, subYInterval);
                }

                // Any other direction returns null, and the caller skips the bay.
                return null;
            }
            catch (Exception)
            {
                // A failure in the strip computation gives null, and the caller then skips that
                // slab without a message.
                return null;
            }
        }

        /// <summary>
        /// Generates a single slab surface from a secondary beam layout
        /// </summary>
        private void GenerateSingleSlabSurface(LayoutSecondaryBeam secBeamLayout, string slabTypeID, double offsetSlabZ,
            int subIndex, Rectangle3d? subArea, BuildingData data, MB_GridSystem gridSystem,
            MB_HeightCalculator heightCalc, double conversionFactor,
            ref List<Surface> slabSurfaces, ref int slabCount, ref List<StructuralMember> structuralMembers,
            MB_GridGeometry.GridQuad? quadArea = null)
        {
            // Failures propagate to the caller's per-row catch.
            try
            {
                var slabCatalog = data.FindCatalog(slabTypeID, "Slab");
                if (slabCatalog == null)
                    throw MBGeometryException.CatalogNotFoundError(slabTypeID, "Slab", secBeamLayout.Floor);
                // A null lookup and a wrong catalog type both produce the same catalog-not-found
                // error.
                if (!(slabCatalog is SlabCatalog))
                    throw MBGeometryException.CatalogNotFoundError(slabTypeID, "Slab", secBeamLayout.Floor);

                Rectangle3d area;
                // A bay sub-area is used when given; otherwise the whole parsed area code.
                if (subArea.HasValue)
                {
                    area = subArea.Value;
                }
                else
                {
                    area = gridSystem.ParseAreaCode(secBeamLayout.Area_Code);
                }

                // The level and the slab Z offset are both scaled before they are added.
                var floorLevel = heightCalc.GetTopOfBeamLevel(secBeamLayout.Floor) * conversionFactor
                    + offsetSlabZ * conversionFactor;

                var plane = new Plane(new Point3d(0, 0, floorLevel), Vector3d.ZAxis);
                var point1 = new Point3d(area.Corner(0).X * conversionFactor, area.Corner(0).Y * conversionFactor, floorLevel);
                var point2 = new Point3d(area.Corner(1).X * conversionFactor, area.Corner(1).Y * conversionFactor, floorLevel);
                var point3 = new Point3d(area.Corner(2).X * conversionFactor, area.Corner(2).Y * conversionFactor, floorLevel);
                var point4 = new Point3d(area.Corner(3).X * conversionFactor, area.Corner(3).Y * conversionFactor, floorLevel);

                // A quad, when given, replaces the rectangle corners in the same perimeter order.
                if (quadArea.HasValue)
                {
                    var qm = quadArea.Value.Scaled(conversionFactor);
                    point1 = new Point3d(qm.X00, qm.Y00, floorLevel);
                    point2 = new Point3d(qm.X10, qm.Y10, floorLevel);
                    point3 = new Point3d(qm.X11, qm.Y11, floorLevel);
                    point4 = new Point3d(qm.X01, qm.Y01, floorLevel);
                }

                // A null surface is neither added nor counted.
                var slabSurface = NurbsSurface.CreateFromCorners(point1, point2, point3, point4);
                if (slabSurface != null)
                {
                    slabSurfaces.Add(slabSurface);

                    // SUB index and the SECBEAM suffix keep these slabs apart from Layout_Slab
                    // slabs on the same area code.
                    string slabHash = MB_HashCalculator.ComputeHash($"{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_{slabTypeID}_SUB{subIndex}_SECBEAM{MB_GridSystem.NodeOffsetHashSig(data, AreaCornerGridRefs(secBeamLayout.Area_Code))}");
                    // The SUB and SECBEAM parts keep this UUID distinct from a Layout_Slab UUID on
                    // the same area.
                    var structuralMember = new StructuralMember
                    {
                        UUID = $"SLAB_{secBeamLayout.Floor}_{secBeamLayout.Area_Code}_SUB{subIndex}_SECBEAM",
                        Category = "Slab",
                        Floor = secBeamLayout.Floor,
                        TypeID = slabTypeID,
                        Geometry = slabSurface,
                        Hash = slabHash
                    };
                    structuralMember.Metadata["AreaCode"] = secBeamLayout.Area_Code;
                    structuralMember.Metadata["SubIndex"] = subIndex.ToString();
                    structuralMember.Metadata["TypeID"] = slabTypeID;
                    // Source tells Division 0 rows apart from divided rows, whose value carries
                    // the Division number.
                    structuralMember.Metadata["Source"] = secBeamLayout.Division == 0 ? "SecondaryBeam_Division0" : $"SecondaryBeam_Division{secBeamLayout.Division}";
                    structuralMember.Metadata["Division"] = secBeamLayout.Division.ToString();
                    structuralMembers.Add(structuralMember);
                    // The increment reaches the caller's counter through ref.
                    slabCount++;
                }
            }
            catch (Exception)
            {
                // The rethrow keeps the original stack, so the caller's per-row catch reports the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Resolves the parent beam centerline (start/end 3D points) for a beam load. Returns null
        /// for non-beam member types (Column / Wall / Slab / CantileverSlab / Brace), for a
        /// zero-length line, or when a Grid lookup fails - the caller then skips the symbol.
        /// <para>Coordinates are returned in absolute world units (model unit).</para>
        /// </summary>
        private static Line? ResolveBeamLineForLoad(
            BuildingData data,
            string memberType,
            string floor,
            string startGrid,
            string endGrid,
            MB_GridSystem gridSystem,
            MB_HeightCalculator heightCalc,
            double conversionFactor)
        {
            // The whole lookup is inside a try that returns null on any failure, so a bad grid or
            // floor only hides the symbol.
            try
            {
                // Absolute world coordinate (model doc unit) at the beam top level.
                var beamTop = heightCalc.GetTopOfBeamLevel(floor) * conversionFactor;

                Point3d startPos;
                Point3d endPos;
                // A null member type is treated as MainBeam.
                switch ((memberType ?? "MainBeam").Trim())
                {
                    // The three beam types all resolve through their start and end grids, so the
                    // load sits on the straight line between the two grids.
                    case "MainBeam":
                    case "SecondaryBeam":
                    case "TertiaryBeam":
                        startPos = gridSystem.GetIntersection(startGrid);
                        endPos = gridSystem.GetIntersection(endGrid);
                        break;
                    case "CantileverBeam":
                        startPos = gridSystem.GetIntersection(startGrid);
                        // A cantilever resolves to a zero-length line and is rejected below, so
                        // cantilever loads never draw.
                        endPos = startPos;
                        break;
                    default:
                        return null; // Column / Wall / Slab / CantileverSlab / Brace - unsupported
                }

                // Z is set to the beam top so the symbol sits on the beam level.
                startPos = new Point3d(startPos.X * conversionFactor, startPos.Y * conversionFactor, beamTop);
                endPos = new Point3d(endPos.X * conversionFactor, endPos.Y * conversionFactor, beamTop);

                // Zero-length grid pair (e.g. CantileverBeam where Start==End)
                if (startPos.DistanceTo(endPos) < 1e-6) return null;

                return new Line(startPos, endPos);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a single point-load arrow at <paramref name="position"/> along the parent beam
        /// direction. Returns the vertical shaft and the two arrow head strokes as Curves. Symbol
        /// sizes are scaled by <paramref name="conversionFactor"/>.
        /// </summary>
        private static List<Curve> CreatePointLoadArrow(Line beamLine, double position, double conversionFactor)
        {
            // Always returns a list; an empty list means no arrow.
            var curves = new List<Curve>();

            double beamLength = beamLine.Length;
            // A zero-length beam yields no curves.
            if (beamLength < 1e-6) return curves;

            // The position is clamped to 0..1 of the beam. For example, 7 m on a 5 m beam puts the
            // arrow at the end.
            double tNorm = Math.Max(0, Math.Min(1, position / beamLength));
            // Line.PointAt takes a 0..1 parameter, which is why the distance was divided by the
            // length.
            var arrowTip = beamLine.PointAt(tNorm);

            // The symbol sizes are fixed millimetre figures times the factor. With a millimetre
            // model that gives a 600 shaft; with meters the factor shrinks it.
            double arrowLength = 600 * conversionFactor;   // shaft height above the tip
            double headDepth = 200 * conversionFactor;     // length along -beam direction and upward
            double headHalfWidth = 120 * conversionFactor; // half-width perpendicular to beam in plan

            // The shaft top is straight above the tip.
            var shaftTop = new Point3d(
                arrowTip.X,
                arrowTip.Y,
                arrowTip.Z + arrowLength);

            // Vertical line (shaft)
            curves.Add(new LineCurve(shaftTop, arrowTip));

            // Arrow head at the tip (apex at arrowTip, opening along -beamDir, expanding
            // sideways perpendicular to beam in plan)
            var dir = beamLine.Direction;
            // Only the plan part of the beam direction orients the head.
            dir.Z = 0;
            // A vertical beam has no plan direction, so X is used to keep the arrow head defined.
            if (dir.Length < 1e-6) dir = Vector3d.XAxis; else dir.Unitize();
            // Perpendicular in plan = dir X +Z (gives the "side" axis for the head).
            var sideDir = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
            // sideDir is perpendicular to dir in plan; for a beam along +X it points toward −Y.
            sideDir.Unitize();

            var tip = arrowTip;
            // Example with factor 1 on a beam along +X: b1 = tip + (−200, −120, 200) and b2 = tip
            // + (−200, 120, 200), two strokes meeting at the tip.
            var b1 = new Point3d(
                tip.X - dir.X * headDepth + sideDir.X * headHalfWidth,
                tip.Y - dir.Y * headDepth + sideDir.Y * headHalfWidth,
                tip.Z + headDepth);
            var b2 = new Point3d(
                tip.X - dir.X * headDepth - sideDir.X * headHalfWidth,
                tip.Y - dir.Y * headDepth - sideDir.Y * headHalfWidth,
                tip.Z + headDepth);

            // The arrow has three curves in all: the shaft, then the two head strokes.
            curves.Add(new LineCurve(b1, tip));
            curves.Add(new LineCurve(b2, tip));

            return curves;
        }

        /// <summary>
        /// Creates a distributed-load arrow band across <paramref name="rangeStart"/>..
        /// <paramref name="rangeEnd"/> (both distances from beam start, model unit).
        /// Emits evenly spaced arrows (about 1000 units apart, at least 2) with a horizontal sash
        /// line on top.
        /// </summary>
        private static List<Curve> CreateLineLoadArrowBand(
            Line beamLine,
            double rangeStart,
            double rangeEnd,
            double conversionFactor)
        {
            // Returns an empty list when there is nothing to draw.
            var curves = new List<Curve>();

            double beamLength = beamLine.Length;
            if (beamLength < 1e-6) return curves;
            // A reversed or zero range yields no curves.
            if (rangeEnd <= rangeStart) return curves;
            // Clamping keeps the band on the beam. Example: 3000..8000 on a 5000 beam becomes
            // 3000..5000, and 6000..8000 becomes 5000..5000, which returns empty.
            double clampedStart = Math.Max(0, Math.Min(beamLength, rangeStart));
            double clampedEnd = Math.Max(0, Math.Min(beamLength, rangeEnd));
            if (clampedEnd - clampedStart < 1e-6) return curves;

            // Sash altitude (above beam) and arrow geometry sizes
            double sashHeight = 400 * conversionFactor;
            // The target spacing between arrows, scaled like the other symbol sizes.
            double arrowSpacing = 1000 * conversionFactor;

            // Divide range into evenly spaced arrows
            double spanLen = (clampedEnd - clampedStart);
            // There is one arrow per spacing plus one, with at least two so both range ends get an
            // arrow. For example, 2500 over 1000 gives 3 arrows at 0, 1250 and 2500.
            int arrowCount = (int)Math.Floor(spanLen / arrowSpacing) + 1;
            // Example: a 500-long range gives floor(0.5) + 1 = 1 arrow, raised to 2, so delta is
            // 500 and there is one arrow at each end.
            if (arrowCount < 2) arrowCount = 2;
            // arrowCount is at least 2, so the divisor is never zero.
            double delta = spanLen / (arrowCount - 1);

            // The head is smaller than the point-load head.
            double headDepth = 130 * conversionFactor;
            double headHalfWidth = 80 * conversionFactor;

            var dir = beamLine.Direction;
            dir.Z = 0;
            // The same fallback as the point arrow keeps the head defined when the beam has no
            // plan direction.
            if (dir.Length < 1e-6) dir = Vector3d.XAxis; else dir.Unitize();
            var sideDir = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
            sideDir.Unitize();

            // Sash line spanning the load range
            var sashA = beamLine.PointAt(clampedStart / beamLength);
            // The sash ends sit above the clamped range ends.
            var sashB = beamLine.PointAt(clampedEnd / beamLength);
            var sashStart = new Point3d(sashA.X, sashA.Y, sashA.Z + sashHeight);
            var sashEnd = new Point3d(sashB.X, sashB.Y, sashB.Z + sashHeight);
            // The sash comes first, then three curves per arrow, so there are 1 + 3 × arrowCount
            // curves in all.
            curves.Add(new LineCurve(sashStart, sashEnd));

            // Arrows from the sash down to the beam
            for (int i = 0; i < arrowCount; i++)
            {
                // t is a distance along the beam, divided by the length because PointAt takes a
                // 0..1 parameter.
                double t = clampedStart + delta * i;
                var tip = beamLine.PointAt(t / beamLength);
                // Each shaft starts at the sash height.
                var shaftTop = new Point3d(tip.X, tip.Y, tip.Z + sashHeight);

                // Vertical shaft
                curves.Add(new LineCurve(shaftTop, tip));

                // Arrow head (apex at tip, opening toward -beamDir, expanding sideways)
                var b1 = new Point3d(
                    tip.X - dir.X * headDepth + sideDir.X * headHalfWidth,
                    tip.Y - dir.Y * headDepth + sideDir.Y * headHalfWidth,
                    tip.Z + headDepth);
                var b2 = new Point3d(
                    tip.X - dir.X * headDepth - sideDir.X * headHalfWidth,
                    tip.Y - dir.Y * headDepth - sideDir.Y * headHalfWidth,
                    tip.Z + headDepth);
                curves.Add(new LineCurve(b1, tip));
                curves.Add(new LineCurve(b2, tip));
            }

            return curves;
        }

        /// <summary>
        /// Adds a rectangle as 4 corner-perimeter LineCurves (and optionally 2 diagonals).
        /// <paramref name="sink"/> receives the resulting Curves.
        /// <paramref name="angleRad"/> rotates the rect in the floor plane (Strip foundations).
        /// </summary>
        private static void AddRectSymbol(
            List<Curve> sink,
            Point3d center,
            double lenAlong,
            double lenAcross,
            double angleRad,
            bool withDiagonals)
        {
            // Non-positive sizes draw nothing.
            if (lenAlong <= 0 || lenAcross <= 0) return;

            // A unit vector along the rectangle's length at the given angle.
            var dir = new Vector3d(Math.Cos(angleRad), Math.Sin(angleRad), 0);
            // side is dir turned 90° counter-clockwise, so the corners c0..c3 run
            // counter-clockwise in plan.
            var side = new Vector3d(-dir.Y, dir.X, 0);
            var half = dir * (lenAlong / 2.0);
            var halfSide = side * (lenAcross / 2.0);

            // Example: center (0,0), length 2, width 1 and angle 0 give c0 (−1,−0.5), c1 (1,−0.5),
            // c2 (1,0.5) and c3 (−1,0.5).
            var c0 = center - half - halfSide;
            var c1 = center + half - halfSide;
            var c2 = center + half + halfSide;
            var c3 = center - half + halfSide;

            var corners = new[] { c0, c1, c2, c3 };
            // The corners are in perimeter order, as AddQuadSymbol expects.
            AddQuadSymbol(sink, corners, withDiagonals);
        }

        /// <summary>
        /// Adds a quad outline (4 corner-perimeter LineCurves) and optionally 2 diagonals.
        /// Used for area-based symbols (Mat) where the corner list is pre-derived from BoundingBox
        /// or an explicit point list rather than center/length/angle.
        /// </summary>
        private static void AddQuadSymbol(
            List<Curve> sink,
            Point3d[] corners,
            bool withDiagonals)
        {
            // A null sink, null corners or any count but four draws nothing.
            if (sink == null || corners == null || corners.Length != 4) return;
            for (int i = 0; i < 4; i++)
            {
                // The modulo closes the outline from the last corner back to the first.
                sink.Add(new LineCurve(corners[i], corners[(i + 1) % 4]));
            }
            if (withDiagonals)
            {
                // The diagonals assume corners in perimeter order. A crossed order would draw the
                // sides instead.
                sink.Add(new LineCurve(corners[0], corners[2]));
                // With diagonals each quad adds six curves; without them, four.
                sink.Add(new LineCurve(corners[1], corners[3]));
            }
        }

        /// <summary>
        /// Generates information string
        /// </summary>
        private string BuildInfoString(
            int columnCount,
            int postCount,
            int mainBeamCount,
            int secondaryBeamCount,
            int cantileverBeamCount,
            int wallCount,
            int slabCount,
            int cantileverSlabCount,
            int braceCount,
            bool synced,
            int tertiaryBeamCount = 0)
        {
            // The tertiary beam count is a trailing optional parameter, so callers pass it after
            // synced.
            int totalBeams = mainBeamCount + secondaryBeamCount + tertiaryBeamCount + cantileverBeamCount;
            // Cantilever slabs are added to the slab total here.
            int totalSlabs = slabCount + cantileverSlabCount;
            // Tertiary slabs are counted in slabCount. Foundations, piles and load symbols are
            // never counted.
            int totalCount = columnCount + postCount + totalBeams + wallCount + totalSlabs + braceCount;

            var info = $"Structural Model Generation Completed\n";
            info += $"======================================\n";
            info += $"Columns: {columnCount} lines\n";
            info += $"Posts: {postCount} lines\n";
            info += $"Beams: {totalBeams} lines (Main: {mainBeamCount}, Secondary: {secondaryBeamCount}, Tertiary: {tertiaryBeamCount}, Cantilever: {cantileverBeamCount})\n";
            info += $"Walls: {wallCount} surfaces\n";
            info += $"Slabs: {totalSlabs} surfaces (Regular: {slabCount}, Cantilever: {cantileverSlabCount})\n";
            info += $"Braces: {braceCount} lines\n";
            info += $"--------------------------------------\n";
            info += $"Total: {totalCount} elements\n";

            // The sync section repeats the category totals, with all beams merged into one line.
            if (synced)
            {
                info += $"\n";
                info += $"Sync: Enabled\n";
                info += $"Layer: MB_Str_AnalysisModel\n";
                info += $"  - Column ({columnCount} objects)\n";
                info += $"  - Post ({postCount} objects)\n";
                info += $"  - Beam ({totalBeams} objects)\n";
                info += $"  - Wall ({wallCount} objects)\n";
                info += $"  - Slab ({totalSlabs} objects)\n";
                info += $"  - Brace ({braceCount} objects)\n";
            }

            return info;
        }

        /// <summary>
        /// Unified structural member class
        /// </summary>
        private class StructuralMember
        {
            /// <summary>
            /// UUID (e.g., "COL_FL00_X0Y1")
            /// </summary>
            public string UUID { get; set; }

            /// <summary>
            /// Category (Column/Post/MainBeam/SecondaryBeam/TertiaryBeam/CantileverBeam/Wall/Slab/TertiarySlab/CantileverSlab/Brace)
            /// </summary>
            public string Category { get; set; }

            /// <summary>
            /// Floor level (e.g., "FL00")
            /// </summary>
            public string Floor { get; set; }

            /// <summary>
            /// Type ID (e.g., "C-S01", "MB-S01", "W-S01")
            /// </summary>
            public string TypeID { get; set; }

            /// <summary>
            /// Geometry (curve for Columns/Posts/Beams/Braces, surface or brep for Walls/Slabs)
            /// </summary>
            public Rhino.Geometry.GeometryBase Geometry { get; set; }

            /// <summary>
            /// Hash value
            /// </summary>
            public string Hash { get; set; }

            /// <summary>
            /// Metadata (member-specific key-value pairs)
            /// </summary>
            public Dictionary<string, string> Metadata { get; set; }

            /// <summary>
            /// Default constructor
            /// </summary>
            public StructuralMember()
            {
                // Metadata is created here so callers can write keys straight after construction.
                Metadata = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Component icon (uses Icon_StructuralAnalysisModel.png)
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The getter calls LoadIcon with the file name on each read.
                return Util.IconLoader.LoadIcon("Icon_StructuralAnalysisModel.png");
            }
        }

        /// <summary>
        /// Component GUID
        /// </summary>
        public override Guid ComponentGuid
        {
            // This GUID identifies the component in saved definitions and must not change.
            get { return new Guid("3F8D9E7C-4B2A-4D1E-8F9A-1C2B3D4E5F60"); }
        }
    }
}
