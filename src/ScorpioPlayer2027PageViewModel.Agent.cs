/*
 * Lets an external agent drive the player through a control server, with REST and optionally MCP.
 * Settings come from the local key/value store under the "agentctl" container, and SP2027_AGENT_*
 * environment variables can override them. They are then passed to AgentControlServerService,
 * which the Agent property creates on first use. RefreshAgentPanel turns the service's status JSON
 * into the panel's bound strings and raises AgentStatusChanged after boot, apply, pairing, and
 * when the panel is shown. Each Agent* action checks its arguments, acts through the player's own
 * members, optionally waits a settle delay, and returns a state snapshot that StateObject builds
 * on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using Windows.Media.Playback;

namespace WelnoVik;

// ScorpioPlayer2027 — the external agent-control surface: settings + server wiring for the control server.
[Singleton]
public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    // ---- settings persistence ("agentctl" container) ----

    private const string AgentContainer = "agentctl";

    /// <summary>
    /// Null until the Agent property is first read, so RefreshAgentPanel can show "off" without
    /// creating the service.
    /// </summary>
    private AgentControlServerService? _agent;
    private bool _agentVisible;
    private const string FalToken = "ScorpioPlayer2027_LastFolder";
    private MediaPlayer? _mediaPlayer;
    private bool _hasFiles;
    private double _positionSeconds;
    private double _durationSeconds;
    private bool _isPlaying;
    private ImageSource? _subtitleImage;
    private bool _hasSubtitleImage;
    private bool _hasTracks;
    private bool _hasChapters;
    private bool _usingOwnEngine;
    private bool _enginesReady;
    private int _playGeneration;
    private long _seekSettledAt;
    private double _lastResumeSave;
    private bool _mediaPlayerAttached;
    private int _activeExternalSubStream;
    private ScorpioPlayer2027Cue? _shownCue;
    private DebugTcpServer? _debugTcpServer;
    private string? _bundleName;
    private int _bundleEntries;
    private int _bundleTemplates;
    private bool _isBusy;
    private bool _homeVisible;
    private XamlCommand<ScorpioPlayer2027HomeItem>? _playHomeItemCommand;
    private int _shuffleSeed;
    private int _templateNodeCount;
    private bool _templateVisible;
    private bool _templatesBooted;
    private IDisposable? _activeStream;

    /// <summary>
    /// Created on first access and reused after that, so every caller shares one server service
    /// bound to this view model.
    /// </summary>
    public AgentControlServerService Agent => _agent ??= new AgentControlServerService(this);

    /// <summary>
    /// Returns a clone, so callers can edit the result freely without changing the live settings.
    /// Changes only take effect through ApplyAgentSettingsAsync.
    /// </summary>
    public AgentControlSettings AgentSettings => _agentSettings.Clone();

    /// <summary>
    /// Raised at the end of every RefreshAgentPanel on the calling thread, which may not be the UI
    /// thread. A handler's exception is swallowed there.
    /// </summary>
    public event Action? AgentStatusChanged;

    public bool AgentVisible
    {
        get => _agentVisible;
        set => Set("AgentVisible", ref _agentVisible, value);
    }

    public string AgentStatusText
    {
        get => _agentStatusText;
        set => Set("AgentStatusText", ref _agentStatusText, value);
    }

    public string AgentRestUrl
    {
        get => _agentRestUrl;
        set => Set("AgentRestUrl", ref _agentRestUrl, value);
    }

    public string AgentMcpUrl
    {
        get => _agentMcpUrl;
        set => Set("AgentMcpUrl", ref _agentMcpUrl, value);
    }

    /// <summary>
    /// Holds "------" rather than an empty string whenever the service has no current pair code.
    /// </summary>
    public string AgentPairCode
    {
        get => _agentPairCode;
        set => Set("AgentPairCode", ref _agentPairCode, value);
    }

    /// <summary>
    /// Any nonzero status from the store, a null pointer, an empty string or a thrown exception all
    /// yield the fallback. A key stored as "" therefore reads the same as a missing key.
    /// </summary>
    private static string AgentGet(string key, string fallback)
    {
        try
        {
            IntPtr p = IntPtr.Zero;
            if (ScorpioPlayer2027Interop.spis_get_str((int)ItemStoreScope.Local, AgentContainer, key, out p) != 0) return fallback;
            string s = p != IntPtr.Zero ? Marshal.PtrToStringUTF8(p) ?? "" : "";
            return s.Length == 0 ? fallback : s;
        }
        catch { return fallback; }
    }

    private static void AgentPut(string key, string value)
    {
        try { ScorpioPlayer2027Interop.spis_set_str((int)ItemStoreScope.Local, AgentContainer, key, value ?? ""); }
        catch { /* prefs store not bound */ }
    }

    /// <summary>
    /// Only exact "1"/"0" or case-insensitive "true"/"false" are recognised. For example "yes" or "
    /// 1" returns the fallback unchanged.
    /// </summary>
    private static bool B(string s, bool fallback)
    {
        if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>Env lookup; null if unset/empty.</summary>
    private static string? Env(string name)
    {
        // Empty variables count as unset. Values are trimmed, so "  20000 " parses as port 20000.
        try { string? v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v.Trim(); }
        catch { return null; }
    }

    /// <summary>Persisted settings, then env-var overrides on top (env is non-persistent by design).</summary>
    private AgentControlSettings LoadAgentSettings(out string envNote)
    {
        // Each stored value is range-checked. For example, a stored port "70000" parses but
        // exceeds 65535, so 19380 is used. RequireAuth is a three-state value from -1 to 1, and
        // anything else becomes -1.
        AgentControlSettings s = new()
        {
            Enabled = B(AgentGet("enabled", "0"), false),
            BindHost = AgentGet("bind_host", "127.0.0.1"),
            Port = int.TryParse(AgentGet("port", "19380"), out int p) && p >= 0 && p <= 65535 ? p : 19380,
            EnableMcp = B(AgentGet("enable_mcp", "0"), false),
            RequireAuth = int.TryParse(AgentGet("require_auth", "-1"), out int ra) && ra >= -1 && ra <= 1 ? ra : -1,
            ReadOnly = B(AgentGet("read_only", "0"), false),
        };
        // Names each override actually applied, such as "SERVER=1 PORT=20000", so the boot log
        // shows where the effective values came from.
        var notes = new System.Collections.Generic.List<string>();
        string? e;
        if ((e = Env("SP2027_AGENT_SERVER")) != null) { s.Enabled = B(e, s.Enabled); notes.Add("SERVER=" + e); }
        if ((e = Env("SP2027_AGENT_PORT")) != null && int.TryParse(e, out int pv) && pv >= 0 && pv <= 65535) { s.Port = pv; notes.Add("PORT=" + e); }
        if ((e = Env("SP2027_AGENT_MCP")) != null) { s.EnableMcp = B(e, s.EnableMcp); notes.Add("MCP=" + e); }
        // Unlike the other overrides, an unrecognised value does not keep the current setting: B
        // falls back to false, which sets RequireAuth to 0.
        if ((e = Env("SP2027_AGENT_AUTH")) != null) { s.RequireAuth = B(e, false) ? 1 : 0; notes.Add("AUTH=" + e); }
        if ((e = Env("SP2027_AGENT_READONLY")) != null) { s.ReadOnly = B(e, s.ReadOnly); notes.Add("READONLY=" + e); }
        // The bind host comes last and has no validation; whatever string the variable holds is
        // used.
        if ((e = Env("SP2027_AGENT_BIND")) != null) { s.BindHost = e; notes.Add("BIND=" + e); }
        envNote = string.Join(" ", notes);
        return s;
    }

    /// <summary>
    /// Writes the same six keys that LoadAgentSettings reads, with booleans as "1"/"0". It then
    /// flushes the store; a failing flush is ignored.
    /// </summary>
    private void SaveAgentSettings(AgentControlSettings s)
    {
        AgentPut("enabled", s.Enabled ? "1" : "0");
        AgentPut("bind_host", s.BindHost);
        AgentPut("port", s.Port.ToString());
        AgentPut("enable_mcp", s.EnableMcp ? "1" : "0");
        AgentPut("require_auth", s.RequireAuth.ToString());
        AgentPut("read_only", s.ReadOnly ? "1" : "0");
        try { ScorpioPlayer2027Interop.spis_save(); } catch { /* not bound */ }
    }

    /// <summary>Boot hook: log the effective settings, start the server if enabled.</summary>
    private void BootAgentControl()
    {
        try
        {
            // Environment overrides apply here but are never saved by boot. They only reach the
            // store if ApplyAgentSettingsAsync is later called with them.
            _agentSettings = LoadAgentSettings(out string envNote);
            Log("agentctl settings " + _agentSettings.ToJson().ToString(Newtonsoft.Json.Formatting.None)
                + (envNote.Length > 0 ? " env: " + envNote : ""));
            // The start task is discarded, so boot does not wait for the server to come up.
            if (_agentSettings.Enabled) _ = Agent.Start(_agentSettings);
        }
        catch (Exception x) { Log("agentctl boot: " + x.Message); }
        // Outside the try, so the panel still updates when loading or starting throws.
        RefreshAgentPanel();
    }

    /// <summary>Persists + applies.</summary>
    public Task<JObject> ApplyAgentSettingsAsync(AgentControlSettings s, bool persist = true)
        => Task.Run(() =>
        {
            // This mutates the caller's object before cloning. A settings object with IsLan set
            // thus comes back with RequireAuth 1 even though the caller passed something else.
            if (s.IsLan) s.RequireAuth = 1;         // LAN bind forces auth on
            _agentSettings = s.Clone();
            if (persist) SaveAgentSettings(_agentSettings);
            // Start is not awaited, so the status returned below is read without waiting for
            // startup to finish.
            if (s.Enabled) _ = Agent.Start(_agentSettings);
            else Agent.Stop();
            RefreshAgentPanel();
            return Agent.StatusJson();
        });

    /// <summary>Start pairing and return the pairing code.</summary>
    public Task<string> GenerateAgentPairingCodeAsync()
        => Task.Run(() =>
        {
            // The code is also kept on the service, where RefreshAgentPanel reads it through
            // PairCode for the panel.
            string code = Agent.BeginPairing(300);
            RefreshAgentPanel();
            return code;
        });

    /// <summary>Update the status/URL/pair-code strings the inline panel binds to (UI thread).</summary>
    private void RefreshAgentPanel()
    {
        // Status is read off the UI thread. Only the final assignments are dispatched.
        JObject? st = _agent?.StatusJson();
        bool running = st?.Value<bool>("running") ?? false;
        // For example, a running REST-only, writable, loopback server on port 19380 after 3 calls
        // reads "AI agent server: ON · port 19380 · REST · loopback, no auth · 3 calls". A
        // require_auth of 0 or -1 both show the loopback text.
        string status = running
            ? $"AI agent server: ON · port {st!.Value<int>("port")} · "
              + (st.Value<bool>("enable_mcp") ? "REST + MCP" : "REST")
              + (st.Value<bool>("read_only") ? " · read-only" : "")
              + (st.Value<int>("require_auth") == 1 ? " · auth" : " · loopback, no auth")
              + $" · {st.Value<long>("calls")} calls"
            : "AI agent server: off" + (string.IsNullOrEmpty(_agent?.LastError) ? "" : " — " + _agent!.LastError);
        string rest = st?.Value<string>("rest_url") ?? "";
        string mcp = st?.Value<string>("mcp_url") ?? "";
        string code = _agent?.PairCode ?? "";
        UiDispatch.RunAtUI(() =>
        {
            AgentStatusText = status;
            AgentRestUrl = rest;
            AgentMcpUrl = mcp;
            AgentPairCode = string.IsNullOrEmpty(code) ? "------" : code;
        });
        try { AgentStatusChanged?.Invoke(); } catch { /* no receiver */ }
    }

    /// <summary>Open the inline Agent panel, hiding the template and home pages.</summary>
    public void ShowAgentPanel()
    {
        // The three page flags are set together in one dispatch, so the agent panel replaces the
        // template and home pages instead of overlapping them.
        UiDispatch.RunAtUI(() => { TemplateVisible = false; HomeVisible = false; AgentVisible = true; });
        RefreshAgentPanel();
    }

    // The debug line's words go to the script-side "agent" verb (status, start, stop, pair,
    // show), which broadcasts the agent's status back over the debug server.
    private void HandleAgentTcp(string rest) => _ = Task.Run(() =>
        HandleScorpioPlayer2027Async(new AgentRequest(new JObject { ["args"] = rest }), "agent"));

    // ---- agent-control action implementations ----

    /// <summary>Player state as a JSON object.</summary>
    private JObject StateObject()
    {
        // The live playback session's position is preferred over PositionSeconds when a session
        // exists, because it is read straight from the player.
        string pbState = "";
        double posSec = PositionSeconds;
        try
        {
            var s = _mediaPlayer?.PlaybackSession;
            if (s != null) { pbState = s.PlaybackState.ToString(); posSec = s.Position.TotalSeconds; }
        }
        catch { }
        bool muted = false;
        try { muted = _mediaPlayer?.IsMuted ?? false; } catch { }
        // Scaled values for the reply: Volume 0.5 reports 50, SubtitleDelaySeconds 0.25 reports
        // 250 and times round to 3 decimals.
        return new JObject
        {
            ["ok"] = true,
            ["backend"] = "winui3",
            ["url"] = _playingPath ?? "",
            ["file"] = PlayingFile ?? "",
            ["playing"] = IsPlaying,
            ["playback_state"] = pbState,
            ["position_sec"] = Math.Round(posSec, 3),
            ["duration_sec"] = Math.Round(DurationSeconds, 3),
            ["rate"] = Math.Round(PlaybackRate, 3),
            ["volume"] = (int)Math.Round(Volume * 100),
            ["muted"] = muted,
            // "wmf" = WMF MediaPlayer; "ffmpeg" = own decode stack.
            ["engine"] = string.IsNullOrEmpty(_playingPath) ? "" : (_usingOwnEngine ? "ffmpeg" : "wmf"),
            ["video_codec"] = VideoCodecName ?? "",
            ["audio_codec"] = AudioCodecName ?? "",
            ["audio_track"] = AudioTrackName ?? "",
            ["audio_track_index"] = AudioTrackIndex,
            ["subtitle_track"] = SubtitleTrackName ?? "",
            ["subtitle_track_index"] = SubtitleTrackIndex,
            ["subtitle_text"] = SubtitleText ?? "",
            ["subtitle_delay_ms"] = (int)Math.Round(SubtitleDelaySeconds * 1000),
            ["chapter_index"] = ChapterIndex,
            ["chapters"] = Chapters.Count,
            ["audio_tracks"] = AudioTracks.Count,
            ["subtitle_tracks"] = Math.Max(0, SubtitleTracks.Count - 1),
            ["folder"] = FolderPath ?? "",
            ["files"] = Files.Count,
            ["status"] = StatusText ?? "",
            ["media_info"] = MediaInfoText ?? "",
            ["loop_mode"] = LoopMode,
            ["stretch"] = StretchMode ?? "",
            ["window_mode"] = WindowMode ?? "",
            ["template_visible"] = TemplateVisible,
            ["template"] = TemplateName ?? "",
            ["template_page"] = TemplatePage ?? "",
            ["home_visible"] = HomeVisible,
            ["agent_panel_visible"] = AgentVisible,
            ["engines_ready"] = EnginesReady,
        };
    }

    public AgentReply AgentState()
    {
        // Waits at most 3000 ms. On timeout, or if no object was produced, the snapshot is built
        // on the calling thread instead.
        JObject st = null!;
        // property reads belong on the UI thread; bounded so a stalled UI can't hang the server
        if (!RunAtUIAsync(() => st = StateObject()).Wait(3000) || st == null) st = StateObject();
        return AgentReply.Ok(st);
    }

    /// <summary>
    /// The delay lets a seek, play or track change take effect before the snapshot is read. A
    /// settle of 0 skips it.
    /// </summary>
    private async Task<JObject> StateAfterAsync(int settleMs)
    {
        if (settleMs > 0) await Task.Delay(settleMs);
        JObject st = null!;
        await RunAtUIAsync(() => st = StateObject());
        return st;
    }

    public async Task<AgentReply> AgentSetPlayingAsync(int mode)
    {
        if (_mediaPlayer?.PlaybackSession == null) return AgentReply.Bad("nothing is open");
        bool playingNow = false, atEof = false;
        await RunAtUIAsync(() =>
        {
            var s = _mediaPlayer.PlaybackSession;
            playingNow = s.PlaybackState == MediaPlaybackState.Playing;
            // Counts as end of file when not playing, the duration is over 0.5 s and the position
            // is within 0.25 s of the end. For example, 119.8 s of 120 s qualifies.
            atEof = !playingNow && DurationSeconds > 0.5 && s.Position.TotalSeconds >= DurationSeconds - 0.25;
        });
        // Mode 1 plays, 0 pauses and any other value toggles. For example, mode 2 while playing
        // gives want false, so the media pauses.
        bool want = mode == 1 || (mode != 0 && !playingNow);
        if (want && atEof) Seek(0);                 // restart after EOF instead of no-op
        // PlayPauseAsync toggles, so it is called only when the wanted state differs from the
        // current one.
        if (want != playingNow) await PlayPauseAsync();
        return AgentReply.Ok(await StateAfterAsync(150));
    }

    public async Task<AgentReply> AgentSeekAsync(double seconds, bool accurate)
    {
        if (_mediaPlayer?.PlaybackSession == null) return AgentReply.Bad("nothing is open");
        // The IsNaN test is needed because NaN fails the "< 0" comparison.
        if (seconds < 0 || double.IsNaN(seconds)) return AgentReply.Bad("seconds must be >= 0");
        // Clamped only when the duration is known. For example, 500 with a 300 s file seeks to
        // 300, and requested_sec then reports 300.
        if (DurationSeconds > 0 && seconds > DurationSeconds) seconds = DurationSeconds;
        Seek(seconds);
        JObject st = await StateAfterAsync(700);
        st["requested_sec"] = seconds;
        // The accurate flag is only echoed back; the seek itself does not use it.
        st["accurate"] = accurate;
        return AgentReply.Ok(st);
    }

    public async Task<AgentReply> AgentSetRateAsync(double rate)
    {
        // NaN would pass both range comparisons, hence the explicit IsNaN test. Rates are rounded
        // to 3 decimals, so 1.23456 becomes 1.235.
        if (rate < 0.25 || rate > 4.0 || double.IsNaN(rate)) return AgentReply.Bad("rate must be 0.25..4.0");
        PlaybackRate = Math.Round(rate, 3);
        await RunAtUIAsync(() =>
        {
            try { if (_mediaPlayer?.PlaybackSession != null) _mediaPlayer.PlaybackSession.PlaybackRate = PlaybackRate; } catch { }
            StatusText = $"speed {PlaybackRate:0.00}x";
        });
        JObject st = await StateAfterAsync(0);
        // Reported next to the stored rate so a caller can see what the engine actually took.
        try { st["session_rate"] = _mediaPlayer?.PlaybackSession?.PlaybackRate ?? 0; } catch { } // actual engine value
        return AgentReply.Ok(st);
    }

    /// <summary>
    /// Negative volume leaves the volume as is, and above 100 clamps to 100. For muted, -1 leaves
    /// mute alone, 0 unmutes and any other value mutes.
    /// </summary>
    public async Task<AgentReply> AgentSetVolumeAsync(int volume, int muted)
    {
        if (volume > 100) volume = 100;
        if (volume >= 0) Volume = volume / 100.0;
        await RunAtUIAsync(() =>
        {
            try
            {
                if (_mediaPlayer != null)
                {
                    if (volume >= 0) _mediaPlayer.Volume = Volume;
                    if (muted >= 0) _mediaPlayer.IsMuted = muted != 0;
                }
            }
            catch { }
            StatusText = $"volume {Volume * 100:0}%";
        });
        return AgentReply.Ok(await StateAfterAsync(0));
    }

    public async Task<AgentReply> AgentTracksAsync()
    {
        JObject res = null!;
        await RunAtUIAsync(() =>
        {
            var audio = new JArray();
            for (int i = 0; i < AudioTracks.Count; i++)
            {
                var t = AudioTracks[i];
                audio.Add(new JObject
                {
                    ["index"] = t.StreamIndex, ["ordinal"] = i, ["label"] = t.Label, ["lang"] = t.Language,
                    ["codec"] = t.Codec, ["active"] = i == AudioTrackIndex
                });
            }
            var subs = new JArray();
            for (int i = 0; i < SubtitleTracks.Count; i++)
            {
                var t = SubtitleTracks[i];
                // Entries with a negative stream index are skipped, so ordinal still gives the
                // entry's position in SubtitleTracks.
                if (t.StreamIndex < 0) continue;        // the "Off" pseudo entry
                subs.Add(new JObject
                {
                    ["index"] = t.StreamIndex, ["ordinal"] = i, ["label"] = t.Label, ["lang"] = t.Language,
                    ["codec"] = t.Codec, ["image"] = t.IsImage, ["active"] = i == SubtitleTrackIndex
                });
            }
            // Subtitles count as off when SubtitleTrackIndex is 0 or less, matching combo entry 0
            // being "Off".
            res = new JObject
            {
                ["ok"] = true, ["file"] = PlayingFile ?? "",
                ["video_codec"] = VideoCodecName ?? "", ["audio_codec"] = AudioCodecName ?? "",
                ["audio"] = audio, ["subtitle"] = subs, ["subtitle_off"] = SubtitleTrackIndex <= 0
            };
        });
        return AgentReply.Ok(res);
    }

    public async Task<AgentReply> AgentSelectTrackAsync(string kind, int index)
    {
        kind = (kind ?? "").ToLowerInvariant();
        if (string.IsNullOrEmpty(_playingPath)) return AgentReply.Bad("nothing is open");
        if (kind == "audio")
        {
            // Lookup is by stream index first, then by position. For example, with stream indexes
            // 1 and 2, index 1 selects combo 0 by stream match, and index 0 also selects combo 0
            // as an ordinal.
            int combo = AudioTracks.ToList().FindIndex(t => t.StreamIndex == index);
            if (combo < 0 && index >= 0 && index < AudioTracks.Count) combo = index;   // accept combo ordinal too
            if (combo < 0) return AgentReply.NotFound("audio stream " + index + " is not a track");
            await SelectAudioAsync(combo);
            return AgentReply.Ok(await StateAfterAsync(300));
        }
        if (kind == "subtitle" || kind == "sub" || kind == "subtitles")
        {
            int combo;
            // Any negative index selects combo entry 0, which turns subtitles off.
            if (index < 0) combo = 0;                                   // index<0 == off
            else
            {
                combo = SubtitleTracks.ToList().FindIndex(t => t.StreamIndex == index);
                // Negative indexes are handled above, so only the upper bound needs checking here.
                if (combo < 0 && index < SubtitleTracks.Count) combo = index;          // combo ordinal
                if (combo < 0) return AgentReply.NotFound("subtitle stream " + index + " is not a track");
            }
            await RunAtUIAsync(() => SelectSubtitleByComboIndex(combo));
            return AgentReply.Ok(await StateAfterAsync(200));
        }
        return AgentReply.Bad("kind must be audio|subtitle");
    }

    public async Task<AgentReply> AgentChaptersAsync()
    {
        JArray arr = new();
        // Chapter starts are copied before dispatching, so the UI-thread loop reads a fixed list.
        var starts = _playback.ChapterStarts.ToList();
        await RunAtUIAsync(() =>
        {
            for (int i = 0; i < Chapters.Count; i++)
            {
                arr.Add(new JObject
                {
                    ["index"] = i, ["title"] = Chapters[i],
                    ["start_sec"] = i < starts.Count ? Math.Round(starts[i].TotalSeconds, 3) : null,
                    ["active"] = i == ChapterIndex
                });
            }
        });
        return AgentReply.Ok(new JObject { ["ok"] = true, ["count"] = arr.Count, ["chapters"] = arr });
    }

    public async Task<AgentReply> AgentJumpChapterAsync(int index)
    {
        // Bounds come from the start times, not the title list, because the seek and reply below
        // index ChapterStarts.
        if (index < 0 || index >= _playback.ChapterStarts.Count)
            return AgentReply.NotFound("chapter " + index + " out of range (" + _playback.ChapterStarts.Count + ")");
        // ChapterIndex is set on the UI thread before seeking, so the reply reports the requested
        // chapter.
        await RunAtUIAsync(() => ChapterIndex = index);
        SeekToChapter(index);
        JObject st = await StateAfterAsync(700);
        st["chapter_start_sec"] = Math.Round(_playback.ChapterStarts[index].TotalSeconds, 3);
        return AgentReply.Ok(st);
    }

    public AgentReply AgentSubSearch(string queryJson)
    {
        string? query = null; string lang = "en";
        try
        {
            // Bad JSON or a non-object leaves query null and lang "en"; an empty query is also
            // passed on as null.
            var q = JToken.Parse(string.IsNullOrEmpty(queryJson) ? "{}" : queryJson) as JObject;
            query = q?.Value<string>("query");
            lang = q?.Value<string>("lang") ?? "en";
        }
        catch { }
        var res = JObject.Parse(SearchSubtitles(string.IsNullOrEmpty(query) ? null : query,
                                                string.IsNullOrEmpty(lang) ? "en" : lang));
        // Adds ok=true only when SearchSubtitles returned no ok field, so an ok=false from the
        // search is kept. The reply is still sent through AgentReply.Ok.
        res["ok"] = res["ok"] ?? true;
        return AgentReply.Ok(res);
    }

    public async Task<AgentReply> AgentSubLoadAsync(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return AgentReply.Bad("path is empty");
        if (string.IsNullOrEmpty(_playingPath)) return AgentReply.Bad("nothing is open");
        // Anything starting with "http", including https, skips the file check. Other input must
        // be an existing local file.
        if (!(pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) || File.Exists(pathOrUrl)))
            return AgentReply.NotFound("no such file: " + pathOrUrl);
        int added = await LoadSubtitleFileAsync(pathOrUrl);
        // A load that adds no tracks is reported as a failure, not success.
        if (added <= 0) return AgentReply.Fail("engine loaded 0 subtitle tracks from " + pathOrUrl);
        JObject st = await StateAfterAsync(200);
        st["loaded_tracks"] = added;
        return AgentReply.Ok(st);
    }

    public AgentReply AgentSubDelay(int ms)
    {
        if (ms < -10000 || ms > 10000) return AgentReply.Bad("delay_ms must be -10000..10000");
        // Milliseconds become seconds, so 1500 ms gives 1.5 s. The reply reads
        // SubtitleDelaySeconds back, reporting the value actually held.
        SetSubtitleDelay(ms / 1000.0);
        return AgentReply.Ok(new JObject { ["ok"] = true, ["subtitle_delay_ms"] = (int)Math.Round(SubtitleDelaySeconds * 1000) });
    }
}
