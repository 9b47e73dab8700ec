/*
 * Builds a new BuildingData by deep-copying the original through JSON and replaying only the
 * approved changes onto that copy, leaving both inputs untouched. Apply sends each change to a
 * handler by its kind: adds copy an item out of the modified data, removes drop an item from the
 * copy, and modifies write one value through reflection. Items are found by category list and a
 * key whose property depends on the category. Changes run in list order against the same copy, so
 * a later change can act on an item an earlier one added, and a change that throws is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalviZo.Data;
using Newtonsoft.Json;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Applies approved changes to a BuildingData target. Applied to a fresh deep copy
    /// of the original so unapproved changes can be rolled back by reference replacement.
    /// </summary>
    public static class ApprovalApplier
    {
        /// <summary>
        /// A null change list yields a plain deep copy of the original. With three changes of which
        /// two are approved, only those two are attempted, in their list order.
        /// </summary>
        public static BuildingData Apply(BuildingData original, BuildingData modified, IList<Change> changes)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            if (modified == null) throw new ArgumentNullException(nameof(modified));
            if (changes == null) changes = new List<Change>();

            // Working on a clone keeps the caller's original reusable, so rejecting every change
            // gives back an object equal in content to the original.
            BuildingData target = CloneViaJson(original);
            // ToList takes a snapshot of the approved changes before any of them is applied.
            foreach (var ch in changes.Where(c => c.Approved).ToList())
            {
                // An exception from one change is dropped here so the remaining changes still run.
                // The target keeps whatever that change wrote before it threw.
                try { ApplyOne(target, modified, ch); }
                catch (Exception) { /* swallow per-row failure; continue with next change */ }
            }
            return target;
        }

        private static void ApplyOne(BuildingData target, BuildingData modified, Change ch)
        {
            // A kind other than Add, Remove or Modify matches no case and leaves the target
            // unchanged.
            switch (ch.Kind)
            {
                case ChangeKind.Add: ApplyAdd(target, modified, ch); break;
                case ChangeKind.Remove: ApplyRemove(target, ch); break;
                case ChangeKind.Modify: ApplyModify(target, modified, ch); break;
            }
        }

        private static void ApplyAdd(BuildingData target, BuildingData modified, Change ch)
        {
            var targetList = GetCategoryList(target, ch.Category);
            var sourceList = GetCategoryList(modified, ch.Category);
            // Both lists must resolve. A category that does not name an IList on BuildingData
            // makes the add do nothing.
            if (targetList == null || sourceList == null) return;

            // Only whole-item adds are applied. A change that carries any field path is ignored.
            if (ch.FieldPath != null && ch.FieldPath.Length > 0) return; // field-level add not supported

            // Find the instance in modified by InstanceKey, clone it into target
            var srcItem = FindByKey(sourceList, ch.Category, ch.InstanceKey);
            if (srcItem == null) return;

            // The item is cloned so the target never shares an object with the modified data, and
            // later edits to either side stay separate.
            var srcClone = CloneViaJsonObject(srcItem);
            // The clone is appended at the end of the list, not at its position in the modified
            // data. There is no duplicate check, so two approved adds with the same key give two
            // items.
            targetList.Add(srcClone);
        }

        private static void ApplyRemove(BuildingData target, Change ch)
        {
            var targetList = GetCategoryList(target, ch.Category);
            if (targetList == null) return;
            if (ch.FieldPath != null && ch.FieldPath.Length > 0) return; // field-level remove unsupported

            // Only the first item whose key matches is removed.
            var item = FindByKey(targetList, ch.Category, ch.InstanceKey);
            if (item != null) targetList.Remove(item);
        }

        private static void ApplyModify(BuildingData target, BuildingData modified, Change ch)
        {
            // Resolve target container
            if (string.Equals(ch.Category, "Global", StringComparison.Ordinal))
            {
                // Global and Building_Metadata are single objects, not lists, so the field path is
                // set on them directly and InstanceKey plays no part.
                SetScalarField(target.Global, ch.FieldPath, ch.AfterValue);
                return;
            }
            if (string.Equals(ch.Category, "Building_Metadata", StringComparison.Ordinal))
            {
                SetScalarField(target.Metadata, ch.FieldPath, ch.AfterValue);
                return;
            }

            var targetList = GetCategoryList(target, ch.Category);
            if (targetList == null) return;
            // The lookup runs against the target copy, so a Modify can reach an item that an
            // earlier approved Add in the same run put there.
            var item = FindByKey(targetList, ch.Category, ch.InstanceKey);
            if (item == null) return;

            // Field path can be "FieldName" or "ListName[idx].FieldName" or "Dict.Key"
            if (ch.FieldPath.Contains("["))
            {
                // The bracket test comes first because a path like "Holes[0].DiameterA" also
                // contains a dot.
                ApplyNestedFieldModify(item, ch);
            }
            else if (ch.FieldPath.Contains("."))
            {
                // A dotted path without a bracket is treated as a dictionary property and a key.
                ApplyDictionaryFieldModify(item, ch);
            }
            else
            {
                // A plain name sets a property directly on the item.
                SetScalarField(item, ch.FieldPath, ch.AfterValue);
            }
        }

        private static void ApplyNestedFieldModify(object item, Change ch)
        {
            // Format: "Holes[0].DiameterA"
            int bracketIdx = ch.FieldPath.IndexOf('[');
            int closeIdx = ch.FieldPath.IndexOf(']');
            // The dot is searched from the closing bracket onward. For "Holes[0].DiameterA",
            // bracketIdx is 5, closeIdx is 7 and dotIdx is 8, which gives list "Holes", index text
            // "0" and sub-field "DiameterA".
            int dotIdx = ch.FieldPath.IndexOf('.', closeIdx);
            if (bracketIdx < 0 || closeIdx < 0 || dotIdx < 0) return;

            string listName = ch.FieldPath.Substring(0, bracketIdx);
            string idxStr = ch.FieldPath.Substring(bracketIdx + 1, closeIdx - bracketIdx - 1);
            string subField = ch.FieldPath.Substring(dotIdx + 1);
            // An index that is not a number drops the change.
            if (!int.TryParse(idxStr, out int idx)) return;

            var listProp = item.GetType().GetProperty(listName);
            if (listProp == null) return;
            var listObj = listProp.GetValue(item);
            if (!(listObj is IList list)) return;
            // An index past the end leaves the list unchanged; no element is added.
            if (idx >= list.Count) return;
            var nested = list[idx];
            if (nested == null) return;

            // Only one level of nesting is handled. The sub-field is used as a single property
            // name, so "A[0].B.C" looks for a property literally named "B.C", finds none, and
            // nothing changes.
            SetScalarField(nested, subField, ch.AfterValue);
        }

        private static void ApplyDictionaryFieldModify(object item, Change ch)
        {
            // Format: "Params.Family_Name" -> property is Params dict, key is "Family_Name".
            int dotIdx = ch.FieldPath.IndexOf('.');
            if (dotIdx < 0) return;
            // The split is at the first dot, so "Params.A.B" gives dictionary "Params" and key
            // "A.B".
            string dictName = ch.FieldPath.Substring(0, dotIdx);
            string key = ch.FieldPath.Substring(dotIdx + 1);

            var dictProp = item.GetType().GetProperty(dictName);
            if (dictProp == null) return;
            var dictObj = dictProp.GetValue(item);
            if (!(dictObj is System.Collections.IDictionary dict)) return;

            if (ch.AfterValue == null)
            {
                // A null after-value deletes the key rather than storing null.
                dict.Remove(key);
            }
            else
            {
                // The value is stored as given, with none of the conversion SetScalarField does. A
                // value of the wrong type for a typed dictionary throws, and Apply then skips the
                // change.
                dict[key] = ch.AfterValue;
            }
        }

        /// <summary>
        /// Only public properties are found. A missing or read-only property is skipped without
        /// notice, and a conversion or set failure is swallowed below, so the property keeps its
        /// old value.
        /// </summary>
        private static void SetScalarField(object target, string fieldPath, object value)
        {
            if (target == null || string.IsNullOrEmpty(fieldPath)) return;
            PropertyInfo prop = target.GetType().GetProperty(fieldPath);
            if (prop == null || !prop.CanWrite) return;
            try
            {
                var converted = ConvertValue(value, prop.PropertyType);
                prop.SetValue(target, converted);
            }
            catch (Exception) { /* type mismatch, swallow */ }
        }

        private static object ConvertValue(object value, Type targetType)
        {
            if (value == null) return null;
            // Null is returned unchanged, and a value that is already assignable is kept as it is.
            if (targetType.IsAssignableFrom(value.GetType())) return value;
            // For an int? property the underlying int is the conversion target, so a string "12"
            // becomes 12 before it is set.
            var nullable = Nullable.GetUnderlyingType(targetType);
            var t = nullable ?? targetType;
            if (t.IsEnum)
            {
                // Enum values given as strings are parsed with Enum.Parse. A non-string value for
                // an enum goes on to Convert.ChangeType.
                if (value is string s) return Enum.Parse(t, s);
            }
            // Convert.ChangeType handles IConvertible values; for example, a double 3.0 for an int
            // property becomes 3. A value that cannot be converted throws, and SetScalarField
            // swallows it.
            return Convert.ChangeType(value, t);
        }

        /// <summary>
        /// Category names must match BuildingData property names exactly, with case. Grids and
        /// Levels are read directly and the others through reflection. A property that is not an
        /// IList gives null.
        /// </summary>
        private static IList GetCategoryList(BuildingData data, string category)
        {
            if (string.IsNullOrEmpty(category)) return null;
            if (string.Equals(category, "Grids", StringComparison.Ordinal))
            {
                return data.Grids;
            }
            if (string.Equals(category, "Levels", StringComparison.Ordinal))
            {
                return data.Levels;
            }
            var prop = typeof(BuildingData).GetProperty(category);
            return prop?.GetValue(data) as IList;
        }

        /// <summary>
        /// The first match wins, and a null or empty key finds nothing. Levels match on Name,
        /// categories starting with "Catalog_" on Type_ID, and all others on Instance_ID, using
        /// exact string equality.
        /// </summary>
        private static object FindByKey(IList list, string category, string instanceKey)
        {
            if (list == null || string.IsNullOrEmpty(instanceKey)) return null;

            string keyProp;
            if (category == "Grids")
            {
                foreach (var item in list)
                {
                    if (item == null) continue;
                    var type = item.GetType();
                    string axis = type.GetProperty("Axis")?.GetValue(item) as string;
                    string label = type.GetProperty("Label")?.GetValue(item) as string;
                    // The key is Axis and Label joined by a slash: Axis "X" with Label "3" matches
                    // "X/3". A null Label joins as empty, so such a grid matches "X/".
                    if ((axis + "/" + label) == instanceKey) return item;
                }
                return null;
            }

            if (category == "Grid_Nodes")
            {
                foreach (var item in list)
                {
                    if (item == null) continue;
                    var type = item.GetType();
                    string x = type.GetProperty("X_Label")?.GetValue(item) as string;
                    string y = type.GetProperty("Y_Label")?.GetValue(item) as string;
                    // Node keys are built by ComposeNodeKey from both labels and compared without
                    // regard to case, unlike every other category.
                    string key = MB_GridGeometry.ComposeNodeKey(x, y);
                    if (string.Equals(key, instanceKey, StringComparison.OrdinalIgnoreCase)) return item;
                }
                return null;
            }

            if (category == "Levels") keyProp = "Name";
            else if (category.StartsWith("Catalog_")) keyProp = "Type_ID";
            else keyProp = "Instance_ID";

            foreach (var item in list)
            {
                if (item == null) continue;
                var type = item.GetType();
                var prop = type.GetProperty(keyProp);
                // An item without the key property is skipped rather than ending the search.
                if (prop == null) continue;
                var val = prop.GetValue(item) as string;
                if (val == instanceKey) return item;
            }
            return null;
        }

        private static BuildingData CloneViaJson(BuildingData src)
        {
            if (src == null) return null;
            var json = JsonConvert.SerializeObject(src);
            // The copy holds what Json.NET writes and reads back for BuildingData. A null result
            // is replaced with an empty BuildingData.
            return JsonConvert.DeserializeObject<BuildingData>(json) ?? new BuildingData();
        }

        private static object CloneViaJsonObject(object src)
        {
            if (src == null) return null;
            var json = JsonConvert.SerializeObject(src);
            // Deserializing to the runtime type keeps a derived item's own type instead of the
            // list's declared element type.
            return JsonConvert.DeserializeObject(json, src.GetType());
        }
    }
}
