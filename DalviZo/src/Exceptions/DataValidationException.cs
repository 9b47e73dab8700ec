using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// DalviZo Pre-validation Exception
    /// Detects data errors before geometry generation and aggregates error messages
    /// </summary>
    public class DataValidationException : Exception
    {
        /// <summary>
        /// List of validation error messages
        /// </summary>
        public List<string> Errors { get; }

        /// <summary>
        /// Number of errors
        /// </summary>
        public int ErrorCount => Errors?.Count ?? 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errors">List of error messages</param>
        public DataValidationException(List<string> errors)
            : base(FormatMessage(errors))
        {
            // The base message is built from the original list, but Errors is never null, so
            // ErrorCount and GetErrorsAsString can rely on it.
            Errors = errors ?? new List<string>();
        }

        /// <summary>
        /// Constructor (for single error)
        /// </summary>
        /// <param name="error">Error message</param>
        public DataValidationException(string error)
            : this(new List<string> { error })
        {
        }

        /// <summary>
        /// Constructor (with inner exception)
        /// </summary>
        /// <param name="errors">List of error messages</param>
        /// <param name="innerException">Inner exception</param>
        public DataValidationException(List<string> errors, Exception innerException)
            : base(FormatMessage(errors), innerException)
        {
            // As in the list constructor: FormatMessage sees the raw argument, while Errors is
            // replaced with an empty list when null.
            Errors = errors ?? new List<string>();
        }

        /// <summary>
        /// Constructor (single error + inner exception)
        /// </summary>
        /// <param name="error">Error message</param>
        /// <param name="innerException">Inner exception</param>
        public DataValidationException(string error, Exception innerException)
            : this(new List<string> { error }, innerException)
        {
        }

        /// <summary>
        /// Format error messages
        /// </summary>
        /// <param name="errors">List of error messages</param>
        /// <returns>Formatted message</returns>
        private static string FormatMessage(List<string> errors)
        {
            // Null and empty lists give the same generic message.
            if (errors == null || errors.Count == 0)
            {
                return "Validation failed with unknown errors";
            }

            if (errors.Count == 1)
            {
                return $"Validation failed: {errors[0]}";
            }

            // Errors are numbered from 1. For example, two errors give "Validation failed with 2
            // error(s):", followed by the lines "  1. a" and "  2. b".
            return $"Validation failed with {errors.Count} error(s):\n" +
                   string.Join("\n", errors.Select((e, i) => $"  {i + 1}. {e}"));
        }

        /// <summary>
        /// Get all error messages joined
        /// </summary>
        /// <param name="separator">Separator (default: newline)</param>
        /// <returns>Joined message</returns>
        public string GetErrorsAsString(string separator = "\n")
        {
            // Errors is never null, so this returns an empty string when there are no errors.
            return string.Join(separator, Errors);
        }
    }
}
