/*
 * Wraps CsvHelper reads and writes around one shared configuration: invariant culture, a header
 * row, trimmed fields, and no bad-data or missing-field callbacks. Key-value files load into a
 * case-insensitive dictionary, and typed records go through CsvHelper's class mapping. A failure
 * other than a missing input file is rethrown as an IOException with a localized message and the
 * original as its inner exception. The writers emit UTF-8 with a byte-order mark and replace any
 * existing file. Small helpers format booleans and numbers in the same invariant form the reader
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DalviZo.Core.Localization;
using CsvHelper;
using CsvHelper.Configuration;

namespace DalviZo.Core.IO.CSV
{
    /// <summary>
    /// Shared CsvHelper configuration and basic read/write helpers.
    /// </summary>
    public static class CsvHelperUtility
    {
        /// <summary>
        /// A fresh configuration is built on every call. Setting BadDataFound and MissingFieldFound
        /// to null switches off those callbacks, so stray quotes or short rows do not raise errors
        /// through them.
        /// </summary>
        private static CsvConfiguration GetConfiguration()
        {
            return new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                TrimOptions = TrimOptions.Trim,
                BadDataFound = null,
                MissingFieldFound = null
            };
        }

        /// <summary>
        /// Reads a Key-Value CSV file (with "Key" and "Value" headers).
        /// </summary>
        public static Dictionary<string, string> ReadKeyValue(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("CSV file not found: " + filePath);
            }

            // Keys ignore case: rows "Width" and "width" land on the same entry, and the later row
            // wins because of the indexer assignment below.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                using (var csv = new CsvReader(reader, GetConfiguration()))
                {
                    // Skip header since it exists
                    csv.Read();
                    // The first Read loads the header row, and ReadHeader must follow it before
                    // GetField can look columns up by name.
                    csv.ReadHeader();
                    while (csv.Read())
                    {
                        // Rows with a blank key are skipped, and a null value is stored as an
                        // empty string.
                        string key = csv.GetField("Key")?.Trim();
                        string val = csv.GetField("Value")?.Trim();
                        if (!string.IsNullOrEmpty(key))
                        {
                            result[key] = val ?? string.Empty;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex) when (!(ex is FileNotFoundException))
            {
                // The filter lets a FileNotFoundException raised while opening pass through
                // unwrapped, for example when the file disappears after the existence check.
                throw new IOException(Lang.Get("io.csv.read_file_failed", filePath), ex);
            }
        }

        /// <summary>
        /// Writes a Key-Value CSV file.
        /// </summary>
        public static void WriteKeyValue(string filePath, Dictionary<string, string> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            try
            {
                // The false argument overwrites rather than appends, and UTF8Encoding(true) writes
                // a byte-order mark.
                using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
                using (var csv = new CsvWriter(writer, GetConfiguration()))
                {
                    // The header is written by hand with the same column names that ReadKeyValue
                    // looks up, so its output reads back. Rows follow the dictionary's enumeration
                    // order.
                    csv.WriteField("Key");
                    csv.WriteField("Value");
                    csv.NextRecord();

                    foreach (var pair in data)
                    {
                        csv.WriteField(pair.Key);
                        csv.WriteField(pair.Value);
                        csv.NextRecord();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new IOException(Lang.Get("io.csv.write_file_failed", filePath), ex);
            }
        }

        /// <summary>
        /// Reads a generic list of records from a CSV file based on class mapping.
        /// </summary>
        public static List<T> ReadRecords<T>(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("CSV file not found: " + filePath);
            }

            try
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                using (var csv = new CsvReader(reader, GetConfiguration()))
                {
                    // GetRecords reads lazily, so ToList pulls every row while the reader is still
                    // open; returning the bare sequence would read from a disposed stream.
                    return csv.GetRecords<T>().ToList();
                }
            }
            catch (Exception ex) when (!(ex is FileNotFoundException))
            {
                throw new IOException(Lang.Get("io.csv.read_file_failed", filePath), ex);
            }
        }

        /// <summary>
        /// Writes a generic list of records to a CSV file.
        /// </summary>
        public static void WriteRecords<T>(string filePath, IEnumerable<T> records)
        {
            if (records == null)
            {
                throw new ArgumentNullException(nameof(records));
            }

            try
            {
                using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
                using (var csv = new CsvWriter(writer, GetConfiguration()))
                {
                    // Because HasHeaderRecord is true, a header taken from T's mapping is written
                    // before the rows.
                    csv.WriteRecords(records);
                }
            }
            catch (Exception ex)
            {
                throw new IOException(Lang.Get("io.csv.write_file_failed", filePath), ex);
            }
        }

        // Common formatting helpers
        public static bool ParseBoolean(string value)
        {
            // Only "TRUE", "1" and "YES" count as true, ignoring case and surrounding spaces: "
            // yes " gives true, while "Y", "on" or null give false.
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim().ToUpperInvariant();
            return value == "TRUE" || value == "1" || value == "YES";
        }

        public static string FormatBoolean(bool value)
        {
            // Both outputs parse back to the same value through ParseBoolean.
            return value ? "TRUE" : "FALSE";
        }

        public static string FormatDouble(double value)
        {
            // The invariant culture always uses a dot, so 1.5 is written as "1.5" whatever the
            // machine's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatInt(int value)
        {
            // Integers use the same invariant rule as the reader's configuration.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
