/*
 * Holds one generic member catalog type with a numeric width and depth, a shape type, a Revit
 * family and type, and one or two materials.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class MemberCatalog : ICatalog
{
    public string Type_ID { get; set; }
    public string Revit_Family { get; set; }
    public string Revit_Family_Type { get; set; } = "";
    public string Member_Type { get; set; } = "RC";
    public string Category { get; set; }
    public string Mark { get; set; } = "";
    public string Shape_Type { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    
    public string Material { get; set; }

    // Alias for VBA/Data consistency
    public string Material1
    {
        // Material1 reads and writes Material itself, so setting either one changes both.
        get => Material;
        set => Material = value;
    }

    public string Material2 { get; set; } = "";    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
