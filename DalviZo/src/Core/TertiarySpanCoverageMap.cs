/*
 * Answers whether a secondary beam span already has a non-void tertiary layout under it. Build
 * makes one pass over the tertiary layouts and stores parent span indices in two dictionaries that
 * ignore key case. IsCoveredByTertiary then checks the secondary beam's own Instance_ID, floor,
 * area code and direction against those dictionaries.
 */
using System;
using System.Collections.Generic;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Lookup of secondary spans that already have at least one non-void Tertiary child.
    /// Primary match: parent Instance_ID. Fallback for data without a parent Instance_ID: floor + area family
    /// + direction + Parent_Span_Index (same key as Secondary Layout Manager).
    /// </summary>
    public class TertiarySpanCoverageMap
    {
        /// <summary>
        /// Maps each parent Instance_ID to the 1-based span indices that have tertiary layouts
        /// under it.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _byInstanceId
            = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<int>> _byAddress
            = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

        public static TertiarySpanCoverageMap Build(BuildingData data)
        {
            var map = new TertiarySpanCoverageMap();
            // Null data or a null layout list gives an empty map, which reports no coverage.
            if (data?.Layout_TertiaryBeam == null) return map;

            foreach (LayoutTertiaryBeam layout in data.Layout_TertiaryBeam)
            {
                if (layout == null || layout.Is_Void) continue;
                int parentSpan = layout.Parent_Span_Index;
                // Span indices below 1 are not recorded under either key.
                if (parentSpan < 1) continue;

                if (!string.IsNullOrEmpty(layout.Parent_Instance_ID))
                {
                    if (!map._byInstanceId.TryGetValue(layout.Parent_Instance_ID, out HashSet<int> set))
                    {
                        set = new HashSet<int>();
                        map._byInstanceId[layout.Parent_Instance_ID] = set;
                    }
                    set.Add(parentSpan);
                }

                // Only layouts without a parent instance ID are recorded under the address key,
                // which serves as the fallback for data without a parent Instance_ID.
                string addr = MakeAddressKey(layout.Floor, layout.Parent_Area_Code, layout.Parent_Direction);
                if (string.IsNullOrEmpty(layout.Parent_Instance_ID) && !string.IsNullOrEmpty(addr))
                {
                    if (!map._byAddress.TryGetValue(addr, out HashSet<int> set))
                    {
                        set = new HashSet<int>();
                        map._byAddress[addr] = set;
                    }
                    set.Add(parentSpan);
                }
            }
            return map;
        }

        public bool IsCoveredByTertiary(LayoutSecondaryBeam parent, int spanIndex)
        {
            if (parent == null) return false;
            if (!string.IsNullOrEmpty(parent.Instance_ID)
                && _byInstanceId.TryGetValue(parent.Instance_ID, out HashSet<int> primarySet)
                && primarySet.Contains(spanIndex))
                return true;

            // Also reached when the parent has an Instance_ID that matched nothing, so that parent
            // can still be found through address-keyed layouts.
            string addr = MakeAddressKey(parent.Floor, parent.Area_Code, parent.Direction);
            if (!string.IsNullOrEmpty(addr)
                && _byAddress.TryGetValue(addr, out HashSet<int> fallbackSet)
                && fallbackSet.Contains(spanIndex))
                return true;

            return false;
        }

        public bool IsEmpty => _byInstanceId.Count == 0 && _byAddress.Count == 0;

        private static string MakeAddressKey(string floor, string areaCode, string direction)
        {
            // Floor and area code are required while direction may be missing, so floor "3F", area
            // "A1" and no direction give "3F|A1|". An empty key is never stored or looked up.
            if (string.IsNullOrEmpty(floor) || string.IsNullOrEmpty(areaCode)) return "";
            return $"{floor}|{areaCode}|{direction ?? ""}";
        }
    }
}
