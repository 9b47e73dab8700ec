/*
 * Flags foundation mat areas whose two corner labels are more than one grid line apart on either
 * axis. Evaluate walks the rows in order and skips null and void rows. It splits each area code
 * into two X labels and two Y labels through VoidOffsetRuleCore.TryParseAreaCode, then looks each
 * label up in the model's axis indexes. Rows whose code cannot be parsed or whose labels are
 * unknown are skipped without any finding, so only parsable, resolvable rows are judged.
 */
using System;
using System.Collections.Generic;

namespace DalviZo.Core.Validation
{
    /// <summary>
    /// Mat_Foundation 面板区域划分规则 —— 纯逻辑内核（framework-less，可单测）。
    ///   V-MF-1  mat 区域不得跨越多个 Bay（ΔX>1 或 ΔY>1 → 错误）。
    /// 调用方（GridNodeRuleSet.cs）负责把真实数据（Mat_Foundation 行、Grids 轴线）转换成
    /// <see cref="Model"/>；本类不引用任何 DataTable / BuildingData 类型。
    /// </summary>
    public static class MatFoundationRuleCore
    {
        /// <summary>运行 V-MF-1：对每条非虚化的 Mat 区域逐格检查轴线跨度。</summary>
        public static IEnumerable<Finding> Evaluate(Model m)
        {
            // Results are produced lazily; a null model or an empty row list yields nothing.
            if (m == null || m.Mats == null || m.Mats.Count == 0)
            {
                yield break;
            }

            foreach (var a in m.Mats)
            {
                if (a == null || a.IsVoid)
                {
                    continue;
                }

                if (!VoidOffsetRuleCore.TryParseAreaCode(a.AreaCode, out string x0, out string y0, out string x1, out string y1))
                {
                    continue; // 坐标格式非法：跳过
                }

                // All four labels must resolve; a single miss skips the row.
                if (!m.X.Index.TryGetValue(x0, out int i0)
                    || !m.X.Index.TryGetValue(x1, out int i1)
                    || !m.Y.Index.TryGetValue(y0, out int j0)
                    || !m.Y.Index.TryGetValue(y1, out int j1))
                {
                    continue; // 未知轴线标签：跳过
                }

                // Spans are absolute index differences, so corner order does not matter. Indexes 0
                // and 1 form one bay and pass, indexes 0 and 2 give dx = 2 and an error, and equal
                // labels give 0.
                int dx = Math.Abs(i1 - i0);
                int dy = Math.Abs(j1 - j0);
                if (dx > 1 || dy > 1)
                {
                    // The arguments are the trimmed area code, the floor, dx and dy, in that
                    // order.
                    yield return new Finding
                    {
                        RuleId = "V-MF-1",
                        IsError = true,
                        Location = a.Location,
                        MessageKey = "rule.matfoundation.multi_bay",
                        Args = new object[] { a.AreaCode?.Trim(), a.Floor, dx, dy }
                    };
                }
            }
        }

        /// <summary>单格输入。<see cref="IsVoid"/> 时可忽略字段；<see cref="Location"/> 供报错定位。</summary>
        public sealed class AreaInput
        {
            public string Floor;
            public string AreaCode;
            public bool IsVoid;
            public string Location;
        }

        public sealed class Model
        {
            /// <summary>
            /// X/Y 轴线标签索引。
            /// </summary>
            public VoidOffsetRuleCore.GridAxis X = new VoidOffsetRuleCore.GridAxis();
            public VoidOffsetRuleCore.GridAxis Y = new VoidOffsetRuleCore.GridAxis();

            /// <summary>Mat_Foundation 面板全部行（含虚化行，按出现顺序）。</summary>
            public List<AreaInput> Mats = new List<AreaInput>();
        }

        public sealed class Finding
        {
            public string RuleId;
            public bool IsError;
            public string Location;
            public string MessageKey;
            public object[] Args;
        }
    }
}
