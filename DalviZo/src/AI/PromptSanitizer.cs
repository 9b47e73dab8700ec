/*
 * Copies a small set of fields from a BuildingData into a SanitizedBuildingContext and turns that
 * context into compact JSON for the prompt. Sanitize picks metadata strings, grid counts, one
 * distance per axis and the floor heights. ToJsonForPrompt serializes the result, and
 * FindAnyLeakedSecret uses that same serialization to check whether any given string shows up in
 * what would be sent.
 */
using DalviZo.Data;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.AI
{
    public static class PromptSanitizer
    {
        public static SanitizedBuildingContext Sanitize(BuildingData data)
        {
            var sanitized = new SanitizedBuildingContext();
            // A null input gives an empty context, not null, so the caller can always serialize
            // the result.
            if (data == null) return sanitized;

            if (data.Metadata != null)
            {
                sanitized.StructureType = SafeString(data.Metadata.Structure_Type);
                sanitized.StoriesAbove = data.Metadata.Stories_Above;
                sanitized.StoriesBelow = data.Metadata.Stories_Below;
                sanitized.BuildingUse = SafeString(data.Metadata.Building_Use);
                sanitized.DesignStandard = SafeString(data.Metadata.Design_Standard);
                sanitized.SeismicZone = SafeString(data.Metadata.Seismic_Zone);
                sanitized.SeismicSystemX = SafeString(data.Metadata.Seismic_System_X);
                sanitized.SeismicSystemY = SafeString(data.Metadata.Seismic_System_Y);
                // A wind speed of zero or less becomes null, and ToJsonForPrompt then leaves the
                // field out of the JSON entirely.
                sanitized.BasicWindSpeed = data.Metadata.Basic_Wind_Speed > 0 ? data.Metadata.Basic_Wind_Speed : (double?)null;
                sanitized.TerrainCategory = SafeString(data.Metadata.Terrain_Category);
            }

            if (data.Grids != null && data.Grids.Count > 0)
            {
                var xs = data.Grids.Where(g => g.Axis == "X").ToList();
                var ys = data.Grids.Where(g => g.Axis == "Y").ToList();
                // The span count is the number of grid lines on that axis minus one, held at zero
                // or more. For example, three X grids give 2 spans, and no X grids give 0 rather
                // than -1.
                sanitized.SpansX = System.Math.Max(0, xs.Count - 1);
                sanitized.SpansY = System.Math.Max(0, ys.Count - 1);
                // Takes the Distance of the last grid on each axis in list order, or 0 when that
                // axis has no grids.
                sanitized.ApproxSpanXMm = xs.LastOrDefault()?.Distance ?? 0;
                sanitized.ApproxSpanYMm = ys.LastOrDefault()?.Distance ?? 0;
            }

            if (data.Levels != null)
            {
                // Null levels are skipped. The heights keep the order of the list.
                sanitized.FloorHeightsMm = data.Levels.Where(l => l != null).Select(l => l.Height).ToList();
            }

            // Maps null or whitespace-only text to "" and trims everything else, so these metadata
            // fields never serialize as null.
            string SafeString(string s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim();

            return sanitized;
        }

        public static string ToJsonForPrompt(SanitizedBuildingContext ctx)
        {
            // No type names, nulls left out and no indentation keep the prompt short and free of
            // .NET type details.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None
            };
            return JsonConvert.SerializeObject(ctx, settings);
        }

        /// <summary>
        /// Serializes the context just as the prompt would and returns the first candidate found in
        /// it, compared case-insensitively, or null. Null or empty candidates are skipped.
        /// </summary>
        public static string FindAnyLeakedSecret(SanitizedBuildingContext ctx, IEnumerable<string> suspectedSecrets)
        {
            if (ctx == null || suspectedSecrets == null) return null;
            var serialized = ToJsonForPrompt(ctx);
            foreach (var secret in suspectedSecrets)
            {
                if (string.IsNullOrEmpty(secret)) continue;
                if (serialized.IndexOf(secret, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return secret;
                }
            }
            return null;
        }
    }
}
