/*
 * Places one brace between two grids on a floor, with a catalog Type_ID and separate X, Y and Z
 * offsets at each end.
 */
using System;
using System.Collections.Generic;

namespace DalviZo.Data
{
    /// <summary>
    /// ブレースのレイアウト
    /// </summary>
    public class LayoutBrace
    {
        /// <summary>
        /// Each constructed brace gets a new GUID unless input supplies one.
        /// </summary>
        public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
        public string Floor { get; set; }
        public string Start_Grid { get; set; }
        public string End_Grid { get; set; }
        public string Type_ID { get; set; }
        public string Type { get; set; }

        public double Offset_Start_X { get; set; }
        public double Offset_Start_Y { get; set; }
        public double Offset_Start_Z { get; set; }
        public double Offset_End_X { get; set; }
        public double Offset_End_Y { get; set; }
        public double Offset_End_Z { get; set; }

        public double Rotation { get; set; }
        /// <summary>
        /// Justification defaults to Center, and Is_Void defaults to false.
        /// </summary>
        public string Justification { get; set; } = "Center";
        public bool Is_Void { get; set; }
        public string Notes { get; set; } = "";

        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
