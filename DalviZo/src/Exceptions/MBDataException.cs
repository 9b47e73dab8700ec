using System;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// DalviZo Data Loading/Validation Exception
    /// Handles technical errors when loading building data from Excel
    /// </summary>
    public class MBDataException : MBException
    {
        /// <summary>
        /// Excel File Path
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Sheet Name
        /// </summary>
        public string SheetName { get; }

        /// <summary>
        /// Row Number
        /// </summary>
        public int? RowNumber { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userMessage">User-friendly message</param>
        /// <param name="technicalDetails">Technical details (for logging)</param>
        /// <param name="filePath">Excel file path</param>
        /// <param name="sheetName">Sheet name</param>
        /// <param name="rowNumber">Row number</param>
        /// <param name="componentName">Component name</param>
        /// <param name="innerException">Inner exception</param>
        public MBDataException(
            string userMessage,
            string technicalDetails = null,
            string filePath = null,
            string sheetName = null,
            int? rowNumber = null,
            string componentName = null,
            Exception innerException = null)
            : base(userMessage, technicalDetails, componentName, innerException)
        {
            FilePath = filePath;
            SheetName = sheetName;
            RowNumber = rowNumber;
        }

        /// <summary>
        /// Helper for failure to load Excel file
        /// </summary>
        public static MBDataException ExcelLoadError(string filePath, Exception innerException)
        {
            // Only the file name appears in the user message. The full path goes into the
            // technical details.
            string message = $"Failed to load Excel file.\n" +
                           $"Please check that the file is not open in another program and is not corrupted.\n\n" +
                           $"File: {System.IO.Path.GetFileName(filePath)}";

            string details = $"ExcelLoadError: {filePath}\n" +
                           $"Error: {innerException?.Message}";

            // Loading errors are attributed to the "Load Building Data" component.
            return new MBDataException(message, details, filePath, null, null, "Load Building Data", innerException);
        }

        /// <summary>
        /// Helper for missing sheet
        /// </summary>
        public static MBDataException MissingSheetError(string filePath, string missingSheetName)
        {
            string message = $"Required sheet '{missingSheetName}' not found.\n" +
                           $"Please check that you are using the correct template file.\n\n" +
                           $"File: {System.IO.Path.GetFileName(filePath)}";

            string details = $"MissingSheetError: Sheet='{missingSheetName}', File='{filePath}'";

            // The missing sheet name is also stored as SheetName, so handlers can read it without
            // parsing the message.
            return new MBDataException(message, details, filePath, missingSheetName, null, "Load Building Data");
        }

        /// <summary>
        /// Helper for data validation error
        /// </summary>
        public static MBDataException ValidationError(
            string sheetName,
            int rowNumber,
            string columnName,
            string validationMessage)
        {
            string message = $"Data validation error:\n" +
                           $"Sheet: {sheetName}\n" +
                           $"Row: {rowNumber}\n" +
                           $"Column: {columnName}\n\n" +
                           $"{validationMessage}";

            string details = $"ValidationError: Sheet='{sheetName}', Row={rowNumber}, " +
                           $"Column='{columnName}', Message='{validationMessage}'";

            // No file path or component name is attached; only the sheet and row are recorded.
            return new MBDataException(message, details, null, sheetName, rowNumber);
        }
    }
}
