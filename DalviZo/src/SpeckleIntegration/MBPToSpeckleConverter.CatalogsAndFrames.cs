/*
 * Builds the Speckle form of a building's catalog definitions and load settings, and holds small
 * vector helpers for corner and offset points. AddCatalogsSubtree makes a "Catalogs" collection
 * and calls AddCatalogKindSubcollection for each of sixteen catalog lists. Each of those calls
 * turns every non-null entry into a DataObject through CreateCatalogObjectWrapper, whose
 * properties are the entry's JSON fields, converted recursively by JTokenToSpeckleValue, plus kind
 * and id keys. ConvertCatalogs and ConvertLoadSettings instead pack whole lists into one JSON
 * string under a single key. Successes and serialization warnings go to the shared _reporter.
 */
using DalviZo.Data;
using DalviZo.SpeckleIntegration.CustomTypes;
using Newtonsoft.Json.Linq;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;

#nullable disable
namespace DalviZo.SpeckleIntegration;

/// <summary>
/// <para>Callacks iwth Speckle.</para>
/// <para>SpeckleCollectionWrapper:Speckle Specializal Type</para>
/// <para>SpeckleGeometryWrapper:base geometry, display value is different.</para>
/// <para>SpeckleRoomWrapper:cell, cell + loading</para>
/// </summary>
public partial class MBPToSpeckleConverter
{
    /// <summary>
    /// Catalogs subcollection builder. ユーザーが追加したカタログ定義をSpeckleに保存することでGH側でも編集できるようにする。Catalogsフォルダ配下に各カタログの種類ごとにサブフォルダを作ってDataObjectとして格納する。DataObjectのpropertiesJSONにそのカタログのすべてのフィールドを入れる。リストアは逆の手順で同じIDのカタログを再構築する。
    /// </summary>
    /// <param name="root"></param>
    /// <param name="data"></param>
    /// <param name="rootPath"></param>
    private void AddCatalogsSubtree(
        SpeckleCollectionWrapper root,
        BuildingData data,
        List<string> rootPath)
    {
        // The path is copied so that appending "Catalogs" leaves the caller's rootPath untouched;
        // each kind copies this list again before adding its own name.
        var catalogsPath = new List<string>(rootPath) { "Catalogs" };

        // A new random applicationId is made on every call, so the Catalogs collection gets a
        // different id on each conversion; the wrapper copies the same value.
        var catalogsCollection = new Collection
        {
            name          = "Catalogs",
            applicationId = Guid.NewGuid().ToString(),
        };
        // Elements starts empty, is filled by the kind calls below, and is checked before the
        // wrapper is attached.
        var catalogsWrapper = new SpeckleCollectionWrapper
        {
            Base          = catalogsCollection,
            Name          = "Catalogs",
            Path          = catalogsPath,
            ApplicationId = catalogsCollection.applicationId,
            Color         = null,
            Material      = null,
            Elements      = new List<ISpeckleCollectionObject>(),
        };

        // 各カタログ種類ごと
        AddCatalogKindSubcollection(catalogsWrapper, "Column", catalogsPath, data.Catalog_Column, c => c?.Type_ID);
        // These calls run in a fixed order, which becomes the order of the kind subcollections; a
        // kind whose list is null or empty adds nothing.
        AddCatalogKindSubcollection(catalogsWrapper, "MainBeam", catalogsPath, data.Catalog_MainBeam, c => c?.Type_ID);
        AddCatalogKindSubcollection(
            catalogsWrapper,
            "SecondaryBeam",
            catalogsPath,
            data.Catalog_SecondaryBeam,
            c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Brace", catalogsPath, data.Catalog_Brace, c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Post", catalogsPath, data.Catalog_Post, c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Wall", catalogsPath, data.Catalog_Wall, c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Slab", catalogsPath, data.Catalog_Slab, c => c?.Type_ID);
        // Material entries are keyed by Material_ID rather than Type_ID; the getter tolerates
        // null, and a null id becomes "" downstream.
        AddCatalogKindSubcollection(catalogsWrapper, "Material", catalogsPath, data.Catalog_Material, c => c?.Material_ID);
        AddCatalogKindSubcollection(
            catalogsWrapper,
            "IsolatedFoundation",
            catalogsPath,
            data.Catalog_IsolatedFoundation,
            c => c?.Type_ID);
        AddCatalogKindSubcollection(
            catalogsWrapper,
            "StripFoundation",
            catalogsPath,
            data.Catalog_StripFoundation,
            c => c?.Type_ID);
        AddCatalogKindSubcollection(
            catalogsWrapper,
            "MatFoundation",
            catalogsPath,
            data.Catalog_MatFoundation,
            c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Pile", catalogsPath, data.Catalog_Pile, c => c?.Type_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "Connection", catalogsPath, data.Catalog_Connection,
            c => c?.Type_ID);
        // The three load catalogs are keyed by Load_ID.
        AddCatalogKindSubcollection(catalogsWrapper, "WallLoad", catalogsPath, data.Catalog_WallLoad, c => c?.Load_ID);
        AddCatalogKindSubcollection(
            catalogsWrapper,
            "PointLoad",
            catalogsPath,
            data.Catalog_PointLoad,
            c => c?.Load_ID);
        AddCatalogKindSubcollection(catalogsWrapper, "LineLoad", catalogsPath, data.Catalog_LineLoad, c => c?.Load_ID);

        // The Catalogs node is attached only if at least one kind produced a subcollection, so a
        // building with no catalogs adds no empty node to root.
        if (catalogsWrapper.Elements.Count > 0)
        {
            root.Elements.Add(catalogsWrapper);
        }
    }

