using System.Collections.Generic;
using DalviZo.Data;

namespace DalviZo.Core.Validation
{
    /// <summary>
    /// 验证规则接口
    /// </summary>
    public interface IValidationRule
    {
        /// <summary>
        /// 规则名称
        /// </summary>
        string RuleName { get; }

        /// <summary>
        /// 规则描述
        /// </summary>
        string Description => RuleName;

        /// <summary>
        /// 规则分类（用于分组显示）
        /// </summary>
        string Category => "General";

        /// <summary>
        /// 执行验证
        /// </summary>
        /// <param name="data">待验证的建筑数据</param>
        /// <returns>验证消息列表</returns>
        IEnumerable<ValidationMessage> Validate(BuildingData data);
    }
}
