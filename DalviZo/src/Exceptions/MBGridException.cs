using System;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// DalviZo Grid Exception
    /// Handles grid intersection coordinate resolution errors
    /// </summary>
    public class MBGridException : MBException
    {
        /// <summary>
        /// Grid code (e.g., "X1-Y1")
        /// </summary>
        public string GridCode { get; }

        /// <summary>
        /// Floor name
        /// </summary>
        public string Floor { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userMessage">User-friendly message</param>
        /// <param name="technicalDetails">Technical details (for log file)</param>
        /// <param name="gridCode">Grid code</param>
        /// <param name="floor">Floor name</param>
        /// <param name="componentName">Component name</param>
        /// <param name="innerException">Inner exception</param>
        public MBGridException(
            string userMessage,
            string technicalDetails = null,
            string gridCode = null,
            string floor = null,
            string componentName = null,
            Exception innerException = null)
            : base(userMessage, technicalDetails, componentName, innerException)
        {
            GridCode = gridCode;
            Floor = floor;
        }

        /// <summary>
        /// Generate exception for grid not found
        /// </summary>
        public static MBGridException GridNotFoundError(string gridCode, string floor = null)
        {
            // The floor is optional and is added to the user message and to the details only when
            // it is non-empty.
            string message = $"Grid intersection '{gridCode}' not found.\n" +
                           $"Please check that the required grid definition for '{gridCode}' exists in the Grids sheet.";

            if (!string.IsNullOrEmpty(floor))
            {
                message += $"\n\nFloor: {floor}";
            }

            string details = $"GridNotFoundError: GridCode='{gridCode}'";

            if (!string.IsNullOrEmpty(floor))
            {
                details += $", Floor='{floor}'";
            }

            return new MBGridException(message, details, gridCode, floor);
        }

        /// <summary>
        /// Generate exception for invalid grid code format
        /// </summary>
        public static MBGridException InvalidGridFormatError(string gridCode, string expectedFormat)
        {
            string message = $"Invalid format for grid code '{gridCode}'.\n" +
                           $"Expected format: {expectedFormat}\n\n" +
                           $"Examples: 'X1-Y2', 'X1Y1-X2Y2'";

            string details = $"InvalidGridFormatError: GridCode='{gridCode}', ExpectedFormat='{expectedFormat}'";

            // The floor is not recorded for format errors.
            return new MBGridException(message, details, gridCode);
        }

        /// <summary>
        /// Generate exception for grid range parse error
        /// </summary>
        public static MBGridException GridRangeError(string areaCode, string message)
        {
            string fullMessage = $"Error in grid range '{areaCode}'.\n\n{message}";
            string details = $"GridRangeError: AreaCode='{areaCode}', Message='{message}'";

            // The area code is stored as GridCode, so range errors and intersection errors share
            // the same property.
            return new MBGridException(fullMessage, details, areaCode);
        }
    }
}