    /// <summary>
    /// 指定カタログタイプの各インスタンスを個別DataObjectとして格納するサブコレクションを追加。
    /// </summary>
    private void AddCatalogKindSubcollection<T>(
        SpeckleCollectionWrapper parent,
        string kind,
        List<string> parentPath,
        List<T> catalogList,
        System.Func<T, string> idGetter) where T : class
    {
        // A null or empty list returns at once, with no collection and no success record.
        if (catalogList == null || catalogList.Count == 0)
        {
            return; // 空の場合は何も追加しない
        }

        // For example, rootPath ["A"] gives parentPath ["A","Catalogs"] and kindPath
        // ["A","Catalogs","Column"]; every data object in this kind shares the same kindPath list
        // instance.
        var kindPath = new List<string>(parentPath) { kind };
        var dataObjects = new List<SpeckleDataObjectWrapper>();

        foreach (var item in catalogList)
        {
            if (item == null)
            {
                continue;
            }

            // A null id becomes "", giving the name "Column / " and the applicationId
            // "Catalog_Column_". Entries with the same id in one list get the same applicationId,
            // because nothing here removes duplicates.
            var id = idGetter(item) ?? "";
            var obj = CreateCatalogObjectWrapper(item, kind, id, kindPath);
            // Null means serialization failed; the warning is already recorded and the entry is
            // skipped.
            if (obj != null)
            {
                dataObjects.Add(obj);
            }
        }

        // If every entry was null or failed to serialize, the kind gets no subcollection and no
        // success record.
        if (dataObjects.Count == 0)
        {
            return;
        }

        var kindCollection = new Collection
        {
            name          = kind,
            applicationId = Guid.NewGuid().ToString(),
        };
        var kindWrapper = new SpeckleCollectionWrapper
        {
            Base = kindCollection,
            Name = kind,
            Path = kindPath,
            ApplicationId = kindCollection.applicationId,
            Color    = null,
            Material = null,
            Elements = dataObjects.Cast<ISpeckleCollectionObject>().ToList(),
        };
        parent.Elements.Add(kindWrapper);
        // Success is recorded once per kind, not once per entry.
        _reporter.RecordSuccess("Catalog_" + kind);
    }

