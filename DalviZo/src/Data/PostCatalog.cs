using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using DalviZo.Helpers;

namespace DalviZo.Data
{
    /// <summary>
    /// Post Catalog - Column / Pillar types: S, RC, W, SRC
    /// </summary>
    public class PostCatalog : ICatalog
    {
        // ===========================================
        // Identification & Type
        // ===========================================
        
        /// <summary>
        /// PRIMARY KEY
        /// </summary>
        public string Type_ID { get; set; }
        
        /// <summary>
        /// Values: "S" = Steel, "RC" = Reinforced Concrete, "W" = Wood, "SRC" = Steel-Reinforced Concrete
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
        /// Read by Material1 for "S" rows and by Material2 for "SRC" rows, so an SRC column needs
        /// both this and Material_RC filled in.
        /// </summary>
        public string Material_S { get; set; }
        
        // --- RC ---
        
        public string ShapeType_RC { get; set; }
        
        /// <summary>
        /// Examples: "400x400", "350x350"
        /// </summary>
        public string Section_Profile_RC_Start { get; set; }
        
        /// <summary>
        /// Returned as Material1 for both "RC" and "SRC" rows.
        /// </summary>
        public string Material_RC { get; set; }
        
        public string Rebar_Main_X { get; set; }
        
        public string Rebar_Main_Y { get; set; }
        
        public string Rebar_Hoop { get; set; }
        
        // --- W ---
        
        public string ShapeType_W { get; set; }
        
        /// <summary>
        /// Read by Section_Profile only when Member_Type is exactly "W".
        /// </summary>
        public string Section_Profile_W_Start { get; set; }
        
        public string Material_W { get; set; }
        
        // ===========================================
        // REVIT SEMANTIC
        // ===========================================

        /// <summary>
        /// Revit Family Name (e.g., "RC-Column-Rectangular")
        /// </summary>
        public string Revit_Family { get; set; }

        /// <summary>
        /// Revit Type Name (e.g., "400x400x15mm", "H-350x350x12x19")
        /// </summary>
        public string Revit_Family_Type { get; set; } = "";
        
        public string Mark { get; set; } = "";
        
        public string Notes { get; set; } = "";
        
        /// <summary>
        /// Width/Thickness Classification
        /// </summary>
        public string Width_Thickness_Class { get; set; } = "";
        
        // ===========================================
        // CALCULATED PROPERTIES
        // ===========================================
        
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
        
        /// <summary>
        /// Kept as a string, not a number, so a CSV cell is read without numeric parsing; defaults
        /// to "1".
        /// </summary>
        public string Number_Of_Sections { get; set; } = "1";
        
        // ===========================================
        // ACCESSOR PROPERTIES
        // ===========================================
        
        [JsonIgnore]
        [Ignore] // CsvHelper: skip this getter-only property
        public string Section_Profile 
        {
            get
            {
                // Member_Type is compared case-sensitively, so "s" or "rc" falls to the default
                // and yields null.
                switch (Member_Type)
                {
                    case "S":
                        return Section_Profile_S_Start;
                    case "RC":
                        return Section_Profile_RC_Start;
                    // An SRC column has no profile of its own; changing Section_Profile_RC_Start
                    // changes its size.
                    case "SRC":
                        return Section_Profile_RC_Start; // SRC uses RC profile
                    case "W":
                        return Section_Profile_W_Start;
                    default:
                        // Null here makes Width and Depth return 0 rather than calling the parser.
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
                // Must pick the same column family as Section_Profile, or the parser gets a
                // profile from one family and a shape from another.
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
                // Guards empty or whitespace profiles so the helper never sees them; a missing
                // profile gives a width of 0, not an error.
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
                // Same guard as Width; an unknown Member_Type also ends here, because
                // Section_Profile is then null.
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
                // Material1 is the main material; SRC gives the concrete grade here and the steel
                // grade in Material2.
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
        
        // USER-DEFINED CUSTOM COLUMNS
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
        
        /// <summary>
        /// CsvHelper and System.Text.Json build rows through this parameterless constructor.
        /// </summary>
        public PostCatalog()
        {
        }
    }
}
