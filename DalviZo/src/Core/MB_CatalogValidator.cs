/*
 * Checks a BuildingData loaded from spreadsheet sheets and collects the problems it finds as error
 * and warning messages. Validate clears both lists, then checks global, grid and level data, each
 * catalog sheet and the load settings, and finally the layout sheets' Type_ID references against
 * the catalogs. It wraps the two lists in a ValidationResult. Catalog rows share helpers for
 * Type_ID, Member_Type, Number_Of_Sections, section profiles, materials and duplicate IDs. Missing
 * global, grid or level data and most row rule failures are errors, while an empty catalog or load
 * sheet is only a warning, and Validate runs every check whatever earlier ones found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Validates BuildingData read from the Excel sheets.
    /// Checks data integrity, required fields, and cross-references.
    /// </summary>
    public class MB_CatalogValidator
    {
        /// <summary>
        /// Source data; every check reads its sheets directly from here and none of them modify it.
        /// </summary>
        private readonly BuildingData _data;
        /// <summary>
        /// Accumulators filled only through AddError and AddWarning and shared by every check; they
        /// are cleared at the start of each Validate call so an instance can be run again.
        /// </summary>
        private readonly List<ValidationMessage> _errors = new List<ValidationMessage>();
        private readonly List<ValidationMessage> _warnings = new List<ValidationMessage>();

        /// <summary>
        /// Only stores the reference; no check runs until Validate, so changes made to the data
        /// before that call are what get checked.
        /// </summary>
        public MB_CatalogValidator(BuildingData data)
        {
            _data = data;
        }

        /// <summary>
        /// The order of the calls sets the order of messages in the result. Each step reads _data
        /// on its own, so reordering changes only message order. For example, the slab catalog
        /// looks up Load_ID in Load_Settings before Load_Settings is checked, which works because
        /// it reads the raw list.
        /// </summary>
        public ValidationResult Validate()
        {
            // Clearing first keeps messages from an earlier run out of this result.
            _errors.Clear();
            _warnings.Clear();

            ValidateGlobal();
            ValidateGrids();
            ValidateLevels();
            ValidateCatalogColumn();
            ValidateCatalogBeam();
            ValidateCatalogWall();
            ValidateCatalogSlab();
            ValidateCatalogBrace();
            ValidateCatalogPost();
            ValidateLoadSettings();
            ValidateLayoutReferences();

            return new ValidationResult(_errors, _warnings);
        }

        private void ValidateGlobal()
        {
            // Without a Global sheet nothing else here can be checked, so it stops after one
            // error.
            if (_data.Global == null)
            {
                AddError("Global", "Global sheet is missing");
                return;
            }

            if (string.IsNullOrWhiteSpace(_data.Global.UnitSystem))
            {
                AddError("Global", "UnitSystem is required");
            }
            else if (_data.Global.UnitSystem != "metric" && _data.Global.UnitSystem != "imperial")
            {
                // The comparison is exact and case-sensitive: "Metric" or " metric" passes the
                // blank check but fails here.
                AddError("Global", $"Invalid UnitSystem: {_data.Global.UnitSystem}. Must be 'metric' or 'imperial'");
            }
        }

        private void ValidateGrids()
        {
            // A null or empty grid list gives a single error and skips the axis and duplicate
            // checks, which would only repeat it.
            if (_data.Grids == null || _data.Grids.Count == 0)
            {
                AddError("Grids", "No grid data found");
                return;
            }

            // Axis values are matched exactly, so a lowercase "x" counts toward neither axis; each
            // missing axis is reported separately.
            bool hasXGrid = _data.Grids.Any(g => g.Axis == "X");
            bool hasYGrid = _data.Grids.Any(g => g.Axis == "Y");

            if (!hasXGrid)
                AddError("Grids", "No X-axis grids defined");
            if (!hasYGrid)
                AddError("Grids", "No Y-axis grids defined");

            // Grouping by the (Axis, Label) pair lets a label appear once per axis: X-A and Y-A
            // pass, but three X-A rows produce a single "Duplicate grid label: X-A" error.
            var duplicates = _data.Grids
                .GroupBy(g => new { g.Axis, g.Label })
                .Where(g => g.Count() > 1)
                .Select(g => $"{g.Key.Axis}-{g.Key.Label}");

            foreach (var dup in duplicates)
                AddError("Grids", $"Duplicate grid label: {dup}");
        }

        private void ValidateLevels()
        {
            if (_data.Levels == null || _data.Levels.Count == 0)
            {
                AddError("Levels", "No level data found");
                return;
            }

            // Names are compared exactly; three rows named 2F yield one error, not three.
            var duplicates = _data.Levels
                .GroupBy(l => l.Name)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            foreach (var dup in duplicates)
                AddError("Levels", $"Duplicate level name: {dup}");
        }

        private void ValidateCatalogColumn()
        {
            // An absent column catalog is only a warning, but later every non-blank column layout
            // Type_ID will fail against an empty ID set.
            if (_data.Catalog_Column == null || _data.Catalog_Column.Count == 0)
            {
                AddWarning("Catalog_Column", "No column catalog data found");
                return;
            }

            foreach (var col in _data.Catalog_Column)
            {
                ValidateCommonCatalogFields("Catalog_Column", col.Type_ID, col.Member_Type, col.Number_Of_Sections);
                // Columns are treated as single-section, so the count is passed as "1" and the
                // middle and end profiles as null; only the start profile for the member type is
                // required, whatever Number_Of_Sections says.
                ValidateSectionProfiles("Catalog_Column", col.Type_ID, col.Member_Type, "1",
                    col.Section_Profile_S_Start, null, null,
                    col.Section_Profile_RC_Start, null, null,
                    col.Section_Profile_W_Start, null, null);
                ValidateMaterials("Catalog_Column", col.Type_ID, col.Member_Type, col.Material_S, col.Material_RC, col.Material_W);
            }

            // Runs once over the whole sheet after the row loop.
            CheckDuplicateTypeIDs("Catalog_Column", _data.Catalog_Column.Select(c => c.Type_ID));
        }

        private void ValidateCatalogBeam()
        {
            // count totals the rows from both beam sheets, and typeIDs collects their IDs, so the
            // two sheets are treated as one beam catalog.
            int count = 0;
            var typeIDs = new List<string>();

            if (_data.Catalog_MainBeam != null && _data.Catalog_MainBeam.Count > 0)
            {
                count += _data.Catalog_MainBeam.Count;
                foreach (var beam in _data.Catalog_MainBeam)
                {
                    // Row errors keep the row's own sheet name, while its ID joins the shared list
                    // used for the cross-sheet duplicate check.
                    ValidateCommonCatalogFields("Catalog_MainBeam", beam.Type_ID, beam.Member_Type, beam.Number_Of_Sections);
                    ValidateSectionProfiles("Catalog_MainBeam", beam.Type_ID, beam.Member_Type, beam.Number_Of_Sections,
                        beam.Section_Profile_S_Start, beam.Section_Profile_S_Middle, beam.Section_Profile_S_End,
                        beam.Section_Profile_RC_Start, beam.Section_Profile_RC_Middle, beam.Section_Profile_RC_End,
                        beam.Section_Profile_W_Start, beam.Section_Profile_W_Middle, beam.Section_Profile_W_End);
                    ValidateMaterials("Catalog_MainBeam", beam.Type_ID, beam.Member_Type, beam.Material_S, beam.Material_RC, beam.Material_W);
                    typeIDs.Add(beam.Type_ID);
                }
            }

            if (_data.Catalog_SecondaryBeam != null && _data.Catalog_SecondaryBeam.Count > 0)
            {
                count += _data.Catalog_SecondaryBeam.Count;
                foreach (var beam in _data.Catalog_SecondaryBeam)
                {
                    ValidateCommonCatalogFields("Catalog_SecondaryBeam", beam.Type_ID, beam.Member_Type, beam.Number_Of_Sections);
                    ValidateSectionProfiles("Catalog_SecondaryBeam", beam.Type_ID, beam.Member_Type, beam.Number_Of_Sections,
                        beam.Section_Profile_S_Start, beam.Section_Profile_S_Middle, beam.Section_Profile_S_End,
                        beam.Section_Profile_RC_Start, beam.Section_Profile_RC_Middle, beam.Section_Profile_RC_End,
                        beam.Section_Profile_W_Start, beam.Section_Profile_W_Middle, beam.Section_Profile_W_End);
                    ValidateMaterials("Catalog_SecondaryBeam", beam.Type_ID, beam.Member_Type, beam.Material_S, beam.Material_RC, beam.Material_W);
                    typeIDs.Add(beam.Type_ID);
                }
            }

            // Warns only when both beam sheets are missing or empty; one empty sheet alone is
            // accepted.
            if (count == 0)
            {
                AddWarning("Catalog_Beam", "No beam catalog data found");
                return;
            }

            // Duplicates are found across both sheets: an ID B1 used once in Catalog_MainBeam and
            // once in Catalog_SecondaryBeam is reported under Catalog_Beam, matching how beam
            // layouts resolve IDs against both catalogs together.
            CheckDuplicateTypeIDs("Catalog_Beam", typeIDs);
        }

        private void ValidateCatalogWall()
        {
            if (_data.Catalog_Wall == null || _data.Catalog_Wall.Count == 0)
            {
                AddWarning("Catalog_Wall", "No wall catalog data found");
                return;
            }

            foreach (var wall in _data.Catalog_Wall)
            {
                // Walls get only presence checks; Member_Type values, sections, profiles and
                // materials are not validated here.
                if (string.IsNullOrWhiteSpace(wall.Type_ID))
                    AddError("Catalog_Wall", "Type_ID is required");

                if (string.IsNullOrWhiteSpace(wall.Member_Type))
                    AddError("Catalog_Wall", $"Member_Type is required for Type_ID={wall.Type_ID}");
            }

            CheckDuplicateTypeIDs("Catalog_Wall", _data.Catalog_Wall.Select(c => c.Type_ID));
        }

        private void ValidateCatalogSlab()
        {
            if (_data.Catalog_Slab == null || _data.Catalog_Slab.Count == 0)
            {
                AddWarning("Catalog_Slab", "No slab catalog data found");
                return;
            }

            foreach (var slab in _data.Catalog_Slab)
            {
                if (string.IsNullOrWhiteSpace(slab.Type_ID))
                    AddError("Catalog_Slab", "Type_ID is required");

                if (string.IsNullOrWhiteSpace(slab.Member_Type))
                    AddError("Catalog_Slab", $"Member_Type is required for Type_ID={slab.Type_ID}");

                // A blank Member_Type is skipped here because it was just reported as required, so
                // it yields one error, not two.
                if (!string.IsNullOrWhiteSpace(slab.Member_Type) && slab.Member_Type != "RC")
                    AddError("Catalog_Slab", $"Invalid Member_Type '{slab.Member_Type}' for Type_ID={slab.Type_ID}. Slab must be RC");

                // The profile check runs only for an RC slab, since any other Member_Type has
                // already produced its own error.
                if (slab.Member_Type == "RC" && string.IsNullOrWhiteSpace(slab.Section_Profile_RC_Start))
                    AddError("Catalog_Slab", $"Section_Profile_RC_Start is required for RC slab Type_ID={slab.Type_ID}");

                // A blank Load_ID is allowed. A Load_ID with no matching Load_Settings row is a
                // warning, not an error, and when Load_Settings is null every non-blank Load_ID
                // warns.
                if (!string.IsNullOrWhiteSpace(slab.Load_ID))
                {
                    if (_data.Load_Settings == null || !_data.Load_Settings.Any(l => l.Load_ID == slab.Load_ID))
                        AddWarning("Catalog_Slab", $"Load_ID '{slab.Load_ID}' not found in Load_Settings for Type_ID={slab.Type_ID}");
                }
            }

            CheckDuplicateTypeIDs("Catalog_Slab", _data.Catalog_Slab.Select(c => c.Type_ID));
        }

        private void ValidateCatalogBrace()
        {
            if (_data.Catalog_Brace == null || _data.Catalog_Brace.Count == 0)
            {
                AddWarning("Catalog_Brace", "No brace catalog data found");
                return;
            }

            foreach (var brace in _data.Catalog_Brace)
            {
                // The common check accepts 1 to 3 sections; the rule below narrows braces to 1 or
                // 2.
                ValidateCommonCatalogFields("Catalog_Brace", brace.Type_ID, brace.Member_Type, brace.Number_Of_Sections);

                // Compared as strings: "3" gets one brace error, while "4" fails both checks and
                // gets two errors. A blank value is skipped because the common check already
                // reported it.
                if (!string.IsNullOrWhiteSpace(brace.Number_Of_Sections) &&
                    brace.Number_Of_Sections != "1" && brace.Number_Of_Sections != "2")
                {
                    AddError("Catalog_Brace", $"Brace Number_Of_Sections must be 1 or 2 for Type_ID={brace.Type_ID}");
                }
            }

            CheckDuplicateTypeIDs("Catalog_Brace", _data.Catalog_Brace.Select(c => c.Type_ID));
        }

        private void ValidateCatalogPost()
        {
            if (_data.Catalog_Post == null || _data.Catalog_Post.Count == 0)
            {
                AddWarning("Catalog_Post", "No post catalog data found");
                return;
            }

            foreach (var post in _data.Catalog_Post)
            {
                // Posts get no profile or material checks, only the common fields and duplicate
                // IDs.
                ValidateCommonCatalogFields("Catalog_Post", post.Type_ID, post.Member_Type, post.Number_Of_Sections);
            }

            CheckDuplicateTypeIDs("Catalog_Post", _data.Catalog_Post.Select(c => c.Type_ID));
        }

        private void ValidateLoadSettings()
        {
            if (_data.Load_Settings == null || _data.Load_Settings.Count == 0)
            {
                AddWarning("Load_Settings", "No load setting data found");
                return;
            }

            // Each repeated Load_ID yields one error, however many copies it has.
            var duplicates = _data.Load_Settings
                .GroupBy(l => l.Load_ID)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            foreach (var dup in duplicates)
                AddError("Load_Settings", $"Duplicate Load_ID: {dup}");

            // Runs after the duplicate check, so a duplicated ID with a negative DL gives both an
            // error and a warning; zero values pass.
            foreach (var load in _data.Load_Settings)
            {
                if (load.DL < 0)
                    AddWarning("Load_Settings", $"Negative DL value for Load_ID={load.Load_ID}");
                if (load.LL_Floor < 0)
                    AddWarning("Load_Settings", $"Negative LL_Floor value for Load_ID={load.Load_ID}");
            }
        }

        /// <summary>
        /// Each step builds its own set of catalog IDs and does nothing when its layout sheet is
        /// null.
        /// </summary>
        private void ValidateLayoutReferences()
        {
            ValidateLayoutColumnReferences();
            ValidateLayoutBeamReferences();
            ValidateLayoutWallReferences();
            ValidateLayoutSlabReferences();
            ValidateLayoutBraceReferences();
            ValidateLayoutPostReferences();
        }

        private void ValidateLayoutColumnReferences()
        {
            // A missing layout sheet is not reported.
            if (_data.Layout_Column == null) return;

            // A missing catalog gives an empty set, so every non-blank layout Type_ID then fails;
            // the HashSet keeps each lookup fast for large layouts.
            var catalogTypeIDs = _data.Catalog_Column?.Select(c => c.Type_ID).ToHashSet() ?? new HashSet<string>();

            // Voided rows are skipped, and a blank Type_ID is allowed, so only rows that name a
            // type must resolve.
            foreach (var layout in _data.Layout_Column.Where(c => !c.Is_Void))
            {
                if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !catalogTypeIDs.Contains(layout.Type_ID))
                    AddError("Layout_Column", $"Type_ID '{layout.Type_ID}' not found in Catalog_Column (Grid={layout.Grid_Intersection}, Floor={layout.Floor})");
            }
        }

        private void ValidateLayoutBeamReferences()
        {
            // Returns only when both beam layout sheets are absent; either one alone is still
            // checked.
            if (_data.Layout_MainBeam == null && _data.Layout_SecondaryBeam == null) return;

            // Both layout sheets resolve against the union of both beam catalogs, so a main-beam
            // row may use a secondary-beam catalog ID and the reverse.
            var beamCatalogTypeIDs = new HashSet<string>();
            if (_data.Catalog_MainBeam != null)
                foreach (var b in _data.Catalog_MainBeam) beamCatalogTypeIDs.Add(b.Type_ID);
            if (_data.Catalog_SecondaryBeam != null)
                foreach (var b in _data.Catalog_SecondaryBeam) beamCatalogTypeIDs.Add(b.Type_ID);

            if (_data.Layout_MainBeam != null)
            {
                foreach (var layout in _data.Layout_MainBeam.Where(b => !b.Is_Void))
                {
                    if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !beamCatalogTypeIDs.Contains(layout.Type_ID))
                        AddError("Layout_MainBeam", $"Type_ID '{layout.Type_ID}' not found in Catalog_MainBeam or Catalog_SecondaryBeam (Floor={layout.Floor}, Start={layout.Start_Grid}, End={layout.End_Grid})");
                }
            }

            if (_data.Layout_SecondaryBeam != null)
            {
                foreach (var layout in _data.Layout_SecondaryBeam.Where(b => !b.Is_Void))
                {
                    // Secondary beams are checked per span rather than per row. A row with null
                    // Spans is skipped, and the message gives the span index to locate the failing
                    // span.
                    if (layout.Spans != null)
                    {
                        foreach (var span in layout.Spans)
                        {
                            if (!string.IsNullOrWhiteSpace(span.Type_ID) && !beamCatalogTypeIDs.Contains(span.Type_ID))
                                AddError("Layout_SecondaryBeam", $"Type_ID '{span.Type_ID}' not found in Catalog_MainBeam or Catalog_SecondaryBeam (Floor={layout.Floor}, Area={layout.Area_Code}, Span={span.Span_Index})");
                        }
                    }
                }
            }
        }

        private void ValidateLayoutWallReferences()
        {
            if (_data.Layout_Wall == null) return;

            // Follows the column pattern: an empty set for a missing catalog, voided rows skipped
            // and a blank Type_ID allowed.
            var catalogTypeIDs = _data.Catalog_Wall?.Select(c => c.Type_ID).ToHashSet() ?? new HashSet<string>();

            foreach (var layout in _data.Layout_Wall.Where(w => !w.Is_Void))
            {
                if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !catalogTypeIDs.Contains(layout.Type_ID))
                    AddError("Layout_Wall", $"Type_ID '{layout.Type_ID}' not found in Catalog_Wall (Floor={layout.Floor}, Start={layout.Start_Grid}, End={layout.End_Grid})");
            }
        }

        private void ValidateLayoutSlabReferences()
        {
            if (_data.Layout_Slab == null) return;

            // Slab layout rows are located in the message by Floor and Area_Code rather than by
            // grid endpoints.
            var catalogTypeIDs = _data.Catalog_Slab?.Select(c => c.Type_ID).ToHashSet() ?? new HashSet<string>();

            foreach (var layout in _data.Layout_Slab.Where(s => !s.Is_Void))
            {
                if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !catalogTypeIDs.Contains(layout.Type_ID))
                    AddError("Layout_Slab", $"Type_ID '{layout.Type_ID}' not found in Catalog_Slab (Floor={layout.Floor}, Area={layout.Area_Code})");
            }
        }

        private void ValidateLayoutBraceReferences()
        {
            if (_data.Layout_Brace == null) return;

            var catalogTypeIDs = _data.Catalog_Brace?.Select(c => c.Type_ID).ToHashSet() ?? new HashSet<string>();

            foreach (var layout in _data.Layout_Brace.Where(b => !b.Is_Void))
            {
                if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !catalogTypeIDs.Contains(layout.Type_ID))
                    AddError("Layout_Brace", $"Type_ID '{layout.Type_ID}' not found in Catalog_Brace (Floor={layout.Floor}, Start={layout.Start_Grid}, End={layout.End_Grid})");
            }
        }

        private void ValidateLayoutPostReferences()
        {
            if (_data.Layout_Post == null) return;

            // Posts are located by Grid_Intersection, as columns are.
            var catalogTypeIDs = _data.Catalog_Post?.Select(c => c.Type_ID).ToHashSet() ?? new HashSet<string>();

            foreach (var layout in _data.Layout_Post.Where(p => !p.Is_Void))
            {
                if (!string.IsNullOrWhiteSpace(layout.Type_ID) && !catalogTypeIDs.Contains(layout.Type_ID))
                    AddError("Layout_Post", $"Type_ID '{layout.Type_ID}' not found in Catalog_Post (Floor={layout.Floor}, Grid={layout.Grid_Intersection})");
            }
        }

        /// <summary>
        /// Used for column, beam, brace and post rows. Each rule reports on its own, so one row may
        /// give several errors. A blank Type_ID still lets the other rules run, and their messages
        /// then show an empty Type_ID.
        /// </summary>
        private void ValidateCommonCatalogFields(string sheetName, string typeID, string memberType, string numberOfSections)
        {
            if (string.IsNullOrWhiteSpace(typeID))
                AddError(sheetName, "Type_ID is required");

            // Member_Type must exactly match RC, S, SRC or W; lowercase or padded values fail.
            if (string.IsNullOrWhiteSpace(memberType))
                AddError(sheetName, $"Member_Type is required for Type_ID={typeID}");
            else if (memberType != "RC" && memberType != "S" && memberType != "SRC" && memberType != "W")
                AddError(sheetName, $"Invalid Member_Type '{memberType}' for Type_ID={typeID}. Must be RC, S, SRC, or W");

            // A blank count is reported once, and the parse and range check is skipped.
            if (string.IsNullOrWhiteSpace(numberOfSections))
            {
                AddError(sheetName, $"Number_Of_Sections is required for Type_ID={typeID}");
                return;
            }

            // int.TryParse accepts surrounding whitespace and a sign, then the range 1 to 3
            // applies: "2" passes, while "0", "4" and "two" each give this error.
            if (!int.TryParse(numberOfSections, out int num) || num < 1 || num > 3)
                AddError(sheetName, $"Invalid Number_Of_Sections '{numberOfSections}' for Type_ID={typeID}. Must be 1, 2, or 3");
        }

        /// <summary>
        /// Requires the profiles implied by member type and section count. It reports nothing when
        /// Member_Type or Number_Of_Sections is blank, since ValidateCommonCatalogFields has
        /// already flagged that.
        /// </summary>
        private void ValidateSectionProfiles(string sheetName, string typeID, string memberType, string numberOfSections,
            string profileS_Start, string profileS_Mid, string profileS_End,
            string profileRC_Start, string profileRC_Mid, string profileRC_End,
            string profileW_Start, string profileW_Mid, string profileW_End)
        {
            if (string.IsNullOrWhiteSpace(memberType) || string.IsNullOrWhiteSpace(numberOfSections))
                return;

            // An unparseable count falls back to 1, so only the start profile is required.
            // Out-of-range values still parse: 5 demands start and end but not middle, and 0
            // demands only start.
            int sectionsNum = int.TryParse(numberOfSections, out int n) ? n : 1;

            switch (memberType)
            {
                // For S, RC and W the rule is cumulative: 1 section needs Start, 2 adds End, and 3
                // adds Mid. For example, an S beam with 3 sections and only Start filled gets two
                // errors.
                case "S":
                    if (string.IsNullOrWhiteSpace(profileS_Start))
                        AddError(sheetName, $"Section_Profile_S_Start is required for S member Type_ID={typeID}");
                    if (sectionsNum >= 2 && string.IsNullOrWhiteSpace(profileS_End))
                        AddError(sheetName, $"Section_Profile_S_End is required for S member with 2+ sections Type_ID={typeID}");
                    if (sectionsNum == 3 && string.IsNullOrWhiteSpace(profileS_Mid))
                        AddError(sheetName, $"Section_Profile_S_Mid is required for S member with 3 sections Type_ID={typeID}");
                    break;

                case "RC":
                    if (string.IsNullOrWhiteSpace(profileRC_Start))
                        AddError(sheetName, $"Section_Profile_RC_Start is required for RC member Type_ID={typeID}");
                    if (sectionsNum >= 2 && string.IsNullOrWhiteSpace(profileRC_End))
                        AddError(sheetName, $"Section_Profile_RC_End is required for RC member with 2+ sections Type_ID={typeID}");
                    if (sectionsNum == 3 && string.IsNullOrWhiteSpace(profileRC_Mid))
                        AddError(sheetName, $"Section_Profile_RC_Mid is required for RC member with 3 sections Type_ID={typeID}");
                    break;

                case "W":
                    if (string.IsNullOrWhiteSpace(profileW_Start))
                        AddError(sheetName, $"Section_Profile_W_Start is required for W member Type_ID={typeID}");
                    if (sectionsNum >= 2 && string.IsNullOrWhiteSpace(profileW_End))
                        AddError(sheetName, $"Section_Profile_W_End is required for W member with 2+ sections Type_ID={typeID}");
                    if (sectionsNum == 3 && string.IsNullOrWhiteSpace(profileW_Mid))
                        AddError(sheetName, $"Section_Profile_W_Mid is required for W member with 3 sections Type_ID={typeID}");
                    break;

                // SRC needs both the steel and the concrete start profiles whatever the section
                // count. Member types not listed match no case and add nothing here.
                case "SRC":
                    if (string.IsNullOrWhiteSpace(profileS_Start))
                        AddError(sheetName, $"Section_Profile_S_Start is required for SRC member Type_ID={typeID}");
                    if (string.IsNullOrWhiteSpace(profileRC_Start))
                        AddError(sheetName, $"Section_Profile_RC_Start is required for SRC member Type_ID={typeID}");
                    break;
            }
        }

        /// <summary>
        /// Requires the material column for the member type, and both steel and concrete for SRC. A
        /// blank or unlisted member type adds nothing, because the common check reports it.
        /// </summary>
        private void ValidateMaterials(string sheetName, string typeID, string memberType, string materialS, string materialRC, string materialW)
        {
            if (string.IsNullOrWhiteSpace(memberType))
                return;

            switch (memberType)
            {
                case "S":
                    if (string.IsNullOrWhiteSpace(materialS))
                        AddError(sheetName, $"Material_S is required for S member Type_ID={typeID}");
                    break;

                case "RC":
                    if (string.IsNullOrWhiteSpace(materialRC))
                        AddError(sheetName, $"Material_RC is required for RC member Type_ID={typeID}");
                    break;

                case "W":
                    if (string.IsNullOrWhiteSpace(materialW))
                        AddError(sheetName, $"Material_W is required for W member Type_ID={typeID}");
                    break;

                case "SRC":
                    if (string.IsNullOrWhiteSpace(materialS))
                        AddError(sheetName, $"Material_S is required for SRC member Type_ID={typeID}");
                    if (string.IsNullOrWhiteSpace(materialRC))
                        AddError(sheetName, $"Material_RC is required for SRC member Type_ID={typeID}");
                    break;
            }
        }

        /// <summary>
        /// Blank IDs are dropped before grouping because they are reported as required elsewhere.
        /// Each repeated ID yields one error; for example A, A, A, B and a blank give a single
        /// error for A.
        /// </summary>
        private void CheckDuplicateTypeIDs(string sheetName, IEnumerable<string> typeIDs)
        {
            var duplicates = typeIDs
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .GroupBy(id => id)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            foreach (var dup in duplicates)
                AddError(sheetName, $"Duplicate Type_ID: {dup}");
        }

        /// <summary>
        /// location is the sheet name shown with the message; Severity is set here so each caller
        /// only chooses between the two methods.
        /// </summary>
        private void AddError(string location, string message)
        {
            _errors.Add(new ValidationMessage
            {
                Location = location,
                Message = message,
                Severity = ValidationSeverity.Error
            });
        }

        private void AddWarning(string location, string message)
        {
            _warnings.Add(new ValidationMessage
            {
                Location = location,
                Message = message,
                Severity = ValidationSeverity.Warning
            });
        }
    }
}
