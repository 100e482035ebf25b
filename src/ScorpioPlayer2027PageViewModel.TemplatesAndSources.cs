/*
 * Hosts the template and source features of the player view model: it plugs the native item store,
 * the shared HTTP io and the accessor backends into the native layer, then builds WinUI trees from
 * rendered template pages. BootTemplatesAndSources must run before templates or sources are used,
 * because it installs the io, registers backends and handlers, and loads the player menu and the
 * saved sources. Template clicks enter through OnTemplateAction, which navigates, stores values,
 * invokes handlers or opens links. RenderTemplateAsync and TemplateBackAsync share _pageStack so
 * that back navigation works. Remote-control commands, source browsing and remote playback reach
 * the same playback state the rest of the class uses.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using Thickness = Microsoft.UI.Xaml.Thickness;
using Colors = Microsoft.UI.Colors;

namespace WelnoVik
{
    public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
    {
        /// <summary>Download a fetched subtitle result and attach it to playback.</summary>
        public async Task<string> DownloadSubtitleAsync(int index)
        {
            // Checks the index against the count from the last fetch. The native download runs
            // only for an index that exists.
            int n = ScorpioPlayer2027Interop.spsubfetch_result_count();
            if (index < 0 || index >= n)
                return ToJson(new { op = "subdl", ok = false, index, count = n, error = "subtitle index out of range" });
            int rc = ScorpioPlayer2027Interop.spsubfetch_download(index);
            if (rc != 0)
                return ToJson(new { op = "subdl", ok = false, index, rc, error = ScorpioPlayer2027Interop.SpsubfetchLastError() });
            // The payload stays in native memory. A null pointer or a zero size is reported as a
            // failed result, never as an empty file.
            IntPtr p = ScorpioPlayer2027Interop.spsubfetch_data(index, out UIntPtr sz);
            if (p == IntPtr.Zero || (long)sz == 0)
                return ToJson(new { op = "subdl", ok = false, index, rc = -1, error = "empty subtitle payload" });
            // Copies the native buffer into a managed array before anything else runs. The file
            // write and the playback call then work on managed data only.
            byte[] data = new byte[(long)sz];
            System.Runtime.InteropServices.Marshal.Copy(p, data, 0, data.Length);
            string ext = ScorpioPlayer2027Interop.SpsubfetchResultExt(index);
            // An empty extension falls back to ".srt", and a bare one gains its dot. For example
            // "ass" becomes ".ass", so index 3 is written as sp2027-sub-3.ass in the temp folder.
            if (string.IsNullOrEmpty(ext)) ext = ".srt";
            if (!ext.StartsWith(".")) ext = "." + ext;
            // The file name depends only on the index and the extension. Downloading the same
            // index again overwrites the earlier file.
            string outPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sp2027-sub-" + index + ext);
            System.IO.File.WriteAllBytes(outPath, data);
            int trackCount = await _playback.AddExternalSubtitleAsync(outPath);
            // subtitleId carries the track count that the playback returns after adding the file.
            return ToJson(new { op = "subdl", ok = true, index, bytes = data.Length, path = outPath, subtitleId = trackCount });
        }

        /// <summary>
        /// Escapes a string for use inside a JSON string literal. Null or empty input gives "".
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char c in s) {
                switch (c) {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The page's root element. The view sets it.
        /// </summary>
        public FrameworkElement PageRoot { get; set; }

        // ---- template UI hosting (sptpl document -> WinUI tree) ----
        public string TemplateName { get => _templateName; set => Set(nameof(TemplateName), ref _templateName, value); }
        public string TemplatePage { get => _templatePage; set => Set(nameof(TemplatePage), ref _templatePage, value); }
        public int TemplateNodeCount { get => _templateNodeCount; set => Set(nameof(TemplateNodeCount), ref _templateNodeCount, value); }
        public string TemplateStatus { get => _templateStatus; set => Set(nameof(TemplateStatus), ref _templateStatus, value); }
        public bool TemplateVisible { get => _templateVisible; set => Set(nameof(TemplateVisible), ref _templateVisible, value); }
        /// <summary>
        /// The panel that RenderTemplateAsync fills with the built page tree.
        /// </summary>
        public UIElement TemplateContent => _templateHost;
        public string MenuTemplate { get => _menuTemplate; set => Set(nameof(MenuTemplate), ref _menuTemplate, value); }

        /// <summary>boot all C++ seams: item store backend, http io, templates,
        /// sources, source backends</summary>
        private void BootTemplatesAndSources()
        {
            // The flag is set before the try block. A boot that fails partway is therefore not
            // retried by a later call.
            if (_templatesBooted) return;
            _templatesBooted = true;
            try {
                // If the file-backed item store cannot be installed, the memory backend is used.
                // The load after it then runs against whichever backend is active.
                int rc = ScorpioPlayer2027ItemStoreBackend.Install();
                if (rc != 0) { Log("item-store file backend failed rc=" + rc + " — falling back to memory"); ScorpioPlayer2027Interop.spis_use_memory_backend(); }
                int ld = ScorpioPlayer2027Interop.spis_load();
                Log($"item-store backend rc={rc} load rc={ld} dir={ScorpioPlayer2027ItemStoreBackend.Describe()}");

                // one shared ScorpioX http io behind spfsc / sptf / sprch
                IntPtr winHttp = ScorpioPlayer2027Interop.ixrevik_http_winhttp();
                // The io exists only when the WinHTTP transport exists. Without it every later io
                // binding is skipped and fscBind is logged as -1.
                IntPtr http = winHttp == IntPtr.Zero ? IntPtr.Zero : ScorpioPlayer2027Interop.ixrevik_io_over_http(winHttp, IntPtr.Zero);
                if (http != IntPtr.Zero) { ScorpioPlayer2027Interop.sptf_set_io(http); ScorpioPlayer2027Interop.spfsc_set_io(http); ScorpioPlayer2027Interop.sprch_set_io(http); }
                int fscBind = http != IntPtr.Zero && winHttp != IntPtr.Zero ? ScorpioPlayer2027Interop.spfsc_bind_http(http, winHttp) : -1;
                Log($"spfsc_bind_http -> {fscBind}");
                if (http != IntPtr.Zero && winHttp != IntPtr.Zero) {
                    // These bindings sit in separate try blocks. A component whose entry point is
                    // missing is skipped without stopping the rest of the boot.
                    try { ScorpioPlayer2027Interop.spwd_bind_http(http, winHttp); } catch { }
                }
                if (http != IntPtr.Zero) {
                    try { ScorpioPlayer2027Interop.spdmc_set_io(http); } catch { }
                    try { ScorpioPlayer2027Interop.spjelly_set_io(http); } catch { }
                    try { ScorpioPlayer2027Interop.spemby_set_io(http); } catch { }
                    try { ScorpioPlayer2027Interop.spsubfetch_set_io(http); } catch { }
                }

                // sprch registry of accessor handlers
                ScorpioPlayer2027Interop.sprch_reset();
                // The io is bound to sprch again after the registry reset. The built-in handlers
                // and the handlers registered below then come after that binding.
                if (http != IntPtr.Zero) { try { ScorpioPlayer2027Interop.sprch_set_io(http); } catch { } }
                int builtins = ScorpioPlayer2027Interop.sprch_register_builtin();

                // ungrouped spffa_<id> family (casefolded ids, e.g. SMB3 -> smb3)
                ScorpioPlayer2027Interop.spffa_reset();
                // Each backend getter runs inside RegisterSpffaBackend. A missing native export is
                // logged and skipped instead of aborting the boot.
                RegisterSpffaBackend("smb2", () => ScorpioPlayer2027Interop.spsmbc_spffa_backend());
                // The SMB3 backend is registered through a copy whose id is replaced with "smb3",
                // so it is listed under that casefolded id.
                RegisterSpffaBackend("smb3", () => CloneSpffaBackendWithId(ScorpioPlayer2027Interop.spsmb3c_spffa_backend(), "smb3"));
                RegisterSpffaBackend("sftp", () => ScorpioPlayer2027Interop.spsftpc_spffa_backend());
                RegisterSpffaBackend("nfs", () => ScorpioPlayer2027Interop.spnfsc_spffa_backend());

                // accessor handlers backed by the same casefolded spffa (runtime type → handler)
                RegisterSprchHandler("SMB2", () => ScorpioPlayer2027Interop.spsmbc_sprch_handler());
                // The SMB3 handler is likewise a copy whose runtime type field is rewritten to
                // "SMB3".
                RegisterSprchHandler("SMB3", () => CloneSprchHandlerWithType(ScorpioPlayer2027Interop.spsmb3c_sprch_handler(), "SMB3"));
                RegisterSprchHandler("SFTP", () => ScorpioPlayer2027Interop.spsftpc_sprch_handler());
                RegisterSprchHandler("NFS", () => ScorpioPlayer2027Interop.spnfsc_sprch_get());
                RegisterSprchHandler("SPMS", () => ScorpioPlayer2027Interop.spms3c_sprch());
                RegisterSprchHandler("DLNA", () => ScorpioPlayer2027Interop.spdmc_sprch());
                RegisterSprchHandler("WebDAV", () => ScorpioPlayer2027Interop.spwd_sprch_get());
                RegisterSprchHandler("JELLYFIN", () => ScorpioPlayer2027Interop.spjelly_sprch_get());
                RegisterSprchHandler("EMBY", () => ScorpioPlayer2027Interop.spemby_sprch_get());

                // templates: the player-menu group
                string menu = LoadPlayerMenuJson();
                // The menu is registered only when the JSON was found. An empty result from
                // LoadPlayerMenuJson is logged as missing.
                if (!string.IsNullOrEmpty(menu)) {
                    bool added = ScorpioPlayer2027Templates.EnsurePlayerMenu(menu);
                    Log($"playermenu.json registered={added} bytes={menu.Length}");
                } else Log("playermenu.json missing from the package");

                // sources
                int loaded = _sourceManager.Load();
                // Sources is a UI-bound collection, so it is refilled on the UI thread from the
                // manager's list.
                UiDispatch.RunAtUI(() => { Sources.Clear(); foreach (var s in _sourceManager.Sources) Sources.Add(s); });
                Log($"sources loaded: {loaded}; sprch builtins={builtins} total={ScorpioPlayer2027Interop.sprch_count()} spffa={ScorpioPlayer2027Interop.spffa_backend_count()}");

                _remoteReceiver.LogHook = Log;
                _remoteReceiver.OnCommand = HandleRemoteCommand;
                // Commands from the receiver arrive in HandleRemoteCommand. The receiver is
                // started with port 3399.
                _remoteReceiver.Start(3399);
            } catch (Exception ex) { Log("BootTemplatesAndSources failed: " + ex.Message); }
            // BootAgentControl is started on the thread pool after the try block. It runs even
            // when the boot above failed.
            System.Threading.Tasks.Task.Run(() => BootAgentControl());
        }
        public ScorpioPlayer2027RemoteReceiver Remote => _remoteReceiver;
        /// <summary>
        /// Registers the native backend that getter returns. A zero pointer is skipped without a
        /// log line. The id appears only in log text.
        /// </summary>
        private void RegisterSpffaBackend(string id, Func<IntPtr> getter)
        {
            try {
                IntPtr b = getter();
                if (b != IntPtr.Zero) {
                    int rc = ScorpioPlayer2027Interop.spffa_register(b);
                    Log($"spffa backend registered: {id} rc={rc} count={ScorpioPlayer2027Interop.spffa_backend_count()}");
                }
            } catch (Exception ex) { Log($"spffa backend {id} missing: " + ex.Message); }
        }
        /// <summary>
        /// Same pattern as RegisterSpffaBackend, applied to accessor handlers. rt is used only for
        /// logging.
        /// </summary>
        private void RegisterSprchHandler(string rt, Func<IntPtr> getter)
        {
            try {
                IntPtr h = getter();
                if (h != IntPtr.Zero) {
                    int rc = ScorpioPlayer2027Interop.sprch_register(h);
                    Log($"sprch handler registered: {rt} rc={rc} count={ScorpioPlayer2027Interop.sprch_count()}");
                }
            } catch (Exception ex) { Log($"sprch handler {rt} missing: " + ex.Message); }
        }
        // Clone helpers — register a second ungrouped SPFFA under a different casefolded id
        private static IntPtr CloneSpffaBackendWithId(IntPtr src, string id)
        {
            if (src == IntPtr.Zero) return IntPtr.Zero;
            // Copies 72 bytes (nine 8-byte slots) from the source backend struct into new
            // unmanaged memory. The copy goes through a managed byte array.
            const int SZ = 9 * 8; IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(SZ);
            byte[] b = new byte[SZ]; System.Runtime.InteropServices.Marshal.Copy(src, b, 0, SZ);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, p, SZ);
            IntPtr pid = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(id);
            // The second 8-byte slot, at byte offset 8, is overwritten with a pointer to the new
            // ANSI id. The rest of the copy keeps the source backend's values.
            System.Runtime.InteropServices.Marshal.WriteIntPtr(p, 8, pid); // id offset
            // Both allocations are kept in _pinnedNativeStructs. The registered pointer and its id
            // string therefore stay referenced after this method returns.
            _pinnedNativeStructs.Add(p); _pinnedNativeStructs.Add(pid); return p;
        }
        private static IntPtr CloneSprchHandlerWithType(IntPtr src, string runtimeType)
        {
            if (src == IntPtr.Zero) return IntPtr.Zero;
            // Copies 48 bytes (3 * 16) of the source handler struct into new unmanaged memory.
            const int SZ = 3 * 16; IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(SZ);
            byte[] b = new byte[SZ]; System.Runtime.InteropServices.Marshal.Copy(src, b, 0, SZ);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, p, SZ);
            IntPtr pt = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(runtimeType);
            // The runtime type pointer sits at offset 0. Only that field differs from the source
            // handler.
            System.Runtime.InteropServices.Marshal.WriteIntPtr(p, 0, pt); // runtime_type offset
            _pinnedNativeStructs.Add(p); _pinnedNativeStructs.Add(pt); return p;
        }

        /// <summary>
        /// Maps a remote command name onto the player's own actions. Names that are not listed do
        /// nothing.
        /// </summary>
        private void HandleRemoteCommand(int cmdId, string cmdName, ulong pos, int volPermille, int ratePermille, string uri)
        {
            switch (cmdName) {
                case "TogglePlayPause": PlayPauseAsync(); break;
                case "Play": if (!IsPlaying) PlayPauseAsync(); break;
                case "Pause": if (IsPlaying) PlayPauseAsync(); break;
                // Pauses first if playing, then seeks to 0, so Stop leaves playback paused at the
                // start.
                case "Stop": if (IsPlaying) PlayPauseAsync(); Seek(0); break;
                // FastForward and Rewind move by 10 seconds. Rewind is clamped at 0, so from 4 s
                // it goes to 0, not -6.
                case "FastForward": Seek(PositionSeconds + 10); break;
                case "Rewind": Seek(Math.Max(0, PositionSeconds - 10)); break;
                case "Seek": Seek(pos); break;
                // StepVolume takes a delta, so the target is turned into target minus current. For
                // example volPermille 500 with Volume 0.8 gives a step of -0.3. A negative
                // permille is ignored.
                case "Volume": case "SetVolume": if (volPermille >= 0) StepVolume(Math.Clamp(volPermille / 1000.0, 0, 1) - Volume); break;
                // Mute steps by -Volume to reach 0. When the volume is already 0, it steps by +1.
                case "ToggleMuted": StepVolume(Volume > 0 ? -Volume : 1); break;
                case "FullScreen": SetWindowMode(WindowMode == "fullscreen" ? "windowed" : "fullscreen"); break;
                // The rate is permille clamped to 0.25..4, then applied as a delta. For example
                // 1500 with a current rate of 1.0 steps by +0.5. Zero or negative values are
                // ignored.
                case "Rate": if (ratePermille > 0) StepPlaybackRate(Math.Clamp(ratePermille / 1000.0, 0.25, 4) - PlaybackRate); break;
                // Back leaves a template page first. With no template shown it closes the home
                // view instead.
                case "GoBack": if (TemplateVisible) _ = TemplateBackAsync(); else if (HomeVisible) HomeVisible = false; break;
                case "PlayUri": if (!string.IsNullOrEmpty(uri)) { _ = PlayRemoteAsync(uri, uri, false); } break;
            }
        }

        /// <summary>playermenu.json from the package root (installed or AppContext)</summary>
        private static string LoadPlayerMenuJson()
        {
            // Each root is tried in order: first its own playermenu.json, then
            // package/playermenu.json. The first file found wins.
            try {
                foreach (string root in new[] { AppPaths.InstalledLocation, AppContext.BaseDirectory }) {
                    if (string.IsNullOrEmpty(root)) continue;
                    string f = System.IO.Path.Combine(root, "playermenu.json");
                    if (System.IO.File.Exists(f)) return System.IO.File.ReadAllText(f);
                    f = System.IO.Path.Combine(root, "package", "playermenu.json");
                    if (System.IO.File.Exists(f)) return System.IO.File.ReadAllText(f);
                }
            } catch { }
            return "";
        }

        /// <summary>Render a template (e.g. "settings.json" or handlerpage.json)
        /// and host its controls in the app UI. Returns leaf rows.</summary>
        public async Task<int> RenderTemplateAsync(string template, string pageKey, bool push = true)
        {
            // A null or empty template name means settings.json.
            if (string.IsNullOrEmpty(template)) template = "settings.json";
            // Error codes: -1 when the native template engine reports no version, -2 when the
            // template is not in the bundle, -3 when the render fails. On -3 the session warnings
            // become the status text.
            if (string.IsNullOrEmpty(ScorpioPlayer2027Interop.SptplVersion())) return -1;
            if (!ScorpioPlayer2027Templates.Has(template)) {
                TemplateStatus = template + " is not in the bundle"; Log("render: template missing " + template); return -2;
            }
            ScorpioPlayer2027Templates.ConfigureContext(ScorpioPlayer2027Interop.SptplLanguage(), AppVersionString, false);
            if (!_session.Render(template, pageKey ?? "", 0)) {
                TemplateStatus = string.Join("; ", _session.Warnings);
                Log("render failed: " + TemplateStatus); return -3;
            }
            if (push) {
                // A page key is pushed only if it is not already on top. Re-rendering the current
                // page therefore does not grow the stack. A null key is stored as "".
                if (_pageStack.Count == 0 || _pageStack[_pageStack.Count - 1] != pageKey) _pageStack.Add(pageKey ?? "");
            }
            int rows = 0;
            // Building the tree and setting the bound properties must happen on the UI thread.
            // rows is filled inside the callback and read after it is awaited.
            await RunAtUIAsync(() => {
                var tree = ScorpioPlayer2027TemplateUI.BuildPage(_session, OnTemplateAction);
                _templateHost.Children.Clear();
                _templateHost.Children.Add(tree);
                TemplateName = template;
                TemplatePage = pageKey ?? "";
                TemplateNodeCount = _session.Nodes.Count;
                rows = CountRows();
                TemplateStatus = $"{template} · {TemplateNodeCount} nodes · {_session.Sections().Count} sections";
                TemplateVisible = true;
                // Showing a template page hides the agent view.
                AgentVisible = false;
            });
            Log($"render {template} page='{pageKey}' nodes={_session.Nodes.Count} rows={rows}");
            return rows;
        }

        /// <summary>
        /// The leaf row count is the item total across all sections of the current render. Sections
        /// themselves are not counted.
        /// </summary>
        private int CountRows()
        {
            int rows = 0;
            foreach (string sec in _session.Sections()) rows += _session.ItemsOfSection(sec).Count;
            return rows;
        }

        /// <summary>Enumerated rows of the current render as a JSON array.</summary>
        public string TemplateRowsJson()
        {
            // One JSON object per item, in section order. Each object carries its section name, so
            // rows from different sections stay distinguishable.
            var arr = new JArray();
            foreach (string sec in _session.Sections())
                foreach (ScorpioPlayer2027Node n in _session.ItemsOfSection(sec))
                    arr.Add(new JObject { ["section"] = sec, ["path"] = n.Path, ["type"] = n.Type, ["text"] = n.Text, ["handler"] = n.Handler, ["values"] = n.ValueCount });
            return arr.ToString(Formatting.None);
        }

        /// <summary>
        /// Runs each action on the thread pool, so the UI event returns at once. Any exception is
        /// logged, not thrown.
        /// </summary>
        private void OnTemplateAction(ScorpioPlayer2027TemplateAction action)
        {
            Task.Run(async () => { try {
                switch (action.Kind) {
                    case TemplateActionKind.Navigate:
                        await OnTemplateNavigateAsync(action.Node);
                        break;
                    case TemplateActionKind.SetValue:
                        LastTemplateAction = "set " + action.Node?.Key + "=" + action.Value;
                        // The value is written to the local item store under the node's key. A
                        // node without a key writes under "".
                        ScorpioPlayer2027TemplateSession.SetValue(action.Node?.Key ?? "", action.Value, ItemStoreScope.Local);
                        Log("setting " + LastTemplateAction);
                        break;
                    case TemplateActionKind.Invoke: {
                        // The handler receives a snapshot of the current control values. Its
                        // result is handled in order: Reload wins over GoBack, and GoBack wins
                        // over a new page.
                        var result = _session.Invoke(action.Node, CurrentSettingsForHandler());
                        LastTemplateAction = $"invoke {action.Value} rc={result.Code} ok={result.Ok} {result.Message}";
                        Log("handler " + LastTemplateAction);
                        if (result.Reload) {
                            // reload: re-show the current page (handler side data may have changed)
                            await RenderTemplateAsync(_session.TemplateName, _session.PageKey);
                        }
                        else if (result.GoBack) {
                            await TemplateBackAsync();
                        }
                        else if (result.NewPageJson.Length > 0) {
                            // the validator/handler produced a fresh page
                            await RenderTemplateJsonAsync(result.NewPageJson);
                        }
                        break;
                    }
                    case TemplateActionKind.OpenUrl:
                        LastTemplateAction = "open " + action.Value;
                        // A malformed URL throws in the Uri constructor. That exception is
                        // swallowed here, and the launch result is not awaited.
                        try { _ = Windows.System.Launcher.LaunchUriAsync(new Uri(action.Value)); } catch (Exception) { }
                        break;
                }
            } catch (Exception ex) { Log("template action failed: " + ex.Message); } });
        }

        /// <summary>Settings snapshot exposed to the native settings-changed handler.</summary>
        private IDictionary<string, string> CurrentSettingsForHandler()
        {
            // Only keyed, non-section nodes of the four editable control types are included. Each
            // value is read from the local store, falling back to the node's default.
            var dict = new Dictionary<string, string>();
            foreach (ScorpioPlayer2027Node n in _session.Nodes)
                if (!n.IsSection && !string.IsNullOrEmpty(n.Key) &&
                    (n.Type == "ToggleSwitch" || n.Type == "TextBox" || n.Type == "MultiValue" || n.Type == "Slider"))
                    dict[n.Key] = ScorpioPlayer2027TemplateSession.GetValue(n.Key, n.DefaultValue, ItemStoreScope.Local);
            return dict;
        }

        /// <summary>Render a template whose page data comes from native JSON (an
        /// apply result's newPageJson).</summary>
        public Task<int> RenderTemplateJsonAsync(string groupJson)
        {
            // Empty JSON returns -1 without rendering.
            if (string.IsNullOrEmpty(groupJson)) return Task.FromResult(-1);
            // register under a stable key
            ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", groupJson);
            return RenderTemplateAsync("handlerpage.json", "");
        }

        /// <summary>Navigate to a template node's child page: tries the node path,
        /// then the node path under the current page.</summary>
        public async Task<int> OnTemplateNavigateAsync(ScorpioPlayer2027Node node)
        {
            // A null node or a node without a path cannot be navigated. Both cases return -1.
            if (node == null) return -1;
            if (string.IsNullOrEmpty(node.Path)) {
                LastTemplateAction = "navigate-refused " + node.Text;
                return -1;
            }
            // try several key shapes, the first non-empty render wins
            var keys = new List<string>();
            keys.Add(node.Path);
            if (!string.IsNullOrEmpty(_session.PageKey))
                keys.Add(_session.PageKey.TrimEnd('/') + "/" + node.Path);
            foreach (string candidate in keys) {
                // Each candidate is rendered and pushed. Only a positive row count stops the loop.
                // If no candidate yields rows, 0 is returned.
                int rows = await RenderTemplateAsync(_session.TemplateName, candidate, push: true);
                if (rows > 0) { LastTemplateAction = "navigate " + candidate; return rows; }
            }
            LastTemplateAction = "navigate-empty " + node.Path;
            return 0;
        }

        /// <summary>
        /// The menu row count, or -1 when counting throws.
        /// </summary>
        private int SafeMenuRows() { try { return PlayerMenuRowCount(); } catch { return -1; } }

        /// <summary>Ids of the registered accessor backends.</summary>
        public string[] AccessorBackends()
        {
            try {
                int n = ScorpioPlayer2027Interop.spffa_backend_count();
                // A native count of zero or less gives an empty array. Any interop failure also
                // gives an empty array.
                if (n <= 0) return Array.Empty<string>();
                var ids = new string[n];
                for (int i = 0; i < n; i++) ids[i] = ScorpioPlayer2027Interop.SpffaBackendId(i);
                return ids;
            } catch { return Array.Empty<string>(); }
        }
        public async Task<bool> TemplateBackAsync()
        {
            // Returns false when only one page or none is on the stack. The current page then
            // stays.
            if (_pageStack.Count > 1) {
                _pageStack.RemoveAt(_pageStack.Count - 1);
                string prev = _pageStack[_pageStack.Count - 1];
                // pop one more so RenderTemplateAsync re-pushes exactly once below
                _pageStack.RemoveAt(_pageStack.Count - 1);
                await RenderTemplateAsync(_session.TemplateName, prev, push: true);
                return true;
            }
            return false;
        }

        public MenuFlyout BuildPlayerMenu()
        {
            // Built from the template named in MenuTemplate, with menu clicks routed to
            // OnTemplateAction.
            var menu = ScorpioPlayer2027TemplateUI.BuildMenu(MenuTemplate, OnTemplateAction);
            menu.Closed += (_, __) => { };
            Log($"player menu built from {MenuTemplate}: {menu.Items.Count} sections");
            return menu;
        }

        public int PlayerMenuRowCount()
        {
            return ScorpioPlayer2027TemplateUI.CountMenuRows(MenuTemplate);
        }

        /// <summary>Show the player menu as a flyout.</summary>
        public void ShowPlayerMenu(FrameworkElement anchor, Point? at = null)
        {
            // Does nothing without an anchor. The flyout is built and shown on the UI thread, and
            // failures are logged.
            if (anchor == null) return;
            UiDispatch.RunAtUI(() => {
                try {
                    var flyout = BuildPlayerMenu();
                    // A given point positions the flyout relative to the anchor. Otherwise the
                    // flyout opens below the anchor, aligned to its left edge.
                    if (at.HasValue) flyout.ShowAt(anchor, new FlyoutShowOptions { Position = at.Value });
                    else flyout.ShowAt(anchor, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
                    Log($"player menu shown: {flyout.Items.Count} sections");
                } catch (Exception ex) { Log("show player menu failed: " + ex.Message); }
            });
        }

        /// <summary>Register a source by name, runtime type and server URL.</summary>
        public async Task<int> AddSourceAsync(string name, string runtimeType, string serverUrl, string folder = "", string userName = "", string password = "")
        {
            var src = new ScorpioPlayer2027Source {
                Name = name, RuntimeType = runtimeType.ToUpperInvariant(), ServerUrl = serverUrl.TrimEnd('/'),
                Folder = folder, UserName = userName, Password = password
            };
            // The settings JSON is built from the finished object, so it needs the normalized
            // fields set above.
            src.SettingsJson = ScorpioPlayer2027SourceManager.BuildSettings(src);
            if (!_sourceManager.Add(src)) { TemplateStatus = "add source failed: " + _sourceManager.LastError; return -1; }
            await RunAtUIAsync(() => { Sources.Clear(); foreach (var s in _sourceManager.Sources) Sources.Add(s); });
            Log($"source added: {src.Name} {src.RuntimeType} {src.ServerUrl}");
            // Returns the new source count, or -1 when the manager rejects the source.
            return Sources.Count;
        }

        /// <summary>Browse a source through its registered SPFFA: validate, then Browse(path).</summary>
        public async Task<int> BrowseSourceAsync(string name, string path)
        {
            ScorpioPlayer2027Source? src = _sourceManager.Find(name);
            if (src == null) { TemplateStatus = "no source named " + name; return -1; }
            // A failed validation does not stop the browse. Its code and message are only added to
            // the status text.
            string validateErr; int rc = _sourceManager.Validate(src, out validateErr);
            var items = _sourceManager.Browse(src, path ?? "");
            await RunAtUIAsync(() => {
                SourceItems.Clear();
                foreach (var it in items) SourceItems.Add(it);
                // The folder name shows "source / path" when a path is given. The folder name also
                // feeds the resume key in PlayRemoteAsync.
                FolderName = src.Name + (string.IsNullOrEmpty(path) ? "" : " / " + path);
                HasFiles = SourceItems.Count > 0;
                StatusText = $"{src.Name}: {SourceItems.Count} entries" + (rc != 0 ? $" (validate rc={rc} {validateErr})" : "");
            });
            Log($"browse {name} '{path}' -> {items.Count} (validate rc={rc} '{validateErr}', browse err='{_sourceManager.LastError}')");
            return items.Count;
        }

        /// <summary>JSON blob of the current source listing for web hosts.</summary>
        public string SourceItemsJson()
        {
            var arr = new JArray();
            // One object per entry in the current listing, with its name, path, folder flag, size,
            // url, id and kind.
            foreach (var it in SourceItems) arr.Add(new JObject {
                ["name"] = it.Name, ["path"] = it.Path, ["folder"] = it.IsFolder, ["size"] = it.Size,
                ["url"] = it.Url, ["id"] = it.Id, ["kind"] = it.Kind
            });
            return arr.ToString(Formatting.None);
        }

        /// <summary>Play a remote source URL. With viaStream or request headers the
        /// URL is opened through the HTTP range-stream bridge; when that fails and
        /// no headers were given, the plain url path is used instead.</summary>
        public async Task<bool> PlayRemoteAsync(string url, string name, bool viaStream = false,
            IReadOnlyDictionary<string, string>? headers = null, double? startAtOverride = null)
        {
            if (string.IsNullOrEmpty(url)) { StatusText = "no url"; return false; }
            // The resume position is keyed by "http", the current folder name and the item name.
            // It is used only beyond 5 s, so 3.2 s starts at 0. An explicit override, even 0,
            // always wins.
            double resume = ScorpioPlayer2027Remember.GetResume(ScorpioPlayer2027Remember.KeyFor("http", FolderName, name));
            double startAt = startAtOverride ?? (resume > 5 ? resume : 0);
            Log($"netplay {name} {url} resume={resume:0.0}s via={(viaStream || headers != null ? "stream" : "url")}");
            // The stream bridge is used when it is requested or when headers are non-empty.
            // Otherwise the URL goes straight to PlayPathAsync.
            if (viaStream || (headers != null && headers.Count > 0)) {
                await EnsureMediaPlayerOnUI();
                // The generation is bumped and the subtitle cue queue is cleared under its lock.
                // The previous stream is disposed before the new one is opened.
                _playGeneration++;
                lock (_cueLock) { _cueQueue.Clear(); _shownCue = null; }
                try { _activeStream?.Dispose(); } catch { }
                _activeStream = null;
                // stream bridge (HTTP/DLNA/jellyfin/emby), host headers supported
                var http = new ScorpioPlayer2027HttpRangeStream(url, 1024 * 1024, null, headers);
                if (!await _playback.OpenStreamAsync(http.AsRandomAccessStream(), name, -1, startAt)) {
                    Log("stream bridge failed; falling back to the url path");
                    try { http.Dispose(); } catch { }
                    // Without headers the plain URL can still be played. With headers it cannot,
                    // since that path carries none, so false is returned.
                    if (headers == null || headers.Count == 0) { await PlayPathAsync(url, name, -1, startAt); return _usingOwnEngine; }
                    return false;
                }
                // The opened stream is kept in _activeStream, so it lives until the next remote
                // play replaces and disposes it.
                _activeStream = http; _usingOwnEngine = true;
                _playingPath = url;
                await AdoptOpenSourceAsync(name, startAt);
                Log($"netplay stream: {http}");
                return true;
            }
            await PlayPathAsync(url, name, -1, startAt);
            // Reports whether the player's own engine ended up playing.
            return _usingOwnEngine;
        }
    }
}