    /// <summary>
    /// 1件のカタログをSpeckleDataObjectにシリアライズ、JObjectからdictionaryに変換。
    /// </summary>
    private SpeckleDataObjectWrapper? CreateCatalogObjectWrapper(
        object catalogObj,
        string kind,
        string typeId,
        List<string> path)
    {
        JObject jo;
        try
        {
            // JObject.FromObject throws if the entry cannot be serialized or does not serialize to
            // a JSON object; the exception becomes a warning and the entry is dropped.
            jo = JObject.FromObject(catalogObj);
        }
        catch (System.Exception ex)
        {
            _reporter.AddWarning($"Catalog {kind}/{typeId} serialize failed: {ex.Message}");
            return null;
        }

        // Keys are the serialized JSON property names, so any Newtonsoft attributes on the catalog
        // type decide the names.
        var dict = new Dictionary<string, object?>();
        foreach (var prop in jo.Properties())
        {
            dict[prop.Name] = JTokenToSpeckleValue(prop.Value);
        }

        // 復元用のメタキー
        dict["mbp_catalog_kind"] = kind;
        // The meta keys are written after the fields, so they overwrite any field that has the
        // same name.
        dict["mbp_catalog_id"] = typeId;

        // Unlike the collections' random GUIDs, this applicationId comes from kind and id and
        // stays stable across conversions; displayValue is empty because entries carry no
        // geometry.
        var dataObject = new DataObject
        {
            name = $"{kind} / {typeId}", displayValue = new List<Base>(), properties = dict,
            applicationId = $"Catalog_{kind}_{typeId}",
        };
        return new SpeckleDataObjectWrapper
        {
            Base = dataObject,
            DataObject = dataObject,
            Geometries = new List<SpeckleGeometryWrapper>(),
            Path = path,
        };
    }

    /// <summary>
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    // ヘルパー: JToken → Speckleで扱える型へざっくり変換
    private static object? JTokenToSpeckleValue(JToken? token)
    {
        // A missing token maps to null, the same as a JSON null.
        if (token == null)
        {
            return null;
        }

        // Integers become long and floats become double. Objects become Dictionary<string,
        // object?> and arrays become List<object?>, both built recursively; any other token type
        // falls back to its string form. Example: {"a":[1,2.5]} becomes a dictionary whose "a"
        // holds [1L, 2.5].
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

    /// <summary>
    /// 荷重条件を一括ラップするWrapperに包む。
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private MBPLoadSettings ConvertLoadSettings(BuildingData data)
    {
        // The wrapper is used as a dynamic container; only one string key is set on it.
        var wrapper = new MBPLoadSettings();

        // 配列を一体のJSONにシリアライズ
        var rawObject = new
        {
            load_settings_jpn = data.Load_Settings_JPN,
            load_settings_int = data.Load_Settings_INT,
            snow_load_settings = data.Snow_Load_Settings,
            load_combinations = data.Load_Combinations,
        };
        // The four lists are serialized together as one object keyed load_settings_jpn,
        // load_settings_int, snow_load_settings and load_combinations; a null list becomes JSON
        // null.
        string rawJson = Newtonsoft.Json.JsonConvert.SerializeObject(rawObject); // C# JSON 出力
        wrapper["mbp_load_raw_json"] = rawJson;

        return wrapper;
    }

    /// <summary>
    /// カタログを1つのJSONに纏めSpeckle Base Dictionaryに格納する。Rootのdataarrays直下にBaseとしてCatalogsキーで入る。
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private Base ConvertCatalogs(BuildingData data)
    {
        // 各カタログ配列を1つのオブジェクトにまとめてJSON化
        var payload = new
        {
            columns = data.Catalog_Column,
            main_beams = data.Catalog_MainBeam,
            secondary_beams = data.Catalog_SecondaryBeam,
            braces = data.Catalog_Brace,
            posts = data.Catalog_Post,
            walls = data.Catalog_Wall,
            slabs = data.Catalog_Slab,
            materials = data.Catalog_Material,
            iso_foundations = data.Catalog_IsolatedFoundation,
            strip_foundations = data.Catalog_StripFoundation,
            mat_foundations = data.Catalog_MatFoundation,
            piles = data.Catalog_Pile,
            connections = data.Catalog_Connection,
            wall_loads = data.Catalog_WallLoad,
            point_loads = data.Catalog_PointLoad,
            line_loads = data.Catalog_LineLoad,
        };
        // Formatting.None gives compact JSON whose keys are the anonymous property names, e.g.
        // {"columns":[...],"main_beams":...}; null lists serialize as null.
        string catalogsJson =
            Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None); // C# JSON 出力

        var catalogsBase = new Base();
        // The JSON is stored as a dynamic member on a plain Base, so a reader must parse the
        // string back.
        catalogsBase["mbp_catalogs_json"] = catalogsJson;
        return catalogsBase;
    }

