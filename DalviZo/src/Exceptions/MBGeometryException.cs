/*
 * Carries geometry-generation failures as an MBException that also records the category, floor and
 * type ID involved. Each static factory builds two strings: a multi-line message for the user and
 * a one-line key=value summary for logs. It passes both, plus whatever context it has, to the
 * constructor, which forwards the message, details and component name to the base class. The
 * factories only return the instance and the caller throws it. None of them supplies a component
 * name, so ComponentName stays null for exceptions built this way.
 */
using System;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// DalviZo Geometry Exception
    /// Handles geometry generation errors
    /// </summary>
    public class MBGeometryException : MBException
    {
        /// <summary>
        /// Category ("Column", "Beam", "Slab", etc.)
        /// </summary>
        public string Category { get; }

        /// <summary>
        /// Floor name ("1F", "2F", etc.)
        /// </summary>
        public string Floor { get; }

        /// <summary>
        /// Type ID ("C1", "B1", etc.)
        /// </summary>
        public string TypeID { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userMessage">User-friendly message</param>
        /// <param name="technicalDetails">Technical details (for log file)</param>
        /// <param name="category">Category</param>
        /// <param name="floor">Floor name</param>
        /// <param name="typeID">Type ID</param>
        /// <param name="componentName">Component name</param>
        /// <param name="innerException">Inner exception</param>
        public MBGeometryException(
            string userMessage,
            string technicalDetails = null,
            string category = null,
            string floor = null,
            string typeID = null,
            string componentName = null,
            Exception innerException = null)
            : base(userMessage, technicalDetails, componentName, innerException)
        {
            // The three context values are stored exactly as given, null included; unlike the base
            // class's UserMessage and TechnicalDetails, nothing fills in a default here.
            Category = category;
            Floor = floor;
            TypeID = typeID;
        }

        /// <summary>
        /// Generate exception for invalid dimensions
        /// </summary>
        public static MBGeometryException InvalidDimensionError(
            string category,
            string dimensionName,
            double value,
            string floor = null,
            string typeID = null)
        {
            // The type ID goes into the user text even when it is null or empty, which then reads
            // as '' in the last sentence. The details string only names a TypeID when one is
            // given. Example: category "Beam", dimensionName "Width", value -5 gives "Invalid
            // Width for Beam (value: -5)."
            string message = $"Invalid {dimensionName} for {category} (value: {value}).\n" +
                           $"Dimensions must be positive values.\n\n" +
                           $"Please check the dimensions for '{typeID}' in the Catalog sheet.";

            // The floor line is added to the user message only for a non-empty floor, so callers
            // without floor context get no blank "Floor:" line.
            if (!string.IsNullOrEmpty(floor))
            {
                message += $"\nFloor: {floor}";
            }

            // The details string starts with the factory's name as a tag, so log lines can be
            // grouped by kind of failure.
            string details = $"InvalidDimensionError: Category='{category}', " +
                           $"Dimension='{dimensionName}', Value={value}";

            // TypeID is appended to the details only when present, while Category, Dimension and
            // Value always appear.
            if (!string.IsNullOrEmpty(typeID))
            {
                details += $", TypeID='{typeID}'";
            }

            // Category, floor and typeID are also stored on the exception, so handlers can read
            // them without parsing the message.
            return new MBGeometryException(message, details, category, floor, typeID);
        }

        /// <summary>
        /// Generate exception for geometry creation failure
        /// </summary>
        public static MBGeometryException GeometryCreationError(
            string category,
            string floor,
            string typeID,
            string reason,
            Exception innerException = null)
        {
            // Unlike the other factories, floor and typeID are required here, and all four
            // labelled lines always appear, even when a value is empty.
            string message = $"Failed to generate geometry for {category}.\n\n" +
                           $"Floor: {floor}\n" +
                           $"Type ID: {typeID}\n" +
                           $"Reason: {reason}";

            string details = $"GeometryCreationError: Category='{category}', " +
                           $"Floor='{floor}', TypeID='{typeID}', Reason='{reason}'";

            // Null is passed for componentName so that the inner exception lands in the last
            // constructor parameter.
            return new MBGeometryException(message, details, category, floor, typeID, null, innerException);
        }

        /// <summary>
        /// Generate exception when catalog is not found
        /// </summary>
        public static MBGeometryException CatalogNotFoundError(
            string typeID,
            string category,
            string floor = null)
        {
            // The type ID appears twice in the user text; the category appears only in the details
            // and in the stored Category.
            string message = $"Catalog '{typeID}' not found.\n" +
                           $"Please check that '{typeID}' is defined in the Catalog sheet.";

            // Floor is tested separately for the user text and for the details, so both include it
            // or both leave it out.
            if (!string.IsNullOrEmpty(floor))
            {
                message += $"\n\nFloor: {floor}";
            }

            string details = $"CatalogNotFoundError: TypeID='{typeID}', Category='{category}'";

            if (!string.IsNullOrEmpty(floor))
            {
                details += $", Floor='{floor}'";
            }

            return new MBGeometryException(message, details, category, floor, typeID);
        }

        /// <summary>
        /// Generate exception for unit conversion failure
        /// </summary>
        public static MBGeometryException UnitConversionError(
            string excelUnit,
            string rhinoUnit,
            string reason)
        {
            // Both unit-system names and the reason are written verbatim into the user text and
            // into the details.
            string message = $"Failed to convert units.\n\n" +
                           $"Excel unit system: {excelUnit}\n" +
                           $"Rhino unit system: {rhinoUnit}\n" +
                           $"Reason: {reason}";

            string details = $"UnitConversionError: ExcelUnit='{excelUnit}', " +
                           $"RhinoUnit='{rhinoUnit}', Reason='{reason}'";

            // Only the message and details are passed, so Category, Floor and TypeID are all null
            // on this exception.
            return new MBGeometryException(message, details);
        }
    }
}
