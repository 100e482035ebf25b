/*
 * The partial view model answers a remote agent with JSON replies and holds the player page's
 * bindable state. The agent methods report the home listing and the sources, render a bundled
 * template and touch one of its gadgets, run a player-menu row, and capture a PNG of the window
 * with the current decoded video frame drawn into it. Template calls depend on each other:
 * AgentTplRenderAsync fills _session.Nodes, and AgentTplClickAsync resolves its paths against
 * those nodes. Work on UI objects goes through RunAtUIAsync or UiDispatch. The constructor wires
 * the commands and log hooks, then starts the engines and restores the last folder.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Graphics.Imaging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Playback;

namespace WelnoVik
{
    public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
    {
        #region 远程协议 JSON 接口（fork）

        /// <summary>当前 Home 内容为 JSON：{ok, engine, row_count, status, rows:[...], items:[...]}。
        /// item 含 row/cell/row_key/title/subtitle/source/path/url/resume_sec/playable。</summary>
        public async System.Threading.Tasks.Task<AgentReply> AgentHomeAsync()
        {
            // A negative row count from the refresh shows up only in the "ok" field of the JSON.
            // The reply itself is still built with AgentReply.Ok.
            int rows = await RefreshHomeAsync(showPane: false);
            var items = new JArray();
            // HomeItems is enumerated inside RunAtUIAsync, so the items are read on the UI thread.
            // The JArray filled there is read only after the await returns.
            await RunAtUIAsync(() =>
            {
                foreach (var it in HomeItems)
                    items.Add(new JObject
                    {
                        ["row"]        = it.RowIndex,
                        ["cell"]       = it.CellIndex,
                        ["row_key"]    = it.RowKey,
                        ["title"]      = it.Title,
                        ["subtitle"]   = it.Subtitle,
                        ["source"]     = it.SourceName,
                        ["path"]       = it.Path,
                        ["url"]        = it.Url,
                        ["resume_sec"] = Math.Round(it.ResumeSeconds, 1),
                        ["playable"]   = it.Playable,
                    });
            });
            return AgentReply.Ok(new JObject
            {
                ["ok"]        = rows >= 0,
                ["engine"]    = HomeEngineVersion,
                ["row_count"] = rows,
                ["status"]    = HomeStatus ?? "",
                ["rows"]      = JArray.Parse(HomeRowsJson()),
                ["items"]     = items,
            });
        }

        /// <summary>数据源列表 + 本地文件夹信息。</summary>
        public AgentReply AgentSources()
        {
            var arr = new JArray();
            // Each configured source becomes one entry with its name, runtime type, server URL,
            // folder and user name.
            foreach (var s in _sourceManager.Sources)
                arr.Add(new JObject
                {
                    ["name"]   = s.Name,
                    ["type"]   = s.RuntimeType,
                    ["url"]    = s.ServerUrl,
                    ["folder"] = s.Folder,
                    ["user"]   = s.UserName,
                });
            // local_folder and local_files describe the current folder listing in Files, which is
            // separate from the configured sources.
            return AgentReply.Ok(new JObject
            {
                ["ok"]           = true,
                ["count"]        = arr.Count,
                ["sources"]      = arr,
                ["local_folder"] = FolderPath ?? "",
                ["local_files"]  = Files.Count,
            });
        }

        #endregion
        #region 模板 gadget JSON 驱动（fork：agent 操作当前模板的 handler/数据行）

        /// <summary>渲染一个模板（name = 包内 json 名，可带 "#页"）→
        /// 当前模板名 + 行数据 + 节区，agent 据此拿到 path 再调 tplclick。</summary>
        public async System.Threading.Tasks.Task<AgentReply> AgentTplRenderAsync(string name, int page)
        {
            // A null or empty name is rejected before any lookup in the bundle.
            if (string.IsNullOrEmpty(name))
                return AgentReply.Bad("name is empty");
            string tmpl = name, pageKey = "";
            // Only a '#' after the first character splits the name, so "home#2" gives template
            // "home" and page key "2", while "#2" is looked up whole.
            int hashIdx = name.IndexOf('#');
            if (hashIdx > 0) { tmpl = name.Substring(0, hashIdx); pageKey = name.Substring(hashIdx + 1); }
            // ".json" is added only when the bare name is missing from the bundle but the suffixed
            // name exists. For example, "home" becomes "home.json", and a name that is already
            // present stays unchanged.
            if (!tmpl.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && !ScorpioPlayer2027Templates.Has(tmpl) && ScorpioPlayer2027Templates.Has(tmpl + ".json"))
                tmpl += ".json";
            if (!ScorpioPlayer2027Templates.Has(tmpl))
                return AgentReply.NotFound(tmpl + " is not in the bundle");
            int rc = await RenderTemplateAsync(tmpl, pageKey, true);
            // The numeric page is used only when no "#page" key was given. It is 1-based over the
            // PageGroup nodes that have a non-empty Path, in node order. With two such groups,
            // page=2 navigates to pages[1] and page=3 returns NotFound.
            if (rc >= 0 && page > 0 && pageKey.Length == 0)
            {
                var pages = _session.Nodes.Where(n => n.Type == "PageGroup" && !string.IsNullOrEmpty(n.Path)).ToList();
                if (page - 1 >= pages.Count)
                    return AgentReply.NotFound($"page {page} out of range ({pages.Count} page groups)");
                rc = await OnTemplateNavigateAsync(pages[page - 1]);
            }
            // A negative rc from rendering or navigation becomes a Fail reply that carries the
            // template status text.
            if (rc < 0) return AgentReply.Fail("render failed rc=" + rc + " " + TemplateStatus);
            return AgentReply.Ok(new JObject
            {
                ["ok"]        = true,
                ["template"]  = TemplateName ?? tmpl,
                ["page"]      = TemplatePage ?? "",
                ["nodes"]     = _session.Nodes.Count,
                ["row_count"] = CountRows(),
                ["sections"]  = new JArray(_session.Sections().ToArray()),
                ["status"]    = TemplateStatus ?? "",
                ["rows"]      = JArray.Parse(TemplateRowsJson()),
            });
        }

        /// <summary>触发指定 gadget（= 触摸一下）。path = 渲染后的 gadget 路径（也可写末段或 Key）。
        /// PageGroup 进入子页；valueJson 非 null 时只设值；否则调用节点的处理器。</summary>
        public async System.Threading.Tasks.Task<AgentReply> AgentTplClickAsync(string path, string valueJson)
        {
            // The first lookup that matches wins. With PageKey "main/" and path "play", an exact
            // "play" node is tried first, then "main/play", then any path ending in "/play", then
            // Key "play". The last fallback looks for a node whose whole Path is the final segment
            // of the input, so "a/b" matches a node with Path "b".
            if (string.IsNullOrEmpty(path)) return AgentReply.Bad("path is empty");
            // 解析：路径全匹配 → 页内匹配 → 末段匹配 → Key 全名匹配 → 末段路径匹配。
            var node = _session.Nodes.Find(n => n.Path == path)
                ?? _session.Nodes.Find(n => !string.IsNullOrEmpty(_session.PageKey)
                        && n.Path == _session.PageKey.TrimEnd('/') + "/" + path)
                ?? _session.Nodes.Find(n => n.Path.EndsWith("/" + path, StringComparison.Ordinal))
                ?? _session.Nodes.Find(n => n.Key == path)
                ?? _session.Nodes.Find(n => n.Path == path.Substring(path.LastIndexOf('/') + 1));
            // The NotFound message names the template and the page key, so a caller can see which
            // page the path was resolved against.
            if (node == null)
                return AgentReply.NotFound($"no node at path {path} (template {TemplateName} page '{_session.PageKey}')");

            string kind;
            int rc = 0;
            JToken val = null;
            // Parse errors are swallowed. A malformed value therefore behaves like no value, and
            // the node's handler is invoked instead of a value being set; empty text and the
            // literal "null" behave the same way.
            try { if (!string.IsNullOrEmpty(valueJson) && valueJson != "null") val = JToken.Parse(valueJson); } catch {}
            // PageGroup nodes always navigate, even when a value was supplied.
            if (node.Type == "PageGroup")
            {
                // 进入子模板页
                rc = await OnTemplateNavigateAsync(node);
                kind = "navigate";
            }
            else if (val != null && val.Type != JTokenType.Null)
            {
                // String tokens are stored without their quotes, and other tokens as compact JSON.
                // For example, "x" is stored as x, 5 as 5, and {"a":1} as {"a":1}.
                var strVal = val.Type == JTokenType.String ? (string)val : val.ToString(Formatting.None);
                // Setting a value does not run the node's handler, and rc stays 0.
                ScorpioPlayer2027TemplateSession.SetValue(node.Key, strVal, ItemStoreScope.Local);
                LastTemplateAction = "set " + node.Key + "=" + strVal;
                kind = "value";
            }
            else
            {
                var res = _session.Invoke(node, CurrentSettingsForHandler());
                rc = res.Code;
                // A node without a handler is still passed to Invoke, but the reply reports the
                // kind as "value".
                kind = string.IsNullOrEmpty(node.Handler) ? "value" : "invoke";
                LastTemplateAction = $"{node.Type} {node.Key}: rc={res.Code} ok={res.Ok} {res.Message}";
            }
            Log($"agent tplclick {path} type={node.Type} kind={kind} rc={rc}");
            // The reply is always Ok with "ok" true; a failing handler shows only in the rc field
            // and in the action text.
            return AgentReply.Ok(new JObject
            {
                ["ok"]        = true,
                ["path"]      = node.Path,
                ["key"]       = node.Key,
                ["type"]      = node.Type,
                ["kind"]      = kind,
                ["rc"]        = rc,
                ["action"]    = LastTemplateAction ?? "",
                ["template"]  = TemplateName ?? "",
                ["page"]      = TemplatePage ?? "",
                ["row_count"] = CountRows(),
            });
        }

        /// <summary>播放菜单项：按事件名或 gadget 路径定位菜单行并调用。
        /// argsJson 带 parameter 时先按它定位，仅当该行的事件名或路径与 handlerOrPath 一致时采用。</summary>
        public AgentReply AgentMenuInvoke(string handlerOrPath, string argsJson)
        {
            if (string.IsNullOrEmpty(handlerOrPath))
                return AgentReply.Bad("handler is empty");
            // The "parameter" field is read from argsJson. Malformed JSON, or JSON that is not an
            // object, leaves param empty.
            string param = "";
            try
            {
                var o = JToken.Parse(string.IsNullOrEmpty(argsJson) ? "{}" : argsJson) as JObject;
                param = o?.Value<string>("parameter") ?? "";
            }
            catch { }
            ScorpioPlayer2027Node menuNode = null;
            if (!string.IsNullOrEmpty(param))
            {
                // The row found by parameter is kept only if its Handler or Path equals
                // handlerOrPath, ignoring case. Otherwise the lookup falls back to handlerOrPath
                // itself.
                menuNode = FindMenuRow(param);
                if (menuNode != null
                    && !string.Equals(menuNode.Handler, handlerOrPath, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(menuNode.Path, handlerOrPath, StringComparison.OrdinalIgnoreCase))
                    menuNode = null;
            }
            if (menuNode == null)
                menuNode = FindMenuRow(handlerOrPath);
            if (menuNode == null)
                return AgentReply.NotFound("no player-menu row matches '" + handlerOrPath + "'");
            // The menu result is serialized to a JObject. A missing "rc" counts as 0 and a missing
            // "ok" is written as false.
            var jres = JObject.FromObject(InvokeMenuRow(menuNode));
            int rc = jres.Value<int?>("rc") ?? 0;
            jres["ok"] = jres.Value<bool?>("ok") ?? false;
            // Only rc == -1 maps to the not-found status; every other rc, including other negative
            // values, returns Ok with the result object.
            return rc == -1 ? new AgentReply(SpctlNative.SPCTL_ERR_NOT_FOUND, jres) : AgentReply.Ok(jres);
        }

        #endregion

        #region PNG 抓图

        /// <summary>界面截图 PNG：RenderTargetBitmap 渲染界面，再叠入当前视频帧。</summary>
        public async System.Threading.Tasks.Task<(byte[] png, string msg)> AgentCaptureUiPngAsync()
        {
            // These locals are written by callbacks on the UI thread and read here only after tcs
            // completes.
            byte[] pixels = null; int w = 0, h = 0; string err = "";
            // The task completion source is settled from several paths, so TrySetResult is used
            // and only the first result counts.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            UiDispatch.RunAtUI(() =>
            {
                try
                {
                    // The capture target is the window content first, then the page root, then the
                    // template host panel.
                    var target = App.MainWindow?.Content ?? PageRoot ?? _templateHost;
                    if (target == null) { err = "no capture target"; tcs.TrySetResult(false); return; }
                    // Pixel size is the layout size times the display scale, as the page reports
                    // the video rectangle.
                    double scale = target.XamlRoot?.RasterizationScale ?? 1.0;
                    // The layout size is multiplied by the display scale, so a 1280×720 layout at
                    // scale 1.5 captures 1920×1080 pixels.
                    int sw = (int)(target.ActualSize.X * scale), sh = (int)(target.ActualSize.Y * scale);
                    if (sw <= 0 || sh <= 0) { err = $"bad size {sw}x{sh}"; tcs.TrySetResult(false); return; }
                    var rtb = new RenderTargetBitmap();
                    // The continuation may run off the UI thread, so reading the pixels is
                    // dispatched back to the UI thread.
                    rtb.RenderAsync(target, sw, sh).AsTask().ContinueWith(_ =>
                    {
                        UiDispatch.RunAtUI(async () =>
                        {
                            try
                            {
                                var b = await rtb.GetPixelsAsync();
                                pixels = b.ToArray(); w = sw; h = sh;
                            }
                            catch (Exception ex) { err = ex.Message; }
                            // Completion is signalled even when reading the pixels failed. The
                            // null check on the pixels below turns that case into an error reply.
                            tcs.TrySetResult(true);
                        });
                    });
                }
                catch (Exception ex) { err = ex.Message; tcs.TrySetResult(false); }
            });
            // The method waits for the UI thread for at most 10 seconds before giving up.
            if (await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(10000)) != tcs.Task)
                return (null, "UI thread did not answer in 10 s");
            if (pixels == null || w <= 0 || h <= 0)
                return (null, "RenderTargetBitmap: " + err);
            // A failed video overlay is only logged, and the PNG is still produced from the plain
            // UI capture.
            try { await OverlayVideoFrameAsync(pixels, w, h); }
            catch (Exception ex) { Log("ui.png overlay: " + ex.Message); }
            // RenderTargetBitmap pixels are BGRA8 with premultiplied alpha, so they are encoded
            // with the matching alpha mode.
            var png = await EncodePngAsync(pixels, w, h, BitmapAlphaMode.Premultiplied);
            Log($"agent ui.png {w}x{h} -> {png.Length} bytes");
            return (png, "");
        }
        /// <summary>视频元素在窗口坐标系的真实矩形（壳通过回调给出）。</summary>
        public Func<Windows.Foundation.Rect> VideoRectInWindowCallback { get; set; }

        /// <summary>把视频解码帧按视频元素真实矩形覆盖进 ui.png 同帧缓冲。</summary>
        private async System.Threading.Tasks.Task OverlayVideoFrameAsync(byte[] canvas, int cw, int ch)
        {
            // The overlay runs only while a file is playing on the own engine and the shell has
            // supplied the video rectangle callback.
            if (string.IsNullOrEmpty(_playingPath) || !_usingOwnEngine || VideoRectInWindowCallback == null)
                return;
            Windows.Foundation.Rect rect = default;
            // The shell's rectangle callback is invoked on the UI thread.
            await RunAtUIAsync(() => { rect = VideoRectInWindowCallback(); });
            // Rectangles narrower or shorter than 8 pixels are skipped.
            if (rect.Width < 8 || rect.Height < 8)
                return;

            double pos = PositionSeconds;
            // The frame is grabbed at the current position; srcStride is the frame's row length in
            // bytes.
            var (video, srcW, srcH, srcStride) = await _playback.GrabFrameBgraAsync(pos);
            if (video == null || srcW <= 0 || srcH <= 0) return;
            // The frame is fitted uniformly and centred. A 1920×1080 frame in a 960×720 rectangle
            // gives s = min(0.5, 0.667) = 0.5, a 960×540 image, ox = X + 0 and oy = Y + 90.
            double s = Math.Min(rect.Width / srcW, rect.Height / srcH);
            int dw = Math.Max(1, (int)(srcW * s)), dh = Math.Max(1, (int)(srcH * s));
            int ox = (int)(rect.X + (rect.Width - dw) / 2.0);
            int oy = (int)(rect.Y + (rect.Height - dh) / 2.0);
            // Scaling is nearest-neighbour. Each target pixel samples source pixel (dx / s, dy /
            // s), clamped to the last row and column.
            for (int dy = 0; dy < dh; dy++)
            {
                // Rows and columns that fall outside the canvas are skipped, so a rectangle partly
                // off-window is clipped.
                int cy = oy + dy; if (cy < 0 || cy >= ch) continue;
                int sy = Math.Min(srcH - 1, (int)(dy / s));
                for (int dx = 0; dx < dw; dx++)
                {
                    int cx = ox + dx; if (cx < 0 || cx >= cw) continue;
                    int sx = Math.Min(srcW - 1, (int)(dx / s));
                    // The source index uses the frame stride, while the canvas is indexed as
                    // tightly packed rows of cw × 4 bytes.
                    int si = sy * srcStride + sx * 4, ci = (cy * cw + cx) * 4;
                    int a = canvas[ci + 3];
                    int lum = Math.Max(canvas[ci], Math.Max(canvas[ci + 1], canvas[ci + 2]));
                    // Canvas pixels with alpha above 16 and a brightest channel above 150 are
                    // kept, so bright opaque UI drawn over the video stays on top. All other
                    // pixels take the video colour with full alpha.
                    if (a > 16 && lum > 150) continue;
                    canvas[ci] = video[si]; canvas[ci + 1] = video[si + 1]; canvas[ci + 2] = video[si + 2]; canvas[ci + 3] = 0xFF;
                }
            }
        }

        #endregion

        /// <summary>
        /// Each message is appended with a time stamp, and file errors are ignored. The message is
        /// always passed on to the agent log under "shell".
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
            ScorpioPlayer2027AgentLog.Add(msg, "shell");
        }

        public System.Action<MediaPlayer> SetMediaPlayerCallback { get; set; }
        public SimpleCommand OpenFolderCommand { get; }
        public SimpleCommand ReloadBundleCommand { get; }
        /// <summary>
        /// Files holds the current folder listing; PlayFileAsync indexes into it and AgentSources
        /// reports its count.
        /// </summary>
        public ObservableCollection<ScorpioPlayer2027FileItem> Files { get; } = new();
        /// <summary>The file list's selection: the first file of a newly listed folder.</summary>
        public ScorpioPlayer2027FileItem SelectedFile { get; private set; }

        private string _folderName = "";
        private string _folderPath = "";
        public string FolderName { get => _folderName; set => Set(nameof(FolderName), ref _folderName, value); }
        public string FolderPath { get => _folderPath; set => Set(nameof(FolderPath), ref _folderPath, value); }
        public bool HasFiles { get => _hasFiles; set => Set(nameof(HasFiles), ref _hasFiles, value); }
        private string _statusText = "";
        private string _emptyHint = "";
        public string StatusText { get => _statusText; set => Set(nameof(StatusText), ref _statusText, value); }
        public string EmptyHint { get => _emptyHint; set => Set(nameof(EmptyHint), ref _emptyHint, value); }

        private string _playingFile = "";
        private string _subtitleText = "";
        public string PlayingFile { get => _playingFile; set => Set(nameof(PlayingFile), ref _playingFile, value); }
        public double PositionSeconds { get => _positionSeconds; set => Set(nameof(PositionSeconds), ref _positionSeconds, value); }
        public double DurationSeconds { get => _durationSeconds; set => Set(nameof(DurationSeconds), ref _durationSeconds, value); }
        public bool IsPlaying { get => _isPlaying; set => Set(nameof(IsPlaying), ref _isPlaying, value); }
        public string SubtitleText { get => _subtitleText; set => Set(nameof(SubtitleText), ref _subtitleText, value); }
        public ImageSource SubtitleImage { get => _subtitleImage; set => Set(nameof(SubtitleImage), ref _subtitleImage, value); }
        public bool HasSubtitleImage { get => _hasSubtitleImage; set => Set(nameof(HasSubtitleImage), ref _hasSubtitleImage, value); }

        private string _mediaInfoText = "";
        public string MediaInfoText { get => _mediaInfoText; set => Set(nameof(MediaInfoText), ref _mediaInfoText, value); }

        public ObservableCollection<ScorpioPlayer2027Track> AudioTracks { get; } = new();
        public ObservableCollection<ScorpioPlayer2027Track> SubtitleTracks { get; } = new();
        public ObservableCollection<string> Chapters { get; } = new();
        public string VideoCodecName { get; private set; } = "";
        public string AudioCodecName { get; private set; } = "";
        public string AudioTrackName { get; private set; } = "";
        public string SubtitleTrackName { get; private set; } = "";

        /// <summary>
        /// The track and chapter indexes start at -1 until a value is set.
        /// </summary>
        private int _audioTrackIndex = -1;
        private int _subtitleTrackIndex = -1;
        private int _chapterIndex = -1;
        private int _audioPreselect = -1;
        public bool HasTracks { get => _hasTracks; set => Set(nameof(HasTracks), ref _hasTracks, value); }
        public bool HasChapters { get => _hasChapters; set => Set(nameof(HasChapters), ref _hasChapters, value); }
        public int AudioTrackIndex { get => _audioTrackIndex; set => Set(nameof(AudioTrackIndex), ref _audioTrackIndex, value); }
        public int SubtitleTrackIndex { get => _subtitleTrackIndex; set => Set(nameof(SubtitleTrackIndex), ref _subtitleTrackIndex, value); }
        public int ChapterIndex { get => _chapterIndex; set => Set(nameof(ChapterIndex), ref _chapterIndex, value); }

        public bool EnginesReady { get => _enginesReady; set => Set(nameof(EnginesReady), ref _enginesReady, value); }
        private string _templateParseVersion = "—";
        private string _registryVersion = "—";
        public string TemplateParseVersion { get => _templateParseVersion; set => Set(nameof(TemplateParseVersion), ref _templateParseVersion, value); }
        public string RegistryVersion { get => _registryVersion; set => Set(nameof(RegistryVersion), ref _registryVersion, value); }
        private AgentControlSettings _agentSettings = new();
        private string _agentStatusText = "AI agent server: off";
        private string _agentRestUrl = "";
        private string _agentMcpUrl = "";
        private string _agentPairCode = "------";

        private readonly ScorpioPlayer2027Playback _playback = new();
        private string _playingPath = "";
        private readonly List<ScorpioPlayer2027Cue> _cueQueue = new();
        /// <summary>流索引 → 外挂字幕的 cue 集合。</summary>
        private readonly Dictionary<int, List<ScorpioPlayer2027Cue>> _externalSubTracks = new();
        private readonly object _cueLock = new();

        public ObservableCollection<ScorpioPlayer2027HomeItem> HomeItems { get; } = new();
        /// <summary>
        /// Home lookup keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, (ScorpioPlayer2027Source Source, ScorpioPlayer2027SourceItem Item, string Path, string Name)> _homeLookup
            = new(StringComparer.OrdinalIgnoreCase);
        private string _homeStatus = "";
        public string HomeEngineVersion { get; private set; } = "";
        private string _loopMode = "off";
        /// <summary>
        /// Both loop points start at -1.
        /// </summary>
        public double LoopA { get; private set; } = -1;
        public double LoopB { get; private set; } = -1;
        public double Volume { get; private set; } = 1.0;
        public double PlaybackRate { get; private set; } = 1.0;
        public string StretchMode { get; private set; } = "Uniform";
        public string Transform { get; private set; } = "none";
        public string WindowMode { get; private set; } = "windowed";
        public string DecoderMode { get; private set; } = "Automatic";
        public string LastScreenshotPath { get; private set; } = "";
        public string PlaybackInfoOverlay { get; private set; } = "";
        public string LastMenuAction { get; private set; } = "";
        public ObservableCollection<ScorpioPlayer2027Source> Sources { get; } = new();
        public ObservableCollection<ScorpioPlayer2027SourceItem> SourceItems { get; } = new();
        private readonly List<string> _skipped = new();
        private readonly ScorpioPlayer2027TemplateSession _session = new();
        private readonly ScorpioPlayer2027SourceManager _sourceManager = new();
        /// <summary>
        /// The template host panel is also the last capture target in AgentCaptureUiPngAsync.
        /// </summary>
        private readonly StackPanel _templateHost = new() { Spacing = 2 };
        private readonly List<string> _pageStack = new();
        private string _templateName = "";
        private string _templatePage = "";
        private string _templateStatus = "";
        /// <summary>
        /// The player menu template starts as "playermenu.json".
        /// </summary>
        private string _menuTemplate = "playermenu.json";
        private readonly ScorpioPlayer2027RemoteReceiver _remoteReceiver = new();
        public string LastTemplateAction { get; private set; } = "";

        /// <summary>
        /// The commands are created first. The log hooks are set before the first Log call, so the
        /// playback and source-manager messages go to the same log. The debug server, engine boot
        /// and folder restore are then called without await.
        /// </summary>
        public ScorpioPlayer2027PageViewModel()
        {
            OpenFolderCommand = new SimpleCommand(_ => OpenFolderAsync());
            ReloadBundleCommand = new SimpleCommand(_ => BootEnginesAsync());
            InitHomeCommands();
            EmptyHint = TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_EmptyHint);
            _playback.CueEntered += OnCueEntered;
            ScorpioPlayer2027Playback.LogHook = Log;
            ScorpioPlayer2027SourceManager.LogHook = Log;
            Log("ViewModel initialized (player page, engine=" + ScorpioPlayer2027Playback.IsAvailable + ")");
            TryStartDebugTcpServer();
            BootEnginesAsync();
            RestoreLastFolderAsync();
        }

        /// <summary>
        /// Only files directly in the folder are counted, by matching their lower-cased extension
        /// against VideoExtensions. Any exception returns -1, which a caller can tell apart from a
        /// folder with zero videos.
        /// </summary>
        private static System.Threading.Tasks.Task<int> CountFilesOnPathAsync(string folderPath)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    int count = 0;
                    foreach (string file in Directory.GetFiles(folderPath))
                    {
                        string ext = Path.GetExtension(file)?.ToLowerInvariant() ?? "";
                        if (Array.IndexOf(VideoExtensions, ext) >= 0)
                            count++;
                    }
                    return count;
                }
                catch { return -1; }
            });
        }

        /// <summary>
        /// Sizes use the largest unit that fits, with one decimal place. For example, 1536 gives
        /// "1.5 KB", 1048576 gives "1.0 MB" and 1023 gives "1023 B"; the decimal separator follows
        /// the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        public async System.Threading.Tasks.Task PlayFileAsync(int index)
        {
            try
            {
                // An index outside Files only sets a status message.
                if (index < 0 || index >= Files.Count)
                {
                    StatusText = TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_NoVideos);
                    return;
                }
                var item = Files[index];
                await PlayPathAsync(item.Path, item.Name, -1, 0.0);
            }
            catch (Exception ex)
            {
                // Playback errors are logged, and the message is set as the status text on the UI
                // thread.
                Log("play error: " + ex.Message);
                UiDispatch.RunAtUI(() => StatusText = ex.Message);
            }
        }
    }
}
