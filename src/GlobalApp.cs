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
        /// see an exception; with <paramref name="forWrite"/> a file that cannot be read now
        /// (locked, no access) throws instead, so it is not overwritten with that empty map.
        /// </summary>
        private static Dictionary<string, string> ReadFalCache(bool forWrite = false)
        {
            try
            {
                if (!File.Exists(FalCachePath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Populated into a case-insensitive map, so a reloaded key ignores case as a fresh
                // map does.
                var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Newtonsoft.Json.JsonConvert.PopulateObject(File.ReadAllText(FalCachePath), o);
                return o;
            }
            catch (Exception e) when (!forWrite || !(e is IOException || e is UnauthorizedAccessException))
            { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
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
                // other's entries. A file that cannot be read now is left as it is, so its entries
                // are not erased.
                lock (_falLock)
                {
                    Dictionary<string, string> o;
                    try { o = ReadFalCache(forWrite: true); } catch { return; }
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
                    // Checks the token first so an unknown key falls through to the portable file,
                    // where a failed add stored its path, rather than relying on GetFolderAsync
                    // throwing.
                    if (fal.Entries.Any(e => e.Token == key)) return (await fal.GetFolderAsync(key))?.Path;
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
