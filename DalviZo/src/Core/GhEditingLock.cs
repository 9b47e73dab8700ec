/*
 * Creates a marker file beside a target JSON path and deletes it on Dispose. The marker path is
 * fixed once in the constructor and reused by Dispose. The constructor throws only for a blank
 * path. Any file-system failure is recorded instead, so callers must check IsActive and read
 * FailureReason rather than catch exceptions.
 */
using System;
using System.IO;

namespace DalviZo.Core
{
    /// <summary>
    /// 書込先 JSON の横に `<targetPath>.gh-editing` マーカーファイルを作成する共有ロック。
    ///
    /// 仕組み：
    /// 1. コンストラクタで `<targetPath>` + 拡張子のマーカーファイルを作成し、最終更新時刻を現在時刻にする。
    /// 2. 拡張子は環境変数 MBP_GH_EDIT_LOCK_EXT で変更でき、未指定時は ".gh-editing"。
    /// 3. 作成に失敗した場合は IsActive が false となり、FailureReason に理由が入る。
    /// 4. Dispose でマーカーファイルを削除する。
    /// </summary>
    internal sealed class GhEditingLock : IDisposable
    {
        /// <summary>
        /// Fixed at construction, and Dispose deletes whatever file sits at this path.
        /// </summary>
        private readonly string _lockPath;
        private readonly bool _isActive;
        private readonly string _failureReason;
        /// <summary>
        /// Set by the first Dispose, so later calls return at once.
        /// </summary>
        private bool _disposed;

        /// <summary>この GhEditingLock が作成しようとしたロックマーカーのフルパス (Path.GetFullPath 正規化済)。</summary>
        public string LockPath { get { return _lockPath; } }

        /// <summary>ロックマーカーを作成できたか。false の場合は作成失敗、または作成直後にファイルが消えた。</summary>
        public bool IsActive { get { return _isActive; } }

        /// <summary>取得失敗時の理由。IsActive が true の場合は null。</summary>
        public string FailureReason { get { return _failureReason; } }

        /// <param name="targetJsonPath">書込先 JSON のパス。Path.GetFullPath で正規化できない場合はそのまま使う。</param>
        public GhEditingLock(string targetJsonPath)
        {
            // This is the only case that throws; every failure after this point is stored in
            // FailureReason.
            if (string.IsNullOrWhiteSpace(targetJsonPath))
            {
                throw new ArgumentException("Target path is required.", nameof(targetJsonPath));
            }

            // A value without a leading dot gets one, so "lock" and ".lock" both turn a.json into
            // the marker a.json.lock.
            string suffix = Environment.GetEnvironmentVariable("MBP_GH_EDIT_LOCK_EXT");
            if (string.IsNullOrWhiteSpace(suffix))
            {
                suffix = ".gh-editing";
            }
            else if (!suffix.StartsWith(".", StringComparison.Ordinal))
            {
                suffix = "." + suffix;
            }

            // 相対パスと絶対パスで別のマーカーにならないよう正規化する。
            string described;
            try { described = Path.GetFullPath(targetJsonPath); }
            catch (Exception) { described = targetJsonPath; }
            _lockPath = described + suffix;

            try
            {
                // OpenOrCreate reuses an existing marker without truncating it or failing. The
                // empty block closes the handle at once, so nothing holds the file open while the
                // lock lives.
                using (var fs = new FileStream(_lockPath,
                          FileMode.OpenOrCreate,
                          FileAccess.Write,
                          FileShare.Read))
                {
                }
                // Opening the file without writing leaves its time unchanged, so a reused marker
                // is touched here to show when this lock was taken.
                File.SetLastWriteTimeUtc(_lockPath, DateTime.UtcNow);

                // anti-virus / 同期ツールが作成直後のファイルを削除していないか確認する。
                if (File.Exists(_lockPath))
                {
                    _isActive = true;
                    _failureReason = null;
                }
                else
                {
                    _isActive = false;
                    _failureReason = "Lock file disappeared immediately after create (anti-virus / sync tool?)";
                }
            }
            catch (IOException ex)
            {
                _isActive = false;
                _failureReason = "IOException: " + ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                _isActive = false;
                _failureReason = "UnauthorizedAccess: " + ex.Message;
            }
            catch (Exception ex)
            {
                _isActive = false;
                _failureReason = "Unexpected: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// ロックマーカーファイルを削除する。2 回目以降の呼出しは何もしない。削除失敗は無視する。
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // This runs even when IsActive is false, so a file already at LockPath is deleted as
            // well.
            try
            {
                if (File.Exists(_lockPath))
                {
                    File.Delete(_lockPath);
                }
            }
            catch
            {
                // 削除失敗は無視する。
            }
        }
    }
}