    /// <summary>
    /// Speckle.Objects.Geometry.Pointにはvalueプロパティがあるが、C#のコンパイル時にはアクセスできない。Dynamicでもアクセスできない。`point.GetMember("value")`はアクセスできる。「C#だけ public field が見えない」制限への回避。
    /// </summary>
    private static readonly System.Reflection.PropertyInfo _pointValueProp =
        typeof(Speckle.Objects.Geometry.Point).GetProperty("value");

    /// <summary>
    /// ConvertForSpeckle API
    /// Speckleに送信
    /// </summary>
    public class ConversionResult
    {
        /// <summary>
        /// Root starts as null!, so callers must assign it; Properties has no initializer and stays
        /// null until set.
        /// </summary>
        public SpeckleRootCollectionWrapper Root { get; set; } = null!;
        public Dictionary<string, object> Properties { get; set; }
    }

    // ヘルパー: 階と通り番号からキーを作る
    internal static string FloorGridKey(string floor, string gi)
    {
        // Example: FloorGridKey("2F","X1") returns "2F|X1".
        return floor + "|" + gi;
    }

    // ヘルパー: 断面の半幅・半奥行で角点を返す
    private static (double X, double Y, double Z) SectionCorner(
        double cx, double cy, double cz,
        int sy_, int sz_,
        ref BeamSectionFrame frame)
    {
        // The corner is the center plus sy_·hw times (yx,yy,yz) plus sz_·hd times (zx,zy,zz).
        // Example: center at the origin, sy_=1, sz_=-1, hw=0.1, hd=0.2, y vector (1,0,0) and z
        // vector (0,0,1) give (0.1,0,-0.2).
        var x = cx + sy_ * frame.hw * frame.yx + sz_ * frame.hd * frame.zx;
        var y = cy + sy_ * frame.hw * frame.yy + sz_ * frame.hd * frame.zy;
        var z = cz + sy_ * frame.hw * frame.yz + sz_ * frame.hd * frame.zz;
        return (x, y, z);
    }

    // 追加ヘルパー: 任意の半幅・半奥行で角点を返す (空間梁専用)
    // 梁軸単位ベクトルは記録済みのものを再利用
    private static (double X, double Y, double Z) SectionCornerWithHalfSize(
        double cx, double cy, double cz,
        double hw, double hd,
        int sy_, int sz_,
        ref BeamAxisFrame frame)
    {
        // The formula is the same as SectionCorner, but the half sizes are passed in and the frame
        // holds only the two vectors, so one frame can serve several section sizes.
        var x = cx + sy_ * hw * frame.yx + sz_ * hd * frame.zx;
        var y = cy + sy_ * hw * frame.yy + sz_ * hd * frame.zy;
        var z = cz + sy_ * hw * frame.yz + sz_ * hd * frame.zz;
        return (x, y, z);
    }

    // ヘルパー: 水平面内の直線壁の端点を法線方向に平行移動する
    private static (double X, double Y, double Z) OffsetAlongNormal(
        double s_or_e_x, double s_or_e_y,
        double nOff,
        double z,
        ref WallNormalFrame frame)
    {
        // Only x and y move and z is passed through unchanged. Example: nx=0, ny=1, nOff=0.15
        // moves (2,3) to (2,3.15).
        var x = s_or_e_x + frame.nx * nOff;
        var y = s_or_e_y + frame.ny * nOff;
        return (x, y, z);
    }

    /// <summary>
    /// The frame is passed by ref to the helpers; hw scales the vector (yx,yy,yz) and hd scales
    /// (zx,zy,zz).
    /// </summary>
    private struct BeamSectionFrame
    {
        public double hw;
        public double yx;
        public double hd;
        public double zx;
        public double yy;
        public double zy;
        public double yz;
        public double zz;
    }

    /// <summary>
    /// This holds the same two vectors as BeamSectionFrame but no sizes, which
    /// SectionCornerWithHalfSize takes as arguments.
    /// </summary>
    private struct BeamAxisFrame
    {
        public double yx;
        public double zx;
        public double yy;
        public double zy;
        public double yz;
        public double zz;
    }

    /// <summary>
    /// Only horizontal components are kept, matching OffsetAlongNormal, which never changes z.
    /// </summary>
    private struct WallNormalFrame
    {
        public double nx;
        public double ny;
    }
}
