/*
 * Wraps any object with a row number and an index, and reads or writes its public properties by
 * name through reflection. Before a write, the incoming value is converted to the property's type.
 * Null data or an unknown name reads as null, and such writes are skipped. Text that fails to
 * parse mostly becomes the type's default instead of raising an error.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Data;
using System.Reflection;

using CsvHelper;
using CsvHelper.Configuration;


namespace DalviZo.UI
{
    public class GridRowWrapper
    {
        public int RowNumber { get; set; }
        public int OriginalIndex { get; set; }
        public object OriginalData { get; set; }

        public object GetProperty(string propertyName)
        {
            if (OriginalData == null) return null;
            // Type.GetProperty with a plain name matches public properties case-sensitively.
            var property = OriginalData.GetType().GetProperty(propertyName);
            if (property == null) return null;

            return property.GetValue(OriginalData);
        }

        public void SetProperty(string propertyName, object value)
        {
            if (OriginalData == null) return;
            var property = OriginalData.GetType().GetProperty(propertyName);
            // Read-only properties are skipped without error, just like unknown names.
            if (property != null && property.CanWrite)
            {
                try
                {
                    // type convert
                    object convertedValue = ConvertValue(value, property.PropertyType);
                    // Exceptions from the setter, or from the catch-all conversion fallbacks,
                    // reach the caller unchanged.
                    property.SetValue(OriginalData, convertedValue);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        private static object ConvertValue(object value, Type targetType)
        {
            if (value == null)
            {
                // Null becomes the type's default: 0 for int, and null for reference types and for
                // nullable types such as int?.
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            // 如果類型匹配, 直接返回
            if (targetType.IsAssignableFrom(value.GetType()))
            {
                return value;
            }

            // String 轉換
            if (value is string strValue)
            {
                // For a nullable target, blank text means no value and any other text is converted
                // to the underlying type; for double?, "" gives null and "2.5" gives 2.5.
                if (Nullable.GetUnderlyingType(targetType) is Type underlying) // double?, int?: blank text is no value
                    return strValue.Length == 0 ? null : ConvertValue(strValue, underlying);
                // Unparsable text gives 0, 0.0 or false instead of throwing; for example, "abc"
                // written to an int stores 0.
                if (targetType == typeof(int))
                    return int.TryParse(strValue, out int intVal) ? intVal : 0;
                if (targetType == typeof(double))
                    return double.TryParse(strValue, out double doubleVal) ? doubleVal : 0.0;
                if (targetType == typeof(bool))
                    return bool.TryParse(strValue, out bool boolVal) ? boolVal : false;
                // Any other IConvertible type is tried with Convert.ChangeType, falling back to
                // the type's default.
                if (typeof(IConvertible).IsAssignableFrom(targetType))
                {
                    try
                    {
                        return Convert.ChangeType(strValue, targetType);
                    }
                    catch
                    {
                        return Activator.CreateInstance(targetType);
                    }
                }
                // Text for a target that is not IConvertible is passed through as the original
                // string.
                return strValue;
            }

            // 數值轉換
            try
            {
                // Values that are not strings, such as a long written to an int property, go
                // through Convert.ChangeType, and a failure gives the default or null.
                return Convert.ChangeType(value, targetType);
            }
            catch
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }
        }
    }
}
