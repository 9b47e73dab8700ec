/*
 * Runs a fixed, ordered list of validation rules over BuildingData and collects what they find.
 * Validate merges every rule's messages into one error list and one warning list, and turns a
 * rule's exception into an error message so that the remaining rules still run. ValidateWithReport
 * runs the same rules but keeps each rule's outcome separately in a RuleExecutionResult, recording
 * an exception as ExecutionError. ValidationRunReport counts those per-rule results and builds a
 * one-line summary. Both entry points share the static _rules list, so they see the same rules in
 * the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Validation.Rules;
using DalviZo.Data;

namespace DalviZo.Core.Validation
{
    /// <summary>
    /// BuildingData の論理整合性（参照関係・オーバーラップ・数値範囲）を検査する。
    ///
    /// Rules は _rules リストに明示登録している。
    /// </summary>
    public static class MB_DataValidator
    {
        // Validation ルールを追加・削除する時はここを触る
        private static readonly List<IValidationRule> _rules = new List<IValidationRule>
        {
            // ---- 親子リンク解決（参照先の存在確認）----
            new Rule_TertiaryBeam_ParentResolution(),
            new Rule_WallOpening_ParentResolution(),
            new Rule_SlabOpening_ParentResolution(),
            new Rule_BeamLoad_ParentResolution(),

            // ---- 寸法・位置整合 ----
            new Rule_WallOpening_OverlapAndOverflow(),
            new Rule_SlabOpening_OverlapAndOverflow(),
            new Rule_BeamLineLoad_RangeValid(),
            new Rule_Foundation_FloorValid(),
            new Rule_Pile_FloorValid(),
            new Rule_WallLoad_Specified(),

            // ---- 意匠モデル整合 ----
            new Rule_MainBeam_SingleSpan(),
            new Rule_SlabOnBeam_Consistency(),

            new Rule_Justification_Valid(),
            new Rule_DesignPhase_Valid(),
            new Rule_Void_Consistency(),
            new Rule_Offset_Limits(),

            // ---- 通芯グリッド ----
            new Rule_GridNodes_Valid(),

            // ---- マットフーチング位置 ----
            new Rule_MatFoundation_SingleBay(),
        };

        /// <summary>
        /// Returns one combined result, with messages in rule registration order, and each message
        /// split by its Severity.
        /// </summary>
        public static ValidationResult Validate(BuildingData data)
        {
            var errors = new List<ValidationMessage>();
            var warnings = new List<ValidationMessage>();

            // With null data no rule runs, and the caller still gets a result object holding a
            // single error.
            if (data == null)
            {
                errors.Add(new ValidationMessage
                {
                    Location = "BuildingData",
                    Message = "BuildingData is null.",
                    Severity = ValidationSeverity.Error
                });
                return new ValidationResult(errors, warnings);
            }

            foreach (var rule in _rules)
            {
                IEnumerable<ValidationMessage> messages;
                try
                {
                    // ToList forces a lazily produced sequence to run inside the try, so an
                    // exception thrown while iterating is caught here instead of escaping from the
                    // loop below; a null return stays null.
                    messages = rule.Validate(data)?.ToList();
                }
                catch (Exception ex)
                {
                    errors.Add(new ValidationMessage
                    {
                        Location = "Rule:" + rule.RuleName,
                        Message = "Rule threw exception: " + ex.Message,
                        Severity = ValidationSeverity.Error
                    });
                    // If a rule throws partway, any messages it would have produced are discarded,
                    // and later rules still run.
                    continue;
                }

                if (messages == null) continue;
                foreach (var m in messages)
                {
                    if (m == null) continue;
                    // Every severity other than Error is treated as a warning.
                    if (m.Severity == ValidationSeverity.Error)
                        errors.Add(m);
                    else
                        warnings.Add(m);
                }
            }

            return new ValidationResult(errors, warnings);
        }

        /// <summary>診断・監査用に登録ルールへの読み取り専用アクセスを公開</summary>
        public static System.Collections.Generic.IReadOnlyList<IValidationRule> Rules => _rules.AsReadOnly();

        /// <summary>
        /// 全ルールの結果をルール別に集計して返す（Validator 診断ログ生成用）。
        /// 個々のルール例外は ExecutionError に記録する。
        /// </summary>
        public static ValidationRunReport ValidateWithReport(BuildingData data)
        {
            var results = new System.Collections.Generic.List<RuleExecutionResult>();

            // With null data every rule gets an entry whose ExecutionError is "skipped (no data)",
            // so each one counts as an error and shows the status "Exception" in the report.
            if (data == null)
            {
                foreach (var rule in _rules)
                {
                    results.Add(new RuleExecutionResult(
                        rule,
                        new System.Collections.Generic.List<ValidationMessage>(),
                        new System.Collections.Generic.List<ValidationMessage>(),
                        "skipped (no data)"));
                }
                return new ValidationRunReport(results);
            }

            foreach (var rule in _rules)
            {
                var errors = new System.Collections.Generic.List<ValidationMessage>();
                var warnings = new System.Collections.Generic.List<ValidationMessage>();
                string execError = null;

                try
                {
                    // The sequence is walked inside the try, so messages gathered before an
                    // exception are kept alongside ExecutionError. Validate drops them in that
                    // case.
                    var messages = rule.Validate(data);
                    if (messages != null)
                    {
                        foreach (var m in messages)
                        {
                            if (m == null) continue;
                            if (m.Severity == ValidationSeverity.Error) errors.Add(m);
                            else warnings.Add(m);
                        }
                    }
                }
                catch (Exception ex)
                {
                    execError = ex.Message;
                }

                results.Add(new RuleExecutionResult(rule, errors, warnings, execError));
            }

            return new ValidationRunReport(results);
        }
    }

    /// <summary>1ルールの実行結果（エラー/警告メッセージまたは例外）</summary>
    public class RuleExecutionResult
    {
        public string RuleName { get; }
        public string Description { get; }
        public string Category { get; }
        public List<ValidationMessage> Errors { get; }
        public List<ValidationMessage> Warnings { get; }
        /// <summary>ルール実行自体が例外で落ちた場合のメッセージ（null なら正常完了）</summary>
        public string ExecutionError { get; }

        /// <summary>
        /// rule is dereferenced immediately and must not be null. Null lists are replaced with
        /// empty ones, so Errors and Warnings are never null.
        /// </summary>
        public RuleExecutionResult(
            IValidationRule rule,
            List<ValidationMessage> errors,
            List<ValidationMessage> warnings,
            string executionError = null)
        {
            RuleName       = rule.RuleName;
            Description    = rule.Description;
            Category       = rule.Category;
            Errors         = errors   ?? new List<ValidationMessage>();
            Warnings       = warnings ?? new List<ValidationMessage>();
            ExecutionError = executionError;
        }

        /// <summary>
        /// An execution error counts as an error even when the rule produced no messages.
        /// </summary>
        public bool HasErrors => Errors.Count > 0 || ExecutionError != null;
        /// <summary>
        /// HasErrors, HasWarningsOnly and Passed are mutually exclusive, and exactly one of them is
        /// true for each result.
        /// </summary>
        public bool HasWarningsOnly => !HasErrors && Warnings.Count > 0;
        public bool Passed => !HasErrors && Warnings.Count == 0;

        /// <summary>診断レポート用の短いステータス文字列</summary>
        public string StatusText
        {
            get
            {
                // The exception check comes first, so a rule that threw after adding errors
                // reports "Exception" rather than "Error".
                if (ExecutionError != null) return "Exception";
                if (HasErrors) return "Error";
                if (Warnings.Count > 0) return "Warning";
                return "Pass";
            }
        }

        /// <summary>診断レポート用の指摘件数サマリ</summary>
        public string FindingsText
        {
            get
            {
                // Message counts are not shown when the rule failed, even if some messages were
                // collected.
                if (ExecutionError != null) return "execution failed";
                if (Errors.Count == 0 && Warnings.Count == 0) return "0 issues";
                return $"{Errors.Count} error(s), {Warnings.Count} warning(s)";
            }
        }
    }

    /// <summary>Validator 実行全体の集計結果</summary>
    public class ValidationRunReport
    {
        public List<RuleExecutionResult> RuleResults { get; }

        /// <summary>
        /// A null list becomes empty, which makes every count below zero and the summary "No rules
        /// registered.".
        /// </summary>
        public ValidationRunReport(List<RuleExecutionResult> ruleResults)
        {
            RuleResults = ruleResults ?? new List<RuleExecutionResult>();
        }

        public int TotalRules => RuleResults.Count;
        public int PassedRules => RuleResults.Count(r => r.Passed);
        public int RulesWithErrors => RuleResults.Count(r => r.HasErrors);
        public int RulesWithWarnings => RuleResults.Count(r => r.HasWarningsOnly);
        /// <summary>
        /// Each failed rule adds one beyond its own messages; for example, 3 error messages plus an
        /// exception gives 4.
        /// </summary>
        public int TotalErrors => RuleResults.Sum(r => r.Errors.Count) + RuleResults.Count(r => r.ExecutionError != null);
        public int TotalWarnings => RuleResults.Sum(r => r.Warnings.Count);

        /// <summary>レポート冒頭のサマリ行（例: "✓ 18 rules ran, all passed." / "8 rules ran, 4 passed, 2 with warning, 2 with error"）</summary>
        public string SummaryText
        {
            get
            {
                if (TotalRules == 0) return "No rules registered.";
                if (RulesWithErrors == 0 && RulesWithWarnings == 0)
                    return $"✓ {TotalRules} rules ran, all passed.";

                // The three counts split the rules into disjoint groups. For example, 8 rules with
                // 2 error rules and 2 warning-only rules produce "8 rules ran, 4 passed, 2 with
                // warning, 2 with error".
                var parts = new System.Collections.Generic.List<string>
                {
                    $"{TotalRules} rules ran",
                    $"{PassedRules} passed",
                };
                // Zero-count groups are omitted. For example, 5 rules with 1 error rule produce "5
                // rules ran, 4 passed, 1 with error".
                if (RulesWithWarnings > 0) parts.Add($"{RulesWithWarnings} with warning");
                if (RulesWithErrors > 0)   parts.Add($"{RulesWithErrors} with error");
                return string.Join(", ", parts);
            }
        }
    }
}
