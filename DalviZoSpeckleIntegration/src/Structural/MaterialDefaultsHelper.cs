using DalviZo.Data;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>
    /// Mechanical properties of one material for the analytical model. A value that the
    /// Catalog_Material row gives is used as it is; a missing one takes the typical value for the
    /// row's Category (Steel / Concrete / Wood). Units: N/mm^2 and kg/m^3.
    /// </summary>
    public static class MaterialDefaultsHelper
    {
        public class MaterialProperties
        {
            public string MaterialType { get; set; } = "Other";
            public double YoungsModulus { get; set; }
            public double PoissonRatio { get; set; }
            public double Density { get; set; }
            public double ShearModulus { get; set; }
            public double YieldStrength { get; set; }
            /// <summary>"catalog" when the row gives every value, "catalog+default" when some are typical values, "default" without a row.</summary>
            public string Source { get; set; } = "default";
        }

        public static MaterialProperties Resolve(MaterialCatalog cat)
        {
            string category = (cat?.Category ?? "").Trim().ToLowerInvariant();
            // Typical E, Poisson's ratio and density per category; an unknown category has none.
            (string type, double e, double nu, double density) typical = category switch
            {
                "steel" => ("Steel", 205000.0, 0.3, 7850.0),
                "concrete" => ("Concrete", 21000.0, 0.2, 2400.0),
                "wood" or "timber" => ("Timber", 7000.0, 0.4, 500.0),
                _ => ("Other", 0.0, 0.0, 0.0),
            };

            double e = cat?.E_Modulus ?? typical.e;
            double nu = cat?.Poisson_Ratio ?? typical.nu;
            bool complete = cat != null && cat.E_Modulus.HasValue && cat.Poisson_Ratio.HasValue
                && cat.Density.HasValue && cat.G_Modulus.HasValue;

            return new MaterialProperties
            {
                MaterialType = typical.type,
                YoungsModulus = e,
                PoissonRatio = nu,
                Density = cat?.Density ?? typical.density,
                // Isotropic G = E / (2 (1 + nu)) when the row gives no shear modulus.
                ShearModulus = cat?.G_Modulus ?? e / (2.0 * (1.0 + nu)),
                // Steel gives Fy, concrete its design strength Fc.
                YieldStrength = cat?.Fy ?? cat?.Fc ?? 0.0,
                Source = cat == null ? "default" : complete ? "catalog" : "catalog+default",
            };
        }
    }
}
