using System;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// Base exception class for DalviZo
    /// </summary>
    public class MBException : Exception
    {
        /// <summary>
        /// User-friendly error message
        /// </summary>
        public string UserMessage { get; }

        /// <summary>
        /// Technical details (for log file)
        /// </summary>
        public string TechnicalDetails { get; }

        /// <summary>
        /// Component name
        /// </summary>
        public string ComponentName { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userMessage">User-friendly message</param>
        /// <param name="technicalDetails">Technical details (for log file)</param>
        /// <param name="componentName">Component name</param>
        /// <param name="innerException">Inner exception</param>
        public MBException(
            string userMessage,
            string technicalDetails = null,
            string componentName = null,
            Exception innerException = null)
            : base(userMessage, innerException)
        {
            // The base Exception receives userMessage as given. A null userMessage is replaced
            // only in UserMessage, not in Message.
            UserMessage = userMessage ?? "An unexpected error occurred.";
            // When no technical details are given, they fall back to Message, so log output always
            // has some text.
            TechnicalDetails = technicalDetails ?? Message;
            ComponentName = componentName;
        }

        /// <summary>
        /// Get detailed message (for log)
        /// </summary>
        public string GetDetailedMessage()
        {
            // Only the inner exception's message is included, not its stack trace or any further
            // nested exceptions.
            string detail = "[MBException]\n";
            detail += $"User Message: {UserMessage}\n";
            detail += $"Technical Details: {TechnicalDetails}\n";
            if (!string.IsNullOrEmpty(ComponentName))
            {
                detail += $"Component: {ComponentName}\n";
            }
            if (InnerException != null)
            {
                detail += $"Inner Exception: {InnerException.Message}\n";
            }
            return detail;
        }
    }
}
