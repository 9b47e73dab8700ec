using System.Collections.Generic;

namespace DalviZo.Core
{
    /// <summary>
    /// Common base class for structural section profiles.
    /// Each concrete profile (BoxSection, RectSection, HSection, PipeSection, etc.)
    /// defines its own shape-specific properties while sharing a common interface.
    /// </summary>
    public abstract class SectionProfile
    {
        /// <summary>
        /// The shape type identifier (e.g. "Box", "Rect", "H", "Pipe", "C", "L").
        /// </summary>
        public abstract string ShapeType { get; }

        /// <summary>
        /// Returns all dimension values as a flexible dictionary.
        /// Keys are dimension names (e.g. "Width", "Depth", "Thickness", "OuterDiameter", "InnerDiameter").
        /// </summary>
        public abstract Dictionary<string, double> GetDimensions();

        /// <summary>
        /// Returns the profile string representation following Excel spec:
        /// e.g. "800x800", "Pipe-318.5x9"
        /// </summary>
        public abstract string ToProfileString();
    }

    /// <summary>
    /// Rectangle section profile: Width × Depth (no thickness).
    /// Stored as "WidthxDepth".
    /// </summary>
    public class RectSection : SectionProfile
    {
        public override string ShapeType => "Rect";
        public double Width { get; set; }
        public double Depth { get; set; }

        public override Dictionary<string, double> GetDimensions() => new()
        {
            { "Width", Width },
            { "Depth", Depth }
        };

        /// <summary>
        /// Emits the same "WidthxDepth" shape that ParseRect accepts, with no "Rect-" prefix.
        /// </summary>
        public override string ToProfileString() => $"{Width}x{Depth}";

        public override string ToString() => $"Rect({Width}x{Depth})";
    }

    /// <summary>
    /// Pipe (CFT) profile: OuterDiameter × Thickness.
    /// Stored as "Pipe-OuterDiameterxThickness".
    /// </summary>
    public class PipeSection : SectionProfile
    {
        public override string ShapeType => "Pipe";
        public double OuterDiameter { get; set; }
        public double Thickness { get; set; }

        /// <summary>Derived inner diameter: OuterDiameter - 2 × Thickness.</summary>
        public double InnerDiameter => OuterDiameter - 2 * Thickness;

        /// <summary>
        /// InnerDiameter is derived, not stored, so it always follows OuterDiameter and Thickness.
        /// </summary>
        public override Dictionary<string, double> GetDimensions() => new()
        {
            { "OuterDiameter", OuterDiameter },
            { "Thickness", Thickness },
            { "InnerDiameter", InnerDiameter }
        };

        /// <summary>
        /// Emits the "Pipe-" prefix, which ParsePipe accepts as optional.
        /// </summary>
        public override string ToProfileString() => $"Pipe-{OuterDiameter}x{Thickness}";

        /// <summary>
        /// Validates the pipe dimensions for structural validity.
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            if (OuterDiameter <= 0)
            {
                errorMessage = $"OuterDiameter must be > 0, got: {OuterDiameter}";
                return false;
            }

            if (Thickness <= 0)
            {
                errorMessage = $"Thickness must be > 0, got: {Thickness}";
                return false;
            }

            // Keeping the thickness below the outer radius keeps InnerDiameter above zero. For
            // example, 100x50 is rejected because the inner diameter would be 0.
            if (Thickness >= OuterDiameter / 2)
            {
                errorMessage = $"Thickness ({Thickness}) must be < outer radius ({OuterDiameter / 2})";
                return false;
            }

            errorMessage = null;
            return true;
        }

        public override string ToString() => $"Pipe({OuterDiameter}x{Thickness})";
    }
}
