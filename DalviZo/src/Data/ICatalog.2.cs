using System.Collections.Generic;

namespace DalviZo.Data
{
    public interface ICatalog
    {
        string Type_ID { get; set; }
        string Member_Type { get; set; }
        string Revit_Family { get; set; }
        string Revit_Family_Type { get; set; }
        string Mark { get; set; }
        /// <summary>
        /// Holds extra fields keyed by name; values are untyped objects.
        /// </summary>
        Dictionary<string, object> CustomProperties { get; set; }
    }
}
