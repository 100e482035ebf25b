/*
 * Works out once whether the process runs with package identity and uses that answer to pick the
 * install folder, the data folder and the version string. Each value is computed by its own Lazy
 * on first use and then reused. The path and version values all read IsPackaged first, so the
 * package query always runs before them. Every package-only lookup falls back to a portable source
 * when it throws or returns nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace WelnoVik
{
    /// <summary>
    /// 集中所有路径/包身份概念，供便携（无包身份）与 MSIX 两种形态使用。
    ///   便携：应用数据 = %LocalAppData%\ScorpioPlayer2027；安装目录 = AppContext.BaseDirectory。
    ///   MSIX：沿用 ApplicationData.LocalFolder 与 Package.InstalledLocation。
    /// 通过 GetCurrentPackageFullName 是否返回包身份来判定，不依赖编译期常量。
    /// </summary>
    public static class AppPaths
    {
        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// 测试“当前进程是否带包身份”的轻量查询。
        /// 缓冲区长度为 0 时，带包身份的进程返回 ERROR_INSUFFICIENT_BUFFER(122)。
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);

        /// <summary>当前进程是否带包身份。</summary>
        public static bool IsPackaged => _isPackaged.Value;

        /// <summary>
        /// 安装/应用根目录：包内有效则用包目录，否则回退 <see cref="AppContext.BaseDirectory"/>（exe 同目录）。
        /// </summary>
        public static string InstalledLocation => _installedLocation.Value;

        /// <summary>
        /// 应用数据目录。MSIX 下与 LocalFolder 一致；否则为 %LocalAppData%\ScorpioPlayer2027
        /// （目录不存在则自动创建）。
        /// </summary>
        public static string LocalDataDir => _localDataDir.Value;

        /// <summary>应用版本号。优先 Package.Current.Id.Version（MSIX 下唯一可靠来源）。</summary>
        public static string AppVersion => _appVersion.Value;

        // ---------- 计算逻辑（线程安全的惰性初始化） ----------

        private static readonly Lazy<bool> _isPackaged = new(() =>
        {
            try
            {
                uint len = 0;
                int rc = GetCurrentPackageFullName(ref len, IntPtr.Zero);
                // With a zero-length buffer, a packaged process reports 122 (buffer too small) and
                // an unpackaged one reports 15700. Any other code, or a P/Invoke that throws,
                // counts as unpackaged.
                return rc != APPMODEL_ERROR_NO_PACKAGE && (rc == 0 || rc == ERROR_INSUFFICIENT_BUFFER);
            }
            catch { return false; }
        });

        private static readonly Lazy<string> _installedLocation = new(() =>
        {
            if (IsPackaged)
            {
                try
                {
                    string p = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                    if (!string.IsNullOrEmpty(p)) return p;
                }
                catch { }
            }
            // An unpackaged process, or a package path that throws or is empty, resolves to the
            // folder that holds the executable.
            return AppContext.BaseDirectory;
        });

        /// <summary>
        /// 应用数据目录：MSIX = LocalFolder；取不到或便携版则为 %LocalAppData%\ScorpioPlayer2027。
        /// </summary>
        private static readonly Lazy<string> _localDataDir = new(() =>
        {
            string path = null;
            if (IsPackaged)
            {
                try { path = Windows.Storage.ApplicationData.Current.LocalFolder.Path; }
                catch { }
            }
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScorpioPlayer2027");
            // A failure to create the folder is swallowed, so callers can still get a path that
            // does not exist.
            try { Directory.CreateDirectory(path); } catch { }
            return path;
        });

        private static readonly Lazy<string> _appVersion = new(() =>
        {
            if (IsPackaged)
            {
                try
                {
                    var v = Windows.ApplicationModel.Package.Current.Id.Version;
                    return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
                }
                catch { }
            }
            // 便携版：从程序集版本号回退。
            try
            {
                Version av = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                if (av != null && (av.Major > 0 || av.Minor > 0 || av.Build > 0 || av.Revision > 0))
                {
                    // Version reports -1 for a part that was never set, so a version of 1.2 comes
                    // out here as 1.2.0.0.
                    int rev = av.Revision >= 0 ? av.Revision : 0;
                    int build = av.Build >= 0 ? av.Build : 0;
                    return $"{av.Major}.{av.Minor}.{build}.{rev}";
                }
            }
            catch { }
            return "2026.1015.1000.0"; // 最后兜底：构建时版本
        });
    }
}
