/*
 * Holds one material keyed by Material_ID, with its category, standard and unit, and optional
 * values for density, CO2 factor, E and G moduli, Poisson ratio, Fy, Fu and Fc.
 */
namespace DalviZo.Data;

using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
public class MaterialCatalog
{
    public string Material_ID { get; set; }
    public string Category { get; set; }
    public string Standard { get; set; } = "";
    public double? Density { get; set; }
    public double? CO2_Factor { get; set; }
    public string Unit { get; set; }
    public string Notes { get; set; } = "";
    public double? E_Modulus { get; set; }
    public double? G_Modulus { get; set; }
    public double? Poisson_Ratio { get; set; }
    public double? Fy { get; set; }
    public double? Fu { get; set; }
    public double? Fc { get; set; }
    [Ignore] public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
}
