/*
 * Holds the result of validation as separate error and warning lists, each message carrying a
 * location, text and severity. The result counts as valid only when the error list is empty.
 */
using System.Collections.Generic;

namespace DalviZo.Core
{
    /// <summary>
    /// 検証結果。Errors が 1 件でもあれば不合格（生成を中止）。
    /// </summary>
    public class ValidationResult
    {
        public List<ValidationMessage> Errors { get; }
        public List<ValidationMessage> Warnings { get; }
        public bool IsValid => Errors.Count == 0;

        public ValidationResult(List<ValidationMessage> errors, List<ValidationMessage> warnings)
        {
            // Null lists become empty lists, so IsValid and callers never see null.
            Errors = errors ?? new List<ValidationMessage>();
            Warnings = warnings ?? new List<ValidationMessage>();
        }
    }

    public class ValidationMessage
    {
        public string Location { get; set; }      // "ST#15" など
        public string Message { get; set; }
        public ValidationSeverity Severity { get; set; }

        public override string ToString() => $"[{Severity}] {Location}: {Message}";
    }
}
