/*
 * Turns beam point loads and beam line loads into Speckle data objects that display as
 * downward-arrow meshes, and exports the catalog type definitions both as a collection subtree and
 * as JSON strings. Each load builder finds its parent beam's plan endpoints from the start and end
 * grids and its top Z from the floor. It places arrow points along the beam direction, asks the
 * arrow-mesh helper for display geometry, and records each success or skip in the shared reporter.
 * Catalog export runs from AddCatalogsSubtree through AddCatalogKindSubcollection and
 * CreateCatalogObjectWrapper to the recursive JTokenToSpeckleValue, building
 * /Catalogs/<Kind>/<TypeId> paths. ConvertLoadSettings and ConvertCatalogs pack settings or
 * catalogs into a single JSON string property.
 */
using Grasshopper.Kernel.Types;
using DalviZo.Data;
using DalviZo.SpeckleIntegration.CustomTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;
using Speckle.Sdk.Models.GraphTraversal;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// MBP 工程数据 → Speckle 对象转换器。
    /// </summary>
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Looked up once by reflection when the type initializes; it is null if Point has no
        /// public instance property named exactly "value", so any reader of this field has to allow
        /// for null.
        /// </summary>
        private static readonly PropertyInfo _pointValueProp = typeof(Speckle.Objects.Geometry.Point).GetProperty("value");

        // ========================================
        // 梁点荷载 + 梁线荷载
        // ========================================
        // 梁点荷载 — 单个向下箭头(沿梁上一个点)
        // 梁线荷载 — 多个向下箭头沿梁(范围 + step 1500mm间距)
        // ========================================

        private List<SpeckleDataObjectWrapper> BuildBeamPointLoadWrappers(BuildingData data, List<string> rootPath)
        {
            // An absent load list or an excluded mode yields an empty list rather than null, so
            // callers can concatenate results without null checks.
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_BeamPointLoad == null)
                return wrappers;

            // 分析模式与物理模式下不导出荷载
            if (_mode == SpeckleExportMode.Analytical || _mode == SpeckleExportMode.Physical)
                return wrappers;

            // Copies rootPath so that appending "BeamPointLoads" does not change the caller's
            // list; every wrapper built in this call shares this one path instance.
            var memberPath = new List<string>(rootPath) { "BeamPointLoads" };
            foreach (var ld in data.Layout_BeamPointLoad)
            {
                if (ld is null) continue;
                // Both the beam's plan endpoints and the floor's beam-top elevation must resolve;
                // if either fails, the load is skipped and the reporter gets the floor and grid
                // pair.
                var beamXY = ResolveLoadParentBeamXY(ld.Start_Grid, ld.End_Grid);
                var topZ = _grid.ResolveBeamTopZ(ld.Floor);
                if (!beamXY.HasValue || !topZ.HasValue)
                {
                    _reporter.RecordSkip("BeamPointLoads", $"resolve failed: {ld.Floor} {ld.Start_Grid}→{ld.End_Grid}");
                    continue;
                }

                double dx = beamXY.Value.X2 - beamXY.Value.X1;
                double dy = beamXY.Value.Y2 - beamXY.Value.Y1;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // A beam whose endpoints coincide has no direction to measure Position along, so
                // it is dropped here without a reporter entry.
                if (length < 1e-6) continue;
                // Position is a distance from the (X1, Y1) end along the unit direction. For
                // example, beam (0,0)→(6000,0) with Position 2000 gives (2000, 0). Position is not
                // clamped, so a value above the beam length puts the arrow beyond the far end.
                double nx = dx / length, ny = dy / length;
                double px = beamXY.Value.X1 + nx * ld.Position;
                double py = beamXY.Value.Y1 + ny * ld.Position;
                // The arrow tip sits at the beam-top elevation of the load's floor, not at the
                // beam's own Z.
                double pz = topZ.Value;

                // 单个向下箭头
                var geomWrapper = CreateDownwardArrowsMeshGeometryWrapper(
                    new List<(double, double, double)> { (px, py, pz) },
                    LOAD_COLOR_POINT, memberPath);
                // If the helper returns no mesh, the load is dropped without a reporter entry.
                if (geomWrapper == null) continue;

                // applicationId falls back to a fresh GUID when Instance_ID is null or empty, so
                // such loads get a different ID on every export. The name keeps an empty
                // Instance_ID as is, because ?? only replaces null.
                var obj = new DataObject
                {
                    name = ld.Instance_ID ?? "BeamPointLoad",
                    displayValue = new List<Base> { geomWrapper.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "BeamPointLoad",
                        ["mbp_floor"] = ld.Floor ?? "",
                        ["mbp_parent_member_type"] = ld.Parent_Member_Type ?? "MainBeam",
                        ["mbp_start_grid"] = ld.Start_Grid ?? "",
                        ["mbp_end_grid"] = ld.End_Grid ?? "",
                        ["mbp_parent_span_index"] = ld.Parent_Span_Index ?? 0,
                        ["mbp_load_id"] = ld.Load_ID ?? "",
                        ["mbp_position"] = ld.Position,
                        ["mbp_notes"] = ld.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(ld.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(ld.Instance_ID) ? ld.Instance_ID : Guid.NewGuid().ToString()
                };
                // Base and DataObject point to the same DataObject instance, and the mesh wrapper
                // is also this object's displayValue.
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = obj,
                    DataObject = obj,
                    Geometries = new List<SpeckleGeometryWrapper> { geomWrapper },
                    Path = memberPath
                };
                wrappers.Add(wrapper);
                // Counted once per exported load, so the success count equals the number of
                // wrappers returned.
                _reporter.RecordSuccess("BeamPointLoads");
            }
            return wrappers;
        }

        private List<SpeckleDataObjectWrapper> BuildBeamLineLoadWrappers(BuildingData data, List<string> rootPath)
        {
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_BeamLineLoad == null)
                return wrappers;

            // 分析模式与物理模式下不导出荷载
            if (_mode == SpeckleExportMode.Analytical || _mode == SpeckleExportMode.Physical)
                return wrappers;

            var memberPath = new List<string>(rootPath) { "BeamLineLoads" };
            // Largest spacing between neighbouring arrows along a line load, in the same length
            // units as the beam coordinates.
            const double stepMm = 1500.0;
            foreach (var ld in data.Layout_BeamLineLoad)
            {
                if (ld is null) continue;
                var beamXY = ResolveLoadParentBeamXY(ld.Start_Grid, ld.End_Grid);
                var topZ = _grid.ResolveBeamTopZ(ld.Floor);
                if (!beamXY.HasValue || !topZ.HasValue)
                {
                    _reporter.RecordSkip("BeamLineLoads", $"resolve failed: {ld.Floor} {ld.Start_Grid}→{ld.End_Grid}");
                    continue;
                }

                double dx = beamXY.Value.X2 - beamXY.Value.X1;
                double dy = beamXY.Value.Y2 - beamXY.Value.Y1;
                double beamLen = Math.Sqrt(dx * dx + dy * dy);
                if (beamLen < 1e-6) continue;
                double nx = dx / beamLen, ny = dy / beamLen;
                // Negative starts are moved up to the beam start. A Range_End of zero or less
                // means "to the beam end", and larger values are capped at the beam length. For
                // example, a 6000 beam with range -200..0 becomes 0..6000, and 1000..9000 becomes
                // 1000..6000.
                double rStart = Math.Max(0.0, ld.Range_Start);
                double rEnd = (ld.Range_End > 0) ? Math.Min(beamLen, ld.Range_End) : beamLen;
                // An empty or inverted range after clamping, such as 5000..3000, is reported and
                // skipped.
                if (rEnd <= rStart + 1e-6)
                {
                    _reporter.RecordSkip("BeamLineLoads", $"invalid range: {ld.Range_Start}..{ld.Range_End} (beam len={beamLen})");
                    continue;
                }

                double segLen = rEnd - rStart;
                // Uses ceil(segLen/1500)+1 arrows with a minimum of two, so the gaps never exceed
                // 1500. For example, segLen 5000 gives ceil(3.33)+1 = 5 arrows 1250 apart, and
                // segLen 100 gives 2 arrows, one at each end.
                int arrowCount = Math.Max(2, (int)Math.Ceiling(segLen / stepMm) + 1);

                var arrowCenters = new List<(double x, double y, double z)>(arrowCount);
                for (int i = 0; i < arrowCount; i++)
                {
                    // frac goes from 0 to 1 in equal steps, so the first and last arrows fall
                    // exactly on rStart and rEnd.
                    double frac = arrowCount == 1 ? 0.0 : (double)i / (double)(arrowCount - 1);
                    double s = rStart + frac * segLen;
                    double ax = beamXY.Value.X1 + nx * s;
                    double ay = beamXY.Value.Y1 + ny * s;
                    arrowCenters.Add((ax, ay, topZ.Value));
                }

                var geomWrapper = CreateDownwardArrowsMeshGeometryWrapper(
                    arrowCenters, LOAD_COLOR_LINE, memberPath);
                if (geomWrapper == null) continue;

                // Same layout as the point-load object, but it stores the unclamped Range_Start
                // and Range_End as given, not the clamped rStart and rEnd used for the arrows.
                var obj = new DataObject
                {
                    name = ld.Instance_ID ?? "BeamLineLoad",
                    displayValue = new List<Base> { geomWrapper.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "BeamLineLoad",
                        ["mbp_floor"] = ld.Floor ?? "",
                        ["mbp_parent_member_type"] = ld.Parent_Member_Type ?? "MainBeam",
                        ["mbp_start_grid"] = ld.Start_Grid ?? "",
                        ["mbp_end_grid"] = ld.End_Grid ?? "",
                        ["mbp_parent_span_index"] = ld.Parent_Span_Index ?? 0,
                        ["mbp_load_id"] = ld.Load_ID ?? "",
                        ["mbp_range_start"] = ld.Range_Start,
                        ["mbp_range_end"] = ld.Range_End,
                        ["mbp_notes"] = ld.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(ld.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(ld.Instance_ID) ? ld.Instance_ID : Guid.NewGuid().ToString()
                };
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = obj,
                    DataObject = obj,
                    Geometries = new List<SpeckleGeometryWrapper> { geomWrapper },
                    Path = memberPath
                };
                wrappers.Add(wrapper);
                _reporter.RecordSuccess("BeamLineLoads");
            }
            return wrappers;
        }

        // ========================================
        // Catalog 构件类型定义层级子树
        // ========================================
        // 路径：/Catalogs/<Kind>/<TypeId>
        // Kind 列表：Column / MainBeam / SecondaryBeam / Brace / Post / Wall / Slab / Material /
        //            IsolatedFoundation / StripFoundation / MatFoundation / Pile /
        //            Connection / WallLoad / PointLoad / LineLoad
        // 每个 type_id 一个 DataObject，properties 为 catalog 字段 + 元数据
        // mbp_catalog_kind（类型种类）+ mbp_catalog_id（类型 ID）。
        // ========================================

        /// <summary>
        /// 把 <see cref="BuildingData"/> 上的 16 种 Catalog_* 列表按种类导出为 Catalogs 子 collection，
        /// 有内容时挂到 root 下。
        /// </summary>
        private void AddCatalogsSubtree(SpeckleCollectionWrapper root, BuildingData data, List<string> rootPath)
        {
            // Copies rootPath so that appending "Catalogs" leaves the caller's list unchanged.
            var subPath = new List<string>(rootPath) { "Catalogs" };
            // The collection gets a new GUID on every export, unlike the catalog entries below,
            // whose IDs are built from kind and type ID.
            var catalogsCollection = new Collection
            {
                name = "Catalogs",
                applicationId = Guid.NewGuid().ToString()
            };
            var catalogsWrapper = new SpeckleCollectionWrapper
            {
                Base = catalogsCollection,
                Name = "Catalogs",
                Path = subPath,
                ApplicationId = catalogsCollection.applicationId,
                Color = null,
                Material = null,
                Elements = new List<ISpeckleCollectionObject>()
            };

            // Each call adds a kind subcollection only if that list has at least one entry that
            // serializes. Material entries are keyed by Material_ID and the three load kinds by
            // Load_ID, while the rest use Type_ID.
            AddCatalogKindSubcollection(catalogsWrapper, "Column",                subPath, data.Catalog_Column,                c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "MainBeam",              subPath, data.Catalog_MainBeam,              c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "SecondaryBeam",         subPath, data.Catalog_SecondaryBeam,         c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Brace",                 subPath, data.Catalog_Brace,                 c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Post",                  subPath, data.Catalog_Post,                  c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Wall",                  subPath, data.Catalog_Wall,                  c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Slab",                  subPath, data.Catalog_Slab,                  c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Material",              subPath, data.Catalog_Material,              c => c?.Material_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "IsolatedFoundation",    subPath, data.Catalog_IsolatedFoundation,    c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "StripFoundation",       subPath, data.Catalog_StripFoundation,       c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "MatFoundation",         subPath, data.Catalog_MatFoundation,         c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Pile",                  subPath, data.Catalog_Pile,                  c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "Connection",            subPath, data.Catalog_Connection,            c => c?.Type_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "WallLoad",              subPath, data.Catalog_WallLoad,              c => c?.Load_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "PointLoad",             subPath, data.Catalog_PointLoad,             c => c?.Load_ID);
            AddCatalogKindSubcollection(catalogsWrapper, "LineLoad",              subPath, data.Catalog_LineLoad,              c => c?.Load_ID);

            // Catalogs is attached only when at least one kind produced a subcollection, so empty
            // catalogs leave no node under root.
            if (catalogsWrapper.Elements.Count > 0)
                root.Elements.Add(catalogsWrapper);
        }

        /// <summary>
        /// 把单个 catalog 列表导出为 Kind 子 collection 并挂到 parent。
        /// Kind 类型 + type_id 作为 DataObject.properties 中的 mbp_catalog_kind + mbp_catalog_id 元数据。
        /// </summary>
        private void AddCatalogKindSubcollection<T>(
            SpeckleCollectionWrapper parent,
            string kind,
            List<string> parentPath,
            List<T> catalogList,
            Func<T, string> idGetter) where T : class
        {
            // A null or empty list adds nothing and records no reporter entry.
            if (catalogList == null || catalogList.Count == 0) return;

            var kindPath = new List<string>(parentPath) { kind };
            var wrappers = new List<SpeckleDataObjectWrapper>();
            foreach (var c in catalogList)
            {
                if (c is null) continue;
                // A null ID becomes "", so such entries get applicationId "Catalog_<Kind>_".
                // Entries that share an ID also share an applicationId.
                var typeId = idGetter(c) ?? "";
                var wrapper = CreateCatalogObjectWrapper(c, kind, typeId, kindPath);
                // A null wrapper means serialization failed, and CreateCatalogObjectWrapper has
                // already logged a warning for it.
                if (wrapper != null) wrappers.Add(wrapper);
            }
            // If every entry was null or failed to serialize, no subcollection is created for this
            // kind.
            if (wrappers.Count == 0) return;

            var kindCollection = new Collection
            {
                name = kind,
                applicationId = Guid.NewGuid().ToString()
            };
            var kindWrapper = new SpeckleCollectionWrapper
            {
                Base = kindCollection,
                Name = kind,
                Path = kindPath,
                ApplicationId = kindCollection.applicationId,
                Color = null,
                Material = null,
                Elements = wrappers.Cast<ISpeckleCollectionObject>().ToList()
            };
            parent.Elements.Add(kindWrapper);
            // Success is recorded once per kind under "Catalog_<Kind>", not once per entry.
            _reporter.RecordSuccess("Catalog_" + kind);
        }

        /// <summary>
        /// 把单个 catalog 条目经 JObject.FromObject 序列化为 DataObject.properties 键值对，
        /// 附加元数据 mbp_catalog_kind + mbp_catalog_id。序列化失败时记录警告并返回 null。
        /// </summary>
        private SpeckleDataObjectWrapper? CreateCatalogObjectWrapper(object catalogObj, string kind, string typeId, List<string> path)
        {
            JObject jo;
            try
            {
                // Any exception from serialization, including the catalog object not turning into
                // a JSON object, is reported as a warning, and the entry is dropped.
                jo = JObject.FromObject(catalogObj);
            }
            catch (Exception ex)
            {
                _reporter.AddWarning($"Catalog {kind}/{typeId} serialize failed: {ex.Message}");
                return null;
            }

            var properties = new Dictionary<string, object?>();
            // Each top-level JSON property becomes a key, with nested objects and arrays turned
            // into dictionaries and lists by JTokenToSpeckleValue.
            foreach (var kvp in jo.Properties())
                properties[kvp.Name] = JTokenToSpeckleValue(kvp.Value);

            // Written after the catalog fields, so these two metadata keys replace any catalog
            // fields of the same name.
            properties["mbp_catalog_kind"] = kind;
            properties["mbp_catalog_id"] = typeId;

            // 可读 ID（Catalog_{Kind}_{TypeId}）作为 applicationId
            var appId = "Catalog_" + kind + "_" + typeId;

            var obj = new DataObject
            {
                name = kind + " / " + typeId,
                displayValue = new List<Base>(),
                properties = properties,
                applicationId = appId
            };

            return new SpeckleDataObjectWrapper
            {
                Base = obj,
                DataObject = obj,
                Geometries = new List<SpeckleGeometryWrapper>(),
                Path = path
            };
        }

        // ヘルパー: JToken → Speckleで扱える型へざっくり変換
        private static object? JTokenToSpeckleValue(JToken? token)
        {
            if (token == null)
            {
                return null;
            }

            // Integers become long, floats become double, and objects and arrays become Dictionary
            // and List values, converted recursively. Other token kinds, such as dates or GUIDs,
            // become their ToString text. For example, {"a":[1,2.5]} becomes {"a": [1L, 2.5]}.
            return token.Type switch
            {
                JTokenType.None  => null,
                JTokenType.Null  => null,
                JTokenType.Undefined  => null,
                JTokenType.String  => token.ToObject<string>(),
                JTokenType.Integer  => token.ToObject<long>(),
                JTokenType.Float  => token.ToObject<double>(),
                JTokenType.Boolean  => token.ToObject<bool>(),
                JTokenType.Object  => ((JObject)token).Properties()
                    .ToDictionary(p => p.Name, p => JTokenToSpeckleValue(p.Value)),
                JTokenType.Array  => ((JArray)token).Select(JTokenToSpeckleValue).ToList(),
                _                 => token.ToString(),
            };
        }

        // ========================================
        // 荷载设置 + Catalog 序列化为 JSON 字符串
        // ========================================

        /// <summary>
        /// 将荷载设置（日本/INT/积雪/荷载组合）序列化为单一 JSON 字符串，
        /// 存入 MBPLoadSettings 的 mbp_load_raw_json。
        /// </summary>
        private MBPLoadSettings ConvertLoadSettings(BuildingData data)
        {
            var loadSettings = new MBPLoadSettings();
            // The anonymous type's property names become the top-level JSON keys, so these four
            // names are the keys that readers of mbp_load_raw_json see.
            var raw = JsonConvert.SerializeObject(new
            {
                Load_Settings_JPN = data.Load_Settings_JPN,
                Load_Settings_INT = data.Load_Settings_INT,
                Snow_Load_Settings = data.Snow_Load_Settings,
                Load_Combinations = data.Load_Combinations,
            });
            // Stored as a dynamic property through the indexer, so the settings travel as one
            // opaque string rather than as typed Speckle fields.
            loadSettings["mbp_load_raw_json"] = raw;
            return loadSettings;
        }

        /// <summary>
        /// 将 BuildingData 上 16 种 Catalog_* 字段一次性序列化为 JSON 字符串，
        /// 存入新建 Base 的 mbp_catalogs_json。
        /// </summary>
        private Base ConvertCatalogs(BuildingData data)
        {
            // Formatting.None writes compact single-line JSON. The sixteen property names become
            // the top-level keys of mbp_catalogs_json.
            var raw = JsonConvert.SerializeObject(new
            {
                Catalog_Column = data.Catalog_Column,
                Catalog_MainBeam = data.Catalog_MainBeam,
                Catalog_SecondaryBeam = data.Catalog_SecondaryBeam,
                Catalog_Brace = data.Catalog_Brace,
                Catalog_Post = data.Catalog_Post,
                Catalog_Wall = data.Catalog_Wall,
                Catalog_Slab = data.Catalog_Slab,
                Catalog_Material = data.Catalog_Material,
                Catalog_IsolatedFoundation = data.Catalog_IsolatedFoundation,
                Catalog_StripFoundation = data.Catalog_StripFoundation,
                Catalog_MatFoundation = data.Catalog_MatFoundation,
                Catalog_Pile = data.Catalog_Pile,
                Catalog_Connection = data.Catalog_Connection,
                Catalog_WallLoad = data.Catalog_WallLoad,
                Catalog_PointLoad = data.Catalog_PointLoad,
                Catalog_LineLoad = data.Catalog_LineLoad,
            }, Formatting.None);
            // A plain Base used only to carry the one dynamic string property.
            var base_ = new Base();
            base_["mbp_catalogs_json"] = raw;
            return base_;
        }

        /// <summary>
        /// Holds a root collection wrapper and a property dictionary; both can be null.
        /// </summary>
        public class ConversionResult
        {
            public SpeckleRootCollectionWrapper? Root { get; set; }
            public Dictionary<string, object?>? Properties { get; set; }
        }
    }
}
