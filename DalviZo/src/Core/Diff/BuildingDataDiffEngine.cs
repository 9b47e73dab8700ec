/*
 * Compares two BuildingData snapshots and returns a flat list of Change records (Add, Remove or
 * Modify), each tagged with a category, an instance key, a designer-facing display key and, for
 * field edits, a field path. Diff first treats Global and Metadata as single objects, then matches
 * reference, catalog and layout lists item by item through a per-category key. Items whose keys
 * match go on to a property-by-property comparison that steps one level into dictionaries and
 * child lists. Results come out in a fixed order: Global, Building_Metadata, Grids, Grid_Nodes,
 * Levels, the catalogs, then the layouts. Within one list, all adds come before removes, and
 * removes before modifies. The only shared state is the two static readonly sets that decide which
 * properties are skipped or treated as leaf values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalviZo.Data;
using Newtonsoft.Json;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Core.Diff
{
    // BuildingData 의 두 인스턴스를 reflection 으로 깊게 비교해
    // 의미 있는 변경 목록으로 반환. Sheet1~6 모든 카테고리 커버.
    public class BuildingDataDiffEngine
    {
        /// <summary>
        /// Matched case-sensitively against property names on every compared type. Instance_ID is
        /// already the layout match key, so two paired layout items always agree on it.
        /// </summary>
        private static readonly HashSet<string> _ignoredFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "Instance_ID"
        };

        
        /// <summary>
        /// Used by every field walk (nested objects, keyed items and child lists) to drop a
        /// property before it is read. It skips a null PropertyInfo, a name in _ignoredFields, an
        /// unreadable property, anything marked ignore for Newtonsoft.Json, System.Text.Json or
        /// CsvHelper, and a get-only scalar.
        /// </summary>
        private static bool IsDiffIgnored(PropertyInfo p)
        {
            if (p == null) return true;
            if (_ignoredFields.Contains(p.Name)) return true;
            if (!p.CanRead) return true;

            // Newtonsoft.Json
            if (p.IsDefined(typeof(JsonIgnoreAttribute), inherit: true)) return true;

            // System.Text.Json
            if (p.IsDefined(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute), inherit: true)) return true;

            // CsvHelper (6.x 에서 Ignore 가 CsvHelper.Configuration.Attributes 로 이동)
            try
            {
                if (p.IsDefined(typeof(CsvHelper.Configuration.Attributes.IgnoreAttribute), inherit: true)) return true;
            }
            catch { /* attribute type 누락 시 무시 */ }

            // get-only + scalar 인 경우 — 사용자 입력 의도 없는 derived/readonly 값.
            if (!p.CanWrite && IsScalar(p.PropertyType)) return true;

            // A get-only list or dictionary property still reaches this point and is compared,
            // because the read-only test above only excludes scalars.
            return false;
        }

        /// <summary>
        /// Exact types counted as leaf values. IsScalar also accepts enums and nullable enums.
        /// Types such as short, byte or DateTime are not in the set, so properties of those types
        /// are never compared.
        /// </summary>
        private static readonly HashSet<Type> _scalarTypes = new HashSet<Type>()
        {
            typeof(string),
            typeof(int), typeof(long), typeof(double), typeof(float), typeof(bool), typeof(decimal),
            typeof(int?), typeof(long?), typeof(double?), typeof(float?), typeof(bool?), typeof(decimal?),
        };

        /// <summary>
        /// A null snapshot on either side yields an empty list rather than reporting every item as
        /// added or removed.
        /// </summary>
        public List<Change> Diff(BuildingData original, BuildingData modified)
        {
            var changes = new List<Change>();
            if (original == null || modified == null) return changes;

            // ── 1. Scalar/Nested object 비교 (Global, Metadata) ──
            DiffNestedObject(original.Global, modified.Global, "Global", changes);
            // Reported under the category "Building_Metadata", not "Metadata".
            DiffMetadata(original, modified, changes);

            // ── 2. Keyed lists ──
            DiffKeyedList(original.Grids, modified.Grids, "Grids",
                g => (g as GridLine) is GridLine gl ? gl.Axis + "/" + gl.Label : null,
                changes);
            // Grids above join Axis and Label with a slash, so axis X with label 1 becomes "X/1".
            // Grid nodes instead use the key from MB_GridGeometry.ComposeNodeKey on their two
            // labels. An item of the wrong type gives a null key and is dropped.
            DiffKeyedList(original.Grid_Nodes, modified.Grid_Nodes, "Grid_Nodes",
                n => (n as GridNode) is GridNode gn ? MB_GridGeometry.ComposeNodeKey(gn.X_Label, gn.Y_Label) : null,
                changes);
            // Levels match by Name alone. Two levels with the same name collapse into one entry,
            // and the later one in the list wins.
            DiffKeyedList(original.Levels, modified.Levels, "Levels",
                l => (l as Level)?.Name,
                changes);

            // ── 3. Catalog lists (각각 Type_ID 키) ──
            foreach (var (name, getter) in EnumerateCatalogs())
            {
                // Each catalog item is matched on its string Type_ID. An item with no such
                // property, or with a null or empty one, never appears in any change.
                DiffKeyedList(getter(original), getter(modified), name, GetCatalogKey, changes);
            }

            // ── 4. Layout lists (각각 Instance_ID 키) ──
            foreach (var (name, getter) in EnumerateLayouts())
            {
                // Layout items are matched on their string Instance_ID in the same way.
                DiffKeyedList(getter(original), getter(modified), name, GetLayoutKey, changes);
            }

            return changes;
        }

        #region Category enumeration

        /// <summary>
        /// Both old and new values come from the same getter, so each catalog is compared list to
        /// list. A catalog missing from this enumeration is not diffed at all. The "Catalog_"
        /// prefix on these names is what gives catalog items their Type_ID display key in
        /// BuildDisplayKey.
        /// </summary>
        private static IEnumerable<(string name, Func<BuildingData, IList> getter)> EnumerateCatalogs()
        {
            yield return ("Catalog_Column",            d => d.Catalog_Column);
            yield return ("Catalog_MainBeam",          d => d.Catalog_MainBeam);
            yield return ("Catalog_SecondaryBeam",     d => d.Catalog_SecondaryBeam);
            yield return ("Catalog_Wall",              d => d.Catalog_Wall);
            yield return ("Catalog_Slab",              d => d.Catalog_Slab);
            yield return ("Catalog_Brace",             d => d.Catalog_Brace);
            yield return ("Catalog_Post",              d => d.Catalog_Post);
            yield return ("Catalog_IsolatedFoundation", d => d.Catalog_IsolatedFoundation);
            yield return ("Catalog_StripFoundation",   d => d.Catalog_StripFoundation);
            yield return ("Catalog_MatFoundation",     d => d.Catalog_MatFoundation);
            yield return ("Catalog_Pile",              d => d.Catalog_Pile);
            yield return ("Catalog_Material",          d => d.Catalog_Material);
            yield return ("Catalog_Connection",        d => d.Catalog_Connection);
            yield return ("Catalog_WallLoad",          d => d.Catalog_WallLoad);
            yield return ("Catalog_PointLoad",         d => d.Catalog_PointLoad);
            yield return ("Catalog_LineLoad",          d => d.Catalog_LineLoad);
        }

        /// <summary>
        /// These names must match the case labels in BuildDisplayKey. A layout category without a
        /// case there gets an empty display key.
        /// </summary>
        private static IEnumerable<(string name, Func<BuildingData, IList> getter)> EnumerateLayouts()
        {
            yield return ("Layout_Column",             d => d.Layout_Column);
            yield return ("Layout_MainBeam",           d => d.Layout_MainBeam);
            yield return ("Layout_SecondaryBeam",      d => d.Layout_SecondaryBeam);
            yield return ("Layout_TertiaryBeam",       d => d.Layout_TertiaryBeam);
            yield return ("Layout_CantileverBeam",     d => d.Layout_CantileverBeam);
            yield return ("Layout_Brace",              d => d.Layout_Brace);
            yield return ("Layout_Post",               d => d.Layout_Post);
            yield return ("Layout_Wall",               d => d.Layout_Wall);
            yield return ("Layout_WallOpening",        d => d.Layout_WallOpening);
            yield return ("Layout_Slab",               d => d.Layout_Slab);
            yield return ("Layout_SlabOpening",        d => d.Layout_SlabOpening);
            yield return ("Layout_CantileverSlab",     d => d.Layout_CantileverSlab);
            yield return ("Layout_IsolatedFoundation", d => d.Layout_IsolatedFoundation);
            yield return ("Layout_StripFoundation",    d => d.Layout_StripFoundation);
            yield return ("Layout_MatFoundation",      d => d.Layout_MatFoundation);
            yield return ("Layout_Pile",               d => d.Layout_Pile);
            yield return ("Layout_BeamPointLoad",      d => d.Layout_BeamPointLoad);
            yield return ("Layout_BeamLineLoad",       d => d.Layout_BeamLineLoad);
        }

        /// <summary>
        /// Looks up Type_ID on the runtime type for every item. A missing property, or a value that
        /// is not a string, gives null, which DiffKeyedList treats as "no key".
        /// </summary>
        private static string GetCatalogKey(object o)
        {
            if (o == null) return null;
            var p = o.GetType().GetProperty("Type_ID");
            return p?.GetValue(o) as string;
        }

        /// <summary>
        /// Same lookup as GetCatalogKey, but reads Instance_ID.
        /// </summary>
        private static string GetLayoutKey(object o)
        {
            if (o == null) return null;
            var p = o.GetType().GetProperty("Instance_ID");
            return p?.GetValue(o) as string;
        }

        #endregion

        #region Scalar / nested object diffs

        /// <summary>
        /// The cast makes DiffNestedObject reflect over whatever runtime type the two Metadata
        /// values have.
        /// </summary>
        private void DiffMetadata(BuildingData original, BuildingData modified, List<Change> changes)
        {
            var origMeta = (object)original.Metadata;
            var modMeta = (object)modified.Metadata;
            // Metadata 는 object 로 declared — runtime 타입에 따라 처리
            DiffNestedObject(origMeta, modMeta, "Building_Metadata", changes);
        }

        // 두 단일 객체 (nested struct/class) 의 모든 scalar property 를 비교.
        // 한쪽이 null 이면 Add/Remove, 양쪽 다 있으면 property 별 Modify.
        private void DiffNestedObject(object orig, object mod, string category, List<Change> changes)
        {
            // Both sides absent counts as no change. Presence on only one side becomes a single
            // Add or Remove with the placeholder key "(object)" and no field detail.
            if (orig == null && mod == null) return;

            if (orig == null)
            {
                changes.Add(new Change
                {
                    Kind = ChangeKind.Add,
                    Category = category,
                    InstanceKey = "(object)"
                });
                return;
            }
            if (mod == null)
            {
                changes.Add(new Change
                {
                    Kind = ChangeKind.Remove,
                    Category = category,
                    InstanceKey = "(object)"
                });
                return;
            }

            // Properties come from orig's runtime type and are read from mod as well. If mod has a
            // different runtime type, SafeGet returns null for those reads.
            foreach (var p in orig.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (IsDiffIgnored(p)) continue;
                // List 형태 property (List_Story 등) 도 nested 안에 있을 수 있음 — 일단 skip
                if (typeof(IList).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string)) continue;

                // SafeGet turns a throwing getter into null, so a getter that throws on both sides
                // compares as equal.
                object origValue = SafeGet(p, orig);
                object modValue = SafeGet(p, mod);

                // Only scalars and dictionaries are compared here. Nested class-typed properties
                // are not walked into, so changes inside them go unreported.
                if (IsScalar(p.PropertyType))
                {
                    if (!ScalarEquals(origValue, modValue))
                    {
                        changes.Add(new Change
                        {
                            Kind = ChangeKind.Modify,
                            Category = category,
                            InstanceKey = "(scalar)",
                            DisplayKey = "(scalar)",
                            FieldPath = p.Name,
                            BeforeValue = origValue,
                            AfterValue = modValue
                        });
                    }
                }
                else if (typeof(IDictionary).IsAssignableFrom(p.PropertyType))
                {
                    // The dictionary entries are reported with field path "PropertyName.key" under
                    // the "(scalar)" instance and display keys.
                    DiffDictionary(origValue as IDictionary, modValue as IDictionary, category, "(scalar)", "(scalar)", p.Name, changes);
                }
            }
        }

        #endregion

        #region List diffs

        // origList / modList 의 각 항목을 keyExtractor 로 key 추출 → 합집합으로 Add/Remove + 동일 키 양쪽 Modify
        private void DiffKeyedList(IList origList, IList modList, string category,
            Func<object, string> keyExtractor, List<Change> changes)
        {
            // Both indexes use ordinal keys. An item with a null or empty key is left out, and a
            // repeated key keeps only the last item in list order.
            var origByKey = new Dictionary<string, object>(StringComparer.Ordinal);
            var modByKey = new Dictionary<string, object>(StringComparer.Ordinal);

            if (origList != null)
                foreach (var o in origList)
                {
                    var k = keyExtractor(o);
                    if (!string.IsNullOrEmpty(k)) origByKey[k] = o;
                }
            if (modList != null)
                foreach (var o in modList)
                {
                    var k = keyExtractor(o);
                    if (!string.IsNullOrEmpty(k)) modByKey[k] = o;
                }

            // Add
            foreach (var kv in modByKey)
            {
                // A key that exists only in the modified list is reported as an Add that carries
                // the whole new item.
                if (!origByKey.ContainsKey(kv.Key))
                {
                    changes.Add(new Change
                    {
                        Kind = ChangeKind.Add,
                        Category = category,
                        InstanceKey = kv.Key,
                        DisplayKey = BuildDisplayKey(category, kv.Value),
                        AfterValue = kv.Value
                    });
                }
            }
            // Remove
            foreach (var kv in origByKey)
            {
                // A key that exists only in the original list is reported as a Remove that carries
                // the whole old item.
                if (!modByKey.ContainsKey(kv.Key))
                {
                    changes.Add(new Change
                    {
                        Kind = ChangeKind.Remove,
                        Category = category,
                        InstanceKey = kv.Key,
                        DisplayKey = BuildDisplayKey(category, kv.Value),
                        BeforeValue = kv.Value
                    });
                }
            }
            // Modify (키 양쪽 존재)
            foreach (var kv in modByKey)
            {
                // The display key comes from the original item. If a column with the same
                // Instance_ID moves from intersection A-1 to B-1, its Modify rows show "A-1 @ …"
                // while the Grid_Intersection field change shows the new value.
                if (origByKey.TryGetValue(kv.Key, out var origItem))
                {
                    var display = BuildDisplayKey(category, origItem);
                    DiffInstanceFields(origItem, kv.Value, category, kv.Key, display, changes);
                }
            }
        }

        #endregion

        #region Display key — designer-visible string per (category, item)

        /// <summary>
        /// Builds a readable label for an item from its properties, read by name through
        /// reflection. A property that is missing or null contributes an empty string instead of
        /// failing.
        /// </summary>
        private static string BuildDisplayKey(string category, object item)
        {
            // Adds "+" to offsets that parse as positive numbers under the current culture. "200"
            // becomes "+200", while "0", "-50" and non-numeric text stay as they are.
            string FmtOff(string prop)
            {
                string s = Get(item, prop);
                if (double.TryParse(s, out var v) && v > 0) return "+" + s;
                return s;
            }

            if (item == null) return "";

            // Any exception from reflection or formatting gives an empty label instead of failing
            // the whole diff.
            try
            {
                switch (category)
                {
                    case "Grid_Nodes":
                        // For example, X_Label A, Y_Label 1, Offset_X 0 and Offset_Y 200 produce
                        // "A-1 (0, +200)".
                        return $"{Get(item, "X_Label")}-{Get(item, "Y_Label")} ({FmtOff("Offset_X")}, {FmtOff("Offset_Y")})";

                    // Grid_Intersection-based layout categories
                    case "Layout_Column":
                    case "Layout_Post":
                    case "Layout_Pile":
                    case "Layout_IsolatedFoundation":
                        // These categories are labeled by their intersection and floor, for
                        // example "B-3 @ " followed by the Floor value.
                        return Get(item, "Grid_Intersection") + " @ " + Get(item, "Floor");

                    // Start_Grid → End_Grid pair
                    case "Layout_MainBeam":
                    case "Layout_StripFoundation":
                        // A directed span from start grid to end grid on a floor. A wall uses the
                        // same shape below, with a "(wall)" suffix.
                        return $"{Get(item, "Start_Grid")} → {Get(item, "End_Grid")} @ {Get(item, "Floor")}";
                    case "Layout_Brace":
                    {
                        string t = Get(item, "Type");
                        // An empty Type adds no suffix. A Type of "X" adds " (X type)".
                        string tag = string.IsNullOrEmpty(t) ? "" : " (" + t + " type)";
                        return $"{Get(item, "Start_Grid")} ↔ {Get(item, "End_Grid")} @ {Get(item, "Floor")}{tag}";
                    }
                    case "Layout_Wall":
                        return $"{Get(item, "Start_Grid")} → {Get(item, "End_Grid")} @ {Get(item, "Floor")} (wall)";

                    // Area_Code-based
                    case "Layout_SecondaryBeam":
                        return $"{Get(item, "Area_Code")} / {Get(item, "Direction")} @ {Get(item, "Floor")}";
                    case "Layout_TertiaryBeam":
                        // Tertiary beams are labeled through their parent area and span index,
                        // because they have no Area_Code of their own.
                        return $"parent={Get(item, "Parent_Area_Code")} span={Get(item, "Parent_Span_Index")} / {Get(item, "Direction")} @ {Get(item, "Floor")}";

                    // Cantilever beam / slab
                    case "Layout_CantileverBeam":
                        return $"{Get(item, "Base_Grid")} {Get(item, "Direction")} L={Get(item, "Length")} @ {Get(item, "Floor")} (cantilever)";
                    case "Layout_CantileverSlab":
                        return $"{Get(item, "Base_Grid")} {Get(item, "Direction")} L={Get(item, "Length")} @ {Get(item, "Floor")} (canti-slab)";

                    // Area-derived single Area_Code
                    case "Layout_Slab":
                    case "Layout_MatFoundation":
                        return Get(item, "Area_Code") + " @ " + Get(item, "Floor");

                    // Opening with no parent code
                    case "Layout_WallOpening":
                    case "Layout_SlabOpening":
                        // Openings and loads share a generic prefix, so two of them on the same
                        // floor get the same label and can only be told apart by InstanceKey.
                        return "opening @ " + Get(item, "Floor");

                    // Loads — no human key
                    case "Layout_BeamPointLoad":
                    case "Layout_BeamLineLoad":
                        return "load @ " + Get(item, "Floor");

                    // Reference data — natural fields
                    case "Grids":
                        return Get(item, "Axis") + " grid " + Get(item, "Label");
                    case "Levels":
                        return Get(item, "Name") ?? "";

                    // Catalog categories — Type_ID
                    default:
                        // Catalog items show their Type_ID. Any other category that has no case
                        // here gets "".
                        if (category.StartsWith("Catalog_")) return Get(item, "Type_ID");
                        return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns "" for a null object, a missing property or a null value, so callers can
        /// concatenate the result directly. Numbers are formatted with ToString under the current
        /// culture.
        /// </summary>
        private static string Get(object o, string propName)
        {
            if (o == null) return "";
            var p = o.GetType().GetProperty(propName);
            return p?.GetValue(o)?.ToString() ?? "";
        }

        // 같은 키를 가진 두 항목의 모든 scalar property 비교
        private void DiffInstanceFields(object orig, object mod, string category, string instanceKey, string displayKey, List<Change> changes)
        {
            // When either side is null, or the runtime types differ, a matched key produces no
            // field-level changes at all.
            if (orig == null || mod == null) return;

            var type = orig.GetType();
            if (type != mod.GetType()) return;

            // Each property falls into one of three branches: scalar, dictionary or list.
            // Properties of any other type are skipped without comparison.
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (IsDiffIgnored(p)) continue;

                var origVal = SafeGet(p, orig);
                var modVal = SafeGet(p, mod);

                if (IsScalar(p.PropertyType))
                {
                    if (!ScalarEquals(origVal, modVal))
                    {
                        changes.Add(new Change
                        {
                            Kind = ChangeKind.Modify,
                            Category = category,
                            InstanceKey = instanceKey,
                            DisplayKey = displayKey,
                            FieldPath = p.Name,
                            BeforeValue = origVal,
                            AfterValue = modVal
                        });
                    }
                }
                else if (typeof(IDictionary).IsAssignableFrom(p.PropertyType))
                {
                    DiffDictionary(origVal as IDictionary, modVal as IDictionary, category, instanceKey, displayKey, p.Name, changes);
                }
                else if (typeof(IList).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
                {
                    // Child lists are compared by position, and changes are reported under the
                    // parent item's instance and display keys.
                    DiffSubList(origVal as IList, modVal as IList, category, instanceKey, displayKey, p.Name, changes);
                }
            }
        }

        // 같은 인덱스의 자식 항목들 scalar property 비교
        private void DiffSubList(IList orig, IList mod, string category, string instanceKey, string displayKey, string parentField, List<Change> changes)
        {
            // Items are paired by index, not by key. Going from [a, b] to [x, a, b] reports field
            // edits at indexes 0 and 1, plus an Add at index 2.
            int n = orig != null ? orig.Count : 0;
            int m = mod != null ? mod.Count : 0;
            int common = Math.Min(n, m);

            for (int i = 0; i < common; i++)
            {
                var origItem = orig[i];
                var modItem = mod[i];
                // A null item or a type mismatch at an index is skipped without producing any
                // change.
                if (origItem == null || modItem == null) continue;
                if (origItem.GetType() != modItem.GetType()) continue;

                foreach (var p in origItem.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (IsDiffIgnored(p)) continue;
                    // Only scalar fields of child items are compared. Dictionaries or lists nested
                    // inside a child are not walked.
                    if (!IsScalar(p.PropertyType)) continue;

                    var av = SafeGet(p, origItem);
                    var bv = SafeGet(p, modItem);
                    if (!ScalarEquals(av, bv))
                    {
                        changes.Add(new Change
                        {
                            Kind = ChangeKind.Modify,
                            Category = category,
                            InstanceKey = instanceKey,
                            DisplayKey = displayKey,
                            FieldPath = $"{parentField}[{i}].{p.Name}",
                            BeforeValue = av,
                            AfterValue = bv
                        });
                    }
                }
            }
            // Extra trailing items on the modified side become Adds at paths like "Spans[3]".
            for (int i = common; i < m; i++)
            {
                changes.Add(new Change
                {
                    Kind = ChangeKind.Add, Category = category, InstanceKey = instanceKey, DisplayKey = displayKey,
                    FieldPath = $"{parentField}[{i}]", AfterValue = mod[i]
                });
            }
            // Extra trailing items on the original side become Removes that carry the old item.
            for (int i = common; i < n; i++)
            {
                changes.Add(new Change
                {
                    Kind = ChangeKind.Remove, Category = category, InstanceKey = instanceKey, DisplayKey = displayKey,
                    FieldPath = $"{parentField}[{i}]", BeforeValue = orig[i]
                });
            }
        }

        // IDictionary (string-keyed scalar map) diff — Levels.Floor_Heights 등
        private void DiffDictionary(IDictionary orig, IDictionary mod, string category, string instanceKey, string displayKey, string parentField, List<Change> changes)
        {
            // Only string keys take part in the comparison. Entries with other key types are
            // neither compared nor reported.
            var origKeys = new HashSet<string>(StringComparer.Ordinal);
            var modKeys = new HashSet<string>(StringComparer.Ordinal);

            if (orig != null) foreach (var k in orig.Keys) if (k is string ks) origKeys.Add(ks);
            if (mod != null) foreach (var k in mod.Keys) if (k is string ks) modKeys.Add(ks);

            foreach (var k in modKeys)
            {
                // Adds and modifies are handled in one pass over the new keys, and removes in a
                // second pass over the old keys.
                var modV = mod[k];
                if (!origKeys.Contains(k))
                    changes.Add(new Change { Kind = ChangeKind.Add, Category = category, InstanceKey = instanceKey, DisplayKey = displayKey, FieldPath = parentField + "." + k, AfterValue = modV });
                else
                {
                    var origV = orig[k];
                    // Values are compared with ScalarEquals even when they are not scalars, so
                    // non-scalar values are compared with their own Equals.
                    if (!ScalarEquals(origV, modV))
                        changes.Add(new Change { Kind = ChangeKind.Modify, Category = category, InstanceKey = instanceKey, DisplayKey = displayKey, FieldPath = parentField + "." + k, BeforeValue = origV, AfterValue = modV });
                }
            }
            foreach (var k in origKeys)
                if (!modKeys.Contains(k))
                    changes.Add(new Change { Kind = ChangeKind.Remove, Category = category, InstanceKey = instanceKey, DisplayKey = displayKey, FieldPath = parentField + "." + k, BeforeValue = orig[k] });
        }

        #endregion

        #region Reflection helpers

        /// <summary>
        /// Accepts types from _scalarTypes, enums, and nullable forms of either.
        /// Nullable&lt;SomeEnum&gt;, for example, is accepted through the underlying-type check.
        /// </summary>
        private static bool IsScalar(Type t)
        {
            if (t == null) return false;
            if (_scalarTypes.Contains(t)) return true;
            if (t.IsEnum) return true;
            var underlying = Nullable.GetUnderlyingType(t);
            if (underlying != null && (_scalarTypes.Contains(underlying) || underlying.IsEnum)) return true;
            return false;
        }

        /// <summary>
        /// Compares the boxed values with the runtime type's Equals. A boxed int 1 and a boxed long
        /// 1 are therefore unequal, and strings compare ordinally and case-sensitively.
        /// </summary>
        private static bool ScalarEquals(object a, object b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            return a.Equals(b);
        }

        /// <summary>
        /// A getter that throws is read as null, so one bad property does not stop the diff. It may
        /// then show up as a change to or from null.
        /// </summary>
        private static object SafeGet(PropertyInfo p, object target)
        {
            try { return p.GetValue(target); }
            catch { return null; }
        }

        #endregion
    }
}
