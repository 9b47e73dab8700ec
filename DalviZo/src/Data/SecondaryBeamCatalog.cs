using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using DalviZo.Helpers;

namespace DalviZo.Data
{
    /// <summary>
    /// Secondary Beam Catalog - supports taper (Start / Middle / End) sections
    /// </summary>
    public class SecondaryBeamCatalog : ICatalog
    {
        // ===========================================
        // Identification & Type
        // ===========================================
        
        /// <summary>
        /// PRIMARY KEY
        /// </summary>
        public string Type_ID { get; set; }
        
        /// <summary>
        /// Values: "S" = Steel, "RC" = Reinforced Concrete, "W" = Wood
        /// </summary>
        public string Member_Type { get; set; }

        // ===========================================
        // Section Profile
        // ===========================================
        
        // --- S ---
        /// <summary>
        /// Shape type for S (I, C, H, BuildUpH, L, T, F-T, Pipe, Rect, T-Built, L-Built, C-Built)
        /// </summary>
        public string ShapeType_S { get; set; }
        
        /// <summary>
        /// Examples: "350x350x12x19" (H), "300x300x10x15" (BuildUpH), "45x5" (L), "200x100x5.5x8" (C)
        /// </summary>
        public string Section_Profile_S_Start { get; set; }
        
        /// <summary>
        /// Middle and End profiles are stored but not used here; Section_Profile, Width and Depth
        /// only read the Start profile.
        /// </summary>
        public string Section_Profile_S_Middle { get; set; }
        
        public string Section_Profile_S_End { get; set; }
        
        public string Material_S { get; set; }
        
        // --- RC ---
        public string ShapeType_RC { get; set; }
        
        /// <summary>
        /// Also used for "SRC" rows, though no Material_S pairing exists beyond Material2.
        /// </summary>
        public string Section_Profile_RC_Start { get; set; }
        
        public string Section_Profile_RC_Middle { get; set; }
        
        public string Section_Profile_RC_End { get; set; }
        
        public string Material_RC { get; set; }
        
        // ===========================================
        // Rebar (Start / Middle / End)
        // ===========================================
        
        public string Rebar_Main_Top_Start { get; set; }
        
        /// <summary>
        /// The Top, Bottom and Stirrup sets each follow the same Start, Middle and End layout as
        /// the section profiles.
        /// </summary>
        public string Rebar_Main_Top_Middle { get; set; }
        
        public string Rebar_Main_Top_End { get; set; }
        
        public string Rebar_Main_Bottom_Start { get; set; }
        
        public string Rebar_Main_Bottom_Middle { get; set; }
        
        public string Rebar_Main_Bottom_End { get; set; }
        
        public string Rebar_Stirrup_Start { get; set; }
        
        public string Rebar_Stirrup_Middle { get; set; }
        
        public string Rebar_Stirrup_End { get; set; }
        
        // ===========================================
        // W (Wood Beam)
        // ===========================================
        
        public string ShapeType_W { get; set; }
        
        /// <summary>
        /// Read by Section_Profile only when Member_Type is exactly "W".
        /// </summary>
        public string Section_Profile_W_Start { get; set; }
        
        public string Section_Profile_W_Middle { get; set; }
        
        public string Section_Profile_W_End { get; set; }
        
        public string Material_W { get; set; }
        
        // ===========================================
        // Taper Parameters
        // ===========================================

        /// <summary>
        /// Start segment length (cm) - Optional
        /// </summary>
        public double? Taper_Length_Start { get; set; }

        /// <summary>
        /// End segment length (cm) - Optional
        /// </summary>
        public double? Taper_Length_End { get; set; }
        
