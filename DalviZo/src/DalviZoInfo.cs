/*
 * Registers the plugin's assembly metadata with Grasshopper, and in its constructor starts license
 * initialization on a thread-pool task so that loading does not wait for it.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using DalviZo.Licensing;

namespace DalviZo
{
    /// <summary>
    /// Grasshopper Assembly Information registration class
    /// </summary>
    public class DalviZoInfo : GH_AssemblyInfo
    {
        /// <summary>
        /// The task is not awaited, so the constructor returns at once. Any exception from
        /// InitializeAsync is swallowed inside the task and never surfaces during load.
        /// </summary>
        public DalviZoInfo()
        {
            // 起動時のライセンス認証を fire-and-forget で開始
            // UI 操作をブロックしない。
            Task.Run(async () =>
            {
                try
                {
                    await LicenseManager.InitializeAsync();
                }
                catch (Exception)
                {
                    // バックグラウンド初回ライセンス確認の失敗は意図的に無視する
                    // （ユーザーが認証操作をしていないため通知しない）。
                }
            });
        }

        public override string Name => "DalviZo";
        public override Bitmap Icon => null;
        public override string Description => "Advanced BIM tool for architectural modeling and structural analysis in Grasshopper";
        public override Guid Id => new Guid("aca06fe4-1487-4053-bba1-523731ebfe32");
        public override string AuthorName => "DalviZo";
        public override string AuthorContact => "support@plugin-vendor.example";
        /// <summary>
        /// Taken from the loaded assembly's own version, so it matches the DLL that is actually
        /// running.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
