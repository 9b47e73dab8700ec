/*
 * Turns a comma-separated prompt such as "Office, 3F:4000:3500, 3x4, cut:NE 1x1@2F+, key=value"
 * into a BuildingPromptResult. Parse splits the prompt into tokens and rejoins per-bay span
 * pieces. It then resolves the template through MB_BuildingTemplate.Get, whose defaults feed the
 * floor parser, the span parser and the option loop in that order. Malformed pieces are recorded
 * in Warnings and replaced with defaults instead of rejecting the prompt.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviZo.Core
{
    public static class MB_BuildingPromptParser
    {
        /// <summary>
        /// Splits a span token such as "3x4" or "3 × 4" at x, X or ×, together with any whitespace
        /// around it.
        /// </summary>
        private static readonly Regex _spanSplitRe = new(@"\s*[xX×]\s*");

        public static BuildingPromptResult Parse(string prompt)
        {
            var result = new BuildingPromptResult();

            if (string.IsNullOrWhiteSpace(prompt))
            {
                result.Warnings.Add("Prompt is empty. Using default: Office, 3F, 3x3.");
                // No template is resolved on this path, so 4000 is the story height and the spans
                // come from the 7200 defaults of ApplyDefaultSpans.
                ApplyDefaultSpans(result, 4000, 3, 3);
                return result;
            }

            // Commas split top-level tokens; numeric pieces that follow a per-bay span token such
            // as "3@6000,7200" are joined back onto it before the option loop.
            var tokens = prompt.Split(',').Select(t => t.Trim()).ToList();
            // Per-bay span lists contain commas, so they were split apart above. Example:
            // "Office,3F,3@6000,7200,6000x2,cut:N 1x1" first yields "3@6000", "7200" and "6000x2".
            // The loop joins the two numeric pieces back, giving "3@6000,7200,6000x2", and stops
            // at "cut:" because it does not start with a digit. The loop runs only when the third
            // token contains "@".
            if (tokens.Count > 2 && tokens[2].Contains("@"))
            {
                while (tokens.Count > 3 && Regex.IsMatch(tokens[3], @"^[\d.]") && !tokens[3].Contains("="))
                {
                    tokens[2] += "," + tokens[3];
                    tokens.RemoveAt(3);
                }
            }

            // ① Template name
            if (tokens.Count >= 1 && !string.IsNullOrWhiteSpace(tokens[0]))
                result.TemplateName = tokens[0].Trim();
            else
                result.Warnings.Add("Template name not found. Using 'Office'.");

            // When the first token is blank, the lookup uses whatever TemplateName the result was
            // created with.
            var tmpl = MB_BuildingTemplate.Get(result.TemplateName);
            if (tmpl == null)
            {
                result.Warnings.Add($"Unknown template '{result.TemplateName}'. Using 'Office'.");
                result.TemplateName = "Office";
                tmpl = MB_BuildingTemplate.Get("Office");
            }

            // ② Floor count + story heights
            if (tokens.Count >= 2)
                ParseFloorToken(tokens[1], tmpl.DefaultStoryHeight, result);
            else
            {
                result.Warnings.Add("Floor count not specified. Using 3F.");
                result.NumFloors = 3;
                ApplyDefaultStoryHeights(result, tmpl.DefaultStoryHeight);
            }

            // ③ Bay spans
            if (tokens.Count >= 3)
                ParseSpanToken(tokens[2], tmpl.DefaultXSpan, tmpl.DefaultYSpan, result);
            else
            {
                result.Warnings.Add("Span not specified. Using 3x3.");
                ApplyDefaultSpans(result, tmpl.DefaultStoryHeight, 3, 3, tmpl.DefaultXSpan, tmpl.DefaultYSpan);
            }

            // ④ Optional tokens: key=value, cut:..., or bare flags (bearing_wall)
            for (int t = 3; t < tokens.Count; t++)
            {
                var tok = tokens[t];

                // Footprint modifier: cut:<dir> <W>x<H> [@<n>F[+]]
                if (_cutHeadRe.IsMatch(tok))
                {
                    ParseCutToken(tok, result);
                    continue;
                }

                var eqIdx = tok.IndexOf('=');
                // A token that starts with "=" has an empty key and falls through to the
                // unknown-token warning. A repeated key overwrites the earlier value.
                if (eqIdx > 0)
                {
                    var key = tok.Substring(0, eqIdx).Trim();
                    var val = tok.Substring(eqIdx + 1).Trim();
                    result.Options[key] = val;
                }
                else if (!string.IsNullOrWhiteSpace(tok))
                {
                    result.Warnings.Add($"Unknown option token '{tok}'. Ignored.");
                }
            }

            return result;
        }

        // ----------------------------------------------------------------
        // Grammar:  cut:<DIR> <W>x<H> [@<n>F[+]]
        //   DIR  : N S E W NE NW SE SW
        //   W,H  : bay counts
        //   @nF  : floor from which the cut starts
        //   +    : cut continues to the roof
        // ----------------------------------------------------------------
        private static readonly Regex _cutHeadRe =
            new(@"^cut\s*:", RegexOptions.IgnoreCase);

        /// <summary>
        /// The groups are 1 = anchor, 2 = width, 3 = height, 4 = start floor and 5 = the "+" flag.
        /// The trailing "$" makes any extra text fail the whole match.
        /// </summary>
        private static readonly Regex _cutRe = new(
            @"^cut\s*:\s*(NE|NW|SE|SW|N|S|E|W)\s+(\d+)\s*[xX×]\s*(\d+)" +
            @"(?:\s*@\s*(\d+)\s*F(\+)?)?$",
            RegexOptions.IgnoreCase);

        private static void ParseCutToken(string token, BuildingPromptResult result)
        {
            var m = _cutRe.Match(token.Trim());
            if (!m.Success)
            {
                result.Warnings.Add($"Cannot parse cut clause '{token.Trim()}'. " +
                    "Expected 'cut:<N|S|E|W|NE|NW|SE|SW> <W>x<H>[@<N>F[+]]'. Ignored.");
                return;
            }
            // The regex guarantees digits here, so TryParse fails only on overflow.
            if (!int.TryParse(m.Groups[2].Value, out int w) ||
                !int.TryParse(m.Groups[3].Value, out int h) ||
                w < 1 || h < 1)
            {
                result.Warnings.Add($"Cut size must be at least 1x1: '{token.Trim()}'. Ignored.");
                return;
            }

            var cut = new BuildingCutSpec
            {
                Anchor     = m.Groups[1].Value.ToUpperInvariant(),
                WidthBays  = w,
                HeightBays = h,
                Raw        = token.Trim()
            };
            // Without "@nF", Floor and AndAbove keep the BuildingCutSpec defaults. A floor that is
            // given is stored as written, with no comparison to NumFloors.
            if (m.Groups[4].Success)
            {
                if (!int.TryParse(m.Groups[4].Value, out int f))
                {
                    // A bad floor drops the whole cut, not just its floor part.
                    result.Warnings.Add($"Invalid cut floor '@{m.Groups[4].Value}F' in '{token.Trim()}'. Ignored.");
                    return;
                }
                cut.Floor    = f;
                cut.AndAbove = m.Groups[5].Success;
            }
            result.Cuts.Add(cut);
        }

        // ----------------------------------------------------------------
        // ② Floor count + story heights
        //    Syntax : <N>F  or  <N>F:<h1>:<h2>:...
        // ----------------------------------------------------------------
        private static void ParseFloorToken(
            string token, double defaultHeight, BuildingPromptResult result)
        {
            // "3F:4000:3500" splits into the floor count "3F" followed by one height per part.
            var parts = token.Split(':');
            var floorStr = parts[0].Trim();

            var fm = Regex.Match(floorStr, @"^(\d+)[Ff]$");
            if (!fm.Success)
            {
                result.Warnings.Add($"Cannot parse floor count from '{floorStr}'. Using 3F.");
                result.NumFloors = 3;
            }
            else
            {
                result.NumFloors = int.Parse(fm.Groups[1].Value);
                if (result.NumFloors < 1)
                {
                    result.Warnings.Add("Floor count must be >= 1. Using 1.");
                    result.NumFloors = 1;
                }
            }

            // Clearing first stops heights from an earlier fill from being kept.
            result.StoryHeights.Clear();

            // Each unparsable or non-positive height is replaced by the default at the same
            // position. A trailing colon, as in "3F:", yields an empty part and therefore a
            // default height and a warning.
            if (parts.Length > 1)
            {
                for (int i = 1; i < parts.Length; i++)
                {
                    if (double.TryParse(parts[i].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double h) && h > 0)
                    {
                        result.StoryHeights.Add(h);
                    }
                    else
                    {
                        result.Warnings.Add($"Invalid story height '{parts[i]}'. Using default {defaultHeight}.");
                        result.StoryHeights.Add(defaultHeight);
                    }
                }
                // Missing floors repeat the last height: "4F:4500:3800" gives [4500, 3800, 3800,
                // 3800].
                while (result.StoryHeights.Count < result.NumFloors)
                    result.StoryHeights.Add(result.StoryHeights.Count > 0
                        ? result.StoryHeights.Last() : defaultHeight);
                // Extra heights are dropped: "2F:4500:3800:3600" gives [4500, 3800].
                if (result.StoryHeights.Count > result.NumFloors)
                    result.StoryHeights = result.StoryHeights.Take(result.NumFloors).ToList();
            }
            else
            {
                ApplyDefaultStoryHeights(result, defaultHeight);
            }
        }

        // ----------------------------------------------------------------
        // ③ Bay spans: <X>x<Y>  per-bay syntax: <N>@span1,span2,...
        // ----------------------------------------------------------------
        private static void ParseSpanToken(
            string token, double defaultXSpan, double defaultYSpan, BuildingPromptResult result)
        {
            // Only the first two axes are used, so "3x4x5" ignores the 5.
            var axes = _spanSplitRe.Split(token.Trim());
            if (axes.Length < 2)
            {
                result.Warnings.Add($"Cannot parse span from '{token}'. Using 3x3.");
                result.XSpans = Enumerable.Repeat(defaultXSpan, 3).ToList();
                result.YSpans = Enumerable.Repeat(defaultYSpan, 3).ToList();
                return;
            }

            result.XSpans = ParseAxisSpan(axes[0].Trim(), defaultXSpan, result, "X");
            result.YSpans = ParseAxisSpan(axes[1].Trim(), defaultYSpan, result, "Y");
        }

        private static List<double> ParseAxisSpan(
            string s, double defaultSpan, BuildingPromptResult result, string axis)
        {
            // A plain count such as "4" gives four bays at the template default span.
            int atIdx = s.IndexOf('@');
            if (atIdx < 0)
            {
                if (int.TryParse(s, out int uniform) && uniform >= 1)
                    return Enumerable.Repeat(defaultSpan, uniform).ToList();
                result.Warnings.Add($"Cannot parse {axis} span count from '{s}'. Using 3.");
                return Enumerable.Repeat(defaultSpan, 3).ToList();
            }

            // Per-bay form "<count>@<v1>,<v2>,...". An invalid or zero count falls back to 3 bays,
            // but the values are still applied.
            var countStr = s.Substring(0, atIdx).Trim();
            var bayStr   = s.Substring(atIdx + 1).Trim();

            if (!int.TryParse(countStr, out int count) || count < 1)
            {
                result.Warnings.Add($"Invalid {axis} span count '{countStr}'. Using 3.");
                count = 3;
            }

            // Each invalid or non-positive value is replaced in place by the default span, which
            // keeps the positions of the other values.
            var values = bayStr.Split(',').Select(v =>
            {
                if (double.TryParse(v.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double sp) && sp > 0) return sp;
                result.Warnings.Add($"Invalid {axis} span value '{v}'. Using default {defaultSpan}.");
                return defaultSpan;
            }).ToList();

            // A single value fills every bay: "3@6000" gives [6000, 6000, 6000].
            if (values.Count == 1) return Enumerable.Repeat(values[0], count).ToList();
            while (values.Count < count) values.Add(values.Last());
            return values.Take(count).ToList();
        }

        private static void ApplyDefaultStoryHeights(BuildingPromptResult result, double defaultHeight)
        {
            // One height per floor, so this depends on NumFloors having been set first.
            result.StoryHeights = Enumerable.Repeat(defaultHeight, result.NumFloors).ToList();
        }

        /// <summary>
        /// Floors and heights are filled only when NumFloors is not positive or no heights exist
        /// yet. The spans are always replaced with x and y bays of xSpan and ySpan.
        /// </summary>
        private static void ApplyDefaultSpans(BuildingPromptResult result,
            double storyHeight, int x, int y,
            double xSpan = 7200, double ySpan = 7200)
        {
            if (result.NumFloors <= 0)
            {
                result.NumFloors   = 3;
                result.StoryHeights = Enumerable.Repeat(storyHeight, result.NumFloors).ToList();
            }
            else if (result.StoryHeights.Count == 0)
            {
                result.StoryHeights = Enumerable.Repeat(storyHeight, result.NumFloors).ToList();
            }
            result.XSpans = Enumerable.Repeat(xSpan, x).ToList();
            result.YSpans = Enumerable.Repeat(ySpan, y).ToList();
        }
    }
}
