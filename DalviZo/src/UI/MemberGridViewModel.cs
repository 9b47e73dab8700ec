/*
 * Selects one list inside a shared BuildingData by a category name and builds Eto.Forms grid
 * columns that read and write that list's items through reflection. The constructor or SetCategory
 * runs UpdateDataSource to pick the list. GetGridColumns must then be called to get columns for
 * that list's item type. AddRow, DeleteRow and UpdateCellValue edit the same list object, so
 * changes land in the BuildingData itself. The seven Catalog_ categories with fixed orders use
 * named column lists; "SecondaryBeam" uses text columns whose values are rebuilt through
 * SpanSegmentSerializer; the remaining categories list their public properties automatically.
 * Static and instance helpers also supply category names and Type_ID lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Eto.Drawing;
using DalviZo.Data;
using DalviZo.Core;
using DalviZo.Core.IO;

namespace DalviZo.UI
{
    /// <summary>
    /// Holds a BuildingData reference and the category chosen last; every editing method works on
    /// whatever list that category resolved to, so calls must follow the category change they are
    /// meant for.
    /// </summary>
    public class MemberGridViewModel
    {
        /// <summary>
        /// Shared with the caller; for every category except Global the grid edits lists owned by
        /// this object directly, with no copy in between.
        /// </summary>
        private BuildingData _data;
        /// <summary>
        /// Compared by exact, case-sensitive string matching in every switch below, so a name must
        /// match a case label character for character.
        /// </summary>
        private string _currentCategory;
        /// <summary>
        /// Non-generic IList, so items are reached only by reflection; GetGridColumns and AddRow
        /// read its first generic argument, which means it must be a generic list such as
        /// List&lt;T&gt;. Null when the category is unknown or the chosen BuildingData property is
        /// itself null.
        /// </summary>
        private IList _currentDataSource;

        public string CurrentCategory => _currentCategory;
        /// <summary>
        /// Returns the live list, not a snapshot, so a grid bound to it sees rows added by AddRow
        /// and removed by DeleteRow.
        /// </summary>
        public IList CurrentDataSource => _currentDataSource;

        /// <summary>
        /// data must not be null: UpdateDataSource dereferences it at once and would throw a
        /// NullReferenceException.
        /// </summary>
        public MemberGridViewModel(BuildingData data)
        {
            _data = data;
            // Must equal a case label in UpdateDataSource; "Column" resolves to
            // _data.Layout_Column.
            _currentCategory = "Column"; // Default
            // Run here so CurrentDataSource is already set before the first GetGridColumns or
            // AddRow call.
            UpdateDataSource();
        }

        /// <summary>
        /// Accepts any string without checking it; an unknown name leaves the source null, and then
        /// GetGridColumns returns no columns and AddRow does nothing. Columns built before the
        /// change still point at the old item type, so callers need a fresh GetGridColumns after
        /// this.
        /// </summary>
        public void SetCategory(string category)
        {
            _currentCategory = category;
            UpdateDataSource();
        }

        /// <summary>
        /// Maps a category name to the matching BuildingData member. Only Global and Grid_Nodes
        /// create a missing container; every other case passes the property through as it is, so a
        /// null list in the data gives a null source.
        /// </summary>
        private void UpdateDataSource()
        {
            switch (_currentCategory)
            {
                case "Global":
                    // Global is one object rather than a list, so it is created if absent and
                    // wrapped in a new one-item list to appear as a single grid row. Edits to that
                    // row's fields reach _data.Global because the wrapper holds the same object,
                    // but rows added to or removed from the wrapper never reach _data.
                    if (_data.Global == null) _data.Global = new GlobalSettings();
                    _currentDataSource = new List<GlobalSettings> { _data.Global };
                    break;
                    
                case "Grids":
                    // Assigned by reference; if _data.Grids is null the source is null too.
                    _currentDataSource = _data.Grids;
                    break;

                case "Grid_Nodes":
                    // Created on demand so this category always has a list that AddRow can append
                    // to.
                    if (_data.Grid_Nodes == null) _data.Grid_Nodes = new List<GridNode>();
                    _currentDataSource = _data.Grid_Nodes;
                    break;

                case "Levels":
                    _currentDataSource = _data.Levels;
                    break;

                case "Catalog_Column":
                    _currentDataSource = _data.Catalog_Column;
                    break;
                case "Catalog_MainBeam":
                    _currentDataSource = _data.Catalog_MainBeam;
                    break;
                case "Catalog_SecondaryBeam":
                    _currentDataSource = _data.Catalog_SecondaryBeam;
                    break;
                case "Catalog_Wall":
                    _currentDataSource = _data.Catalog_Wall;
                    break;
                case "Catalog_Slab":
                    _currentDataSource = _data.Catalog_Slab;
                    break;
                case "Catalog_Brace":
                    _currentDataSource = _data.Catalog_Brace;
                    break;
                case "Catalog_Post":
                    _currentDataSource = _data.Catalog_Post;
                    break;

                case "Catalog_Material":
                    _currentDataSource = _data.Catalog_Material;
                    break;
                case "Catalog_IsolatedFoundation":
                    _currentDataSource = _data.Catalog_IsolatedFoundation;
                    break;
                case "Catalog_MatFoundation":
                    _currentDataSource = _data.Catalog_MatFoundation;
                    break;
                case "Catalog_Pile":
                    _currentDataSource = _data.Catalog_Pile;
                    break;
                case "Catalog_Connection":
                    _currentDataSource = _data.Catalog_Connection;
                    break;
                case "Catalog_WallLoad":
                    _currentDataSource = _data.Catalog_WallLoad;
                    break;
                case "Catalog_PointLoad":
                    _currentDataSource = _data.Catalog_PointLoad;
                    break;
                case "Catalog_LineLoad":
                    _currentDataSource = _data.Catalog_LineLoad;
                    break;

                // Layout categories carry no prefix here but map to the Layout_ members, e.g.
                // "Column" to Layout_Column.
                case "Column":
                    _currentDataSource = _data.Layout_Column;
                    break;
                case "MainBeam":
                    _currentDataSource = _data.Layout_MainBeam;
                    break;
                case "SecondaryBeam":
                    _currentDataSource = _data.Layout_SecondaryBeam;
                    break;
                case "Wall":
                    _currentDataSource = _data.Layout_Wall;
                    break;
                case "Slab":
                    _currentDataSource = _data.Layout_Slab;
                    break;
                case "CantileverBeam":
                    _currentDataSource = _data.Layout_CantileverBeam;
                    break;
                case "CantileverSlab":
                    _currentDataSource = _data.Layout_CantileverSlab;
                    break;
                case "Brace":
                    _currentDataSource = _data.Layout_Brace;
                    break;
                case "Post":
                    _currentDataSource = _data.Layout_Post;
                    break;
                    
                case "Load_Setting":
                    _currentDataSource = _data.Load_Settings;
                    break;
                case "Load_Setting_JPN":
                    _currentDataSource = _data.Load_Settings_JPN;
                    break;
                case "Load_Setting_INT":
                    _currentDataSource = _data.Load_Settings_INT;
                    break;
                case "SnowLoad_Setting":
                    _currentDataSource = _data.Snow_Load_Settings;
                    break;
                case "LoadCombination_Setting":
                    _currentDataSource = _data.Load_Combinations;
                    break;
                    
                case "TertiaryBeam":
                    _currentDataSource = _data.Layout_TertiaryBeam;
                    break;
                case "WallOpening":
                    _currentDataSource = _data.Layout_WallOpening;
                    break;
                case "SlabOpening":
                    _currentDataSource = _data.Layout_SlabOpening;
                    break;
                case "IsolatedFoundation":
                    _currentDataSource = _data.Layout_IsolatedFoundation;
                    break;
                case "MatFoundation":
                    _currentDataSource = _data.Layout_MatFoundation;
                    break;
                case "Pile":
                    _currentDataSource = _data.Layout_Pile;
                    break;
                case "BeamPointLoad":
                    _currentDataSource = _data.Layout_BeamPointLoad;
                    break;
                case "BeamLineLoad":
                    _currentDataSource = _data.Layout_BeamLineLoad;
                    break;

                // Any unmatched name clears the source instead of keeping the previous list.
                default:
                    _currentDataSource = null;
                    break;
            }
        }

        /// <summary>
        /// Builds a new column list on each call from the runtime item type of the current source,
        /// found through the list's generic argument (List&lt;GridNode&gt; gives GridNode).
        /// Categories with a fixed order use it; the others fall back to every browsable public
        /// property.
        /// </summary>
        public List<GridColumn> GetGridColumns()
        {
            var columns = new List<GridColumn>();
            
            // A source with zero rows yields no columns even though its item type is known, so the
            // grid has no columns until a row exists and this method is called again.
            if (_currentDataSource == null || _currentDataSource.Count == 0)
            {
                return columns;
            }

            // リフレクションで型を取得
            Type itemType = _currentDataSource.GetType().GetGenericArguments()[0];

            // カタログ用などの固定カラム順序定義
            string[] fixedOrder = GetColumnOrder(_currentCategory);

            // Taken for the seven Catalog_ names GetColumnOrder knows and for "SecondaryBeam";
            // other catalogs such as Catalog_Material fall to the automatic branch below.
            if (fixedOrder != null && fixedOrder.Length > 0)
            {
                // ★ 配置梁層：仮想スパン列を挿入
                if (_currentCategory == "SecondaryBeam")
                {
                    // For this category the names in fixedOrder are never looked up; the columns
                    // come entirely from AddSecondaryBeamVirtualColumns.
                    AddSecondaryBeamVirtualColumns(columns);
                }
                else
                {
                    // Columns appear in array order, and a name the item type lacks is skipped
                    // silently, so one order array can list properties that only some classes
                    // have.
                    foreach (var colName in fixedOrder)
                    {
                        PropertyInfo prop = itemType.GetProperty(colName);
                        if (prop == null) continue;
                        AddGridColumn(columns, prop);
                    }
                }
                
                // Is_Void は常に巻末に表示
                if (!_currentCategory.StartsWith("Catalog_"))
                {
                    // Catalog_ categories never get the Is_Void column in this branch, but other
                    // fixed-order categories get it as the last column.
                    PropertyInfo isVoidProp = itemType.GetProperty("Is_Void");
                    if (isVoidProp != null)
                    {
                        // The getter uses "as bool?", so a property that is not a bool shows as an
                        // empty check state; the setter writes false when the cell is
                        // indeterminate (null).
                        columns.Add(new GridColumn { 
                            HeaderText = "Is_Void", 
                            DataCell = new CheckBoxCell { Binding = Binding.Delegate<object, bool?>(r => isVoidProp.GetValue(r) as bool?, (r, v) => isVoidProp.SetValue(r, v ?? false)) },
                            Editable = true,
                            Width = 80
                        });
                    }
                }
            }
            else
            {
                // 従来のリフレクション自動生成
                var properties = itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                // Columns follow the order in which reflection returns the public instance
                // properties.
                foreach (var prop in properties)
                {
                    // Browsable属性を持たない、あるいはBrowsable=trueのプロパティのみ表示
                    var browsable = prop.GetCustomAttribute<System.ComponentModel.BrowsableAttribute>();
                    // A property without BrowsableAttribute counts as visible; only
                    // Browsable(false) hides it. Properties carrying System.Text.Json's JsonIgnore
                    // are skipped next as well.
                    if (browsable != null && !browsable.Browsable) continue;
                    
                    // JsonIgnore属性がついているものはスキップ
                    if (prop.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() != null) continue;
                    
                    // Is_Voidは明示的に最後に表示
                    if (prop.Name == "Is_Void") continue;

                    // Every remaining property becomes an editable text column regardless of its
                    // type; the text is converted back by ConvertValue on edit.
                    AddGridColumn(columns, prop);
                }
                
                // Is_Void プロパティがあれば最後の方に追加
                var isVoidProp = properties.FirstOrDefault(p => p.Name == "Is_Void");
                // Appended after all other columns so the exclusion flag is always the rightmost
                // column; here the check also applies to Catalog_ categories.
                if (isVoidProp != null)
                {
                    columns.Add(new GridColumn { 
                        HeaderText = "Is_Void", 
                        DataCell = new CheckBoxCell { Binding = Binding.Delegate<object, bool?>(r => isVoidProp.GetValue(r) as bool?, (r, v) => isVoidProp.SetValue(r, v ?? false)) },
                        Editable = true,
                        Width = 80
                    });
                }
            }

            return columns;
        }

        /// <summary>
        /// Property names for Catalog_Column in display order; GetColumnOrder returns the array and
        /// GetGridColumns shows only the names the item type actually has.
        /// </summary>
        private static readonly string[] ColumnCatalogOrder = new string[] 
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "ShapeType_S", "Section_Profile_S_Start", "Material_S",
            "ShapeType_RC", "Section_Profile_RC_Start", "Material_RC",
            "Rebar_Main_X", "Rebar_Main_Y", "Rebar_Hoop",
            "ShapeType_W", "Section_Profile_W_Start", "Material_W",
            "Revit_Family", "Mark", "Notes",
            "A_S", "Ix_S", "Iy_S", "Zx_S", "Weight_Per_M", "Width_Thickness_Class"
        };

        /// <summary>
        /// Adds Start/Middle/End variants of each section and rebar field plus taper lengths, since
        /// this catalog describes members with three section positions.
        /// </summary>
        private static readonly string[] MainBeamCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "ShapeType_S", "Section_Profile_S_Start", "Section_Profile_S_Middle", "Section_Profile_S_End", "Material_S",
            "ShapeType_RC", "Section_Profile_RC_Start", "Section_Profile_RC_Middle", "Section_Profile_RC_End", "Material_RC",
            "Rebar_Main_Top_Start", "Rebar_Main_Top_Middle", "Rebar_Main_Top_End",
            "Rebar_Main_Bottom_Start", "Rebar_Main_Bottom_Middle", "Rebar_Main_Bottom_End",
            "Rebar_Stirrup_Start", "Rebar_Stirrup_Middle", "Rebar_Stirrup_End",
            "ShapeType_W", "Section_Profile_W_Start", "Section_Profile_W_Middle", "Section_Profile_W_End", "Material_W",
            "Taper_Length_Start", "Taper_Length_End",
            "Revit_Family", "Mark", "Notes",
            "A_S", "Ix_S", "Iy_S", "Zx_S", "Weight_Per_M", "Width_Thickness_Class"
        };

        /// <summary>
        /// Holds the same names in the same order as MainBeamCatalogOrder.
        /// </summary>
        private static readonly string[] SecondaryBeamCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "ShapeType_S", "Section_Profile_S_Start", "Section_Profile_S_Middle", "Section_Profile_S_End", "Material_S",
            "ShapeType_RC", "Section_Profile_RC_Start", "Section_Profile_RC_Middle", "Section_Profile_RC_End", "Material_RC",
            "Rebar_Main_Top_Start", "Rebar_Main_Top_Middle", "Rebar_Main_Top_End",
            "Rebar_Main_Bottom_Start", "Rebar_Main_Bottom_Middle", "Rebar_Main_Bottom_End",
            "Rebar_Stirrup_Start", "Rebar_Stirrup_Middle", "Rebar_Stirrup_End",
            "ShapeType_W", "Section_Profile_W_Start", "Section_Profile_W_Middle", "Section_Profile_W_End", "Material_W",
            "Taper_Length_Start", "Taper_Length_End",
            "Revit_Family", "Mark", "Notes",
            "A_S", "Ix_S", "Iy_S", "Zx_S", "Weight_Per_M", "Width_Thickness_Class"
        };

        /// <summary>
        /// Lists only RC section fields plus wall and opening rebars; no steel or the other
        /// shape-type names appear.
        /// </summary>
        private static readonly string[] WallCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "Section_Profile_RC_Start", "ShapeType_RC", "Material_RC",
            "Rebar_Vertical", "Rebar_Horizontal",
            "Rebar_Opening_Vertical", "Rebar_Opening_Horizontal", "Rebar_Opening_Diagonal",
            "Rebar_Tie", "Revit_Family", "Mark", "Notes"
        };

        /// <summary>
        /// Includes Load_ID alongside the four slab rebar directions; no steel fields.
        /// </summary>
        private static readonly string[] SlabCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "Section_Profile_RC_Start", "ShapeType_RC", "Material_RC",
            "Rebar_Top_Short", "Rebar_Top_Long", "Rebar_Bottom_Short", "Rebar_Bottom_Long", 
            "Load_ID", "Revit_Family", "Mark", "Notes"
        };

        /// <summary>
        /// Uses Start and End variants only, with no Middle position.
        /// </summary>
        private static readonly string[] BraceCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "ShapeType_S", "Section_Profile_S_Start", "Section_Profile_S_End", "Material_S",
            "ShapeType_RC", "Section_Profile_RC_Start", "Section_Profile_RC_End", "Material_RC",
            "Rebar_Main", "Rebar_Tie",
            "ShapeType_W", "Section_Profile_W_Start", "Section_Profile_W_End", "Material_W",
            "Revit_Family", "Mark", "Notes",
            "A_S", "Ix_S", "Iy_S", "Zx_S", "Weight_Per_M", "Width_Thickness_Class"
        };

        /// <summary>
        /// Holds the same names in the same order as ColumnCatalogOrder.
        /// </summary>
        private static readonly string[] PostCatalogOrder = new string[]
        {
            "Type_ID", "Member_Type", "Number_Of_Sections",
            "ShapeType_S", "Section_Profile_S_Start", "Material_S",
            "ShapeType_RC", "Section_Profile_RC_Start", "Material_RC",
            "Rebar_Main_X", "Rebar_Main_Y", "Rebar_Hoop",
            "ShapeType_W", "Section_Profile_W_Start", "Material_W",
            "Revit_Family", "Mark", "Notes",
            "A_S", "Ix_S", "Iy_S", "Zx_S", "Weight_Per_M", "Width_Thickness_Class"
        };

        // ★ 配置梁層固定列順序（層・エリアコード・方向 + スパン属性）
        private static readonly string[] SecondaryBeamLayoutOrder = new string[]
        {
            "Floor", "Area_Code", "Direction", "Division",
            "Type_ID", "Slab_Type_ID", "Offset_Start_Z", "Offset_End_Z", "Rotation", "Offset_Slab_Z"
        };

        /// <summary>
        /// Returns null for any category without a fixed order, which sends GetGridColumns to
        /// automatic property listing. For "SecondaryBeam" only the array's non-emptiness matters,
        /// since its names are never iterated.
        /// </summary>
        private string[] GetColumnOrder(string category)
        {
            switch (category)
            {
                case "Catalog_Column": return ColumnCatalogOrder;
                case "Catalog_MainBeam": return MainBeamCatalogOrder;
                case "Catalog_SecondaryBeam": return SecondaryBeamCatalogOrder;
                case "Catalog_Wall": return WallCatalogOrder;
                case "Catalog_Slab": return SlabCatalogOrder;
                case "Catalog_Brace": return BraceCatalogOrder;
                case "Catalog_Post": return PostCatalogOrder;
                case "SecondaryBeam": return SecondaryBeamLayoutOrder;
                default: return null;
            }
        }

        // ═══════════════════════════════════════
        //  配置梁層（SecondaryBeam）仮想列
        // ═══════════════════════════════════════

        private void AddSecondaryBeamVirtualColumns(List<GridColumn> columns)
        {
            // ① 層 (Floor) — 仮想列
            AddVirtualColumn(columns, "Floor", 120,
                r => GetSbStr(r, "Floor"),
                (r, v) => SetSbStr(r, "Floor", v));

            // ② エリアコード (Area_Code) — 仮想列
            AddVirtualColumn(columns, "Area_Code", 160,
                r => GetSbStr(r, "Area_Code"),
                (r, v) => SetSbStr(r, "Area_Code", v));

            // ③ 方向 (Direction) — 仮想列
            AddVirtualColumn(columns, "Direction", 80,
                r => GetSbStr(r, "Direction"),
                (r, v) => SetSbStr(r, "Direction", v));

            // ④ 分割数 (Division) — 仮想列
            AddVirtualColumn(columns, "Division", 70,
                r => GetSbInt(r, "Division").ToString(),
                (r, v) => { if (int.TryParse(v, out int n)) SetSbInt(r, "Division", n); });

            // ⑤ 梁タイプ (Type_ID) — スパンから抽出
            AddVirtualColumn(columns, "Type_ID", 150,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Type_ID,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Type_ID", v));

            // ⑥ スラブタイプ (Slab_Type_ID) — スパンから抽出
            AddVirtualColumn(columns, "Slab_Type_ID", 150,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Slab_Type_ID,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Slab_Type_ID", v));

            // ⑦ 始端オフセット (Offset_Start_Z) — スパンから抽出
            AddVirtualColumn(columns, "Offset_Start_Z", 110,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Offset_Start_Z,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Offset_Start_Z", v));

            // ⑧ 終端オフセット (Offset_End_Z) — スパンから抽出
            AddVirtualColumn(columns, "Offset_End_Z", 110,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Offset_End_Z,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Offset_End_Z", v));

            // ⑨ 回転 (Rotation) — スパンから抽出
            AddVirtualColumn(columns, "Rotation", 110,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Rotation,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Rotation", v));

            // ⑩ スラブオフセット (Offset_Slab_Z) — スパンから抽出
            AddVirtualColumn(columns, "Offset_Slab_Z", 110,
                r => SpanSegmentSerializer.Serialize(AsSb(r).Spans).Offset_Slab_Z,
                (r, v) => UpdateSbSpanColumn(AsSb(r), "Offset_Slab_Z", v));

            // ⑪ 除外 (Is_Void) — 実プロパティ
            columns.Add(new GridColumn
            {
                HeaderText = "Is_Void",
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<object, bool?>(
                        r => AsSb(r).Is_Void,
                        (r, v) => AsSb(r).Is_Void = v ?? false)
                },
                Editable = true,
                Width = 80
            });
        }

        // === 配置梁層ヘルパー ===

        private static LayoutSecondaryBeam AsSb(object r) => (LayoutSecondaryBeam)r;

        /// <summary>
        /// Reads a property by name through reflection and shows it as text; a missing property or
        /// a null value gives "" instead of throwing. Feeds the Floor, Area_Code and Direction
        /// columns.
        /// </summary>
        private static string GetSbStr(object r, string propName) =>
            r.GetType().GetProperty(propName)?.GetValue(r)?.ToString() ?? "";

        /// <summary>
        /// A missing property makes this a no-op; if the property is not a string, SetValue throws
        /// and the AddVirtualColumn wrapper swallows it.
        /// </summary>
        private static void SetSbStr(object r, string propName, string v) =>
            r.GetType().GetProperty(propName)?.SetValue(r, v);

        /// <summary>
        /// The cast unboxes the value to int?, so a null or missing property reads as 0; a boxed
        /// non-int value throws InvalidCastException, which the column getter turns into "".
        /// </summary>
        private static int GetSbInt(object r, string propName) =>
            (int?)r.GetType().GetProperty(propName)?.GetValue(r) ?? 0;

        /// <summary>
        /// Reached only after int.TryParse succeeds in the Division setter, so non-numeric text
        /// leaves Division unchanged. Setting Division does not touch Spans; the new count is used
        /// at the next span-column edit.
        /// </summary>
        private static void SetSbInt(object r, string propName, int v) =>
            r.GetType().GetProperty(propName)?.SetValue(r, v);

        /// <summary>
        /// スパンヘルパーを使って特定の列値を更新
        /// </summary>
        private static void UpdateSbSpanColumn(LayoutSecondaryBeam sb, string columnName, string newValue)
        {
            // 現在のスパン情報から主要値を取得
            var cols = SpanSegmentSerializer.Serialize(sb.Spans);
            // Only these six names change a value; any other name still leads to a rebuild with
            // unchanged values.
            switch (columnName)
            {
                case "Type_ID": cols.Type_ID = newValue; break;
                case "Slab_Type_ID": cols.Slab_Type_ID = newValue; break;
                case "Offset_Start_Z": cols.Offset_Start_Z = newValue; break;
                case "Offset_End_Z": cols.Offset_End_Z = newValue; break;
                case "Offset_Slab_Z": cols.Offset_Slab_Z = newValue; break;
                case "Rotation": cols.Rotation = newValue; break;
            }
            // A Division of zero or less is treated as 1 so the rebuild gets at least one
            // division: Division 0 gives 1, Division 3 gives 3.
            int div = sb.Division > 0 ? sb.Division : 1;
            // Spans is replaced by a new value built only from the division count and the six
            // column strings, so any span detail that Serialize does not put into those strings is
            // not passed on to the rebuilt value.
            sb.Spans = SpanSegmentSerializer.Deserialize(div, cols.Type_ID, cols.Slab_Type_ID,
                cols.Offset_Start_Z, cols.Offset_End_Z, cols.Offset_Slab_Z, cols.Rotation, "");
        }

        /// <summary>
        /// 仮想（非実プロパティ）列を追加する汎用ヘルパー
        /// </summary>
        private static void AddVirtualColumn(List<GridColumn> columns, string header, int width,
            Func<object, string> getter, Action<object, string> setter)
        {
            // Each virtual column is an editable text cell whose getter turns any exception into
            // "" and whose setter discards exceptions, so a row of the wrong type (AsSb cast
            // failure) shows blank and ignores edits instead of crashing the grid. A null edit
            // value reaches the setter as "".
            columns.Add(new GridColumn
            {
                HeaderText = header,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<object, string>(
                        r => { try { return getter(r); } catch { return ""; } },
                        (r, v) => { try { setter(r, v ?? ""); } catch { } })
                },
                Editable = true,
                Width = width
            });
        }

        /// <summary>
        /// Builds one editable text column for a real property, 100 wide, with the property name as
        /// header. The getter shows ToString() or "" for null; the setter converts the text through
        /// ConvertValue.
        /// </summary>
        private void AddGridColumn(List<GridColumn> columns, PropertyInfo prop)
        {
            // ★ クロージャの変数キャプチャ問題を回避
            var currentProp = prop;
            // Header and target type are read once here and captured by the binding delegates
            // below.
            string header = prop.Name;
            Type propType = prop.PropertyType;
            columns.Add(new GridColumn
            {
                HeaderText = header,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<object, string>(
                        r => currentProp.GetValue(r)?.ToString() ?? "",
                        (r, v) => {
                            // Any failure (read-only property, type ChangeType cannot handle) is
                            // swallowed, so the edit is simply dropped.
                            try
                            {
                                // Text that does not parse becomes a default rather than being
                                // rejected: for an int property "12" gives 12 but "abc" gives 0;
                                // double parsing follows the current culture.
                                object convertedVal = ConvertValue(v, propType);
                                currentProp.SetValue(r, convertedVal);
                            }
                            catch (Exception) { }
                        }
                    )
                },
                Editable = true,
                Width = 100
            });
        }

        /// <summary>
        /// Edit path by row index and property name, separate from the grid bindings; a null source
        /// or an index outside 0..Count-1 makes it a no-op.
        /// </summary>
        public void UpdateCellValue(int row, string propertyName, object value)
        {
            if (_currentDataSource == null || row < 0 || row >= _currentDataSource.Count) return;
            var item = _currentDataSource[row];

            // ★ SecondaryBeam の仮想スパン列（Type_ID, Offset_Start_Z 等）は専用処理
            if (_currentCategory == "SecondaryBeam" && item is LayoutSecondaryBeam sb)
            {
                // A null value becomes "" so the span rebuild always receives a string.
                string strVal = value?.ToString() ?? "";
                // These six names are served by span values, so they take the span rebuild; Floor,
                // Division, Is_Void and other names fall through to plain reflection.
                if (propertyName == "Type_ID" || propertyName == "Slab_Type_ID" ||
                    propertyName == "Offset_Start_Z" || propertyName == "Offset_End_Z" ||
                    propertyName == "Offset_Slab_Z" || propertyName == "Rotation")
                {
                    UpdateSbSpanColumn(sb, propertyName, strVal);
                    return;
                }
            }

            // Name lookup is exact and case-sensitive; an unknown or read-only property ignores
            // the edit.
            var prop = item.GetType().GetProperty(propertyName);
            if (prop != null && prop.CanWrite)
            {
                try
                {
                    // Non-string values pass through too: an int 3 for a double property goes
                    // through Convert.ChangeType and becomes 3.0; a failing conversion is
                    // swallowed by the catch.
                    object convertedVal = ConvertValue(value, prop.PropertyType);
                    prop.SetValue(item, convertedVal);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Appends one new item to the end of the current list; does nothing when no list is
        /// resolved.
        /// </summary>
        public void AddRow()
        {
            if (_currentDataSource == null) return;
            // The item type comes from the list's generic argument, as in GetGridColumns.
            Type itemType = _currentDataSource.GetType().GetGenericArguments()[0];
            // Needs a public parameterless constructor; otherwise Activator throws and, with no
            // catch here, the exception reaches the caller.
            object newItem = Activator.CreateInstance(itemType);
            // Defaults are filled before insertion so the grid never shows a half-initialized row.
            SetDefaultValues(newItem);
            // For Global this reaches only the wrapper list, not _data.Global.
            _currentDataSource.Add(newItem);
        }

        public void DeleteRow(int row)
        {
            // Indices outside 0..Count-1 and a null source are ignored rather than throwing.
            if (_currentDataSource == null || row < 0 || row >= _currentDataSource.Count) return;
            _currentDataSource.RemoveAt(row);
        }

        /// <summary>
        /// Seeds a new row with category-specific starting values. Names the type lacks are skipped
        /// by SetPropertyValue, but values are not converted, so each value's type must match the
        /// property exactly (0.0 needs a double property) or SetValue throws out of AddRow.
        /// Categories without a case keep their constructor defaults.
        /// </summary>
        private void SetDefaultValues(object item)
        {
            var type = item.GetType();
            switch (_currentCategory)
            {
                // New grid lines start on the X axis with label "X1" and zero span.
                case "Grids":
                    SetPropertyValue(item, "Axis", "X");
                    SetPropertyValue(item, "Label", "X1");
                    SetPropertyValue(item, "Span", 0.0);
                    break;
                case "Grid_Nodes":
                    SetPropertyValue(item, "X_Label", "X1");
                    SetPropertyValue(item, "Y_Label", "Y1");
                    SetPropertyValue(item, "Offset_X", 0.0);
                    SetPropertyValue(item, "Offset_Y", 0.0);
                    break;
                case "Levels":
                    SetPropertyValue(item, "Name", "1");
                    SetPropertyValue(item, "Label", "1FL");
                    SetPropertyValue(item, "Distance", 0.0);
                    break;
                case "Catalog_Column":
                    SetPropertyValue(item, "Type_ID", "C1");
                    SetPropertyValue(item, "Member_Type", "RC");
                    SetPropertyValue(item, "ShapeType", "Rect");
                    SetPropertyValue(item, "Section_Profile", "600x600");
                    SetPropertyValue(item, "Material1", "Fc24");
                    SetPropertyValue(item, "Material2", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Catalog_Beam":
                    SetPropertyValue(item, "Type_ID", "G1");
                    SetPropertyValue(item, "Member_Type", "RC");
                    SetPropertyValue(item, "ShapeType", "Rect");
                    SetPropertyValue(item, "Section_Profile", "600x900");
                    SetPropertyValue(item, "Material1", "Fc30");
                    SetPropertyValue(item, "Material2", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Catalog_Wall":
                    SetPropertyValue(item, "Type_ID", "W1");
                    SetPropertyValue(item, "Member_Type", "RC");
                    SetPropertyValue(item, "Thickness", 200.0);
                    SetPropertyValue(item, "Material1", "Fc24");
                    SetPropertyValue(item, "Material2", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Catalog_Slab":
                    // Number_Of_Sections is written as the string "1" here, so this only applies
                    // if the property is a string.
                    SetPropertyValue(item, "Type_ID", "S20");
                    SetPropertyValue(item, "Member_Type", "RC");
                    SetPropertyValue(item, "Number_Of_Sections", "1");
                    SetPropertyValue(item, "Section_Profile_RC_Start", "200");
                    SetPropertyValue(item, "ShapeType_RC", "Rect");
                    SetPropertyValue(item, "Material_RC", "Fc24");
                    SetPropertyValue(item, "Rebar_Top_Short", "");
                    SetPropertyValue(item, "Rebar_Top_Long", "");
                    SetPropertyValue(item, "Rebar_Bottom_Short", "D13@200");
                    SetPropertyValue(item, "Rebar_Bottom_Long", "D13@200");
                    SetPropertyValue(item, "Load_ID", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Catalog_Brace":
                    SetPropertyValue(item, "Type_ID", "BR1");
                    SetPropertyValue(item, "Member_Type", "S");
                    SetPropertyValue(item, "Number_Of_Sections", "1");
                    SetPropertyValue(item, "Section_Profile_S_Start", "Box-200x200x9");
                    SetPropertyValue(item, "Section_Profile_S_End", "");
                    SetPropertyValue(item, "Section_Profile_RC_Start", "");
                    SetPropertyValue(item, "Section_Profile_RC_End", "");
                    SetPropertyValue(item, "Section_Profile_W_Start", "");
                    SetPropertyValue(item, "Section_Profile_W_End", "");
                    SetPropertyValue(item, "ShapeType_S", "Box");
                    SetPropertyValue(item, "ShapeType_RC", "");
                    SetPropertyValue(item, "ShapeType_W", "");
                    SetPropertyValue(item, "Material_S", "SS400");
                    SetPropertyValue(item, "Material_RC", "");
                    SetPropertyValue(item, "Material_W", "");
                    SetPropertyValue(item, "Rebar_Main", "");
                    SetPropertyValue(item, "Rebar_Tie", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Catalog_Post":
                    SetPropertyValue(item, "Type_ID", "P1");
                    SetPropertyValue(item, "Member_Type", "S");
                    SetPropertyValue(item, "Number_Of_Sections", "1");
                    SetPropertyValue(item, "Section_Profile_S_Start", "Box-150x150x6");
                    SetPropertyValue(item, "Section_Profile_RC_Start", "");
                    SetPropertyValue(item, "Section_Profile_W_Start", "");
                    SetPropertyValue(item, "ShapeType_S", "Box");
                    SetPropertyValue(item, "ShapeType_RC", "");
                    SetPropertyValue(item, "ShapeType_W", "");
                    SetPropertyValue(item, "Material_S", "SS400");
                    SetPropertyValue(item, "Material_RC", "");
                    SetPropertyValue(item, "Material_W", "");
                    SetPropertyValue(item, "Rebar_Main_X", "");
                    SetPropertyValue(item, "Rebar_Main_Y", "");
                    SetPropertyValue(item, "Rebar_Hoop", "");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                case "Load_Setting":
                    SetPropertyValue(item, "Load_ID", "LD1");
                    SetPropertyValue(item, "Room_Name", "Office");
                    SetPropertyValue(item, "DL", 100.0);
                    SetPropertyValue(item, "LL_Floor", 1800.0);
                    SetPropertyValue(item, "LL_Frame", 800.0);
                    SetPropertyValue(item, "LL_Seismic", 600.0);
                    SetPropertyValue(item, "Notes", "");
                    break;
                case "Catalog":
                    SetPropertyValue(item, "Type_ID", "C1");
                    SetPropertyValue(item, "Category", "Column");
                    SetPropertyValue(item, "Shape_Type", "Rect");
                    SetPropertyValue(item, "Width", 500.0);
                    SetPropertyValue(item, "Depth", 500.0);
                    SetPropertyValue(item, "Material", "Concrete");
                    SetPropertyValue(item, "Revit_Family", "");
                    break;
                // Division and the first Deserialize argument are both 1, matching
                // UpdateSbSpanColumn, which passes Division as that argument.
                case "SecondaryBeam":
                    SetPropertyValue(item, "Floor", "1F");
                    SetPropertyValue(item, "Area_Code", "X1Y1-X2Y2");
                    SetPropertyValue(item, "Direction", "X");
                    // Written as an int, which GetSbInt's int? cast expects.
                    SetPropertyValue(item, "Division", 1);
                    SetPropertyValue(item, "Spans", SpanSegmentSerializer.Deserialize(1, "B1", "S20", "0", "0", "0", "", ""));
                    SetPropertyValue(item, "Rotation", 0.0);
                    SetPropertyValue(item, "Is_Void", false);
                    break;
                // Layout categories share the Floor, Type_ID and Is_Void defaults and differ only
                // in the default Type_ID and the extra Brace and Post fields.
                case "Column":
                case "MainBeam":
                case "Wall":
                case "Slab":
                case "CantileverBeam":
                case "CantileverSlab":
                case "Brace":
                case "Post":
                    SetPropertyValue(item, "Floor", "1F");
                    // "C1" also serves as the fallback; the chain below replaces it per category,
                    // e.g. "MainBeam" and "CantileverBeam" both get "G1".
                    string typeIdDef = "C1";
                    if (_currentCategory == "Column") typeIdDef = "C1";
                    else if (_currentCategory == "MainBeam") typeIdDef = "G1";
                    else if (_currentCategory == "Wall") typeIdDef = "W1";
                    else if (_currentCategory == "Slab") typeIdDef = "S1";
                    else if (_currentCategory == "CantileverBeam") typeIdDef = "G1";
                    else if (_currentCategory == "CantileverSlab") typeIdDef = "S1";
                    else if (_currentCategory == "Brace") typeIdDef = "BR1";
                    else if (_currentCategory == "Post") typeIdDef = "P1";
                    SetPropertyValue(item, "Type_ID", typeIdDef);
                    
                    // Braces need both ends placed, so each end gets a grid reference and zero
                    // offsets on all three axes.
                    if (_currentCategory == "Brace")
                    {
                        SetPropertyValue(item, "Start_Grid", "X1-Y1");
                        SetPropertyValue(item, "End_Grid", "X2-Y1");
                        SetPropertyValue(item, "Type", "Single");
                        SetPropertyValue(item, "Offset_Start_X", 0.0);
                        SetPropertyValue(item, "Offset_Start_Y", 0.0);
                        SetPropertyValue(item, "Offset_Start_Z", 0.0);
                        SetPropertyValue(item, "Offset_End_X", 0.0);
                        SetPropertyValue(item, "Offset_End_Y", 0.0);
                        SetPropertyValue(item, "Offset_End_Z", 0.0);
                    }
                    // Posts are positioned by offsets and rotation rather than by grid ends, all
                    // starting at zero.
                    if (_currentCategory == "Post")
                    {
                        SetPropertyValue(item, "Position_X", 0.0);
                        SetPropertyValue(item, "Position_Y", 0.0);
                        SetPropertyValue(item, "Rotation", 0.0);
                        SetPropertyValue(item, "Offset_Base", 0.0);
                        SetPropertyValue(item, "Offset_Top", 0.0);
                    }
                    // New layout rows start included, not excluded.
                    SetPropertyValue(item, "Is_Void", false);
                    break;
            }
        }

        /// <summary>
        /// Writes a value by property name, skipping names the type lacks and read-only properties;
        /// a type mismatch makes SetValue throw, with no catch here.
        /// </summary>
        private void SetPropertyValue(object item, string propertyName, object value)
        {
            var prop = item.GetType().GetProperty(propertyName);
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(item, value);
            }
        }

        /// <summary>
        /// Converts a cell value to a property type in this order: null, already assignable, string
        /// parsing for int, double and bool, then Convert.ChangeType. Only those exact three
        /// targets are parsed from text; a string aimed at any other type comes back unchanged, and
        /// a later SetValue then throws unless that type accepts strings.
        /// </summary>
        private static object ConvertValue(object value, Type targetType)
        {
            // Null becomes the type's default for value types (0, 0.0, false) so SetValue never
            // receives null for them.
            if (value == null) return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            
            // すでに正しい型ならそのまま返す
            if (targetType.IsAssignableFrom(value.GetType())) return value;
            
            // 文字列からの変換
            if (value is string strValue)
            {
                if (targetType == typeof(int))
                {
                    // A failed parse gives 0: "12.5" fails int parsing and stores 0.
                    return int.TryParse(strValue, out int result) ? result : 0;
                }
                if (targetType == typeof(double))
                {
                    return double.TryParse(strValue, out double result) ? result : 0.0;
                }
                if (targetType == typeof(bool))
                {
                    // Only "true" or "false" in any letter case parse; anything else, such as
                    // "yes", gives false.
                    return bool.TryParse(strValue, out bool result) ? result : false;
                }
                return strValue;
            }
            
            // Reached only for non-string values that are not already assignable; ChangeType
            // throws when there is no conversion, and both callers swallow that.
            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// A fixed list of category names in display order; a new list is built on each call, so
        /// callers may modify it freely.
        /// </summary>
        public static List<string> GetAvailableCategories()
        {
            return new List<string>
            {
                "Global", "Building_Metadata", "Grids", "Grid_Nodes", "Levels",
                "Catalog_Column", "Catalog_MainBeam", "Catalog_SecondaryBeam", "Catalog_Wall", "Catalog_Slab", "Catalog_Brace", "Catalog_Post",
                "Catalog_Material", "Catalog_IsolatedFoundation", "Catalog_MatFoundation", "Catalog_Pile", "Catalog_Connection", "Catalog_WallLoad", "Catalog_PointLoad", "Catalog_LineLoad",
                "Load_Setting", "Load_Setting_JPN", "Load_Setting_INT", "SnowLoad_Setting", "LoadCombination_Setting",
                "Column", "MainBeam", "SecondaryBeam", "Wall", "Slab", "CantileverBeam", "CantileverSlab", "Brace", "Post",
                "TertiaryBeam", "WallOpening", "SlabOpening", "IsolatedFoundation", "MatFoundation", "Pile", "BeamPointLoad", "BeamLineLoad"
            };
        }

        /// <summary>
        /// カテゴリーリストから Catalog_ 系のみを抽出
        /// </summary>
        public static List<string> GetCatalogCategories()
        {
            // The names come from MB_CategoryMapper.GetAllCatalogCategories, not from filtering
            // GetAvailableCategories, copied into a new list.
            return MB_CategoryMapper.GetAllCatalogCategories().ToList();
        }

        /// <summary>
        /// カテゴリーリストから Catalog_ 系を除外（実体層のみ）
        /// </summary>
        public static List<string> GetLayoutCategories()
        {
            // The names come from MB_CategoryMapper.GetAllLayoutCategories, copied into a new
            // list.
            return MB_CategoryMapper.GetAllLayoutCategories().ToList();
        }

        /// <summary>
        /// 現在のカテゴリーに応じた利用可能なType_ID一覧を取得
        /// </summary>
        public List<string> GetAvailableTypeIds()
        {
            // Collects Type_ID choices for a layout category from its matching catalog. Nulls and
            // blank IDs are skipped, duplicates removed and the rest sorted; any other category
            // returns an empty list.
            var typeIds = new List<string>();

            try
            {
                // Non-layout categories hit the default and return before the de-duplication step.
                switch (_currentCategory)
                {
                    case "Column":
                    case "MainBeam":
                    case "SecondaryBeam":
                    case "Wall":
                    case "Slab":
                    case "CantileverBeam":
                    case "CantileverSlab":
                    case "Brace":
                    case "Post":
                        // Catalogから該当するType_IDを取得
                        if (_data?.Catalog_Column != null && _currentCategory == "Column")
                        {
                            typeIds = _data.Catalog_Column
                                .Where(c => !string.IsNullOrWhiteSpace(c?.Type_ID))
                                .Select(c => c.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_MainBeam != null && _currentCategory == "MainBeam")
                        {
                            typeIds = _data.Catalog_MainBeam
                                .Where(b => !string.IsNullOrWhiteSpace(b?.Type_ID))
                                .Select(b => b.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_SecondaryBeam != null && _currentCategory == "SecondaryBeam")
                        {
                            typeIds = _data.Catalog_SecondaryBeam
                                .Where(b => !string.IsNullOrWhiteSpace(b?.Type_ID))
                                .Select(b => b.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_Wall != null && _currentCategory == "Wall")
                        {
                            typeIds = _data.Catalog_Wall
                                .Where(w => !string.IsNullOrWhiteSpace(w?.Type_ID))
                                .Select(w => w.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_Slab != null && _currentCategory == "Slab")
                        {
                            typeIds = _data.Catalog_Slab
                                .Where(s => !string.IsNullOrWhiteSpace(s?.Type_ID))
                                .Select(s => s.Type_ID)
                                .ToList();
                        }
                        else if (_currentCategory == "CantileverBeam")
                        {
                            // Cantilever beams draw from both beam catalogs; the two ranges are
                            // added in sequence and Distinct later removes an ID present in both.
                            if (_data?.Catalog_MainBeam != null)
                            {
                                typeIds.AddRange(_data.Catalog_MainBeam
                                    .Where(b => !string.IsNullOrWhiteSpace(b?.Type_ID))
                                    .Select(b => b.Type_ID));
                            }
                            if (_data?.Catalog_SecondaryBeam != null)
                            {
                                typeIds.AddRange(_data.Catalog_SecondaryBeam
                                    .Where(b => !string.IsNullOrWhiteSpace(b?.Type_ID))
                                    .Select(b => b.Type_ID));
                            }
                        }
                        else if (_data?.Catalog_Slab != null && _currentCategory == "CantileverSlab")
                        {
                            // Cantilever slabs reuse the slab catalog's IDs.
                            typeIds = _data.Catalog_Slab
                                .Where(s => !string.IsNullOrWhiteSpace(s?.Type_ID))
                                .Select(s => s.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_Brace != null && _currentCategory == "Brace")
                        {
                            typeIds = _data.Catalog_Brace
                                .Where(b => !string.IsNullOrWhiteSpace(b?.Type_ID))
                                .Select(b => b.Type_ID)
                                .ToList();
                        }
                        else if (_data?.Catalog_Post != null && _currentCategory == "Post")
                        {
                            typeIds = _data.Catalog_Post
                                .Where(p => !string.IsNullOrWhiteSpace(p?.Type_ID))
                                .Select(p => p.Type_ID)
                                .ToList();
                        }
                        break;

                    default:
                        // Returns the still-empty list directly, skipping Distinct and the sort.
                        return typeIds;
                }

                // 重複排除してソート
                return typeIds.Distinct()
                             .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                             .ToList();
            }
            catch (Exception)
            {
                // エラーが発生した場合は空のリストを返す
                return new List<string>();
            }
        }

        /// <summary>
        /// 配置梁用の床板参照専用ドロップダウンリスト取得
        /// </summary>
        public List<string> GetAvailableSlabTypeIds()
        {
            // Returns slab catalog Type_IDs only while the category is "SecondaryBeam"; any other
            // category gives an empty list.
            var typeIds = new List<string>();
            try
            {
                if (_currentCategory == "SecondaryBeam")
                {
                    if (_data?.Catalog_Slab != null)
                    {
                        typeIds = _data.Catalog_Slab
                            .Where(s => !string.IsNullOrWhiteSpace(s?.Type_ID))
                            .Select(s => s.Type_ID)
                            .ToList();
                    }
                }
                // Distinct uses the default case-sensitive comparison while the sort ignores case,
                // so "S1", "s1" and "S1" become "S1" and "s1", ordered together.
                return typeIds.Distinct()
                             .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                             .ToList();
            }
            catch (Exception)
            {
                // Any exception while reading the catalog yields an empty list instead of
                // propagating.
                return new List<string>();
            }
        }
    }
}
