/*
 * Holds one slab assigned to an area code on a floor with a vertical offset and a void flag;
 * Area_Code and Type_ID have no default and start as null.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class LayoutSlab
{
    public string Instance_ID { get; set; } = Guid.NewGuid().ToString();
    public string Floor { get; set; }
    public string Area_Code { get; set; }
    public string Type_ID { get; set; }
    public double Offset_Z { get; set; }
    public bool Is_Void { get; set; }
    public string Notes { get; set; } = "";
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
