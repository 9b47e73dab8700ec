using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// 柱レイアウト
    /// </summary>
    public class LayoutColumn
    {
        /// <summary>
        /// インスタンスID（一意識別子）
        /// </summary>
        public string Instance_ID { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// 通芯交点
        /// </summary>
        public string Grid_Intersection { get; set; }

        /// <summary>
        /// フロア名
        /// </summary>
        public string Floor { get; set; }

        /// <summary>
        /// 柱タイプID
        /// </summary>
        public string Type_ID { get; set; }

        /// <summary>
        /// 水平回転角度
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// X方向オフセット
        /// </summary>
        public double Offset_X { get; set; }

        /// <summary>
        /// Y方向オフセット
        /// </summary>
        public double Offset_Y { get; set; }

        /// <summary>
        /// 柱脚部のオフセット
        /// </summary>
        public double Offset_Base { get; set; }

        /// <summary>
        /// 柱頂部のオフセット
        /// </summary>
        public double Offset_Top { get; set; }

        /// <summary>
        /// 柱基部条件
        /// </summary>
        public string Column_Base_Type { get; set; } = "";

        /// <summary>
        /// 拘束コード
        /// </summary>
        public string Restraint_Code { get; set; } = "";

        /// <summary>
        /// 柱基部の接合部分類（Rigid/Pinned/Others）
        /// </summary>
        public string Column_Base_Joint { get; set; } = "Rigid";

        /// <summary>
        /// 柱基部の端部解放コード
        /// </summary>
        public string Base_End_Release_Code { get; set; } = "";

        /// <summary>
        /// 柱頂部の接合部分類
        /// </summary>
        public string Column_Top_Joint { get; set; } = "Rigid";

        /// <summary>
        /// 柱頂部の端部解放コード
        /// </summary>
        public string Top_End_Release_Code { get; set; } = "";

        /// <summary>
        /// 削除フラグ
        /// </summary>
        public bool Is_Void { get; set; }

        /// <summary>
        /// 備考
        /// </summary>
        public string Notes { get; set; } = "";

        /// <summary>
        /// カスタムプロパティ
        /// </summary>
        [Ignore]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
