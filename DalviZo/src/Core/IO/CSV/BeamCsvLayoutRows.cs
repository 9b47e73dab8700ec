/*
 * Plain property bags, each holding one CSV row: one shape for secondary beams and one for
 * tertiary beams. They carry no logic, and nothing here attaches CsvHelper attributes to them.
 */
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;

namespace DalviZo.Core.IO.CSV
{
    /// <summary>
    /// Layout CSV用の2次梁行データ
    /// </summary>
    internal class LayoutSecondaryBeamCsvRow
    {
        public string? Floor { get; set; }
        public string? Area_Code { get; set; }
        public string? Direction { get; set; }
        /// <summary>
        /// Division is an int, unlike most fields, so a cell holding anything but a whole number
        /// cannot be kept here as text.
        /// </summary>
        public int Division { get; set; }
        public string? Type_ID { get; set; }
        public string? Slab_Type_ID { get; set; }
        /// <summary>
        /// The offsets and rotation are kept as nullable text, so turning them into numbers is left
        /// to the code that reads the row.
        /// </summary>
        public string? Offset_Start_Z { get; set; }
        public string? Offset_End_Z { get; set; }
        public string? Rotation { get; set; }
        public string? Offset_Slab_Z { get; set; }
        public string? End_Release_Start_Code { get; set; }
        public string? End_Release_End_Code { get; set; }
        public bool Is_Void { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Layout CSV用の3次梁行データ
    /// </summary>
    internal class LayoutTertiaryBeamCsvRow
    {
        public string? Instance_ID { get; set; }
        public string? Floor { get; set; }
        /// <summary>
        /// Unlike a secondary row, a tertiary row names its parent both by instance ID and by area
        /// code, direction and span index.
        /// </summary>
        public string? Parent_Instance_ID { get; set; }
        public string? Parent_Area_Code { get; set; }
        public string? Parent_Direction { get; set; }
        public int Parent_Span_Index { get; set; }
        public string? Direction { get; set; }
        public int Division { get; set; }
        public string? Type_ID { get; set; }
        public string? Slab_Type_ID { get; set; }
        public string? Offset_Start_Z { get; set; }
        public string? Offset_End_Z { get; set; }
        public string? Offset_Slab_Z { get; set; }
        public string? Rotation { get; set; }
        public string? Joint_Start { get; set; }
        public string? Joint_End { get; set; }
        public string? End_Release_Start_Code { get; set; }
        public string? End_Release_End_Code { get; set; }
        public bool Is_Void { get; set; }
        public string? Notes { get; set; }
    }
}
