using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace WelnoVik
{
    public static class GlobalApp
    {
        // ----- 真文件夹沙盒访问（FutureAccessList）-----
        private static readonly object _falLock = new object();
        private static string FalCachePath =>
            Path.Combine(AppPaths.LocalDataDir, "future-access.json");

        /// <summary>
        /// Missing, unreadable or malformed cache files all yield an empty map, so callers never
        /// see an exception.
        /// </summary>
        private static Dictionary<string, string> ReadFalCache()
        {
            try
            {
                if (!File.Exists(FalCachePath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The deserialized map uses default ordinal comparison, so after a reload keys
                // become case-sensitive even though fresh maps ignore case.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FalCachePath))
                    ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// 记录一个令牌 + 可取回文件夹的凭据。
        /// 打包版写入 FutureAccessList；便携版（或写入失败时）把“令牌 → 真实绝对路径”落盘到
        /// LocalData/future-access.json。
        /// </summary>
        public static void AddUpdateFutureAccessList(string key, IStorageItem value)
        {
            // Empty keys and null items are silently ignored.
            if (string.IsNullOrEmpty(key) || value == null) return;
            if (AppPaths.IsPackaged)
            {
                // On success the portable file is skipped; on failure it falls through and stores
                // the raw path instead.
                try { StorageApplicationPermissions.FutureAccessList.AddOrReplace(key, value); return; } catch { }
            }
            // —— 便携版 ——
            if (!string.IsNullOrEmpty(value.Path))
            {
                // Read-modify-write under one lock so concurrent adds do not overwrite each
                // other's entries.
                lock (_falLock)
                {
                    var o = ReadFalCache();
                    o[key] = value.Path;
                    WriteFalCache(o);
                }
            }
        }

        /// <summary>按令牌取回被授权的文件夹路径；取回失败/无授权则为 null。</summary>
        public static async Task<string> GetFutureAccessListFolderAsync(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // —— Store 版：系统提供的沙盒真身 ——
            if (AppPaths.IsPackaged)
            {
                try
                {
                    var fal = StorageApplicationPermissions.FutureAccessList;
                    // Checks the token first so an unknown key returns null rather than relying on
                    // GetFolderAsync throwing.
                    if (!fal.Entries.Any(e => e.Token == key)) return null;
                    return (await fal.GetFolderAsync(key))?.Path;
                }
                catch { return null; }
            }
            // —— 便携版 ——
            lock (_falLock)
            {
                var o = ReadFalCache();
                // An entry with an empty path counts as absent.
                return o.TryGetValue(key, out var p) && !string.IsNullOrEmpty(p) ? p : null;
            }
        }

        private static void WriteFalCache(Dictionary<string, string> o)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LocalDataDir);
                // Write failures are swallowed, so an entry may be lost without notice.
                File.WriteAllText(FalCachePath, Newtonsoft.Json.JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }
    }
}
