namespace DalviZo.Core
{
    /// <summary>
    /// DalviZo のバージョン定数。
    /// </summary>
    public static class MB_Version
    {
        /// <summary>
        /// Kept as a const, so assemblies compiled against it embed this value and must be rebuilt
        /// when it changes.
        /// </summary>
        public const string Current = "5.12.0";
    }
}
