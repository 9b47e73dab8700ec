/*
 * Adds five read-write string properties to the partial ICatalog interface.
 */
using System.Collections.Generic;

namespace DalviZo.Data
{
    public partial interface ICatalog
    {
        string Type_ID { get; set; }
        string Member_Type { get; set; }
        string Revit_Family { get; set; }
        string Revit_Family_Type { get; set; }
        string Mark { get; set; }
    }
}
