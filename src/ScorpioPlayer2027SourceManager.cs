/*
 * Keeps a list of saved media sources in step with the native item store, and lets callers check,
 * browse and stream from each source through native backends chosen by the source's RuntimeType.
 * Load fills the in-memory list from the store, and Add and Remove write to the store first,
 * changing the list only when that write succeeds. Validate and Browse send SPFS sources to the
 * spfsc calls, SMB2, SMB3, SFTP and NFS to the spffa calls, and every other type to sprch. Browse
 * then passes the listing through spplfm for sorting and puts folders before files. It stores
 * failure text in LastError and the returned items in LastItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelnoVik
{
    /// <summary>
    /// Holds one in-memory list of sources and the outcome of the latest call; nothing here locks,
    /// so each instance is meant for one caller at a time.
    /// </summary>
    public sealed class ScorpioPlayer2027SourceManager
    {
        /// <summary>
        /// Key-value container, in the Local store scope, that holds one JSON record per source,
        /// keyed by source name.
        /// </summary>
        private const string Container = "sources";
        /// <summary>
        /// Static, so one hook serves every instance; Diag calls it with messages whose settings
        /// have already gone through MaskPassword.
        /// </summary>
        public static Action<string> LogHook;

        /// <summary>
        /// 诊断日志,走可注入的 LogHook。默认 no-op。
        /// </summary>
        private static void Diag(string msg)
        {
            // Any exception thrown by the hook is swallowed, so logging can never break a browse.
            try { LogHook?.Invoke(msg); } catch { }
        }

        /// <summary>
        /// Replaces the values of the top-level Password, ServerKey, Token and APIKey keys with
        /// "***"; nested keys are not touched. For example, {"UserName":"a","Password":"x"} becomes
        /// {"UserName":"a","Password":"***"}. Null or empty input is returned as it is, and text
        /// that is not a JSON object comes back as "(unparsed)" instead of the raw text.
        /// </summary>
        public static string MaskPassword(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            try
            {
                JObject o = JObject.Parse(json);
                foreach (string k in new[] { "Password", "ServerKey", "Token", "APIKey" })
                    if (o[k] != null) o[k] = "***";
                return o.ToString(Formatting.None);
            }
            catch { return "(unparsed)"; }
        }

        /// <summary>
        /// Mirror of the store's records; Sources gives callers a read-only view of the same list,
        /// not a copy.
        /// </summary>
        private readonly List<ScorpioPlayer2027Source> _sources = new List<ScorpioPlayer2027Source>();
        public IReadOnlyList<ScorpioPlayer2027Source> Sources => _sources;
        /// <summary>
        /// Cleared at the start of Validate and Browse, but a successful Add or Remove leaves the
        /// previous text in place.
        /// </summary>
        public string LastError { get; internal set; } = "";
        /// <summary>
        /// Browse clears this at its start and, on each of its return paths, adds the same items it
        /// returns.
        /// </summary>
        public List<ScorpioPlayer2027SourceItem> LastItems { get; } = new List<ScorpioPlayer2027SourceItem>();

        /// <summary>
        /// Rebuilds the list from the store and returns how many records parsed; a zero or negative
        /// key count gives 0 and an empty list.
        /// </summary>
        public int Load()
        {
            _sources.Clear();
            int n = ScorpioPlayer2027Interop.spis_key_count((int)ItemStoreScope.Local, Container);
            if (n <= 0) return 0;
            for (int i = 0; i < n; i++)
            {
                string key = ScorpioPlayer2027Interop.SpisKeyAt((int)ItemStoreScope.Local, Container, i);
                // Empty keys, failed reads and records that FromJson cannot parse are skipped, so
                // the result can be smaller than the key count.
                if (string.IsNullOrEmpty(key)) continue;
                IntPtr p;
                if (ScorpioPlayer2027Interop.spis_get_str((int)ItemStoreScope.Local, Container, key, out p) != 0) continue;
                // A null pointer from the store becomes an empty string, which then fails parsing
                // in FromJson and is skipped.
                string json = p != IntPtr.Zero ? Marshal.PtrToStringUTF8(p) ?? "" : "";
                ScorpioPlayer2027Source src = FromJson(key, json);
                if (src != null) _sources.Add(src);
            }
            return _sources.Count;
        }

        /// <summary>
        /// Needs a non-null source with a name, because the name is the store key. Settings are
        /// generated only when none are set, so settings a caller supplies are kept as they are.
        /// </summary>
        public bool Add(ScorpioPlayer2027Source src)
        {
            if (src == null || string.IsNullOrEmpty(src.Name)) return false;
            if (string.IsNullOrEmpty(src.SettingsJson)) src.SettingsJson = BuildSettings(src);
            // The store is written before the in-memory list changes, so a failed write leaves
            // both unchanged and puts the store's error in LastError.
            if (ScorpioPlayer2027Interop.spis_set_str((int)ItemStoreScope.Local, Container, src.Name, ToJson(src)) != 0)
            {
                LastError = ScorpioPlayer2027Interop.SpisLastError();
                return false;
            }
            // An existing source with the same name is replaced, so names stay unique in the list.
            _sources.RemoveAll(s => s.Name == src.Name);
            _sources.Add(src);
            ScorpioPlayer2027Interop.spis_save();
            return true;
        }

        public bool Remove(string name)
        {
            // The in-memory entry is dropped only after the store removes the key; on failure both
            // keep the entry.
            if (ScorpioPlayer2027Interop.spis_remove((int)ItemStoreScope.Local, Container, name) != 0)
            {
                LastError = ScorpioPlayer2027Interop.SpisLastError();
                return false;
            }
            _sources.RemoveAll(s => s.Name == name);
            ScorpioPlayer2027Interop.spis_save();
            return true;
        }

        /// <summary>
        /// Returns the first source whose name matches exactly (ordinal, case-sensitive), or null.
        /// </summary>
        public ScorpioPlayer2027Source Find(string name)
        {
            foreach (var s in _sources)
                if (s.Name == name) return s;
            return null;
        }

        /// <summary>连接校验：0=ok，否则存储层取得的原因写入 LastError。</summary>
        public int Validate(ScorpioPlayer2027Source src) => Validate(src, out _);
        /// <summary>
        /// Returns 0 on success and a nonzero code otherwise, with the reason in both why and
        /// LastError. RuntimeType matching is case-sensitive, so "spfs" falls through to the sprch
        /// default branch.
        /// </summary>
        public int Validate(ScorpioPlayer2027Source src, out string why)
        {
            why = ""; LastError = "";
            switch (src.RuntimeType)
            {
                case "SPFS":
                    // SPFS is checked against ServerUrl alone; the stored settings are not used
                    // here.
                    int rc = ScorpioPlayer2027Interop.spfsc_validate(src.ServerUrl, 5000);
                    if (rc != 0) { why = ScorpioPlayer2027Interop.SpfscLastError(); LastError = why; }
                    return rc;
                case "SMB2": case "SMB3": case "SFTP": case "NFS":
                    rc = ScorpioPlayer2027Interop.spffa_open(src.RuntimeType.ToLowerInvariant(), src.SettingsJson);
                    // For the spffa types, success means the open worked and the count is not
                    // negative. The session is closed right away, and a negative count is returned
                    // as the error code.
                    if (rc == 0) { int c = ScorpioPlayer2027Interop.spffa_count(); ScorpioPlayer2027Interop.spffa_close(); return c >= 0 ? 0 : c; }
                    why = ScorpioPlayer2027Interop.SpffaLastError();
                    // The generic spffa error is followed by the protocol client's own error,
                    // separated by " / ", e.g. "open failed / auth".
                    if (src.RuntimeType == "SMB2") why += " / " + ScorpioPlayer2027Interop.SpsmbcLastError();
                    else if (src.RuntimeType == "SMB3") why += " / " + ScorpioPlayer2027Interop.Spsmb3cLastError();
                    else if (src.RuntimeType == "SFTP") why += " / " + ScorpioPlayer2027Interop.SpsftpcLastError();
                    else if (src.RuntimeType == "NFS") why += " / " + ScorpioPlayer2027Interop.SpnfscLastError();
                    LastError = why;
                    return rc;
                default:
                    // Every other type passes its full settings JSON to sprch, which picks the
                    // backend.
                    rc = ScorpioPlayer2027Interop.sprch_validate(src.SettingsJson);
                    if (rc != 0) { why = ScorpioPlayer2027Interop.SprchLastError(); LastError = why; }
                    return rc;
            }
        }

        /// <summary>浏览一级目录。
        /// SPFS 走 spfsc；SMB2 / SMB3 / SFTP / NFS 走 spffa；其余类型走 sprch。
        /// 失败时返回空列表（原因写入 LastError）。</summary>
        public List<ScorpioPlayer2027SourceItem> Browse(ScorpioPlayer2027Source src, string path)
        {
            // Both outputs start empty, so a failure on any branch returns an empty list and
            // leaves LastItems empty.
            LastError = ""; LastItems.Clear();
            var list = new List<ScorpioPlayer2027SourceItem>();
            string resultJson;

            // The SPFS root lists the server's folders and returns them as folder items (Kind 7)
            // straight away, without going through the spplfm sort.
            if (src.RuntimeType == "SPFS" && string.IsNullOrEmpty(path))
            {
                int fc = ScorpioPlayer2027Interop.spfsc_folders(src.ServerUrl);
                if (fc < 0) { LastError = ScorpioPlayer2027Interop.SpfscLastError(); LastItems.AddRange(list); return list; }
                for (int i = 0; i < fc; i++)
                {
                    string fj = ScorpioPlayer2027Interop.SpfscItemJson(i);
                    if (string.IsNullOrEmpty(fj)) continue;
                    // A folder entry without a name is dropped, because the name is also used as
                    // its path.
                    string fname = JObject.Parse(fj).Value<string>("name") ?? "";
                    if (fname.Length == 0) continue;
                    list.Add(new ScorpioPlayer2027SourceItem
                    {
                        Name = fname, Path = fname, IsFolder = true, Size = -1, Url = "", Id = "", Kind = 7,
                        SizeText = "", SourceName = src.Name, RuntimeType = src.RuntimeType
                    });
                }
                LastItems.AddRange(list);
                return list;
            }

            // For SPFS paths, the first path segment picks the server folder and the rest is the
            // path within it.
            if (src.RuntimeType == "SPFS")
            {
                string folder = src.Folder;
                string rel = path ?? "";
                if (rel.Length > 0)
                {
                    // With Folder "Movies": "Movies" gives folder Movies and rel ""; "Movies/2020"
                    // gives rel "2020"; "Music/a/b" changes folder to "Music" with rel "a/b".
                    if (!string.IsNullOrEmpty(folder) && string.Equals(rel, folder, StringComparison.Ordinal))
                        rel = "";
                    else if (!string.IsNullOrEmpty(folder) && rel.StartsWith(folder + "/", StringComparison.Ordinal))
                        rel = rel.Substring(folder.Length + 1);
                    else
                    {
                        int slash = rel.IndexOf('/');
                        folder = slash < 0 ? rel : rel.Substring(0, slash);
                        rel = slash < 0 ? "" : rel.Substring(slash + 1);
                    }
                }
                int listRc = string.IsNullOrEmpty(path)
                    ? ScorpioPlayer2027Interop.spfsc_folders(src.ServerUrl)
                    : ScorpioPlayer2027Interop.spfsc_list(src.ServerUrl, folder, rel);
                if (listRc < 0)
                {
                    LastError = ScorpioPlayer2027Interop.SpfscLastError();
                    LastItems.AddRange(list);
                    return list;
                }
                var arr = new JArray();
                // The item count is read after the list call, so this loop walks that call's
                // results.
                int n = ScorpioPlayer2027Interop.spfsc_count();
                for (int i = 0; i < n; i++)
                {
                    string ij = ScorpioPlayer2027Interop.SpfscItemJson(i);
                    if (string.IsNullOrEmpty(ij)) continue;
                    JObject o = JObject.Parse(ij);
                    // Each backend's items are turned into one shape
                    // {name,path,folder,size,url,id}; a missing size becomes -1 and a missing
                    // folder flag becomes false.
                    arr.Add(new JObject
                    {
                        ["name"] = o.Value<string>("name") ?? "",
                        ["path"] = o.Value<string>("path") ?? "",
                        ["folder"] = o.Value<bool?>("folder") ?? false,
                        ["size"] = o.Value<long?>("size") ?? -1,
                        ["url"] = o.Value<string>("url") ?? "",
                        ["id"] = o.Value<string>("id") ?? ""
                    });
                }
                resultJson = arr.ToString(Formatting.None);
            }
            else if (src.RuntimeType == "SMB2" || src.RuntimeType == "SMB3" || src.RuntimeType == "SFTP" || src.RuntimeType == "NFS")
            {
                // The spffa calls take no handle, so the order open, list, count/item reads, then
                // close must be kept for each browse.
                string kindName = src.RuntimeType.ToLowerInvariant();
                Diag($"spffa_open({kindName}) settings={MaskPassword(src.SettingsJson)}");
                int rc = ScorpioPlayer2027Interop.spffa_open(kindName, src.SettingsJson);
                if (rc != 0)
                {
                    string why = kindName switch
                    {
                        "smb2" => " / " + ScorpioPlayer2027Interop.SpsmbcLastError(),
                        "smb3" => " / " + ScorpioPlayer2027Interop.Spsmb3cLastError(),
                        "sftp" => " / " + ScorpioPlayer2027Interop.SpsftpcLastError(),
                        "nfs"  => " / " + ScorpioPlayer2027Interop.SpnfscLastError(),
                        _ => ""
                    };
                    // On an open failure no close is made; the message joins the return code, the
                    // spffa error and the protocol client's error.
                    LastError = $"spffa_open({kindName}) rc={rc} {ScorpioPlayer2027Interop.SpffaLastError()}" + why;
                    LastItems.AddRange(list);
                    return list;
                }
                // An empty or null path lists the backend root "/".
                string dir = string.IsNullOrEmpty(path) ? "/" : path;
                rc = ScorpioPlayer2027Interop.spffa_list(dir);
                Diag($"spffa list({kindName}, '{dir}') rc={rc} count={ScorpioPlayer2027Interop.spffa_count()} last_code={ScorpioPlayer2027Interop.spffa_last_code()} err='{ScorpioPlayer2027Interop.SpffaLastError()}'");
                if (rc < 0)
                {
                    LastError = $"spffa_list rc={rc} {ScorpioPlayer2027Interop.SpffaLastError()}";
                    // The session is closed on a list failure too, so a later open starts fresh.
                    ScorpioPlayer2027Interop.spffa_close();
                    LastItems.AddRange(list);
                    return list;
                }
                var arr = new JArray();
                {
                    int n = ScorpioPlayer2027Interop.spffa_count();
                    for (int i = 0; i < n; i++)
                    {
                        // A null item pointer is skipped, so fewer entries than the count can come
                        // through.
                        IntPtr ip = ScorpioPlayer2027Interop.spffa_item_at(i);
                        if (ip == IntPtr.Zero) continue;
                        arr.Add(new JObject
                        {
                            ["name"] = ScorpioPlayer2027Interop.SpffaItemName(ip),
                            ["path"] = ScorpioPlayer2027Interop.SpffaItemPath(ip),
                            ["folder"] = ScorpioPlayer2027Interop.spffa_item_is_folder(ip) != 0,
                            ["size"] = ScorpioPlayer2027Interop.spffa_item_size(ip),
                            ["url"] = ScorpioPlayer2027Interop.SpffaItemLocator(ip),
                            ["id"] = ""
                        });
                    }
                }
                // Closed only after every item field has been read out through its pointer.
                ScorpioPlayer2027Interop.spffa_close();
                resultJson = arr.ToString(Formatting.None);
            }
            else
            {
                // 服务器层：其余类型由 sprch 按 RuntimeType 分发
                string spath = path ?? "";
                Diag($"sprch_list({src.RuntimeType}, '{spath}') settings={MaskPassword(src.SettingsJson)}");
                int rc = ScorpioPlayer2027Interop.sprch_list(src.SettingsJson, spath);
                if (rc != 0)
                {
                    LastError = $"sprch_list({src.RuntimeType}) rc={rc} {ScorpioPlayer2027Interop.SprchLastError()}";
                    LastItems.AddRange(list);
                    return list;
                }
                string raw = ScorpioPlayer2027Interop.SprchResult();
                // 规范化为 [{name,path,folder,size,url,id,raw}]
                var arr = new JArray();
                if (!string.IsNullOrEmpty(raw))
                {
                    // The sprch result may be a bare array or an object with an "items" array; any
                    // other shape, and any non-object element, gives no entries.
                    JToken t = JToken.Parse(raw);
                    JArray items = t as JArray ?? (t as JObject)?["items"] as JArray;
                    if (items != null)
                        foreach (JObject o in items.OfType<JObject>())
                            arr.Add(new JObject
                            {
                                ["name"] = o.Value<string>("name") ?? o.Value<string>("Name") ?? "",
                                ["path"] = o.Value<string>("path") ?? o.Value<string>("FullName") ?? o.Value<string>("id") ?? "",
                                ["folder"] = o.Value<bool?>("folder") ?? false,
                                ["size"] = o.Value<long?>("size") ?? -1,
                                ["url"] = o.Value<string>("url") ?? "",
                                ["id"] = o.Value<string>("id") ?? "",
                                ["raw"] = o.ToString(Newtonsoft.Json.Formatting.None)
                            });
                }
                resultJson = arr.ToString(Formatting.None);
            }

            // 经 spplfm 排序
            ScorpioPlayer2027Interop.spplfm_set_backend_id(src.RuntimeType.ToLowerInvariant());
            // The backend id and folder path are set before the listing is loaded, so spplfm works
            // with the folder just browsed.
            ScorpioPlayer2027Interop.spplfm_set_folder_path(string.IsNullOrEmpty(path) ? "/" : path);
            // If spplfm rejects the listing, the items are returned unsorted and in the backend's
            // order. These fallback items carry no Kind, SourceName or RuntimeType, and are not
            // given a UrlFor link.
            if (ScorpioPlayer2027Interop.spplfm_load_listing(resultJson) != 0)
            {
                LastError = ScorpioPlayer2027Interop.SpplfmLastError();
                foreach (JToken t in JArray.Parse(resultJson))
                    list.Add(new ScorpioPlayer2027SourceItem
                    {
                        Name = t.Value<string>("name") ?? "", Path = t.Value<string>("path") ?? "",
                        IsFolder = t.Value<bool?>("folder") ?? false, Size = t.Value<long?>("size") ?? -1,
                        Url = t.Value<string>("url") ?? "", Id = t.Value<string>("id") ?? "",
                        SizeText = FormatSize(t.Value<long?>("size") ?? -1)
                    });
                LastItems.AddRange(list);
                return list;
            }

            // Folder items are built here from the normalized JSON, while file order and details
            // come from spplfm.
            var arrIn = JArray.Parse(resultJson);
            // 目录去重:仅取有名称的条目,按名称记录首个条目信息;带 folder 标记的名称收入目录集合。
            var dirNames = new HashSet<string>(StringComparer.Ordinal);
            var entryByName = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JToken t in arrIn)
            {
                string nm = t.Value<string>("name") ?? "";
                if (nm.Length == 0) continue;
                // For a repeated name, the first entry wins in entryByName; a name flagged as a
                // folder in any of its entries goes into dirNames.
                if (!entryByName.ContainsKey(nm)) entryByName[nm] = (JObject)t;
                if (t.Value<bool?>("folder") ?? false) dirNames.Add(nm);
            }
            // The sorted results are then read by index through the spplfm calls below.
            ScorpioPlayer2027Interop.spplfm_sort(0, 0);
            int cnt = ScorpioPlayer2027Interop.spplfm_count();

            // 目录:去重后按 name 大小写不敏感升序
            var distinctDirs = dirNames.ToList();
            // Folders are listed first, ignoring case, e.g. "b", "A", "c" become "A", "b", "c".
            distinctDirs.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string name in distinctDirs)
            {
                entryByName.TryGetValue(name, out JObject info);
                long sz = info?.Value<long?>("size") ?? -1;
                list.Add(new ScorpioPlayer2027SourceItem
                {
                    Name = name,
                    Path = info?.Value<string>("path") is string ip && ip.Length > 0 ? ip : JoinPath(path, name),
                    IsFolder = true, Size = sz, Url = "", Id = info?.Value<string>("id") ?? "", Kind = 7,
                    SizeText = FormatSize(sz), SourceName = src.Name, RuntimeType = src.RuntimeType,
                    RawJson = info?.Value<string>("raw") ?? ""
                });
            }
            // 文件:按 spplfm 排序结果逐项补齐 kind/大小文本与直链
            for (int i = 0; i < cnt; i++)
            {
                // File entries come in spplfm's order; an index with an empty name is skipped.
                string name = ScorpioPlayer2027Interop.SpplfmName(i);
                if (string.IsNullOrEmpty(name)) continue;
                entryByName.TryGetValue(name, out JObject info);
                // Size, id and kind come from spplfm, while path, url and raw come from the first
                // backend entry with the same name.
                long size = ScorpioPlayer2027Interop.spplfm_size(i);
                list.Add(new ScorpioPlayer2027SourceItem
                {
                    Name = name,
                    Path = info?.Value<string>("path") is string p && p.Length > 0 ? p : JoinPath(path, name),
                    IsFolder = false, Size = size,
                    Url = info?.Value<string>("url") is string iu && iu.Length > 0 ? iu : UrlFor(src, path, name),
                    Id = ScorpioPlayer2027Interop.SpplfmItemId(i),
                    Kind = ScorpioPlayer2027Interop.spplfm_kind(i),
                    SizeText = FormatSize(size), SourceName = src.Name, RuntimeType = src.RuntimeType,
                    RawJson = info?.Value<string>("raw") ?? ""
                });
            }

            // LastItems holds the same item objects as the returned list, so the url fill below
            // shows up in both.
            LastItems.AddRange(list);
            // 补齐直链：url 为空的条目经 UrlFor 组装
            foreach (var it in list)
                if (it.Url.Length == 0)
                    it.Url = UrlFor(src, path, it.Name);
            return list;
        }

        /// <summary>取可用于内建播放器的媒体地址与请求头。
        /// 已是 http(s) 地址时直接返回；否则经 sprch_stream_url 由服务器层解析，结果为 { url, headers }。</summary>
        public bool TryResolveStreamUrl(ScorpioPlayer2027Source src, ScorpioPlayer2027SourceItem item,
            out string url, out System.Collections.Generic.Dictionary<string, string> headers, out string error)
        {
            // The outputs start from the item's own url and headers, so an http or https url
            // returns true without asking the server layer.
            url = item.Url ?? "";
            headers = item.Headers;
            error = "";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return true;

            // 还原存储层条目 JSON，交给服务器层解析真实地址
            string itemJson = !string.IsNullOrEmpty(item.RawJson) ? item.RawJson
                : new JObject
                {
                    ["name"] = item.Name, ["path"] = item.Path, ["id"] = item.Id,
                    ["folder"] = item.IsFolder, ["size"] = item.Size
                }.ToString(Newtonsoft.Json.Formatting.None);

            int rc = ScorpioPlayer2027Interop.sprch_stream_url(src.SettingsJson, itemJson);
            // On failure, url still holds the item's original url and headers still holds the
            // item's headers.
            if (rc != 0)
            {
                error = $"sprch_stream_url({src.RuntimeType}) rc={rc} {ScorpioPlayer2027Interop.SprchLastError()}";
                return false;
            }
            string r = ScorpioPlayer2027Interop.SprchResult();
            if (string.IsNullOrEmpty(r)) { error = "empty sprch_stream_url result"; return false; }
            try
            {
                JObject o = JObject.Parse(r);
                url = o.Value<string>("url") ?? "";
                // Headers are replaced only when the result has a headers object; lookups in the
                // new map ignore case, and null values become empty strings.
                if (o["headers"] is JObject h)
                {
                    headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in h.Properties())
                        headers[prop.Name] = prop.Value?.ToString() ?? "";
                }
                // A parsed result without a url counts as failure, but url and headers still carry
                // what was read.
                return !string.IsNullOrEmpty(url);
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>组装直链。
        /// 仅 SPFS 按 ServerUrl + path + name 拼装（浏览路径的首段即 SPFS 文件夹，路径为空时才补 Folder）；其余类型返回空串。</summary>
        public string UrlFor(ScorpioPlayer2027Source src, string path, string name)
        {
            if (src.RuntimeType == "SPFS")
            {
                var sb = new StringBuilder(src.ServerUrl.TrimEnd('/'));
                sb.Append('/');
                string p = (path ?? "").Trim('/');
                if (p.Length == 0 && !string.IsNullOrEmpty(src.Folder)) { sb.Append(Uri.EscapeDataString(src.Folder)); sb.Append('/'); }
                // Each path segment is escaped on its own so the slashes between them stay; empty
                // segments from doubled slashes are dropped.
                if (p.Length > 0)
                    foreach (string seg in p.Split('/'))
                        if (seg.Length > 0) { sb.Append(Uri.EscapeDataString(seg)); sb.Append('/'); }
                sb.Append(Uri.EscapeDataString(name));
                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Slashes are trimmed from both ends of the parent, so the result never starts with "/":
        /// "/a/b/" and "c" give "a/b/c", and an empty parent gives just the name.
        /// </summary>
        public static string JoinPath(string parent, string name)
        {
            string p = (parent ?? "").Trim('/');
            return p.Length == 0 ? name : p + "/" + name;
        }

        /// <summary>
        /// Uses 1024-based units with one decimal place in the current culture, e.g. 1536 gives
        /// "1.5 KB" and 1048576 gives "1.0 MB"; negative sizes, meaning unknown, give an empty
        /// string.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0) return "";
            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Builds the settings JSON the native backends read, from the source's URL, folder and
        /// credentials. Type names are compared in upper case, so "webdav" and "WebDav" are treated
        /// the same.
        /// </summary>
        public static string BuildSettings(ScorpioPlayer2027Source src)
        {
            // 生成服务器所需的字段
            string kind = (src.RuntimeType ?? "").ToUpperInvariant();
            // 服务器协议字段：WebDAV 注册名为 "WebDAV"
            string serverKind = kind == "WEBDAV" ? "WebDAV" : kind;
            // These common fields are written for every type, and the type-specific branches below
            // may overwrite or add to them.
            var o = new JObject { ["RuntimeType"] = serverKind, ["ServerUrl"] = src.ServerUrl, ["Name"] = src.Name };
            if (!string.IsNullOrEmpty(src.Folder)) o["Folder"] = src.Folder;
            try
            {
                var u = new Uri(src.ServerUrl);
                // ServerPort is set only for a non-default port, and UseHttps only when the URL
                // parses; an unparsable URL leaves both unset.
                if (u.Port > 0 && !u.IsDefaultPort) o["ServerPort"] = u.Port;
                o["UseHttps"] = u.Scheme == "https";
            }
            catch { }
            if (kind == "SMB2" || kind == "SMB3")
            {
                try
                {
                    var u = new Uri(src.ServerUrl);
                    o["HostName"] = u.Host;
                    if (u.Port > 0 && !u.IsDefaultPort) o["Port"] = u.Port;
                    // 默认共享：URL 路径 + 自定义目录
                    string sp = u.AbsolutePath.Trim('/');
                    if (!string.IsNullOrEmpty(src.Folder))
                        sp = string.IsNullOrEmpty(sp) ? src.Folder : sp + "/" + src.Folder;
                    o["Path"] = sp;
                }
                catch { o["Path"] = src.Folder; }
                o["UserName"] = src.UserName; o["Password"] = src.Password;
            }
            else if (kind == "SFTP")
            {
                try
                {
                    var u = new Uri(src.ServerUrl);
                    // For SFTP, a port of 0 or less falls back to 22, and a set Folder replaces
                    // the URL path instead of being appended to it.
                    o["HostName"] = u.Host; o["ServerPort"] = u.Port > 0 ? u.Port : 22;
                    string p = u.AbsolutePath;
                    if (!string.IsNullOrEmpty(src.Folder)) p = src.Folder;
                    o["Path"] = string.IsNullOrEmpty(p) ? "/" : p;
                }
                catch { o["Path"] = string.IsNullOrEmpty(src.Folder) ? "/" : src.Folder; }
                o["UserName"] = src.UserName; o["Password"] = src.Password;
            }
            else if (kind == "NFS")
            {
                try
                {
                    var u = new Uri(src.ServerUrl);
                    o["HostName"] = u.Host;
                    string p = u.AbsolutePath;
                    if (!string.IsNullOrEmpty(src.Folder)) p = src.Folder;
                    // NFS writes Path only when it is non-empty and not just "/", and always sends
                    // user and group ids of 0.
                    if (!string.IsNullOrEmpty(p) && p != "/") o["Path"] = p;
                }
                catch { if (!string.IsNullOrEmpty(src.Folder)) o["Path"] = src.Folder; }
                o["UserID"] = 0; o["GroupID"] = 0;
            }
            else if (kind == "SPMS")
            {
                // When no port is given, 3320 is used; an unparsable URL sends the raw ServerUrl
                // as Host.
                try { var u = new Uri(src.ServerUrl); o["Host"] = u.Host; o["HostName"] = u.Host; o["Port"] = u.Port > 0 ? u.Port : 3320; }
                catch { o["Host"] = src.ServerUrl; o["Port"] = 3320; }
            }
            else if (kind == "WEBDAV")
            {
                // For WebDAV, a set Folder replaces the URL path, and credentials are written only
                // when they are non-empty.
                try { var u = new Uri(src.ServerUrl); string p = u.AbsolutePath; if (!string.IsNullOrEmpty(src.Folder)) p = src.Folder; if (!string.IsNullOrEmpty(p)) o["Path"] = p; }
                catch { if (!string.IsNullOrEmpty(src.Folder)) o["Path"] = src.Folder; }
                if (!string.IsNullOrEmpty(src.UserName)) o["UserName"] = src.UserName;
                if (!string.IsNullOrEmpty(src.Password)) o["Password"] = src.Password;
            }
            else if (kind == "JELLYFIN" || kind == "EMBY")
            {
                // FullUrl 原样保留 ServerUrl（含协议、端口与主机）
                o["FullUrl"] = src.ServerUrl;
                // 用户名密码字段：
                //   - UserName == "apikey"（不区分大小写）时把 Password 当作 APIKey 使用
                //   - 其他情况下原样写入 UserName / Password
                if (string.Equals(src.UserName, "apikey", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(src.Password))
                    o["APIKey"] = src.Password;
                else
                {
                    if (!string.IsNullOrEmpty(src.UserName)) o["UserName"] = src.UserName;
                    if (!string.IsNullOrEmpty(src.Password)) o["Password"] = src.Password;
                }
            }
            else if (kind == "DLNA")
            {
                string u = !string.IsNullOrEmpty(src.Folder) ? src.Folder : src.ServerUrl;
                if (u.StartsWith("dlna://", StringComparison.OrdinalIgnoreCase)) u = u.Substring(7).Trim('/');
                o["UDN"] = u;
            }
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// The settings JSON is stored as a string value inside the record, not as a nested object.
        /// </summary>
        private static string ToJson(ScorpioPlayer2027Source src)
        {
            return new JObject
            {
                ["name"] = src.Name,
                ["runtimeType"] = src.RuntimeType,
                ["serverUrl"] = src.ServerUrl,
                ["folder"] = src.Folder,
                ["settings"] = src.SettingsJson,
                ["user"] = src.UserName,
                ["password"] = src.Password
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// A record without a name takes its store key; missing fields become empty strings, and
        /// any parse failure returns null so Load skips that record.
        /// </summary>
        private static ScorpioPlayer2027Source FromJson(string key, string json)
        {
            try
            {
                JObject o = JObject.Parse(json);
                return new ScorpioPlayer2027Source
                {
                    Name = o.Value<string>("name") ?? key,
                    RuntimeType = o.Value<string>("runtimeType") ?? "",
                    ServerUrl = o.Value<string>("serverUrl") ?? "",
                    Folder = o.Value<string>("folder") ?? "",
                    SettingsJson = o.Value<string>("settings") ?? "",
                    UserName = o.Value<string>("user") ?? "",
                    Password = o.Value<string>("password") ?? ""
                };
            }
            catch { return null; }
        }
    }
}
