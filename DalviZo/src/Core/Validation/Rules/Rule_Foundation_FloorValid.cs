/*
 * Checks the Floor of every isolated, strip and mat foundation. The floor must not be blank or
 * "GL", and it must name a level. The level names are collected once into a case-insensitive set
 * and shared by the generic CheckOne helper. CheckOne is called once per foundation list, and each
 * call uses a selector to pull out the ID and floor. Each foundation gets at most one Error.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

// Layout_*Foundation.Floor の値検証
// - 旧文字列 "GL" は deprecated (migration 後に残ってはならない)
// - Levels[].Name のいずれかにマッチしなければならない
namespace DalviZo.Core.Validation.Rules
{
    public class Rule_Foundation_FloorValid : IValidationRule
    {
        public string RuleName => "Foundation_FloorValid";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data == null) yield break;

            // When Levels is null the set is empty, so every non-blank floor other than GL is
            // reported as invalid.
            var levelNames = new HashSet<string>(
                (data.Levels ?? new List<Level>()).Select(l => l.Name),
                System.StringComparer.OrdinalIgnoreCase);

            // Messages come out grouped by layout, in this order: isolated, strip, then mat.
            foreach (var m in CheckOne("Layout_IsolatedFoundation", data.Layout_IsolatedFoundation, x => (x.Instance_ID, x.Floor), levelNames)) yield return m;
            foreach (var m in CheckOne("Layout_StripFoundation",    data.Layout_StripFoundation,    x => (x.Instance_ID, x.Floor), levelNames)) yield return m;
            foreach (var m in CheckOne("Layout_MatFoundation",      data.Layout_MatFoundation,      x => (x.Instance_ID, x.Floor), levelNames)) yield return m;
        }

        private static IEnumerable<ValidationMessage> CheckOne<T>(
            string layoutName,
            IEnumerable<T> items,
            System.Func<T, (string id, string floor)> selector,
            HashSet<string> levelNames)
        {
            if (items == null) yield break;
            foreach (var item in items)
            {
                var (id, floor) = selector(item);
                string loc = $"{layoutName}[{id}]";

                // The checks run from most to least specific, and continue stops after the first
                // failure. A blank floor never reaches the GL or level checks.
                if (string.IsNullOrWhiteSpace(floor))
                {
                    yield return new ValidationMessage
                    {
                        Location = loc, Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.foundation.floor_empty")
                    };
                    continue;
                }
                // GL is matched after trimming and ignoring case. So " gl " is rejected here even
                // if a level with that name exists.
                if (string.Equals(floor.Trim(), "GL", System.StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ValidationMessage
                    {
                        Location = loc, Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.foundation.floor_gl_deprecated")
                    };
                    continue;
                }
                // Level lookup also trims and ignores case, so " 1F " matches a level named "1f".
                if (!levelNames.Contains(floor.Trim()))
                {
                    yield return new ValidationMessage
                    {
                        Location = loc, Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.foundation.floor_invalid", floor, string.Join(", ", levelNames))
                    };
                }
            }
        }
    }
}
