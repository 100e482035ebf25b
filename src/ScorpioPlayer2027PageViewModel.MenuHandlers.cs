/*
 * The menu-handler side of the player page view model. Most setters store a value in a view-model
 * property, then forward it through UiDispatch to a host callback or the playback engine, logging
 * any exception instead of throwing. Subtitle loading parses SRT/VTT cues itself, keeps them in
 * _externalSubTracks under _cueLock, and falls back to the playback engine for other files. A
 * debug-socket surface walks the rendered MenuTemplate pages to find or invoke rows; _skipped is
 * cleared and refilled on every "invoke all" sweep. Further builders emit menu page JSON by string
 * formatting, and subtitle search runs through the native hash and fetch calls.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Globalization;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.UI.Dispatching;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.UI;
using Windows.UI;
using Microsoft.UI.Xaml.Documents;

using Microsoft.UI.Xaml.Media.Animation;
using IOC;
using static IOC.Container;
using ScorpioX.ScorpioPlayer.PlaybackEngine;
using Windows.UI.Popups;
namespace WelnoVik;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    // ---- MenuTemplate handler surface -------------------------------------

    public void SetTransform(string transform)
    {
        // Null or empty input becomes "none", so Transform is never empty. The callback runs
        // through UiDispatch, and any exception it throws is only logged, so the menu caller never
        // sees it.
        Transform = string.IsNullOrEmpty(transform) ? "none" : transform;
        UiDispatch.RunAtUI(() => { try { SetTransformCallback?.Invoke(Transform); } catch (Exception ex) { Log($"transform: {ex.Message}"); } });
        Log($"menu transform -> {Transform}");
    }

    /// <summary>
    /// Follows the same pattern as SetTransform, with "windowed" as the value for null or empty
    /// input.
    /// </summary>
    public void SetWindowMode(string mode)
    {
        WindowMode = string.IsNullOrEmpty(mode) ? "windowed" : mode;
        UiDispatch.RunAtUI(() => { try { SetWindowModeCallback?.Invoke(WindowMode); } catch (Exception ex) { Log($"window mode: {ex.Message}"); } });
        Log($"menu window mode -> {WindowMode}");
    }

    public void SetSubtitleDelay(double seconds)
    {
        // Clamped to ±10 seconds, so 12.5 becomes 10.0 and -0.1 stays as it is. The engine offset,
        // the status text and the log all use the clamped value.
        SubtitleDelaySeconds = Math.Clamp(seconds, -10.0, 10.0);
        _playback.SetSubtitleOffset(TimeSpan.FromSeconds(SubtitleDelaySeconds));
        UiDispatch.RunAtUI(() => StatusText = $"subtitle delay {SubtitleDelaySeconds:0.00}s");
        Log($"menu subtitle delay -> {SubtitleDelaySeconds:0.00}s");
    }

    public void RequestSubtitlePicker()
    {
        // With no callback installed, only LastMenuAction records why nothing happened. The
        // null-conditional inside the lambda also covers a callback that is cleared before the
        // queued action runs.
        if (SubtitlePickerCallback == null) { LastMenuAction = "no subtitle picker installed"; return; }
        UiDispatch.RunAtUI(() => { try { SubtitlePickerCallback?.Invoke(); } catch (Exception ex) { Log($"subtitle picker: {ex.Message}"); } });
    }

    /// <summary>SubtitleTracks index for a subtitle stream. A negative stream maps to
    /// the leading Off entry; -1 when no entry matches.</summary>
    public int SubtitleComboIndexForStream(int streamIndex)
    {
        // Any negative stream index returns 0 whenever the list is non-empty, without scanning. An
        // empty list gives -1.
        if (streamIndex < 0) return SubtitleTracks.Count > 0 ? 0 : -1;
        for (int i = 0; i < SubtitleTracks.Count; i++)
            if (SubtitleTracks[i].StreamIndex == streamIndex) return i;
        return -1;
    }

    /// <summary>
    /// Linear scan with no leading Off entry, so a stream that is not listed gives -1 and the
    /// caller must handle that.
    /// </summary>
    public int AudioComboIndexForStream(int streamIndex)
    {
        for (int i = 0; i < AudioTracks.Count; i++)
            if (AudioTracks[i].StreamIndex == streamIndex) return i;
        return -1;
    }

    /// <summary>
    /// The return value is the number of subtitle rows excluding Off on the parsed path, or the
    /// engine's track count on the fallback path. A blank or missing path returns 0 before any
    /// state is touched.
    /// </summary>
    public async Task<int> LoadSubtitleFileAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;
        // Lower-cased so that ".SRT" and ".Vtt" take the parsed path too.
        string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();

        if (ext == ".srt" || ext == ".vtt")
        {
            // Stream index 0 is provisional; every cue is renumbered below once the external index
            // is known.
            var cues = ParseSrtOrVttCues(path, streamIndex: 0);
            if (cues.Count > 0)
            {
                int extStream;
                lock (_cueLock)
                {
                    // External tracks get synthetic indices counting down from -100: the first
                    // file gets -100, the second -101. These stay clear of -1 (Off) and of
                    // non-negative engine streams. The count is read and the dictionary entry
                    // inserted under the same lock.
                    extStream = -100 - _externalSubTracks.Count;
                    foreach (var c in cues) c.StreamIndex = extStream;
                    _externalSubTracks[extStream] = cues;
                }
                // Ordinal is read after the insert, so the first external file gets 0.
                var extTrack = new ScorpioPlayer2027Track
                {
                    StreamIndex = extStream,
                    Ordinal = _externalSubTracks.Count - 1,
                    Codec = ext == ".vtt" ? "webvtt" : "subrip",
                    Language = "",
                    IsImage = false,
                    Label = "ext: " + Path.GetFileName(path)
                };
                int countAfter = 0;
                await RunAtUIAsync(() =>
                {
                    // Off is added only when the list is empty, which keeps Off at combo index 0
                    // when the first external track arrives.
                    if (SubtitleTracks.Count == 0)
                        SubtitleTracks.Add(new ScorpioPlayer2027Track { StreamIndex = -1, Label = LocalizationUI.ScorpioPlayer2027_SubtitlesOff.Translate() });
                    SubtitleTracks.Add(extTrack);
                    int idx = SubtitleTracks.Count - 1;
                    // countAfter leaves out the leading Off row: with Off plus two tracks, Count
                    // is 3 and countAfter is 2. It is assigned inside the lambda, so the value
                    // returned below depends on awaiting RunAtUIAsync.
                    countAfter = Math.Max(0, SubtitleTracks.Count - 1);
                    // HasTracks is true when there is something to choose from: more than one
                    // audio track, any subtitle row, or any chapter.
                    HasTracks = AudioTracks.Count > 1 || countAfter > 0 || Chapters.Count > 0;
                    // Selects the row just appended, by its combo index.
                    SelectSubtitleByComboIndex(idx);
                    StatusText = $"subtitle loaded: {Path.GetFileName(path)} ({cues.Count} cues)";
                });
                Log($"load subtitle (parsed {ext}) {path} -> {cues.Count} cue(s), stream {extStream}");
                return countAfter;
            }
            // fall through: no cues parsed — hand the file to the playback engine
        }

        // Reached for non-SRT/VTT files and for SRT/VTT files that yielded no cues; n is whatever
        // the engine reports.
        int n = await _playback.AddExternalSubtitleAsync(path);
        if (n > 0)
        {
            // Snapshot the engine's subtitle tracks, rebuild the list on the UI thread,
            // then select the last track.
            var tracks = new List<ScorpioPlayer2027Track>(_playback.SubtitleTracks);
            await RunAtUIAsync(() =>
            {
                // The list is rebuilt from the engine snapshot, so rows added earlier, including
                // parsed external tracks, leave the list; their cues stay in _externalSubTracks.
                SubtitleTracks.Clear();
                SubtitleTracks.Add(new ScorpioPlayer2027Track { StreamIndex = -1, Label = LocalizationUI.ScorpioPlayer2027_SubtitlesOff.Translate() });
                foreach (var t in tracks) SubtitleTracks.Add(t);
                HasTracks = AudioTracks.Count > 1 || tracks.Count > 0 || Chapters.Count > 0;
                StatusText = $"subtitle loaded: {Path.GetFileName(path)} ({tracks.Count})";
            });
            // The selection goes straight to the engine, using the last track in the snapshot
            // taken before the UI rebuild.
            if (tracks.Count > 0) _playback.SelectSubtitle(tracks[tracks.Count - 1].StreamIndex);
        }
        Log($"load subtitle {path} -> {n} track(s)");
        return n;
    }

    /// <summary>
    /// Any line containing "--&gt;" is taken as a timing line. The non-blank lines after it form
    /// the cue body, up to the next blank line. Header lines such as WEBVTT and SRT counters have
    /// no arrow and are skipped. A read failure or empty text yields an empty list, which sends the
    /// caller to the engine fallback.
    /// </summary>
    private static List<ScorpioPlayer2027Cue> ParseSrtOrVttCues(string path, int streamIndex)
    {
        var cues = new List<ScorpioPlayer2027Cue>();
        string text;
        try { text = File.ReadAllText(path); } catch { return cues; }
        if (string.IsNullOrWhiteSpace(text)) return cues;
        // Strips a leading byte-order mark so that a timing line at the very start still parses.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        // CRLF and lone CR are both normalised to LF before splitting.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i].Trim();
            int arrow = line.IndexOf("-->", StringComparison.Ordinal);
            if (arrow < 0) { i++; continue; }
            string fromTxt = line.Substring(0, arrow).Trim();
            string toTxt = line.Substring(arrow + 3).Trim();
            // Cuts VTT cue settings after the end time, so "00:00:05.000 line:90%" keeps only
            // "00:00:05.000".
            int sp = toTxt.IndexOf(' ');
            if (sp > 0) toTxt = toTxt.Substring(0, sp).Trim();
            // On an unparseable timing line only that line is skipped; the body lines that follow
            // contain no arrow and are ignored one by one.
            if (!TryParseSubTimestamp(fromTxt, out TimeSpan from) ||
                !TryParseSubTimestamp(toTxt, out TimeSpan to)) { i++; continue; }
            i++;
            var body = new StringBuilder();
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
            {
                if (body.Length > 0) body.Append('\n');
                body.Append(lines[i].Trim());
                i++;
            }
            // A timing line with no body adds no cue. An end time not after the start gets 3
            // seconds: "00:00:05,000 --> 00:00:04,000" gives start 5 s and duration 3 s.
            if (body.Length > 0)
                cues.Add(new ScorpioPlayer2027Cue
                {
                    StreamIndex = streamIndex,
                    Start = from,
                    Duration = to > from ? to - from : TimeSpan.FromSeconds(3),
                    Text = body.ToString()
                });
        }
        return cues;
    }

    /// <summary>
    /// Accepts h:m:s or m:s with fractional seconds. Commas become dots, so SRT "00:01:02,500" and
    /// VTT "01:02.500" both give 62.5 s. No field is range-checked, so "0:75:00" gives 4500 s.
    /// </summary>
    private static bool TryParseSubTimestamp(string s, out TimeSpan ts)
    {
        ts = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().Replace(',', '.');
        var parts = s.Split(':');
        if (parts.Length < 2 || parts.Length > 3) return false;
        int h = 0, m = 0;
        double sec = 0;
        if (parts.Length == 3)
        {
            if (!int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return false;
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sec)) return false;
        }
        else
        {
            if (!int.TryParse(parts[0], out m)) return false;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sec)) return false;
        }
        // Worked example: "01:02:03.5" gives 3600 + 120 + 3.5 = 3723.5 s.
        ts = TimeSpan.FromSeconds(h * 3600.0 + m * 60.0 + sec);
        return true;
    }

    /// <summary>
    /// Reopens the current path with the new decoder settings. An empty mode keeps the current
    /// DecoderMode. toggleHdr flips HdrDisabled on every call, so two calls in a row restore it.
    /// </summary>
    public async Task ReopenWithDecoderAsync(string mode, bool toggleHdr)
    {
        if (string.IsNullOrEmpty(_playingPath)) { LastMenuAction = "nothing playing"; return; }
        DecoderMode = string.IsNullOrEmpty(mode) ? DecoderMode : mode;
        if (toggleHdr) HdrDisabled = !HdrDisabled;
        // Position and play state are captured before PlayPathAsync, so the reopen starts at the
        // old position and a paused state can be restored afterwards.
        double at = PositionSeconds;
        bool wasPlaying = IsPlaying;
        Log($"menu decoder -> {DecoderMode} hdrDisabled={HdrDisabled} (reopen at {at:0.00}s)");
        await PlayPathAsync(_playingPath, PlayingFile, _audioPreselect, at);
        // If playback was paused beforehand, PauseAsync is called once the reopen completes.
        if (!wasPlaying)
            await PauseAsync();
        UiDispatch.RunAtUI(() => StatusText = $"decoder {DecoderMode}{(HdrDisabled ? " · HDR off" : "")}");
    }

    /// <summary>
    /// The flag is stored as "True"/"False" under "menu."+key in local scope. A missing key reads
    /// as "False", so the first toggle stores and returns true. The read is case-insensitive, so a
    /// stored "true" also counts.
    /// </summary>
    public bool ToggleMenuSetting(string key)
    {
        bool value = !string.Equals(ScorpioPlayer2027TemplateSession.GetValue("menu." + key, "False", ItemStoreScope.Local), "True", StringComparison.OrdinalIgnoreCase);
        ScorpioPlayer2027TemplateSession.SetValue("menu." + key, value ? "True" : "False", ItemStoreScope.Local);
        Log($"menu toggle {key} -> {value}");
        return value;
    }

    /// <summary>
    /// Reads the same key ToggleMenuSetting writes, without changing it; a missing key is false.
    /// </summary>
    public bool MenuSetting(string key)
        => string.Equals(ScorpioPlayer2027TemplateSession.GetValue("menu." + key, "False", ItemStoreScope.Local), "True", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a single line such as "clip.mkv · 12.00/95.50s · h264/aac · ffmpeg · 1.00x", keeps
    /// it in PlaybackInfoOverlay and shows it as the status text.
    /// </summary>
    public void ShowPlaybackInfoOverlay()
    {
        PlaybackInfoOverlay = $"{(string.IsNullOrEmpty(PlayingFile) ? "no file" : Path.GetFileName(PlayingFile))} · {PositionSeconds:0.00}/{DurationSeconds:0.00}s" +
            $" · {VideoCodecName}/{AudioCodecName} · {(_usingOwnEngine ? "ffmpeg" : "wmf")} · {PlaybackRate:0.00}x";
        UiDispatch.RunAtUI(() => StatusText = PlaybackInfoOverlay);
        Log($"menu playback info overlay: {PlaybackInfoOverlay}");
    }

    /// <summary>
    /// The status falls back to PlayingFile, or to empty when nothing is playing.
    /// </summary>
    public void ClearPlaybackInfoOverlay()
    {
        PlaybackInfoOverlay = string.Empty;
        UiDispatch.RunAtUI(() => StatusText = PlayingFile ?? string.Empty);
    }

    /// <summary>
    /// Removes every key in five fixed trees for the given scope and counts only removals that
    /// return 0. Returns that count, or -1 if anything throws.
    /// </summary>
    public int ClearSettingsScope(ItemStoreScope scope)
    {
        try
        {
            int cleared = 0;
            foreach (string tree in new[] { "settings", "sources", "bookmarks", "resume", "favorites" })
            {
                int n = ScorpioPlayer2027Interop.spis_key_count((int)scope, tree);
                // Walks from the last index down, so that if a removal shifts later entries, the
                // indices still to visit are unaffected.
                for (int i = n - 1; i >= 0; i--)
                {
                    string k = ScorpioPlayer2027Interop.SpisKeyAt((int)scope, tree, i);
                    // Empty keys are skipped and are not counted.
                    if (k.Length > 0 && ScorpioPlayer2027Interop.spis_remove((int)scope, tree, k) == 0) cleared++;
                }
            }
            // The store is saved once, after every tree has been cleared.
            ScorpioPlayer2027Interop.spis_save();
            // Only a Local clear reloads the source manager and rebuilds the bound Sources list.
            if (scope == ItemStoreScope.Local)
            {
                // keep the in-memory source list coherent with the cleared store
                _sourceManager.Load();
                UiDispatch.RunAtUI(() => { Sources.Clear(); foreach (var s in _sourceManager.Sources) Sources.Add(s); });
            }
            Log($"menu cleared {scope}: {cleared} key(s)");
            return cleared;
        }
        catch (Exception ex) { Log($"clear settings: {ex.Message}"); return -1; }
    }

    public void NoteMenuFailure(string what)
    {
        // A null argument becomes empty in LastMenuAction and StatusText; the log line still shows
        // it as given.
        LastMenuAction = what ?? string.Empty;
        Log($"menu failure: {what}");
        UiDispatch.RunAtUI(() => StatusText = what ?? string.Empty);
    }

    public void RestartApplication()
    {
        try
        {
            Log("menu restart requested");
            // The restart itself is delegated to the container's IUnkownFunctions; a failure is
            // only logged.
            Container.GetInstance<IUnkownFunctions>().AppInstanceRestart();
        }
        catch (Exception ex) { Log($"restart failed: {ex.Message}"); }
    }

    /// <summary>
    /// Returns the display name of what was added, or empty when there is nothing to add or the
    /// store call throws.
    /// </summary>
    public string AddCurrentToFavourites()
    {
        try
        {
            // The playing file is preferred; FolderPath is the fallback for when
            // nothing is playing.
            var item = !string.IsNullOrEmpty(_playingPath) ? _playingPath
                     : !string.IsNullOrEmpty(FolderPath) ? FolderPath
                     : string.Empty;
            if (item.Length == 0) return string.Empty;
            // The key uses forward slashes, and the value is the current local time in round-trip
            // "o" format.
            var key = item.Replace('\\', '/');
            ScorpioPlayer2027Interop.spis_set_str((int)ItemStoreScope.Local, "favorites", key,
                                  DateTime.Now.ToString("o"));
            ScorpioPlayer2027Interop.spis_save();
            Log($"menu favourite: {item}");
            // Trailing separators are trimmed first, so a folder such as "C:\Media\Shows\" returns
            // "Shows" rather than an empty name.
            return System.IO.Path.GetFileName(item.TrimEnd('/', '\\'));
        }
        catch (Exception ex) { Log($"favourite: {ex.Message}"); return string.Empty; }
    }

    // ---- Remote inspection & drive (the scriptable surface) -------------------
    // These let a menu test enumerate and invoke every row over the debug socket.

    private void HandleMenuInvoke(string what)
    {
        // Handles a debug-socket "menuinvoke" request. "all" starts the sweep without awaiting it;
        // an empty request gets a usage message with handler counts; no match gets rc -5. A single
        // matched row is invoked and its result broadcast. Exceptions are logged and broadcast
        // with ok false.
        try
        {
            // The continuation fires only if the sweep faults; a successful sweep broadcasts its
            // own summary event.
            if (what.Equals("all", StringComparison.OrdinalIgnoreCase))
            { InvokeAllMenuRowsAsync().ContinueWith(t => { Log("menuinvoke error: " + t.Exception!.GetBaseException().Message);
                _debugTcpServer?.BroadcastEvent(ToJson(new { @event = "menuinvoke", what, ok = false, message = t.Exception.GetBaseException().Message })); },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted); return; }
            if (what.Length == 0)
            { _debugTcpServer?.BroadcastEvent(ToJson(new { @event = "menuinvoke", ok = false,
                message = "usage: menuinvoke <path|key> | menuinvoke all",
                registered = ScorpioPlayer2027ShellHandlers.RegisteredCount,
                total = ScorpioPlayer2027ShellHandlers.Catalogue.Length })); return; }
            // Matching follows FindMenuRow's order and returns null for an ambiguous tail or bare
            // parameter.
            var node = FindMenuRow(what);
            if (node == null)
            { _debugTcpServer?.BroadcastEvent(ToJson(new { @event = "menuinvoke", what, ok = false,
                rc = -5, message = "no menu row matches '" + what + "'" })); return; }
            _debugTcpServer?.BroadcastEvent(ToJson(InvokeMenuRow(node)));
        }
        catch (Exception ex)
        {
            Log("menuinvoke error: " + ex.Message);
            _debugTcpServer?.BroadcastEvent(ToJson(new { @event = "menuinvoke", what, ok = false, message = ex.Message }));
        }
    }

    /// <summary>Invoke every collected row once and broadcast the counts and the
    /// per-row results; rows with a destructive handler are reported as skipped.</summary>
    private async System.Threading.Tasks.Task InvokeAllMenuRowsAsync()
    {
        // Cleared first because CollectMenuRows appends to _skipped, so SkippedMenuRows at the end
        // lists only this run's skips.
        _skipped.Clear();
        var nodes = new List<ScorpioPlayer2027Node>();
        // Deduplication uses handler|parameter, so the same action reached from two pages runs
        // once, in walk order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectMenuRows("", nodes, seen, 0);
        var results = new List<JObject>();
        int done = 0, notImpl = 0, notReg = 0, ok = 0;
        foreach (var node in nodes)
        {
            var r = JObject.FromObject(InvokeMenuRow(node));
            bool rowOk = r.Value<bool?>("ok") == true;
            // rc -1 counts as unregistered, ok true counts as ok, and every other result counts as
            // not implemented. InvokeMenuRow reports rc -1 as implemented = false.
            if (r.Value<int?>("rc") == -1) notReg++; else if (rowOk) ok++; else notImpl++;
            results.Add(r);
            done++;
            // With a 60 ms pause per row, 50 rows take at least 3 seconds before the summary is
            // broadcast.
            await System.Threading.Tasks.Task.Delay(60); // let page navigation breathe
        }
        _debugTcpServer?.BroadcastEvent(ToJson(new { @event = "menuinvokeall", done, ok, notImplemented = notImpl, unregistered = notReg,
            registered = ScorpioPlayer2027ShellHandlers.RegisteredCount, catalogue = ScorpioPlayer2027ShellHandlers.Catalogue.Length,
            skippedRows = SkippedMenuRows, results }));
    }

    /// <summary>Rows left out of "all" because their handler is destructive.</summary>
    public string[] SkippedMenuRows => _skipped.ToArray();

    /// <summary>
    /// Renders a fresh template session for each page key. The depth guard allows levels 0 to 4.
    /// Rows without a handler are ignored. The destructive check looks at the row's Parameter, not
    /// its Handler.
    /// </summary>
    private void CollectMenuRows(string pageKey, List<ScorpioPlayer2027Node> into, HashSet<string> seenKey, int depth)
    {
        if (depth > 4) return;
        var s = new ScorpioPlayer2027TemplateSession();
        if (!s.Render(MenuTemplate, pageKey, 0)) return;
        foreach (var sec in s.Sections())
        foreach (var node in s.ItemsOfSection(sec))
        {
            if (node.IsSeparator) continue;
            if (node.Type == "PageGroup" && !string.IsNullOrEmpty(node.Path))
            {
                // PageGroups joined into this page carry their own rows at the same level
                CollectMenuRows(string.IsNullOrEmpty(pageKey) ? node.Path : pageKey.TrimEnd('/') + "/" + node.Path, into, seenKey, depth + 1);
                continue;
            }
            if (!string.IsNullOrEmpty(node.Handler))
            {
                // destructive handlers are skipped, not invoked, and reported back
                // by the caller.
                if (ScorpioPlayer2027ShellHandlers.IsDestructive(node.Parameter))
                {
                    if (!_skipped.Contains(node.Path)) _skipped.Add(node.Path);
                    continue;
                }
                // HashSet.Add returns false for a repeat, so only the first row with a given
                // handler and parameter is kept.
                if (seenKey.Add(node.Handler + "|" + node.Parameter)) into.Add(node);
            }
        }
    }

    /// <summary>Find a menu row by path, key, bare handler parameter, or the tail
    /// of its page-qualified path, case-insensitively. A tail that more than one
    /// row shares is ambiguous: null, never first-wins.</summary>
    private ScorpioPlayer2027Node? FindMenuRow(string what)
    {
        // Precedence runs: page-qualified path, bare path, key, page-qualified parameter, unique
        // path tail, then unique bare parameter. The first four stages return the first match in
        // walk order.
        var all = new List<(string pageKey, ScorpioPlayer2027Node node)>();
        CollectAllMenuRows("", all, 0);
        foreach (var (pageKey, node) in all)
            if (string.Equals(string.IsNullOrEmpty(pageKey) ? node.Path : pageKey.TrimEnd('/') + "/" + node.Path, what, StringComparison.OrdinalIgnoreCase))
                return node;
        foreach (var (_, node) in all)
            if (string.Equals(node.Path, what, StringComparison.OrdinalIgnoreCase))
                return node;
        foreach (var (_, node) in all)
            if (string.Equals(node.Key, what, StringComparison.OrdinalIgnoreCase))
                return node;
        // match the page-qualified handler parameter next
        foreach (var (pageKey, node) in all)
            if (!string.IsNullOrEmpty(node.Parameter) &&
                string.Equals(string.IsNullOrEmpty(pageKey) ? node.Parameter : pageKey.TrimEnd('/') + "/" + node.Parameter, what, StringComparison.OrdinalIgnoreCase))
                return node;
        ScorpioPlayer2027Node? tail = null;
        foreach (var (_, node) in all)
        {
            // The tail is the text after the last "/", so "Video/Zoom" gives "Zoom", and a path
            // without "/" is its own tail.
            var nodeTail = node.Path.Contains("/") ? node.Path.Substring(node.Path.LastIndexOf('/') + 1) : node.Path;
            if (!string.Equals(nodeTail, what, StringComparison.OrdinalIgnoreCase)) continue;
            if (tail != null) return null; // ambiguous: refuse rather than pick first
            tail = node;
        }
        if (tail != null) return tail;
        // Reached only when no tail matched, so tail is null here; a second parameter match
        // returns null as ambiguous.
        foreach (var (_, node) in all)
            if (!string.IsNullOrEmpty(node.Parameter) &&
                string.Equals(node.Parameter, what, StringComparison.OrdinalIgnoreCase))
            { if (tail != null) return null; tail = node; }
        return tail;
    }

    /// <summary>
    /// The same walk as CollectMenuRows, but it keeps every non-separator row, including PageGroup
    /// rows and destructive rows, each paired with the page key it was rendered under. It does not
    /// touch _skipped.
    /// </summary>
    private void CollectAllMenuRows(string pageKey, List<(string pageKey, ScorpioPlayer2027Node node)> into, int depth)
    {
        if (depth > 4) return;
        var s = new ScorpioPlayer2027TemplateSession();
        if (!s.Render(MenuTemplate, pageKey, 0)) return;
        foreach (var sec in s.Sections())
        foreach (var node in s.ItemsOfSection(sec))
        {
            if (node.IsSeparator) continue;
            into.Add((pageKey, node));
            if (node.Type == "PageGroup" && !string.IsNullOrEmpty(node.Path))
                CollectAllMenuRows(string.IsNullOrEmpty(pageKey) ? node.Path : pageKey.TrimEnd('/') + "/" + node.Path, into, depth + 1);
        }
    }

    /// <summary>
    /// Runs the row through _session with the current handler settings and records a one-line
    /// summary in LastMenuAction. The returned anonymous object is serialised by ToJson, and
    /// InvokeAllMenuRowsAsync reads it back through JObject by "ok" and "rc".
    /// </summary>
    private object InvokeMenuRow(ScorpioPlayer2027Node node)
    {
        var r = _session.Invoke(node, CurrentSettingsForHandler());
        LastMenuAction = $"{node.Handler} '{node.Parameter}' rc={r.Code} ok={r.Ok} {r.Message}";
        Log("menuinvoke " + LastMenuAction);
        // The state snapshot is taken after the handler ran, so it shows the handler's effect.
        // Numbers are rounded to 3 places, so 0.123456 becomes 0.123.
        return new
        {
            @event = "menuinvoke", path = node.Path, key = node.Key, handler = node.Handler,
            parameter = node.Parameter, rc = r.Code, ok = r.Ok,
            implemented = r.Code != -1, message = r.Message,
            state = new { loopMode = LoopMode, loopAB = LoopABEnabled, loopA = Math.Round(LoopA, 3), loopB = Math.Round(LoopB, 3),
                          balance = Math.Round(AudioBalance, 3), volume = Math.Round(Volume, 3), rate = Math.Round(PlaybackRate, 3),
                          zoom = StretchMode, transform = Transform, window = WindowMode, subtitleDelay = Math.Round(SubtitleDelaySeconds, 3),
                          decoder = DecoderMode, hdr = HdrDisabled }
        };
    }

    /// <summary>The current playback's container, tracks and chapters as a menu page JSON document.</summary>
    public string BuildMediaInfoPageJson()
    {
        // Duration is shown as minutes:seconds with no hours: 3725.4 s gives "62:05 · 3725.40s".
        var items = new List<string>
        {
            Row("container", (string.IsNullOrEmpty(PlayingFile) ? "no file" : Path.GetFileName(PlayingFile)) + " · " + (_usingOwnEngine ? "ffmpeg" : "wmf"), "", ""),
            Row("duration", $"{(int)DurationSeconds / 60:00}:{(int)DurationSeconds % 60:00} · {DurationSeconds:0.00}s", "", ""),
            Row("video", (string.IsNullOrEmpty(VideoCodecName) ? "video: none" : "video: " + VideoCodecName) + (_playback.IsHdr ? " · HDR" : ""), "", ""),
            Row("engine", $"decoder {DecoderMode} · rate {PlaybackRate:0.00}x · stretch {StretchMode}", "", ""),
            Row("audio_balance", $"balance {AudioBalance:0.00} · volume {Volume * 100.0:0}%", "", "")
        };
        // Each audio row carries its stream index as the SelectSoundTrackCommand parameter.
        foreach (var track in AudioTracks)
            items.Add(Row("audio" + track.StreamIndex, "audio · " + track.Label, "SelectSoundTrackCommand", track.StreamIndex.ToString()));
        // Negative stream indices, meaning Off and the parsed external tracks, are left out of
        // this page.
        foreach (var track in SubtitleTracks)
            if (track.StreamIndex >= 0)
                items.Add(Row("sub" + track.StreamIndex, "subtitle · " + track.Label, "SelectSubtitleCommand", track.StreamIndex.ToString()));
        // At most 40 chapter rows; they are info-only, with no handler.
        for (int i = 0; i < Chapters.Count && i < 40; i++)
            items.Add(Row("chap" + i, Chapters[i], "", ""));
        return Group("MediaInfo", "MediaInfo", "Streams", items.ToArray());
    }

    /// <summary>
    /// Every row has an empty handler, so Row emits each one as a plain button. A missing
    /// PROCESSOR_IDENTIFIER shows as empty.
    /// </summary>
    public string BuildHardwareInfoPageJson()
    {
        var items = new List<string>
        {
            Row("machine", Environment.MachineName, "", ""),
            Row("os", Environment.OSVersion.VersionString, "", ""),
            Row("cpu", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "", "", ""),
            Row("runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription + " · " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), "", ""),
            Row("hdr", "HDR source: " + (_playback.IsHdr ? "yes" : "no") + " · held back: " + HdrDisabled, "", ""),
            Row("decode", "decoder " + DecoderMode + " · engine " + (_usingOwnEngine ? "ffmpeg" : "wmf"), "", "")
        };
        return Group("HardwareInfo", "HardwareInfo", "Hardware", items.ToArray());
    }

    // Page bodies for the subtitle track and subtitle delay pages; each row names
    // the handler it dispatches to.
    public string BuildSubtitleTracksPageJson()
    {
        // The Off row's parameter is a string of two quote characters, so it is non-empty and Row
        // emits an Extension for it.
        var items = new List<string> { Row("off", LocalizationUI.ScorpioPlayer2027_SubtitlesOff.Translate(), "CloseSubtitleCommand", "\"\"") };
        foreach (var track in SubtitleTracks)
            if (track.StreamIndex >= 0)
                items.Add(Row("sub" + track.StreamIndex, track.Label, "SelectSubtitleCommand", track.StreamIndex.ToString()));
        // The load row has an empty parameter, so its JSON carries no Extension.
        items.Add(Row("load", "Load external subtitle…", "LoadSubtitleCommand", ""));
        items.Add(Row("minus100", "delay -0.10s", "SubtitleDelayCommand", "delay.-0.1"));
        return Group("SubtitleTracks", "SubtitleTracks", "Subtitle", items.ToArray());
    }

    public string BuildSubtitleDelayPageJson()
    {
        var items = new List<string>
        {
            Row("delay_now", "current delay " + SubtitleDelaySeconds.ToString("0.00") + "s", "", ""),
            Row("delay_p100", "set +0.10s", "SubtitleDelayCommand", "delay.+0.1"),
            Row("delay_m100", "set -0.10s", "SubtitleDelayCommand", "delay.-0.1"),
            Row("delay_zero", "reset to 0", "SubtitleDelayCommand", "delay.0"),
        };
        return Group("SubtitleDelay", "SubtitleDelay", "Delay", items.ToArray());
    }

    /// <summary>
    /// Builds the JSON by interpolation, passing every value through JsonEscape. A row with a
    /// handler becomes NativeHandlerAdvanceMenu and puts the handler name in DefaultValue.
    /// Extension is emitted only for a non-empty parameter.
    /// </summary>
    private static string Row(string key, string text, string handler, string parameter = "")
    {
        var extension = string.IsNullOrEmpty(parameter) ? "" : $",\"Extension\":{{\"UWP\":{{\"NativeHandlerParameter\":\"{JsonEscape(parameter)}\"}}}}";
        // A value-less row (handler empty) is a plain button: nothing to
        // navigate *into*, so it must not be advanced-menu.
        string type = string.IsNullOrEmpty(handler) ? "NativeHandlerButton" : "NativeHandlerAdvanceMenu";
        string defaultValue = string.IsNullOrEmpty(handler) ? "" : $",\"DefaultValue\":\"{JsonEscape(handler)}\"";
        return $"{{\"Key\":\"{JsonEscape(key)}\",\"DisplayName\":\"{JsonEscape(text)}\",\"Type\":\"{type}\"{defaultValue}{extension}}}";
    }

    /// <summary>
    /// Item strings are inserted verbatim, not escaped again, as the Items of a single section
    /// named by the section argument.
    /// </summary>
    private static string Group(string key, string display, string section, string[] items)
        => $"{{\"Key\":\"{JsonEscape(key)}\",\"DisplayName\":\"{JsonEscape(display)}\",\"Settings\":[{{\"Key\":\"{JsonEscape(section)}\",\"DisplayName\":\"{JsonEscape(section)}\",\"Items\":[{string.Join(",", items)}]}}]}}";

    /// <summary>Serialise a DebugTcpServer broadcast payload.</summary>
    internal static string ToJson(object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o);

    /// <summary>Search subtitles for the currently playing file using its shooter and
    /// OpenSubtitles hashes plus a text query, and return the result set as JSON.
    /// An empty `query` falls back to PlayingFile.</summary>
    public string SearchSubtitles(string query, string lang = "en")
    {
        // The file on disk is hashed from _playingPath, while the default text query comes from
        // PlayingFile.
        var path = _playingPath ?? string.Empty;
        var useQuery = string.IsNullOrEmpty(query) ? (PlayingFile ?? string.Empty) : query;
        string shootTok = string.Empty;
        string osTok = string.Empty;
        long size = 0;
        // Hashing is attempted only for an existing file. Any exception is swallowed, leaving the
        // tokens empty, and size keeps whatever was read before the throw.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                size = new FileInfo(path).Length;
                // Each token is read from SpmhashResult right after its own hash call, and only
                // when that call returns 0.
                if (ScorpioPlayer2027Interop.spmhash_shooter_file(path, Path.GetFileName(path)) == 0)
                    shootTok = ScorpioPlayer2027Interop.SpmhashResult();
                if (ScorpioPlayer2027Interop.spmhash_opensubtitles_file(path) == 0)
                    osTok = ScorpioPlayer2027Interop.SpmhashResult();
            }
            catch {}
        }
        // Without either token, null is passed instead of empty strings; size is still sent, and
        // is 0 when no file was read.
        int rc = (!string.IsNullOrEmpty(shootTok) || !string.IsNullOrEmpty(osTok))
            ? ScorpioPlayer2027Interop.spsubfetch_search(shootTok, osTok, size, useQuery, lang, 0)
            : ScorpioPlayer2027Interop.spsubfetch_search(
                null, null, size, useQuery, lang, 0);
        // Results are read by index whatever rc was; rc is only reported in the JSON.
        int count = ScorpioPlayer2027Interop.spsubfetch_result_count();
        var items = new List<object>();
        for (int i = 0; i < count; i++)
        {
            items.Add(new {
                index = i,
                provider = ScorpioPlayer2027Interop.spsubfetch_result_provider(i),
                filename = ScorpioPlayer2027Interop.SpsubfetchResultFilename(i),
                language = ScorpioPlayer2027Interop.SpsubfetchResultLanguage(i),
                ext = ScorpioPlayer2027Interop.SpsubfetchResultExt(i),
                id = ScorpioPlayer2027Interop.SpsubfetchResultId(i)
            });
        }
        // The error field is filled from SpsubfetchLastError on every call, even when rc indicates
        // success.
        return ToJson(new
        {
            @event = "subsearch",
            rc,
            query = useQuery,
            shootertoken = shootTok,
            opensubtokenized = osTok,
            size,
            count,
            error = ScorpioPlayer2027Interop.SpsubfetchLastError(),
            results = items
        });
    }
}
