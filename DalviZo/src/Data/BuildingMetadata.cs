namespace DalviZo.Data
{
    /// <summary>
    /// 建物メタデータ - プロジェクト基本情報
    /// </summary>
    public class BuildingMetadata
    {
        // プロジェクト基本情報
        public string Project_Name { get; set; } = "";
        /// <summary>
        /// All text fields default to "" instead of null, so exported files contain empty cells
        /// rather than missing values.
        /// </summary>
        public string Building_Name { get; set; } = "";
        public string Project_Code { get; set; } = "";
        public string Client_Name { get; set; } = "";
        public string Architect_Name { get; set; } = "";
        
        // 設計フェーズ
        /// <summary>
        /// 設計フェーズ: SchematicDesign, SimplifiedCheck, DetailedAnalysis, As_BuiltRecord
        /// </summary>
        public string Design_Phase { get; set; } = "SchematicDesign";
        
        // 日付
        public string Created_Date { get; set; } = ""; // ISO8601 format
        /// <summary>
        /// Kept as text; no parsing or format check is done here.
        /// </summary>
        public string Modified_Date { get; set; } = ""; // ISO8601 format
        
        // 構造計算用情報（共通）
        public string Structure_Type { get; set; } = ""; //   空文字・RC・S・SRC・CFT
        /// <summary>
        /// Stays 0 when not given, the same as the integer story counts below.
        /// </summary>
        public double Basic_Wind_Speed { get; set; } //   建設地の基準風速 (m/s)
        public string Building_Use { get; set; } = ""; 
        public string Design_Standard { get; set; } = ""; //   "BuildingStandardLaw" / NZ1170 / ASCE7-22 / EN1998-II
        /// <summary>
        /// Floors above ground and below ground are counted separately.
        /// </summary>
        public int Stories_Above { get; set; } //   地上層数
        public int Stories_Below { get; set; } //   地下層数
        
        // 地震力規定（各国規準固有）
        public string Seismic_Zone { get; set; } = ""; // IBC: "SS=1.4, S1=0.5"
        /// <summary>
        /// The allowed letters depend on Design_Standard; no check ties the two together here.
        /// </summary>
        public string Site_Class { get; set; } = ""; //   IBC: "A"~"F", EN1998: "A"~"E"
        public string Seismic_System_X { get; set; } = ""; //   X方向耐震システム
        public string Seismic_System_Y { get; set; } = ""; //   Y方向耐震システム
        
        // 風荷重規定（各国規準固有）
        public string Terrain_Category { get; set; } = ""; // NZS/ASCE: "1","2","3","4"
        
        // 備考
        public string Notes { get; set; } = "";
    }
}
