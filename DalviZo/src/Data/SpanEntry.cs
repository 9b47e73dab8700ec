using System;

namespace DalviZo.Data
{
    /// <summary>
    /// Represents one span (segment) of a multi-span beam (spansBreak).
    /// 
    /// Example for a 3-span beam:
    ///   Span 0: start column → beam1 end, Type_ID="S-H100", Justification="Top"
    ///   Span 1: beam1 end → beam2 end, Type_ID="S-H200", Offset_Start_Z=10
    ///   Span 2: beam2 end → end column, Type_ID="S-H300"
    /// </summary>
    public class SpanEntry
    {
        /// <summary>Index of this span (0-based).</summary>
        public int Span_Index { get; set; }

        /// <summary>Catalog Type_ID for this span's section (e.g. "S-H100", "RC-B40x70").</summary>
        public string Type_ID { get; set; } = "";

        /// <summary>Catalog Type_ID for slab paired with this span (e.g. "RC-S300").</summary>
        public string Slab_Type_ID { get; set; } = "";

        /// <summary>Beam justification for this span: "Top", "Center", or "Bottom".</summary>
        public string Justification { get; set; } = "Top";

        /// <summary>Start-end offset Z in cm.</summary>
        public double Offset_Start_Z { get; set; }

        /// <summary>End-end offset Z in cm.</summary>
        public double Offset_End_Z { get; set; }

        /// <summary>Slab-level Z offset added to beam Z in cm.</summary>
        public double Offset_Slab_Z { get; set; }

        /// <summary>Section rotation in degrees.</summary>
        public double Rotation { get; set; }
    }
}
