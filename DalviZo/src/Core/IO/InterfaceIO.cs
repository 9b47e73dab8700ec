/*
 * Declares separate reader and writer contracts for loading and saving BuildingData by path, each
 * with synchronous and asynchronous forms.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalviZo.Data;

namespace DalviZo.Core.IO
{
    /// <summary>
    /// データ永続化層の最上位インターフェース。BuildingData を物理ストレージから読み書きする。
    /// </summary>
    public interface IDataReader
    {
        BuildingData Read(string path);
        Task<BuildingData> ReadAsync(string path);
        /// <summary>
        /// Reports problems through the out list and returns whether the path passed validation.
        /// </summary>
        bool Validate(string path, out List<string> errors);
    }

    public interface IDataWriter
    {
        void Write(BuildingData data, string path);
        Task WriteAsync(BuildingData data, string path);
        /// <summary>
        /// 書き込むデータの事前検証。Write 前に呼び出して問題を摘出するためのメソッド。
        /// </summary>
        bool Validate(BuildingData data, out List<string> errors);
    }
}
