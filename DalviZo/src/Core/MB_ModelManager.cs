/*
 * Mirrors a list of placed structural members into the active Rhino document as tagged objects,
 * and separately rebuilds grid geometry. SyncMembers builds a layer path for each member from the
 * parent layer, floor and category, and looks up an existing object by its UUID and source user
 * strings. It replaces that object when its stored fingerprint differs, or adds a new one when
 * none is found, then deletes objects of the same source whose UUID is not in the list. SyncGrids
 * deletes every grid-tagged object and adds the new geometry. The class holds no state of its own:
 * ownership and change detection live entirely in each object's user strings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using DalviZo.Data;

namespace DalviZo.Core
{
    // =====================================================================
    // MB_ModelManager.cs
    // 3Dモデル(Rhinoオブジェクト)のUUIDトラッキング・差分更新エンジン
    // =====================================================================
    
    public class MB_ModelManager
    {
        // 部材情報クラス (Rhinoの UserString へ保存するデータの型)
        public class PlacedMember
        {
            /// <summary>
            /// Key that links a member to its Rhino object; a member with a null or empty UUID is
            /// skipped by SyncMembers and never joins the live set.
            /// </summary>
            public string UUID { get; set; }
            public string Category { get; set; } // "Column", "MainBeam", "1FSlab"等
            public string Floor { get; set; }
            public string TypeID { get; set; }   // "RC_COL_C-400" 等
            /// <summary>
            /// A member with a UUID but null geometry is still in the live set, so its existing
            /// object is neither updated nor deleted.
            /// </summary>
            public GeometryBase Geometry { get; set; }
            
            // Fingerprint 比較用のハッシュ値 (剛性、寸法、材料配置等)
            public string Hash { get; set; }
            /// <summary>
            /// These entries are written after the MB_ keys, so a metadata key equal to one of
            /// those keys overwrites it.
            /// </summary>
            public Dictionary<string, string> Metadata { get; set; }
            
            public PlacedMember()
            {
                // Starting with an empty dictionary lets CreateMember and UpdateMember loop over
                // Metadata without a null check.
                Metadata = new Dictionary<string, string>();
            }
        }

        // Rhino UserString Keys
        private const string GUID_KEY = "MB_UUID";
        /// <summary>
        /// The value stored under this key is Fingerprint(member), not the raw Hash property.
        /// </summary>
        private const string HASH_KEY = "MB_Hash";
        private const string CATEGORY_KEY = "MB_Category";
        /// <summary>
        /// Holds the parent layer name (or SOURCE_GRIDS), which scopes every find and delete to one
        /// model.
        /// </summary>
        private const string SOURCE_KEY = "MB_Source"; // 作成元の判定用

        // Layer Constants
        public const string LAYER_3D_ROOT = "MBP_3D";
        /// <summary>
        /// Used directly as a top-level layer path by SyncGrids, so grids sit outside any 3D model
        /// tree.
        /// </summary>
        public const string LAYER_GRIDS = "MBP_Grids";
        public const string LAYER_2D_ROOT = "MBP_2D_Plan";

        // MB3D 非破壊的同期エンジン
        private const string SOURCE_GRIDS = "MBP_Grids";

        // 部材群を3Dの実体モデルとして差分同期します
        // Each model is its parent layer (S01 "MBP_3D", S02 "MB_Str_AnalysisModel"): its objects carry that name as
        // MB_Source, and a sync finds, replaces and deletes only those, so two models of one building stand side by side.
        public static void SyncMembers(List<PlacedMember> members, BuildingData? data = null, string parentLayerName = LAYER_3D_ROOT)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) throw new System.InvalidOperationException("No active Rhino document. Please open or create a Rhino document before syncing.");
            
            // 旧レイヤーの確認 (クリアはしない)
            WarnLegacyLayer(doc);

            // 今回の部材の最新UUIDリスト
            var currentUUIDs = new HashSet<string>(members.Where(m => !string.IsNullOrEmpty(m.UUID)).Select(m => m.UUID));

            int created = 0;
            int updated = 0;

            // The live set was built from UUIDs alone, before this loop, so members that fail or
            // are skipped here still protect their old objects from DeleteOldMembers.
            foreach (var m in members)
            {
                if (string.IsNullOrEmpty(m.UUID) || m.Geometry == null) continue;

                // An exception for one member only drops that member; the loop and the final
                // deletion still run.
                try
                {
                    // Example: Floor "2F", Category "Column" and parent "MBP_3D" give
                    // "MBP_3D::2F::Column"; an empty floor gives "MBP_3D::Unknown::Column".
                    string floor = string.IsNullOrEmpty(m.Floor) ? "Unknown" : m.Floor;
                    string catName = GetLayerCategoryName(m.Category);
                    string layerPath = $"{parentLayerName}::{floor}::{catName}";
                    
                    // The category colour is applied only if the leaf layer is created here;
                    // existing layers keep their colours.
                    int layerIndex = GetOrCreateLayerPath(doc, layerPath, m.Category, data);

                    // Each lookup scans every object in the document, so the cost grows with
                    // members times document objects.
                    var existingObj = FindObjectByUUID(doc, m.UUID, parentLayerName);

                    if (existingObj != null)
                    {
                        // 既存オブジェクトの場合：Hashを見て変更があるか確認
                        if (UpdateMember(doc, existingObj, m, layerIndex, parentLayerName)) updated++;
                    }
                    else
                    {
                        // 新規オブジェクトの場合
                        if (CreateMember(doc, m, layerIndex, parentLayerName)) created++;
                    }
                }
                catch (Exception)
                {
                    // 個別オブジェクトのエラーは全体を止めない
                }
            }

            // 生存リストにないオブジェクト（このモデルの管轄のみ）を削除
            DeleteOldMembers(doc, currentUUIDs, parentLayerName);

            // Redraws once, after both the updates and the deletions.
            doc.Views.Redraw();
        }

        // 通芯(Grids)を2Dプランとして同期します
        public static void SyncGrids(List<GeometryBase> geometries)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) throw new System.InvalidOperationException("No active Rhino document.");

            // 通芯は毎回全削除して再生成（差分更新の複雑さを回避し、安全性を優先）
            DeleteGridObjects(doc);

            // The "Grids" category gives the layer dark grey when it is first created.
            int layerIndex = GetOrCreateLayerPath(doc, LAYER_GRIDS, "Grids", null);

            foreach (var geom in geometries)
            {
                // Null geometries are skipped silently.
                if (geom == null) continue;

                var attr = new ObjectAttributes();
                attr.LayerIndex = layerIndex;
                // Grid objects carry only the source tag and no UUID, which is exactly what
                // DeleteGridObjects matches on the next run.
                attr.SetUserString(SOURCE_KEY, SOURCE_GRIDS);

                doc.Objects.Add(geom, attr);
            }

            doc.Views.Redraw();
        }

        // ---------------------------------------------------------
        // Private Internal Methods
        // ---------------------------------------------------------

        private static RhinoObject? FindObjectByUUID(RhinoDoc doc, string uuid, string source)
        {
            // 全オブジェクトを走査してUUIDで探す
            foreach (var obj in doc.Objects)
            {
                // This matches on MB_UUID within the model's MB_Source. The first object found
                // wins, so if the UUID is duplicated, only that one is updated.
                if (obj.Attributes.GetUserString(GUID_KEY) == uuid && obj.Attributes.GetUserString(SOURCE_KEY) == source)
                {
                    // UUID一致なら所有とみなす
                    return obj;
                }
            }
            // A null result makes SyncMembers create a new object instead.
            return null;
        }

        private static bool CreateMember(RhinoDoc doc, PlacedMember member, int layerIndex, string source)
        {
            try
            {
                var attr = new ObjectAttributes();
                attr.LayerIndex = layerIndex;
                // Example: "Column", "2F", "RC_COL_C-400" gives "Column_2F_RC_COL_C-400"; a null
                // part leaves an empty segment between underscores.
                attr.Name = $"{member.Category}_{member.Floor}_{member.TypeID}";
                attr.SetUserString(GUID_KEY, member.UUID);
                attr.SetUserString(HASH_KEY, Fingerprint(member));
                attr.SetUserString(CATEGORY_KEY, member.Category);
                attr.SetUserString(SOURCE_KEY, source);

                foreach (var kvp in member.Metadata)
                {
                    attr.SetUserString(kvp.Key, kvp.Value);
                }

                var guid = doc.Objects.Add(member.Geometry, attr);
                // Success is judged only by a non-empty id from Add; any exception yields false.
                return guid != Guid.Empty;
            }
            catch
            {
                return false;
            }
        }

        private static bool UpdateMember(RhinoDoc doc, RhinoObject existingObj, PlacedMember member, int layerIndex, string source)
        {
            try
            {
                string existingHash = existingObj.Attributes.GetUserString(HASH_KEY);

                // Hashが一致していれば変更なし（座標計算スキップ）
                if (existingHash == Fingerprint(member) && !string.IsNullOrEmpty(member.Hash))
                {
                    // The object is skipped only when the fingerprints match and Hash is
                    // non-empty, so a member with an empty Hash is replaced on every sync.
                    return false; 
                }

                // ジオメトリの有効性チェック
                if (member.Geometry == null || !member.Geometry.IsValid)
                {
                    // Invalid geometry leaves the old object in place and is not counted as an
                    // update.
                    return false;
                }

                // Hashが違う、または初回の場合は実体を差し替え
                // 同じ座標への上書きではなく、Replace(delete->add) で置換
                var attr = existingObj.Attributes.Duplicate();
                // Starting from a copy keeps the object's other attributes and any user strings
                // not rewritten below, including metadata keys the member no longer has.
                attr.LayerIndex = layerIndex;
                attr.Name = $"{member.Category}_{member.Floor}_{member.TypeID}";
                attr.SetUserString(GUID_KEY, member.UUID);
                attr.SetUserString(HASH_KEY, Fingerprint(member));
                attr.SetUserString(CATEGORY_KEY, member.Category);
                attr.SetUserString(SOURCE_KEY, source);

                foreach (var kvp in member.Metadata)
                {
                    attr.SetUserString(kvp.Key, kvp.Value);
                }

                // 既存を削除してから新規追加（差分更新）
                bool deleteSuccess = doc.Objects.Delete(existingObj.Id, quiet: true);
                // Deleting before adding means a failed delete leaves the old object alone rather
                // than creating a duplicate.
                if (!deleteSuccess) return false;

                var newGuid = doc.Objects.Add(member.Geometry, attr);
                // If Add fails after the delete, the member is absent until the next sync, which
                // then finds nothing and creates it.
                if (newGuid == Guid.Empty) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The member's hash with where its geometry stands folded in: the layout record's hash
        /// alone misses a member moved or stretched by a level height or grid span, which place it
        /// without changing its record. An empty hash stays empty.
        /// </summary>
        private static string Fingerprint(PlacedMember member)
        {
            // An empty Hash or null geometry returns the raw Hash, so such members never match a
            // stored fingerprint built from geometry.
            if (string.IsNullOrEmpty(member.Hash) || member.Geometry == null) return member.Hash;
            var box = member.Geometry.GetBoundingBox(true);
            // Coordinates are rounded to three decimals in invariant culture, so moves under half
            // a thousandth of a unit go unnoticed. Example: Hash "abc" with box
            // (0,0,0)-(400,400,3000) hashes "abc_0.000_0.000_0.000_400.000_400.000_3000.000".
            return MB_HashCalculator.ComputeHash(FormattableString.Invariant(
                $"{member.Hash}_{box.Min.X:F3}_{box.Min.Y:F3}_{box.Min.Z:F3}_{box.Max.X:F3}_{box.Max.Y:F3}_{box.Max.Z:F3}"));
        }

        private static int DeleteOldMembers(RhinoDoc doc, HashSet<string> currentUUIDs, string source)
        {
            // Ids are collected first and deleted afterwards, so no deletion happens while
            // doc.Objects is being enumerated.
            var toDelete = new List<Guid>();
            
            foreach (var obj in doc.Objects)
            {
                // このモデルの部材でない場合はスキップ
                if (obj.Attributes.GetUserString(SOURCE_KEY) != source) continue;

                string uuid = obj.Attributes.GetUserString(GUID_KEY);
                // Objects of this source with no UUID are kept.
                if (!string.IsNullOrEmpty(uuid) && !currentUUIDs.Contains(uuid))
                {
                    toDelete.Add(obj.Id);
                }
            }

            foreach (var id in toDelete)
            {
                doc.Objects.Delete(id, quiet: true);
            }

            // Returns the number of deletions requested; SyncMembers ignores it.
            return toDelete.Count;
        }

        /// <summary>
        /// Removes grid-tagged objects wherever they sit, even if they were moved off the grid
        /// layer.
        /// </summary>
        private static void DeleteGridObjects(RhinoDoc doc)
        {
            var toDelete = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (obj.Attributes.GetUserString(SOURCE_KEY) == SOURCE_GRIDS)
                {
                    toDelete.Add(obj.Id);
                }
            }
            foreach (var id in toDelete) doc.Objects.Delete(id, quiet: true);
        }

        /// <summary>
        /// Returns the index of the last path segment, creating any missing segments from the root
        /// down.
        /// </summary>
        private static int GetOrCreateLayerPath(RhinoDoc doc, string layerPath, string? leafCategory = null, BuildingData? data = null)
        {
            // 完全一致するパスがあるか
            int idx = doc.Layers.FindByFullPath(layerPath, -1);
            // Fast path: the whole path already exists.
            if (idx >= 0) return idx;

            // ないパスはスプリットして順番に作る
            string[] parts = layerPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            // -1 stands for the document root while walking the segments.
            int parentIndex = -1;
            
            for (int i = 0; i < parts.Length; i++)
            {
                string lName = parts[i];
                int currentIdx = -1;

                // 親レイヤーのインデックスをたどって探す（厳密なScopeのため簡易的に Layer Name の FindByName 相当を探索）
                if (parentIndex == -1)
                {
                    // At the root, a full-path lookup of a single name finds only a top-level
                    // layer of that name.
                    currentIdx = doc.Layers.FindByFullPath(lName, -1);
                }
                else
                {
                    // Rhino 8 APIの Layer.GetChildren() を使用して子を探す
                    var children = doc.Layers[parentIndex].GetChildren();
                    if (children != null)
                    {
                        foreach (var child in children)
                        {
                            // The name match is case-sensitive, and the first child found with
                            // that name is used.
                            if (child.Name == lName)
                            {
                                currentIdx = child.Index;
                                break;
                            }
                        }
                    }
                }

                if (currentIdx == -1)
                {
                    var newLayer = new Layer();
                    newLayer.Name = lName;
                    // The parent is linked by its layer Id, so the new layer nests under the
                    // segment found or created in the previous step.
                    newLayer.ParentLayerId = parentIndex == -1 ? Guid.Empty : doc.Layers[parentIndex].Id;
                    
                    // 一番最後の葉 (例: "Column") にだけ規定色をつける
                    if (i == parts.Length - 1 && leafCategory != null)
                    {
                        // Only the leaf of a newly created path is coloured; new intermediate
                        // layers such as the floor keep the default colour.
                        newLayer.Color = GetCategoryColor(leafCategory, data);
                    }

                    currentIdx = doc.Layers.Add(newLayer);
                }
                // The found or created layer becomes the parent for the next segment.
                parentIndex = currentIdx;
            }

            return parentIndex;
        }

        private static string GetLayerCategoryName(string memberCategory)
        {
            // Known categories map to themselves and other names pass through as they are (for
            // example "1FSlab"); only a null category becomes "Other".
            return memberCategory switch
            {
                "Column" => "Column",
                "Post" => "Post",
                "MainBeam" => "MainBeam",
                "SecondaryBeam" => "SecondaryBeam",
                "CantileverBeam" => "CantileverBeam",
                "Wall" => "Wall",
                "Slab" => "Slab",
                "CantileverSlab" => "CantileverSlab",
                "Brace" => "Brace",
                _ => memberCategory ?? "Other"
            };
        }

        /// <summary>
        /// Any category not listed here gets Gray.
        /// </summary>
        private static System.Drawing.Color GetCategoryColor(string category, BuildingData? data)
        {
            // カテゴリごとの推奨カラーを返す
            return category switch
            {
                "Column" => System.Drawing.Color.FromArgb(0, 100, 200),
                "Post" => System.Drawing.Color.FromArgb(100, 160, 230),
                "MainBeam" => System.Drawing.Color.FromArgb(0, 160, 60),
                "SecondaryBeam" => System.Drawing.Color.FromArgb(80, 200, 120),
                "CantileverBeam" => System.Drawing.Color.FromArgb(0, 180, 160),
                "Wall" => System.Drawing.Color.FromArgb(200, 60, 60),
                "Slab" => System.Drawing.Color.FromArgb(220, 140, 0),
                "CantileverSlab" => System.Drawing.Color.FromArgb(200, 180, 0),
                "Brace" => System.Drawing.Color.FromArgb(160, 0, 160),
                "Grids" => System.Drawing.Color.FromArgb(80, 80, 80),
                _ => System.Drawing.Color.Gray
            };
        }

        private static void WarnLegacyLayer(RhinoDoc doc)
        {
            // 旧形式 "MB_Str_3Dmodel" レイヤーを検索する（削除はしない）
            doc.Layers.FindByFullPath("MB_Str_3Dmodel", -1);
        }
    }
}
