/*
 * Holds drawing settings for structural plans: text heights, line weights, dimension and grid
 * placement, label offsets, ground level and brace options. The constructor presets all of them.
 * Lengths are in cm and line weights in points, so a Dimension_Gap_X1 of 2000 is 20 m.
 * ParameterMetadata is left out of JSON, so it is never saved with the other values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalviZo.Data
{
    public class StructuralPlanSettings
    {
        /// <summary>
        /// Maps a name to a (Key, Level) pair. It is created empty and nothing in this class fills
        /// it, so a deserialized instance holds only an empty dictionary.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, (string Key, string Level)> ParameterMetadata { get; set; } = new Dictionary<string, (string Key, string Level)>();
        /// <summary>
        /// Grid & Text (cm)
        /// </summary>
        public double Text_Height_Grid { get; set; }
        public double Text_Height_Member { get; set; }
        public double Text_Offset_Beam { get; set; }

        /// <summary>
        /// Line Weights (points)
        /// </summary>
        public double Line_Weight_Grid { get; set; }
        public double Line_Weight_Column { get; set; }
        public double Line_Weight_Beam { get; set; }
        public double Line_Weight_Brace { get; set; }
        public double Line_Weight_Slab { get; set; }

        /// <summary>
        /// Dimensions (cm)
        /// </summary>
        public double Dimension_Text_Height { get; set; }
        public double Dimension_Arrow_Size { get; set; }
        public double Dimension_Extension { get; set; }
        public double Dimension_Offset { get; set; }
        public double Brace_Line_Offset { get; set; }   // Offset for brace magenta center lines (neg = left/down)

        /// <summary>
        /// Grid Details (cm)
        /// </summary>
        public double Grid_Extension_Start { get; set; }
        public double Grid_Extension_End { get; set; }
        public double Grid_Balloon_Offset_Base { get; set; }
        public double Dimension_Gap_Y1 { get; set; }
        public double Dimension_Gap_Y2 { get; set; }
        public double Dimension_Gap_X1 { get; set; }
        public double Dimension_Gap_X2 { get; set; }
        public double Dimension_Base_Offset_Y { get; set; }
        public double Dimension_Base_Offset_X { get; set; }

        /// <summary>
        /// Labels (cm)
        /// </summary>
        public double Label_Offset_Column { get; set; }
        public double Post_Display_Tolerance { get; set; }

        /// <summary>
        /// GL (Ground Level) in cm - for section views and dimensions
        /// </summary>
        public double GL_Level { get; set; }
        
        /// <summary>
        /// A bool defaults to false, but the constructor sets this to true, so a new or
        /// deserialized instance starts with the option on unless a stored value says otherwise.
        /// </summary>
        public bool Brace_Snap_To_Beam_Center { get; set; }
        public double Brace_Cutback { get; set; }

        /// <summary>
        /// System.Text.Json runs this parameterless constructor before applying stored values, so
        /// any setting missing from saved JSON keeps the default set here.
        /// </summary>
        public StructuralPlanSettings()
        {
            Text_Height_Grid = 500;
            Text_Height_Member = 300;
            Text_Offset_Beam = 200;

            Line_Weight_Grid = 0.50;
            Line_Weight_Column = 0.70;
            Line_Weight_Beam = 0.35;
            Line_Weight_Brace = 0.35;
            Line_Weight_Slab = 0.25;

            Dimension_Text_Height = 250;
            Dimension_Arrow_Size = 150;
            Dimension_Extension = 500;
            Dimension_Offset = 300;
            Brace_Line_Offset = -500;   // cm — magenta line shifted left/down
            // The defaults are not symmetric: grid lines extend 5000 cm past the start and 2500 cm
            // past the end.
            Grid_Extension_Start = 5000;
            Grid_Extension_End = 2500;
            Grid_Balloon_Offset_Base = 200;
            Dimension_Gap_Y1 = 50;
            Dimension_Gap_Y2 = 800;

            // The X gaps of 2000 and 1600 are far wider than the Y gaps of 50 and 800, so the two
            // dimension directions are spaced differently by default.
            Dimension_Gap_X1 = 2000;
            Dimension_Gap_X2 = 1600;
            Dimension_Base_Offset_Y = 5000; // 50m
            Dimension_Base_Offset_X = 4000; // 40m

            Label_Offset_Column = 200;
            Post_Display_Tolerance = 100;
            
            // GL defaults
            GL_Level = 0;      // GL at 0 cm by default
            
            // Brace methodology defaults
            Brace_Snap_To_Beam_Center = true;
            Brace_Cutback = 500;
        }
    }
}
