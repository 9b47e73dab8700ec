/*
 * Checks each pile's Floor against the level names and against the floor that piles are expected
 * to use. The expected floor is the B-prefixed level with the smallest Distance, or "1F" when
 * there is none. Tests run in a fixed order: empty, GL, unknown level, then different from
 * expected. The first one that fails gives the pile's only message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Rule_Pile_FloorValid
    /// Layout_Pile.Floor が未入力・undefined・GL（非推奨）になっていないかを検証する。
    /// </summary>
    public class Rule_Pile_FloorValid : IValidationRule
    {
        public string RuleName => "Pile_FloorValid";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data?.Layout_Pile == null || data.Layout_Pile.Count == 0) yield break;

            var levels = data.Levels ?? new List<Level>();
            // Level names match case-insensitively. When Levels is empty this set is empty, so
            // every non-blank, non-GL floor is reported as invalid.
            var levelNames = new HashSet<string>(levels.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            // Worked out once and passed into every message as the suggested floor.
            var expectedFloor = GetExpectedLowestFloor(levels);

            foreach (var pile in data.Layout_Pile)
            {
                var location = $"Layout_Pile[{pile.Instance_ID}]";

                // Blank or whitespace-only floors are errors and no further checks run.
                if (string.IsNullOrWhiteSpace(pile.Floor))
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.pile.floor_empty", expectedFloor)
                    };
                    continue;
                }

                // The trimmed value is used for comparisons, but messages below show the raw
                // pile.Floor.
                var floor = pile.Floor.Trim();

                // GL is reported as deprecated even if a level named GL exists, because this check
                // runs before the level lookup.
                if (string.Equals(floor, "GL", StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.pile.floor_gl_deprecated", expectedFloor)
                    };
                    continue;
                }

                if (!levelNames.Contains(floor))
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.pile.floor_invalid", pile.Floor, expectedFloor)
                    };
                    continue;
                }

                // A floor that exists but is not the expected one gives only a warning.
                if (!string.Equals(floor, expectedFloor, StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Warning,
                        Message  = Lang.Get("rule.pile.floor_unusual", pile.Floor, expectedFloor)
                    };
                }
            }
        }

        /// <summary>
        /// 杭の水平配置を決める「最下層」を Levels（Name + Distance）から決定する。
        /// B 始まりの階を Distance で並べた最下段があればそれ、なければ 1F を既定とする。
        /// </summary>
        private static string GetExpectedLowestFloor(List<Level> levels)
        {
            // Any level whose name starts with "B" (case-insensitive) counts. For example, B1 at
            // Distance -3000 and B2 at -6000 give B2. With no such level, or no levels at all, the
            // result is "1F", even if no level has that name.
            if (levels == null || levels.Count == 0) return "1F";

            var basement = levels
                .Where(l => !string.IsNullOrEmpty(l.Name) && l.Name.StartsWith("B", StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => l.Distance)
                .FirstOrDefault();

            return basement?.Name ?? "1F";
        }
    }
}
