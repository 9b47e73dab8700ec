#nullable disable

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// One machine-detectable difference between a candidate file and the live BuildingData.
    /// </summary>
    public class Change
    {
        /// <summary>List category, e.g. "Catalog_Column", "Layout_Beam".</summary>
        public string Category { get; set; } = "";

        /// <summary>P1 key (Instance_ID for most records; substitution for those without one).</summary>
        public string InstanceKey { get; set; } = "";

        /// <summary>
        /// Resolved human-readable display key for records without their own key.
        /// Empty means "fall back to InstanceKey".
        /// </summary>
        public string DisplayKey { get; set; } = "";

        /// <summary>
        /// Falls back on null as well as empty, so a DisplayKey never set by the producer still
        /// yields a usable key.
        /// </summary>
        public string ResolvedDisplayKey => string.IsNullOrEmpty(DisplayKey) ? InstanceKey : DisplayKey;

        /// <summary>Property path inside the matched record, e.g. "Margin_Top". Empty for Add/Remove.</summary>
        public string FieldPath { get; set; } = "";

        public ChangeKind Kind { get; set; }

        /// <summary>Value in BuildingData now (null for Kind=Add).</summary>
        public object BeforeValue { get; set; }

        /// <summary>Value in candidate (null for Kind=Remove).</summary>
        public object AfterValue { get; set; }

        /// <summary>Was this change approved by the user?</summary>
        public bool Approved { get; set; }

        /// <summary>Stable id for this change, format "{Category}/{InstanceKey}/{FieldPath}".</summary>
        public string ChangeId
        {
            // Add and Remove carry no FieldPath, so their id has two segments; a Modify of one
            // field has three, e.g. "Catalog_Column/C1/Width".
            get
            {
                if (!string.IsNullOrEmpty(FieldPath))
                {
                    return $"{Category}/{InstanceKey}/{FieldPath}";
                }
                return $"{Category}/{InstanceKey}";
            }
        }

        /// <summary>
        /// Produces one line for a list view; the mark reflects Approved at call time, so call
        /// again after the user toggles approval.
        /// </summary>
        public string ToHumanReadable()
        {
            string mark = Approved ? "[✓]" : "[ ]";
            string keyText = ResolvedDisplayKey;
            switch (Kind)
            {
                case ChangeKind.Add:
                    return $"{mark} Add | {Category}[{keyText}] (NEW)";
                case ChangeKind.Remove:
                    return $"{mark} Remove | {Category}[{keyText}] (DELETE)";
                case ChangeKind.Modify:
                    // Only Modify shows values, since Add and Remove have no field and one side is
                    // null.
                    return $"{mark} Modify | {Category}[{keyText}].{FieldPath}: {FormatValue(BeforeValue)} → {FormatValue(AfterValue)}";
                // Reached only for ChangeKind members beyond Add, Remove and Modify; prints the
                // enum name so they still render.
                default:
                    return $"{mark} {Kind} | {Category}[{keyText}]";
            }
        }

        /// <summary>
        /// Strings are quoted so an empty string reads as "" and stays distinct from "(null)".
        /// </summary>
        private static string FormatValue(object v)
        {
            if (v == null)
            {
                return "(null)";
            }
            if (v is string s)
            {
                return $"\"{s}\"";
            }
            return v.ToString();
        }
    }
}
