/*
 * Holds the outcome of checking a model response: a validity flag, error and warning lists, and
 * the parsed BuildingData. GetRetryHint folds the errors into a follow-up instruction.
 */
using DalviZo.Data;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.AI
{
    public class ResponseValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public BuildingData Data { get; set; }

        /// <summary>
        /// Looks only at Errors and ignores IsValid. It returns null when Errors is empty.
        /// </summary>
        public string GetRetryHint()
        {
            if (Errors.Count == 0) return null;
            return "Previous output had errors: " + string.Join("; ", Errors) + ". Please fix and re-output.";
        }
    }
}
