using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.CustomTypes
{
    /// <summary>
    /// 基底の speckle_type を上書きして Speckle Web Viewer で標準レンダリングさせるための
    /// 薄いラッパー基底クラス。型名が指定されていない場合は基底の speckle_type を返す。
    /// </summary>
    public class SpeckleTypedBase : Base
    {
        /// <summary>
        /// This is readonly, so an instance's speckle_type cannot change after construction.
        /// </summary>
        private readonly string? _typeOverride;

        public SpeckleTypedBase() { }
        public SpeckleTypedBase(string speckleType) { _typeOverride = speckleType; }

        public override string speckle_type => _typeOverride ?? base.speckle_type;
    }
}
