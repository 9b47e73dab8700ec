/*
 * Models a channel section by overall height, flange width and web and flange thicknesses, and
 * exposes them as a name-keyed map and two text forms. Validate also checks that the dimensions
 * could form a real channel. The setters accept any value, so a caller has to run Validate before
 * relying on the dimensions.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// C-section (Channel section): C-shape structural member.
    /// </summary>
    public class CSection : SectionProfile
    {
        public override string ShapeType => "C";
        
        /// <summary>Total height of C section (cm)</summary>
        public double Height { get; set; }
        
        /// <summary>Flange width (cm)</summary>
        public double FlangeWidth { get; set; }
        
        /// <summary>Web (middle) thickness (cm)</summary>
        public double WebThickness { get; set; }
        
        /// <summary>Flange (top/bottom) thickness (cm)</summary>
        public double FlangeThickness { get; set; }
        
        public override Dictionary<string, double> GetDimensions()
        {
            return new Dictionary<string, double>
            {
                { "Height", Height },
                { "FlangeWidth", FlangeWidth },
                { "WebThickness", WebThickness },
                { "FlangeThickness", FlangeThickness }
            };
        }
        
        public override string ToProfileString()
        {
            // Unlike the box form, this string carries a "C-" prefix. For example, 200, 100, 5.5
            // and 8 give "C-200x100x5.5x8", with numbers formatted by the current culture.
            return $"C-{Height}x{FlangeWidth}x{WebThickness}x{FlangeThickness}";
        }
        
        /// <summary>
        /// Validate section dimensions
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            // Checks run in this order and return at the first failure, so errorMessage names only
            // one problem even when several dimensions are wrong.
            if (Height <= 0)
            {
                errorMessage = $"Height must be > 0, got: {Height}";
                return false;
            }
            
            if (FlangeWidth <= 0)
            {
                errorMessage = $"FlangeWidth must be > 0, got: {FlangeWidth}";
                return false;
            }
            
            if (WebThickness <= 0)
            {
                errorMessage = $"WebThickness must be > 0, got: {WebThickness}";
                return false;
            }
            
            if (FlangeThickness <= 0)
            {
                errorMessage = $"FlangeThickness must be > 0, got: {FlangeThickness}";
                return false;
            }
            
            // Check if web is narrower than flange
            if (WebThickness >= FlangeWidth)
            {
                // With FlangeWidth 10, a WebThickness of 10 or more fails here.
                errorMessage = $"WebThickness ({WebThickness}) must be < FlangeWidth ({FlangeWidth})";
                return false;
            }
            
            // Check if flanges would overlap
            if ((FlangeThickness * 2) >= Height)
            {
                // With Height 20, a FlangeThickness of 10 gives 20 >= 20 and fails, while 9.5
                // gives 19 and passes.
                errorMessage = $"FlangeThickness * 2 ({FlangeThickness * 2}) must be < Height ({Height})";
                return false;
            }
            
            // errorMessage is null only on success, so it is set on every return path.
            errorMessage = null;
            return true;
        }
        
        public override string ToString()
        {
            return $"C({Height}x{FlangeWidth}x{WebThickness}x{FlangeThickness})";
        }
    }
}
