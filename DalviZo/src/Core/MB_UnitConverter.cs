/*
 * Computes a multiplier that turns spreadsheet lengths into the current Rhino model's units, and
 * gives display names for those units. Lengths are read as millimetres when the unit label is
 * empty or "metric", and as inches otherwise. CalculateConversionFactor picks the source system
 * and returns 1.0 when source and model units match. Otherwise CalculateConversion picks the
 * millimetre or inch table for the model unit. Unit values outside the eight listed count as
 * metric and get a factor of 1.0.
 */
using System;
using Rhino;

namespace DalviZo.Core
{
    public static class MB_UnitConverter
    {
        public static double CalculateConversionFactor(string excelUnitSystem, UnitSystem rhinoUnitSystem)
        {
            // Any other label, such as "imperial" or "feet", is treated as inches.
            bool isExcelMetric = string.IsNullOrWhiteSpace(excelUnitSystem) || excelUnitSystem.Equals("metric", StringComparison.OrdinalIgnoreCase);
            bool isRhinoMetric = IsMetricUnit(rhinoUnitSystem);
            // Only millimetre values into a Millimeters model, or inch values into an Inches model,
            // keep a factor of 1.0; any other unit is converted, e.g. 0.001 for a Meters model.
            if (isExcelMetric == isRhinoMetric && rhinoUnitSystem == (isExcelMetric ? UnitSystem.Millimeters : UnitSystem.Inches)) return 1.0;
            // Example: inch values into a Centimeters model give 2.54, so 10 in becomes 25.4 cm.
            return CalculateConversion(isExcelMetric, rhinoUnitSystem);
        }

        /// <summary>
        /// Units outside the eight listed, such as Unset, count as metric; the result only feeds
        /// the same-unit shortcut in CalculateConversionFactor.
        /// </summary>
        private static bool IsMetricUnit(UnitSystem unit) =>
            unit switch
            {
                UnitSystem.Millimeters => true,
                UnitSystem.Centimeters => true,
                UnitSystem.Meters => true,
                UnitSystem.Kilometers => true,
                UnitSystem.Inches => false,
                UnitSystem.Feet => false,
                UnitSystem.Yards => false,
                UnitSystem.Miles => false,
                _ => true
            };

        private static double CalculateConversion(bool isExcelMetric, UnitSystem rhinoUnit) =>
            isExcelMetric ? ConvertFromMillimeters(rhinoUnit) : ConvertFromInches(rhinoUnit);

        /// <summary>
        /// Each entry is how many target units one millimetre makes; for Feet it is 1/304.8 because
        /// a foot is 304.8 mm. Unlisted units return 1.0, so values pass through unscaled.
        /// </summary>
        private static double ConvertFromMillimeters(UnitSystem targetUnit) =>
            targetUnit switch
            {
                UnitSystem.Millimeters => 1.0,
                UnitSystem.Centimeters => 0.1,
                UnitSystem.Meters => 0.001,
                UnitSystem.Kilometers => 0.000001,
                UnitSystem.Inches => 1.0 / 25.4,
                UnitSystem.Feet => 1.0 / 304.8,
                UnitSystem.Yards => 1.0 / 914.4,
                UnitSystem.Miles => 1.0 / 1609344.0,
                _ => 1.0
            };

        /// <summary>
        /// Each entry is how many target units one inch makes, using 25.4 mm per inch and 63360
        /// inches per mile.
        /// </summary>
        private static double ConvertFromInches(UnitSystem targetUnit) =>
            targetUnit switch
            {
                UnitSystem.Millimeters => 25.4,
                UnitSystem.Centimeters => 2.54,
                UnitSystem.Meters => 0.0254,
                UnitSystem.Kilometers => 0.0000254,
                UnitSystem.Inches => 1.0,
                UnitSystem.Feet => 1.0 / 12.0,
                UnitSystem.Yards => 1.0 / 36.0,
                UnitSystem.Miles => 1.0 / 63360.0,
                _ => 1.0
            };

        /// <summary>
        /// Unlisted units fall back to the enum member's own name.
        /// </summary>
        public static string GetUnitSystemName(UnitSystem unit) =>
            unit switch
            {
                UnitSystem.Millimeters => "Millimeters (mm)",
                UnitSystem.Centimeters => "Centimeters (cm)",
                UnitSystem.Meters => "Meters (m)",
                UnitSystem.Kilometers => "Kilometers (km)",
                UnitSystem.Inches => "Inches (in)",
                UnitSystem.Feet => "Feet (ft)",
                UnitSystem.Yards => "Yards (yd)",
                UnitSystem.Miles => "Miles (mi)",
                _ => unit.ToString()
            };
    }
}