        // ===========================================
        // ACCESSOR PROPERTIES
        // ===========================================
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Section_Profile 
        {
            get
            {
                // Only the Start section drives the accessors, so a tapered beam reports its
                // start-end size here.
                switch (Member_Type)
                {
                    case "S":
                        return Section_Profile_S_Start;
                    case "RC":
                        return Section_Profile_RC_Start;
                    case "SRC":
                        // "SRC" is handled even though this catalog's own type list names only S,
                        // RC and W.
                        return Section_Profile_RC_Start; // SRC uses RC profile
                    case "W":
                        return Section_Profile_W_Start;
                    default:
                        // Any other or null Member_Type gives null, and Width and Depth then
                        // return 0.
                        return null;
                }
            }
        }
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string ShapeType
        {
            get
            {
                // Must match the branch in Section_Profile so the parser gets the right pair of
                // profile and shape.
                switch (Member_Type)
                {
                    case "S": 
                        return ShapeType_S;
                    case "RC": 
                        return ShapeType_RC;
                    case "SRC": 
                        return ShapeType_RC; // SRC uses RC shape type
                    case "W": 
                        return ShapeType_W;
                    default: 
                        return null;
                }
            }
        }
        
        // Computed Width from Section_Profile (uses ShapeType)
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public double Width
        {
            get
            {
                // Without this guard the helper would get an empty or null profile string; a row
                // without a profile measures 0.
                if (string.IsNullOrWhiteSpace(Section_Profile)) return 0;
                return MB_CatalogHelper.ParseWidth(Section_Profile, ShapeType);
            }
        }
        
        // Computed Depth (Height) from Section_Profile (uses ShapeType)
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public double Depth
        {
            get
            {
                // Same guard as Width, and it also covers an unknown Member_Type.
                if (string.IsNullOrWhiteSpace(Section_Profile)) return 0;
                return MB_CatalogHelper.ParseDepth(Section_Profile, ShapeType);
            }
        }
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Material1 
        {
            get
            {
                // Material1 is the main material; SRC reports concrete here and steel in
                // Material2.
                switch (Member_Type)
                {
                    case "S": 
                        return Material_S;
                    case "RC": 
                        return Material_RC;
                    case "SRC": 
                        return Material_RC; // Primary material for SRC is RC
                    case "W": 
                        return Material_W;
                    default: 
                        return null;
                }
            }
        }
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Material2
        {
            get
            {
                // SRC has both steel and concrete
                if (Member_Type == "SRC")
                    return Material_S;
                return null;
            }
        }
        
        /// <summary>
        /// Kept as text with a default of "1", as in the other catalogs.
        /// </summary>
        public string Number_Of_Sections { get; set; } = "1";
        
        public string Mark { get; set; } = "";
        
        public string Notes { get; set; } = "";
        
        /// <summary>
        /// Width/Thickness Classification
        /// </summary>
        public string Width_Thickness_Class { get; set; } = "";
        
        /// <summary>
        /// Area - cm^2
        /// </summary>
        public double? A_S { get; set; }
        
        /// <summary>
        /// Ix (Major moment of inertia) - cm^4
        /// </summary>
        public double? Ix_S { get; set; }
        
        /// <summary>
        /// Iy (Minor moment of inertia) - cm^4
        /// </summary>
        public double? Iy_S { get; set; }
        
        /// <summary>
        /// Zx (Section modulus - Major axis) - cm^3
        /// </summary>
        public double? Zx_S { get; set; }
        
        /// <summary>
        /// Weight_Per_M - kg/m
        /// </summary>
        public double? Weight_Per_M { get; set; }

        // ===========================================
        // Revit Integration
        // ===========================================

        /// <summary>
        /// Revit Family Name (e.g., "RC-Beam-Rectangular")
        /// </summary>
        public string Revit_Family { get; set; }

        /// <summary>
        /// Revit Type Name (e.g., "40x80", "H-300 x 150 x 6 x 9")
        /// </summary>
        public string Revit_Family_Type { get; set; } = "";

        // USER-DEFINED CUSTOM COLUMNS
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
        
        public SecondaryBeamCatalog()
        {
        }
    }
}
