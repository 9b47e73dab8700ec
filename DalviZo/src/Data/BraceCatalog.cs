using System;
using System.Collections.Generic;

namespace DalviZo.Data
{
    /// <summary>
    /// Brace Catalog Schema
    /// Headers: Type_ID, Member_Type, ShapeType_S, Section_Profile_S_Start, Section_Profile_S_End, Material_S,
    ///          ShapeType_RC, Section_Profile_RC_Start, Section_Profile_RC_End, Material_RC, Rebar_Main, Rebar_Tie,
    ///          ShapeType_W, Section_Profile_W_Start, Section_Profile_W_End, Material_W, Revit_Family,
    ///          A_S, Ix_S, Iy_S, Zx_S, Weight_Per_M (optional section properties for steel members)
    /// </summary>
    public class BraceCatalog : ICatalog
    {
        /// <summary>Type ID (e.g., "BR1", "GY30x30") - Primary Key</summary>
        public string Type_ID { get; set; }

        /// <summary>Member type (S / RC / SRC / W)</summary>
        public string Member_Type { get; set; }

        #region Steel Specific (S / SRC)
        /// <summary>Steel Shape Type (H-, [, ○, L, etc.)</summary>
        public string ShapeType_S { get; set; }

        /// <summary>Steel Section Profile at Start</summary>
        public string Section_Profile_S_Start { get; set; }

        /// <summary>Steel Section Profile at End</summary>
        public string Section_Profile_S_End { get; set; }

        /// <summary>Steel Material Grade (F値)</summary>
        public string Material_S { get; set; }
        #endregion

        #region Concrete Specific (RC / SRC)
        /// <summary>Concrete Shape Type (Usually RectSection)</summary>
        public string ShapeType_RC { get; set; }

        /// <summary>RC Section Profile at Start</summary>
        public string Section_Profile_RC_Start { get; set; }

        /// <summary>RC Section Profile at End</summary>
        public string Section_Profile_RC_End { get; set; }

        /// <summary>Concrete Material Grade (F'c値)</summary>
        public string Material_RC { get; set; }

        /// <summary>Main Rebar (e.g., "D22-4")</summary>
        public string Rebar_Main { get; set; }

        /// <summary>Tie Rebar (e.g., "D10@150")</summary>
        public string Rebar_Tie { get; set; }
        #endregion

        #region Wood Specific (W)
        /// <summary>Wood Shape Type (Usually RectSection)</summary>
        public string ShapeType_W { get; set; }

        /// <summary>Wood Section Profile at Start</summary>
        public string Section_Profile_W_Start { get; set; }

        /// <summary>Wood Section Profile at End</summary>
        public string Section_Profile_W_End { get; set; }

        /// <summary>Wood Material Grade</summary>
        public string Material_W { get; set; }
        #endregion

        /// <summary>Revit family name</summary>
        public string Revit_Family { get; set; }

        // --- Optional Section Properties (for steel members) ---

        /// <summary>Cross-sectional area (mm2) — optional</summary>
        public double? A_S { get; set; }

        /// <summary>Moment of inertia Ix (mm4) — optional</summary>
        public double? Ix_S { get; set; }

        /// <summary>Moment of inertia Iy (mm4) — optional</summary>
        public double? Iy_S { get; set; }

        /// <summary>Section modulus Zx (mm3) — optional</summary>
        public double? Zx_S { get; set; }

        /// <summary>Unit weight (kN/m) — optional</summary>
        public double? Weight_Per_M { get; set; }

        // --- Computed compatibility properties ---

        /// <summary>
        /// Effective Section Profile based on Member Type
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public string Section_Profile
        {
            // SRC braces return the RC start profile, matching the rule used in MB_CatalogHelper.
            // An unknown Member_Type gives null.
            get
            {
                return Member_Type switch
                {
                    "S" => Section_Profile_S_Start,
                    "RC" => Section_Profile_RC_Start,
                    "SRC" => Section_Profile_RC_Start, // Default to RC for consistency
                    "W" => Section_Profile_W_Start,
                    _ => null
                };
            }
        }

        /// <summary>
        /// Effective Shape Type based on Member Type
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public string ShapeType
        {
            // Follows the same Member_Type mapping as Section_Profile, so the profile and the
            // shape type always come from the same material group.
            get
            {
                return Member_Type switch
                {
                    "S" => ShapeType_S,
                    "RC" => ShapeType_RC,
                    "SRC" => ShapeType_RC, // Default to RC
                    "W" => ShapeType_W,
                    _ => null
                };
            }
        }

        /// <summary>
        /// Width parsed from Effective Section Profile
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public double Width
        {
            get
            {
                // Guarded here as well so that a null profile (from an unknown Member_Type) gives
                // 0 before any parsing is attempted.
                if (string.IsNullOrWhiteSpace(Section_Profile)) return 0;
                // The legacy ParseWidth is used, not the shape-aware parser. ShapeType is passed
                // along, but only the profile text determines the result.
                return Helpers.MB_CatalogHelper.ParseWidth(Section_Profile, ShapeType);
            }
        }

        /// <summary>
        /// Depth parsed from Effective Section Profile
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public double Depth
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Section_Profile)) return 0;
                // Uses the same legacy parser as Width, so "Box-300x16" yields a depth of 300 here.
                return Helpers.MB_CatalogHelper.ParseDepth(Section_Profile, ShapeType);
            }
        }

        /// <summary>
        /// Effective Material 1 based on Member Type
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public string Material1
        {
            get
            {
                // SRC braces report the concrete grade as Material1. The steel grade is exposed
                // separately through Material2.
                return Member_Type switch
                {
                    "S" => Material_S,
                    "RC" => Material_RC,
                    "SRC" => Material_RC,
                    "W" => Material_W,
                    _ => null
                };
            }
        }

        /// <summary>
        /// Effective Material 2 (SRC Steel part)
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [CsvHelper.Configuration.Attributes.Ignore]
        public string Material2
        {
            get
            {
                // Material2 is non-null only for SRC, where it carries the steel grade.
                return (Member_Type == "SRC") ? Material_S : null;
            }
        }

        /// <summary>Number of sections (1 or 2) - Internal</summary>
        public string Number_Of_Sections { get; set; } = "1";

        /// <summary>Revit Type Name (Auto-generated)</summary>
        public string Revit_Family_Type { get; set; } = "";

        /// <summary>Mark for tagging (Auto-generated or imported)</summary>
        public string Mark { get; set; } = "";

        /// <summary>Notes</summary>
        public string Notes { get; set; } = "";

        /// <summary>Width-Thickness Class (0/1/2)</summary>
        public string Width_Thickness_Class { get; set; } = "";

        /// <summary>Custom Properties for temporary data (Yield Strength, Unit Weight, etc.)</summary>
        [CsvHelper.Configuration.Attributes.Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
