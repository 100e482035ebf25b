/*
 * Hosts a native control server and routes its C callbacks into the player view model. Start
 * creates the server under a lifetime lock, fills and submits a config struct, registers a table
 * of function pointers built from the delegate fields, and then starts it; a failure at any step
 * tears the server down through StopLocked and records LastError. Each callback passes through
 * Json or Png, which count the call, run the view-model work (usually on the thread pool under a
 * per-verb timeout), and return an HGlobal buffer that native code hands back to FreeBuf. Stop,
 * pairing, token counts and status all share the same lock and the _srv handle.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelnoVik
{
    /// <summary>
    /// Control REST + MCP server hosted by the native spctl library.
    /// Every player verb is an <see cref="SpctlBackend"/> C callback that
    /// arrives on a native worker thread and is forwarded to
    /// <see cref="ScorpioPlayer2027PageViewModel"/>.
    /// Host owns lifetime: <see cref="Stop"/> on exit, pairing + auth in front.
    /// Never-throw contract: every callback converts exceptions into an error
    /// reply instead of throwing back into the native caller.
    /// </summary>
    public sealed class AgentControlServerService
    {
        /// <summary>
        /// Every member that touches _srv holds this lock, so Start, Stop, pairing and status reads
        /// cannot interleave with the server being created or destroyed.
        /// </summary>
        private readonly object _lifeLock = new();
        private readonly ScorpioPlayer2027PageViewModel _vm;

        /// <summary>
        /// Native server handle; zero means no server exists, and StopLocked puts it back to zero
        /// after destroying it.
        /// </summary>
        private nint _srv = IntPtr.Zero;
        /// <summary>
        /// Copy of the settings from the last successful Start, with RequireAuth replaced by the
        /// effective value; Stop does not reset it, so StatusJson keeps reporting the last
        /// settings.
        /// </summary>
        private AgentControlSettings _running = new();
        /// <summary>
        /// Incremented with Interlocked by Json and Png because callbacks arrive concurrently on
        /// native worker threads.
        /// </summary>
        private long _calls;

        // Delegate references stored in fields: native keeps the C function
        // pointer for the whole server life, the field pins the delegate.
        private readonly SpctlFreeBufDelegate _dFreeBuf;
        private readonly SpctlGetJsonDelegate _dGetState;
        private readonly SpctlGetJsonDelegate _dGetTracks;
        private readonly SpctlGetJsonDelegate _dGetChapters;
        private readonly SpctlGetJsonDelegate _dGetHome;
        private readonly SpctlGetJsonDelegate _dGetSources;
        private readonly SpctlOpenMediaDelegate _dOpenMedia;
        private readonly SpctlSetIntDelegate _dSetPlaying;
        private readonly SpctlSetIntDelegate _dJumpChapter;
        private readonly SpctlSetIntDelegate _dSubDelay;
        /// <summary>
        /// Log retrieval reuses the int-argument delegate type; its int is the entry limit passed
        /// to the log snapshot.
        /// </summary>
        private readonly SpctlSetIntDelegate _dGetLogs;
        private readonly SpctlSeekDelegate _dSeek;
        private readonly SpctlSetDoubleDelegate _dSetRate;
        private readonly SpctlSetVolumeDelegate _dSetVolume;
        private readonly SpctlSelectTrackDelegate _dSelectTrack;
        private readonly SpctlStrArgDelegate _dSubSearch;
        private readonly SpctlStrArgDelegate _dSubLoad;
        private readonly SpctlTwoStrArgDelegate _dBrowse;
        private readonly SpctlTwoStrArgDelegate _dTplClick;
        private readonly SpctlTwoStrArgDelegate _dMenuInvoke;
        private readonly SpctlTwoStrArgDelegate _dCustomAction;
        private readonly SpctlStrIntArgDelegate _dTplRender;
        private readonly SpctlCapturePngDelegate _dCaptureFrame;
        /// <summary>
        /// Both capture verbs share one delegate type and both go through Png rather than Json.
        /// </summary>
        private readonly SpctlCapturePngDelegate _dCaptureUi;
        /// <summary>
        /// A Normal handle keeps this instance, and with it every delegate field, reachable for as
        /// long as the handle is allocated.
        /// </summary>
        private GCHandle _selfHandle;

        /// <summary>
        /// Each verb is wrapped in a lambda that ignores the native context argument c. Timeouts
        /// differ by verb: 8 s for rate, volume, tracks and chapters; 10 s for play, seek and
        /// chapter jump; 15 s for template and menu calls; 20 s for home and custom actions; and 30
        /// s for open, track selection, subtitles and browse. State, subtitle delay, sources and
        /// logs run directly on the native thread with no timeout.
        /// </summary>
        public AgentControlServerService(ScorpioPlayer2027PageViewModel vm)
        {
            _vm = vm;
            _dFreeBuf = FreeBuf;
            _dGetState = (IntPtr c, out IntPtr j, out nuint l) => Json("get_state_json", () => _vm.AgentState(), out j, out l);
            _dOpenMedia = (IntPtr c, string u, string o, out IntPtr j, out nuint l) => Json("open_media", () => Bounded(() => _vm.OpenAsync(u, o), 30000), out j, out l);
            _dSetPlaying = (IntPtr c, int m, out IntPtr j, out nuint l) => Json("set_playing", () => Bounded(() => _vm.AgentSetPlayingAsync(m), 10000), out j, out l);
            // The C int flag becomes a bool through a != 0, so 1 or any other nonzero value means
            // true.
            _dSeek = (IntPtr c, double s, int a, out IntPtr j, out nuint l) => Json("seek", () => Bounded(() => _vm.AgentSeekAsync(s, a != 0), 10000), out j, out l);
            _dSetRate = (IntPtr c, double r, out IntPtr j, out nuint l) => Json("set_rate", () => Bounded(() => _vm.AgentSetRateAsync(r), 8000), out j, out l);
            _dSetVolume = (IntPtr c, int v, int m, out IntPtr j, out nuint l) => Json("set_volume", () => Bounded(() => _vm.AgentSetVolumeAsync(v, m), 8000), out j, out l);
            _dGetTracks = (IntPtr c, out IntPtr j, out nuint l) => Json("get_tracks_json", () => Bounded(() => _vm.AgentTracksAsync(), 8000), out j, out l);
            _dSelectTrack = (IntPtr c, string k, int i, out IntPtr j, out nuint l) => Json("select_track", () => Bounded(() => _vm.AgentSelectTrackAsync(k, i), 30000), out j, out l);
            _dGetChapters = (IntPtr c, out IntPtr j, out nuint l) => Json("get_chapters_json", () => Bounded(() => _vm.AgentChaptersAsync(), 8000), out j, out l);
            _dJumpChapter = (IntPtr c, int i, out IntPtr j, out nuint l) => Json("jump_chapter", () => Bounded(() => _vm.AgentJumpChapterAsync(i), 10000), out j, out l);
            // AgentSubSearch is synchronous, so Task.Run gives Bounded a task to wait on; the menu
            // verb below does the same.
            _dSubSearch = (IntPtr c, string q, out IntPtr j, out nuint l) => Json("sub_search", () => Bounded(() => Task.Run(() => _vm.AgentSubSearch(q)), 30000), out j, out l);
            _dSubLoad = (IntPtr c, string p, out IntPtr j, out nuint l) => Json("sub_load", () => Bounded(() => _vm.AgentSubLoadAsync(p), 30000), out j, out l);
            _dSubDelay = (IntPtr c, int ms, out IntPtr j, out nuint l) => Json("sub_set_delay", () => _vm.AgentSubDelay(ms), out j, out l);
            _dGetHome = (IntPtr c, out IntPtr j, out nuint l) => Json("get_home_json", () => Bounded(() => _vm.AgentHomeAsync(), 20000), out j, out l);
            _dGetSources = (IntPtr c, out IntPtr j, out nuint l) => Json("get_sources_json", () => _vm.AgentSources(), out j, out l);
            _dBrowse = (IntPtr c, string s, string p, out IntPtr j, out nuint l) => Json("browse", () => Bounded(() => _vm.BrowseSourceToolAsync(s, p), 30000), out j, out l);
            _dTplRender = (IntPtr c, string n, int p, out IntPtr j, out nuint l) => Json("tpl_render", () => Bounded(() => _vm.AgentTplRenderAsync(n, p), 15000), out j, out l);
            _dTplClick = (IntPtr c, string p, string v, out IntPtr j, out nuint l) => Json("tpl_click", () => Bounded(() => _vm.AgentTplClickAsync(p, v), 15000), out j, out l);
            _dMenuInvoke = (IntPtr c, string h, string a, out IntPtr j, out nuint l) => Json("menu_invoke", () => Bounded(() => Task.Run(() => _vm.AgentMenuInvoke(h, a)), 15000), out j, out l);
            // Capture verbs get no per-verb timeout here because Png applies its own fixed 15 s
            // wait.
            _dCaptureFrame = (IntPtr c, out IntPtr b, out nuint l) => Png("capture_frame_png", () => _vm.CaptureFramePngAsync(), out b, out l);
            _dCaptureUi = (IntPtr c, out IntPtr b, out nuint l) => Png("capture_ui_png", () => _vm.AgentCaptureUiPngAsync(), out b, out l);
            // The log snapshot is always wrapped as a success reply, so this verb fails only if
            // the snapshot call throws.
            _dGetLogs = (IntPtr c, int lim, out IntPtr j, out nuint l) => Json("get_logs_json", () => AgentReply.Ok(ScorpioPlayer2027AgentLog.Snapshot(lim)), out j, out l);
            _dCustomAction = (IntPtr c, string n, string a, out IntPtr j, out nuint l) => Json("custom_action", () => Bounded(() => _vm.RunActionAsync(n, a), 20000), out j, out l);
            // The handle is allocated last, after every delegate field has been assigned.
            _selfHandle = GCHandle.Alloc(this, GCHandleType.Normal);
        }

        public bool IsRunning { get; private set; }
        public string LastError { get; private set; } = "";
        /// <summary>
        /// Read back from the native server after start rather than copied from the settings;
        /// StopLocked resets it to 0.
        /// </summary>
        public int BoundPort { get; private set; }
        /// <summary>
        /// Holds the last code from BeginPairing; each Start clears it.
        /// </summary>
        public string PairCode { get; private set; } = "";
        /// <summary>Control calls served.</summary>
        public long Calls => Interlocked.Read(ref _calls);
        /// <summary>
        /// Set before spctl_create, so it stays filled even when a later Start step fails.
        /// </summary>
        public string Version { get; private set; } = "";

        /// <summary>Snapshot of the settings the server is bound with.</summary>
        public AgentControlSettings Running => _running.Clone();

        /// <summary>
        /// Prefixes every message so that control-server lines are easy to tell apart in the shared
        /// view-model log.
        /// </summary>
        private static void Log(string m) => ScorpioPlayer2027PageViewModel.LogStatic("agentctl: " + m);

        /// <summary>
        /// Always stops any existing server first, so a second Start replaces the first. It returns
        /// false and leaves the reason in LastError when any step fails.
        /// </summary>
        public bool Start(AgentControlSettings s)
        {
            lock (_lifeLock)
            {
                StopLocked();
                LastError = "";
                PairCode = "";
                try
                {
                    // The resolver must be set up before the first native call, which is Version.
                    SpctlNative.EnsureResolver();
                    Version = SpctlNative.Version();
                    _srv = SpctlNative.spctl_create();
                    if (_srv == IntPtr.Zero)
                    {
                        LastError = "spctl_create returned NULL";
                        return false;
                    }

                    var cfg = new SpctlConfig();
                    SpctlNative.spctl_config_init(ref cfg);
                    // LAN mode forces authentication on: with IsLan true and RequireAuth 0, auth
                    // is 1, and that value is also stored in _running.
                    int auth = s.IsLan ? 1 : s.RequireAuth;
                    // Strings cross the boundary as UTF-8 in CoTaskMem; a null or empty BindHost
                    // falls back to the loopback address.
                    var bind = Marshal.StringToCoTaskMemUTF8(string.IsNullOrEmpty(s.BindHost) ? "127.0.0.1" : s.BindHost);
                    var srvName = Marshal.StringToCoTaskMemUTF8("scorpio-player-2027-winui3");
                    var prodVer = Marshal.StringToCoTaskMemUTF8(AppVersion());
                    int rc;
                    try
                    {
                        cfg.BindHost = bind;
                        cfg.Port = s.Port;
                        cfg.EnableMcp = s.EnableMcp ? 1 : 0;
                        cfg.ReadOnly = s.ReadOnly ? 1 : 0;
                        cfg.RequireAuth = auth;
                        // Unauthenticated LAN access is always turned off here, whatever the
                        // settings say.
                        cfg.AllowUnauthLan = 0;
                        cfg.ServerName = srvName;
                        cfg.ProductVersion = prodVer;
                        rc = SpctlNative.spctl_set_config(_srv, ref cfg);
                    }
                    finally
                    {
                        // Released in finally, so the buffers are freed even if spctl_set_config
                        // throws; the raw pointers in cfg are not used after this point.
                        Marshal.FreeCoTaskMem(bind);
                        Marshal.FreeCoTaskMem(srvName);
                        Marshal.FreeCoTaskMem(prodVer);
                    }
                    if (rc != 0)
                    {
                        // The native error text is read before StopLocked, because StopLocked
                        // destroys the handle and zeroes _srv.
                        LastError = "set_config " + rc + ": " + SpctlNative.LastError(_srv);
                        StopLocked();
                        return false;
                    }

                    // The backend table is built only after the config is accepted and is passed
                    // by ref to the native side.
                    var b = BuildBackend();
                    rc = SpctlNative.spctl_set_backend(_srv, ref b);
                    if (rc != 0)
                    {
                        LastError = "set_backend " + rc + ": " + SpctlNative.LastError(_srv);
                        StopLocked();
                        return false;
                    }

                    rc = SpctlNative.spctl_start(_srv);
                    if (rc != 0)
                    {
                        LastError = "start " + rc + ": " + SpctlNative.LastError(_srv);
                        StopLocked();
                        return false;
                    }
                    // The port comes from the running server, and only then are the settings
                    // captured and IsRunning set, so a failed Start never reports as running.
                    BoundPort = SpctlNative.spctl_bound_port(_srv);
                    _running = s.Clone();
                    _running.RequireAuth = auth;
                    IsRunning = true;
                    Log($"started spctl {Version} on {s.BindHost}:{BoundPort} mcp={s.EnableMcp} ro={s.ReadOnly} auth={auth}");
                    return true;
                }
                catch (Exception ex)
                {
                    // Covers failures such as a missing native library or a missing entry point;
                    // the exception type name is kept in LastError so these cases can be told
                    // apart.
                    LastError = ex.GetType().Name + ": " + ex.Message;
                    Log("start failed: " + LastError);
                    StopLocked();
                    return false;
                }
            }
        }

        /// <summary>Stop the native server.</summary>
        public void Stop()
        {
            lock (_lifeLock)
                StopLocked();
        }

        /// <summary>
        /// The caller must hold _lifeLock. It is idempotent: with no handle it only clears
        /// IsRunning. Errors from native stop and destroy are swallowed so teardown always reaches
        /// the point where _srv is cleared.
        /// </summary>
        private void StopLocked()
        {
            if (_srv == IntPtr.Zero)
            {
                IsRunning = false;
                return;
            }
            try
            {
                SpctlNative.spctl_stop(_srv);
            }
            catch
            {
            }
            try
            {
                SpctlNative.spctl_destroy(_srv);
            }
            catch
            {
            }
            _srv = IntPtr.Zero;
            // Logs only if the server had actually been running, so a failed Start that calls this
            // does not log "stopped".
            if (IsRunning)
                Log("stopped");
            IsRunning = false;
            BoundPort = 0;
        }

        /// <summary>
        /// Asks native code to issue a pairing code valid for ttlSeconds (default 300), and returns
        /// an empty string with LastError set when the server is stopped or the call fails.
        /// </summary>
        public string BeginPairing(int ttlSeconds = 300)
        {
            lock (_lifeLock)
            {
                if (_srv == IntPtr.Zero)
                {
                    LastError = "server not running";
                    return "";
                }
                var buf = new byte[16];
                int rc = SpctlNative.spctl_pair_begin(_srv, buf, (nuint)buf.Length, ttlSeconds);
                if (rc != 0)
                {
                    LastError = "pair_begin " + rc;
                    return "";
                }
                // The code is read up to the first NUL byte: if native writes "123456" then NUL, n
                // is 6 and the code is "123456"; with no NUL, all 16 bytes are used.
                int n = Array.IndexOf(buf, (byte)0);
                if (n < 0)
                    n = buf.Length;
                PairCode = Encoding.ASCII.GetString(buf, 0, n);
                Log("pairing code issued (ttl " + ttlSeconds + "s)");
                return PairCode;
            }
        }

        /// <summary>Active in-memory tokens; 0 stopped, -1 contention.</summary>
        public int ActiveTokens
        {
            get
            {
                // Waits at most 200 ms so a status query never blocks behind a slow Start or Stop;
                // -1 signals that the lock could not be taken.
                if (!Monitor.TryEnter(_lifeLock, 200))
                    return -1;
                try
                {
                    return _srv == IntPtr.Zero ? 0 : SpctlNative.spctl_active_token_count(_srv);
                }
                finally
                {
                    Monitor.Exit(_lifeLock);
                }
            }
        }

        /// <summary>
        /// Builds the status object even when the lock is busy: native stays null if the lock is
        /// not taken within 200 ms, if the server is stopped, or if the native status is not valid
        /// JSON.
        /// </summary>
        public JObject StatusJson()
        {
            JObject? native = null;
            if (Monitor.TryEnter(_lifeLock, 200))
            {
                try
                {
                    if (_srv != IntPtr.Zero)
                    {
                        try
                        {
                            native = JObject.Parse(SpctlNative.StatusJson(_srv));
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_lifeLock);
                }
            }
            // For LAN mode the URLs advertise the first IPv4 address found by LocalLanAddress;
            // otherwise they use loopback.
            string host = _running.IsLan ? LocalLanAddress() : "127.0.0.1";
            return new JObject
            {
                ["type"] = "agent",
                ["running"] = IsRunning,
                ["version"] = Version,
                ["port"] = BoundPort,
                ["bind_host"] = _running.BindHost,
                ["enable_mcp"] = _running.EnableMcp,
                ["read_only"] = _running.ReadOnly,
                ["require_auth"] = _running.RequireAuth,
                ["rest_url"] = IsRunning ? $"http://{host}:{BoundPort}/api/v1" : "",
                ["mcp_url"] = IsRunning && _running.EnableMcp ? $"http://{host}:{BoundPort}/mcp" : "",
                ["calls"] = Calls,
                ["tokens"] = ActiveTokens,
                ["pair_code"] = PairCode,
                ["error"] = LastError,
                ["native"] = native
            };
        }

        /// <summary>
        /// StructSize and AbiVersion let the native side check the table layout. The pointers come
        /// from delegate fields rather than temporaries, so they stay valid for the life of this
        /// instance; Ctx is zero, which is why the lambdas ignore their c argument.
        /// </summary>
        private SpctlBackend BuildBackend()
        {
            static IntPtr F(Delegate d) => Marshal.GetFunctionPointerForDelegate(d);
            return new SpctlBackend
            {
                StructSize = (uint)Marshal.SizeOf<SpctlBackend>(),
                AbiVersion = SpctlNative.SPCTL_ABI_VERSION,
                Ctx = IntPtr.Zero,
                FreeBuf = F(_dFreeBuf),
                GetStateJson = F(_dGetState),
                OpenMedia = F(_dOpenMedia),
                SetPlaying = F(_dSetPlaying),
                Seek = F(_dSeek),
                SetRate = F(_dSetRate),
                SetVolume = F(_dSetVolume),
                GetTracksJson = F(_dGetTracks),
                SelectTrack = F(_dSelectTrack),
                GetChaptersJson = F(_dGetChapters),
                JumpChapter = F(_dJumpChapter),
                SubSearch = F(_dSubSearch),
                SubLoad = F(_dSubLoad),
                SubSetDelay = F(_dSubDelay),
                GetHomeJson = F(_dGetHome),
                GetSourcesJson = F(_dGetSources),
                Browse = F(_dBrowse),
                TplRender = F(_dTplRender),
                TplClick = F(_dTplClick),
                MenuInvoke = F(_dMenuInvoke),
                CaptureFramePng = F(_dCaptureFrame),
                CaptureUiPng = F(_dCaptureUi),
                GetLogsJson = F(_dGetLogs),
                CustomAction = F(_dCustomAction)
            };
        }

        // ----------------------- memory helpers -----------------------

        private static void FreeBuf(IntPtr ctx, IntPtr ptr)
        {
            // Counterpart of Alloc, which uses AllocHGlobal, and native code returns its buffers
            // here; a null pointer is ignored.
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }

        /// <summary>AllocHGlobal'd buffer; nulTerminate → UTF-8 string with len
        /// excluding the NUL, else raw bytes (PNG).</summary>
        private static IntPtr Alloc(byte[] bytes, bool nulTerminate, out nuint len)
        {
            // For JSON, 5 bytes become a 6-byte block with a NUL at offset 5 and len 5; for a
            // 1000-byte PNG the block is 1000 bytes and len is 1000.
            int n = bytes.Length + (nulTerminate ? 1 : 0);
            IntPtr p = Marshal.AllocHGlobal(n);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            if (nulTerminate)
                Marshal.WriteByte(p, bytes.Length, 0);
            len = (nuint)bytes.Length;
            return p;
        }

        /// <summary>
        /// Runs f on the thread pool so the native thread waits at most timeoutMs; on timeout it
        /// returns a failure reply but does not cancel the task. Exceptions surface from t.Result
        /// as AggregateException, which Json unwraps.
        /// </summary>
        private static AgentReply Bounded(Func<Task<AgentReply>> f, int timeoutMs)
        {
            var t = Task.Run(f);
            if (!t.Wait(timeoutMs))
                return AgentReply.Fail($"timed out after {timeoutMs} ms");
            return t.Result;
        }

        // ---------------------- C / C#-side plumbing ----------------------

        /// <summary>Shared JSON-verb epilogue: run, convert, serve. Never throws
        /// back into the native caller.</summary>
        private int Json(string name, Func<AgentReply> f, out IntPtr outJson, out nuint outLen)
        {
            // The outputs are zeroed first, so any later failure hands native code a null buffer.
            outJson = IntPtr.Zero;
            outLen = 0;
            Interlocked.Increment(ref _calls);
            AgentReply r;
            try
            {
                r = f();
            }
            catch (AggregateException ae)
            {
                // Uses the inner exception from Bounded: an inner message "not found" in
                // open_media becomes "open_media: not found".
                r = AgentReply.Fail(name + ": " + (ae.InnerException?.Message ?? ae.Message));
            }
            catch (Exception ex)
            {
                r = AgentReply.Fail(name + ": " + ex.Message);
            }

            try
            {
                string json;
                // A null body becomes a bare status, for example {"ok":true} when Rc is 0 and
                // {"ok":false} otherwise; a string body is passed through as already-serialized
                // JSON.
                if (r.Body == null)
                    json = "{\"ok\":" + (r.Rc == 0 ? "true" : "false") + "}";
                else if (r.Body.Type == JTokenType.String)
                    json = (string)r.Body;
                else
                    json = r.Body.ToString(Formatting.None);
                outJson = Alloc(Encoding.UTF8.GetBytes(json), true, out outLen);
                // Failures go to the main log, trimmed to 200 characters; successes go only to the
                // agent log under the "control" category.
                if (r.Rc != 0)
                    Log($"{name} rc={r.Rc} {Trim(json)}");
                else
                    ScorpioPlayer2027AgentLog.Add(name + " ok", "control");
            }
            catch
            {
                outJson = IntPtr.Zero;
                outLen = 0;
            }
            return r.Rc;
        }

        private int Png(string name, Func<Task<(byte[]? Png, string Error)>> f, out IntPtr outBuf, out nuint outLen)
        {
            outBuf = IntPtr.Zero;
            outLen = 0;
            Interlocked.Increment(ref _calls);
            try
            {
                // The wait is fixed at 15 s. A timeout, an empty result and an exception all map
                // to SPCTL_ERR_BACKEND with no buffer.
                var t = Task.Run(f);
                if (!t.Wait(15000))
                {
                    Log(name + " timed out");
                    return SpctlNative.SPCTL_ERR_BACKEND;
                }
                var (png, err) = t.Result;
                // A null or zero-length image counts as failure, and the error string from the
                // view model is logged.
                if (png == null || png.Length == 0)
                {
                    Log(name + " failed: " + err);
                    return SpctlNative.SPCTL_ERR_BACKEND;
                }
                outBuf = Alloc(png, false, out outLen);
                ScorpioPlayer2027AgentLog.Add($"{name} ok {png.Length} bytes", "control");
                return SpctlNative.SPCTL_OK;
            }
            catch (Exception ex)
            {
                // Exceptions from t.Result are AggregateException, so the inner message is
                // preferred when there is one.
                Log(name + " threw: " + (ex.InnerException?.Message ?? ex.Message));
                return SpctlNative.SPCTL_ERR_BACKEND;
            }
        }

        /// <summary>
        /// A 350-character reply is logged as its first 200 characters followed by an ellipsis.
        /// </summary>
        private static string Trim(string s) => s.Length <= 200 ? s : s[..200] + "…";

        private static string AppVersion() => AppPaths.AppVersion;

        /// <summary>
        /// Returns the first IPv4 unicast address on the first interface that is up and not
        /// loopback, in enumeration order; it falls back to loopback when there is none or when
        /// enumeration throws.
        /// </summary>
        public static string LocalLanAddress()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var ad in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ad.Address.AddressFamily == AddressFamily.InterNetwork)
                            return ad.Address.ToString();
                    }
                }
            }
            catch
            {
            }
            return "127.0.0.1";
        }
    }
}
