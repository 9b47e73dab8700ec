using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// Common interface for Catalog classes
    /// </summary>
    public partial interface ICatalog
    {
        /// <summary>
        /// Holds extra fields keyed by name; values are untyped objects.
        /// Each catalog must also put [Ignore] on its own property; CsvHelper reads the attribute
        /// on the class member, not on this interface.
        /// </summary>
        [CsvHelper.Configuration.Attributes.Ignore]
        Dictionary<string, object> CustomProperties { get; set; }
    }
}
