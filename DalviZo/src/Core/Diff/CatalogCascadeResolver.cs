/*
 * Given a catalog category name and a primary key, scans the matching Layout lists of a
 * BuildingData by reflection and returns one AffectedItem per record whose foreign key equals that
 * key. FindAffected chooses which lists and which property to read for each category. It passes
 * each list to AddMatches for a property on the record, AddSpanMatches for a property on each
 * element of the record's Spans list, or AddTrailingSlabMatches for Trailing_Slab_Type_ID. Each
 * helper skips null records and records whose Is_Void is true, and labels every match through
 * ComputeDisplayKey, which reads the record's key fields with Get.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DalviZo.Data;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Given a catalog change (Catalog_*), find all Layout records in the same
    /// BuildingData that currently reference the affected catalog primary key.
    ///
    /// Coverage:
    ///   Type_ID → the matching Layout list (span-level for SecondaryBeam/TertiaryBeam, plus CantileverBeam)
    ///   Slab Type_ID → Slab, CantileverSlab + span-level and trailing SecondaryBeam/TertiaryBeam matches
    ///   Wall_Load_ID → Wall
    ///   Load_ID → BeamPointLoad / BeamLineLoad
    /// </summary>
    public static class CatalogCascadeResolver
    {
        /// <summary>
        /// One hit: the matched Layout record, the list it came from and the property path holding
        /// the catalog key. For Catalog_Slab the same beam record can appear twice, once for a span
        /// match and once for a trailing slab match, each with its own ReferencePath.
        /// </summary>
        public class AffectedItem
        {
            public string Category { get; set; }       // e.g. "Layout_Column"
            public object Instance { get; set; }
            /// <summary>
            /// Human-readable identifier <em>of this layout record itself</em> — derived from the
            /// record's own key fields (Grid_Intersection + Floor for Column, Start_Grid + End_Grid
            /// + Floor for Beam, Area_Code + Direction + Floor for secondary beams, etc.).
            /// The reference to the catalog lives in <see cref="ReferencePath"/>.
            /// </summary>
            public string DisplayKey { get; set; }
            public string ReferencePath { get; set; }  // e.g. "Type_ID" / "Wall_Load_ID" / "Spans[2].Slab_Type_ID"
        }

        /// <summary>
        /// Find all Layout records in <paramref name="data"/> whose foreign key referencing
        /// <paramref name="catalogCategory"/> currently equals <paramref name="typeId"/>.
        /// </summary>
        public static List<AffectedItem> FindAffected(BuildingData data, string catalogCategory, string typeId)
        {
            var result = new List<AffectedItem>();
            // Null data or an empty category or key yields an empty list rather than an exception,
            // so callers can always iterate the result.
            if (data == null || string.IsNullOrEmpty(catalogCategory) || string.IsNullOrEmpty(typeId))
            {
                return result;
            }

            // Category names are matched exactly and case-sensitively; an unknown category falls
            // through every case and also returns an empty list.
            switch (catalogCategory)
            {
                case "Catalog_Column":
                    AddMatches(result, data.Layout_Column, "Layout_Column", typeId, "Type_ID");
                    break;
                case "Catalog_MainBeam":
                    AddMatches(result, data.Layout_MainBeam, "Layout_MainBeam", typeId, "Type_ID");
                    break;
                // Secondary and tertiary beams carry their type per span, so they go through the
                // span scan, while cantilever beams hold a single Type_ID on the record.
                case "Catalog_SecondaryBeam":
                    AddSpanMatches(result, data.Layout_SecondaryBeam, "Layout_SecondaryBeam", typeId, "Type_ID");
                    AddSpanMatches(result, data.Layout_TertiaryBeam, "Layout_TertiaryBeam", typeId, "Type_ID");
                    AddMatches(result, data.Layout_CantileverBeam, "Layout_CantileverBeam", typeId, "Type_ID");
                    break;
                case "Catalog_Brace":
                    AddMatches(result, data.Layout_Brace, "Layout_Brace", typeId, "Type_ID");
                    break;
                case "Catalog_Wall":
                    AddMatches(result, data.Layout_Wall, "Layout_Wall", typeId, "Type_ID");
                    break;
                case "Catalog_Slab":
                    AddMatches(result, data.Layout_Slab, "Layout_Slab", typeId, "Type_ID");
                    AddMatches(result, data.Layout_CantileverSlab, "Layout_CantileverSlab", typeId, "Type_ID");
                    // Beam-family layouts with span-level slab FK.
                    AddSpanMatches(result, data.Layout_SecondaryBeam, "Layout_SecondaryBeam", typeId, "Slab_Type_ID");
                    // This runs after the span scan, so a beam matching both ways yields two items
                    // in this order: first Spans[i].Slab_Type_ID, then Trailing_Slab_Type_ID.
                    AddTrailingSlabMatches(result, data.Layout_SecondaryBeam, "Layout_SecondaryBeam", typeId);
                    AddSpanMatches(result, data.Layout_TertiaryBeam, "Layout_TertiaryBeam", typeId, "Slab_Type_ID");
                    AddTrailingSlabMatches(result, data.Layout_TertiaryBeam, "Layout_TertiaryBeam", typeId);
                    break;
                case "Catalog_Post":
                    AddMatches(result, data.Layout_Post, "Layout_Post", typeId, "Type_ID");
                    break;
                case "Catalog_IsolatedFoundation":
                    AddMatches(result, data.Layout_IsolatedFoundation, "Layout_IsolatedFoundation", typeId, "Type_ID");
                    break;
                case "Catalog_StripFoundation":
                    AddMatches(result, data.Layout_StripFoundation, "Layout_StripFoundation", typeId, "Type_ID");
                    break;
                case "Catalog_MatFoundation":
                    AddMatches(result, data.Layout_MatFoundation, "Layout_MatFoundation", typeId, "Type_ID");
                    break;
                case "Catalog_Pile":
                    AddMatches(result, data.Layout_Pile, "Layout_Pile", typeId, "Type_ID");
                    break;
                // The same Layout_Wall list is read here through Wall_Load_ID instead of Type_ID,
                // so one wall can be reported under both Catalog_Wall and Catalog_WallLoad.
                case "Catalog_WallLoad":
                    AddMatches(result, data.Layout_Wall, "Layout_Wall", typeId, "Wall_Load_ID");
                    break;
                case "Catalog_PointLoad":
                    AddMatches(result, data.Layout_BeamPointLoad, "Layout_BeamPointLoad", typeId, "Load_ID");
                    break;
                case "Catalog_LineLoad":
                    AddMatches(result, data.Layout_BeamLineLoad, "Layout_BeamLineLoad", typeId, "Load_ID");
                    break;
                case "Catalog_Connection":
                    // No Layout records are resolved for connection catalog entries.
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reads fieldName by reflection on each record's runtime type; a record without that
        /// property yields null and never matches, so a wrong field name silently returns nothing.
        /// </summary>
        private static void AddMatches(List<AffectedItem> result, IList list, string category, string typeId, string fieldName)
        {
            if (list == null) return;
            foreach (var item in list)
            {
                if (item == null) continue;
                var isVoidProp = item.GetType().GetProperty("Is_Void")?.GetValue(item);
                // Only a boxed true excludes the record; a missing Is_Void property or a non-bool
                // value leaves it in.
                if (isVoidProp is bool b && b) continue;
                var fkProp = item.GetType().GetProperty(fieldName);
                var value = fkProp?.GetValue(item) as string;
                // String inequality here is ordinal and case-sensitive, so "c1" does not match
                // "C1"; a property value that is not a string becomes null and is skipped.
                if (value != typeId) continue;
                result.Add(new AffectedItem
                {
                    Category = category,
                    Instance = item,
                    DisplayKey = ComputeDisplayKey(category, item),
                    ReferencePath = fieldName,
                });
            }
        }

        private static void AddSpanMatches(List<AffectedItem> result, IList list, string category, string typeId, string spanFieldName)
        {
            if (list == null) return;
            foreach (var item in list)
            {
                if (item == null) continue;
                var isVoidProp = item.GetType().GetProperty("Is_Void")?.GetValue(item);
                if (isVoidProp is bool b && b) continue;
                var spansProp = item.GetType().GetProperty("Spans");
                // A Spans value that is missing or is not an IList skips the beam entirely.
                var spans = spansProp?.GetValue(item) as IList;
                if (spans == null) continue;
                for (int i = 0; i < spans.Count; i++)
                {
                    var span = spans[i];
                    if (span == null) continue;
                    var fkProp = span.GetType().GetProperty(spanFieldName);
                    var value = fkProp?.GetValue(span) as string;
                    if (value != typeId) continue;
                    result.Add(new AffectedItem
                    {
                        Category = category,
                        Instance = item,
                        DisplayKey = ComputeDisplayKey(category, item),
                        ReferencePath = $"Spans[{i}].{spanFieldName}",
                    });
                    // Example: spans with Slab_Type_ID values "S2", "S1", "S1" and typeId "S1"
                    // give one item with ReferencePath "Spans[1].Slab_Type_ID"; the span at index
                    // 2 is not reported.
                    break; // one match per beam is enough
                }
            }
        }

        /// <summary>
        /// Same filtering as AddMatches, fixed to the record-level Trailing_Slab_Type_ID property
        /// used by the beam-family slab checks.
        /// </summary>
        private static void AddTrailingSlabMatches(List<AffectedItem> result, IList list, string category, string typeId)
        {
            if (list == null) return;
            foreach (var item in list)
            {
                if (item == null) continue;
                var isVoidProp = item.GetType().GetProperty("Is_Void")?.GetValue(item);
                if (isVoidProp is bool b && b) continue;
                var fkProp = item.GetType().GetProperty("Trailing_Slab_Type_ID");
                var value = fkProp?.GetValue(item) as string;
                if (value != typeId) continue;
                result.Add(new AffectedItem
                {
                    Category = category,
                    Instance = item,
                    DisplayKey = ComputeDisplayKey(category, item),
                    ReferencePath = "Trailing_Slab_Type_ID",
                });
            }
        }

        /// <summary>
        /// Build a human-readable identifier from the key fields of the matched Layout record
        /// itself (e.g. Column → "C-1 @ F-1", Beam → "C-1 → C-2 @ F-1").
        /// </summary>
        private static string ComputeDisplayKey(string category, object item)
        {
            if (item == null) return "";
            // Any exception from a property getter is swallowed and yields an empty key, so one
            // bad record cannot abort the whole search.
            try
            {
                // Each case formats whatever key properties the category has; Get turns a missing
                // property or a null value into an empty string, so a column without Floor shows
                // as "C-1 @ ".
                switch (category)
                {
                    case "Layout_Column":
                    case "Layout_Post":
                    case "Layout_Pile":
                    case "Layout_IsolatedFoundation":
                    case "Layout_BeamPointLoad":
                        return $"{Get(item, "Grid_Intersection")} @ {Get(item, "Floor")}";

                    case "Layout_MainBeam":
                    case "Layout_StripFoundation":
                    case "Layout_BeamLineLoad":
                        return $"{Get(item, "Start_Grid")} → {Get(item, "End_Grid")} @ {Get(item, "Floor")}";

                    case "Layout_Brace":
                        var braceType = Get(item, "Type");
                        // The brace type is appended in parentheses only when present, e.g.
                        // Start_Grid A-1, End_Grid B-2, Floor F-3 and Type X give "A-1 ↔ B-2 @ F-3
                        // (X)".
                        var typeSuffix = string.IsNullOrEmpty(braceType) ? "" : $" ({braceType})";
                        return $"{Get(item, "Start_Grid")} ↔ {Get(item, "End_Grid")} @ {Get(item, "Floor")}{typeSuffix}";

                    case "Layout_Wall":
                        // Walls use the beam format plus a "(wall)" marker, which keeps them
                        // distinguishable from a beam between the same grids.
                        return $"{Get(item, "Start_Grid")} → {Get(item, "End_Grid")} @ {Get(item, "Floor")} (wall)";

                    case "Layout_SecondaryBeam":
                        return $"{Get(item, "Area_Code")} / {Get(item, "Direction")} @ {Get(item, "Floor")}";

                    case "Layout_TertiaryBeam":
                        return $"parent={Get(item, "Parent_Area_Code")} span={Get(item, "Parent_Span_Index")} / {Get(item, "Direction")} @ {Get(item, "Floor")}";

                    case "Layout_CantileverBeam":
                        return $"{Get(item, "Base_Grid")} {Get(item, "Direction")} L={Get(item, "Length")} @ {Get(item, "Floor")}";

                    case "Layout_CantileverSlab":
                        return $"{Get(item, "Base_Grid")} {Get(item, "Direction")} L={Get(item, "Length")} @ {Get(item, "Floor")}";

                    case "Layout_Slab":
                    case "Layout_MatFoundation":
                        return $"{Get(item, "Area_Code")} @ {Get(item, "Floor")}";

                    default:
                        // Any category without its own case falls back to the record's Instance_ID
                        // property.
                        return Get(item, "Instance_ID");
                }
            }
            catch { return ""; }
        }

        private static string Get(object o, string propName)
        {
            if (o == null) return "";
            var p = o.GetType().GetProperty(propName);
            // Non-string values go through their own ToString, so a numeric Length appears in its
            // default formatting.
            return p?.GetValue(o)?.ToString() ?? "";
        }
    }
}
