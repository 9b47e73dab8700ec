/*
 * Describes a hollow rectangular section by width, depth and wall thickness, and gives it a
 * name-keyed dimension map plus two text forms, one bare and one with a shape label.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// Box section (Hollow Rectangular Section).
    /// Format: "WxDxT" (e.g., "30x40x2")
    /// </summary>
    public class BoxSection : SectionProfile
    {
        public override string ShapeType => "Box";
        
        public double Width { get; set; }
        
        public double Depth { get; set; }
        
        public double Thickness { get; set; }
        
        /// <summary>
        /// Keys match the property names, and the doubles are copied when the map is built, so
        /// later property changes do not show in a returned dictionary.
        /// </summary>
        public override Dictionary<string, double> GetDimensions()
        {
            return new Dictionary<string, double>
            {
                { "Width", Width },
                { "Depth", Depth },
                { "Thickness", Thickness }
            };
        }
        
        public override string ToProfileString()
        {
            // Width 30, depth 40 and thickness 2 give "30x40x2", and no unit or shape prefix is
            // added.
            return $"{Width}x{Depth}x{Thickness}";
        }
        
        public override string ToString()
        {
            return $"Box({Width}x{Depth}x{Thickness})";
        }
    }
}
