/*
 * Turns single text lines from the debug TCP server into player actions and answers them with JSON
 * events over the same server. HandleTcpCommand trims the line, lower-cases a copy for matching
 * and tests it against an ordered chain of command words. A matched branch usually either reads
 * view-model state and broadcasts it at once, or starts a Task.Run that awaits the real work and
 * broadcasts afterwards. A few branches hand off to other handlers instead. open and play answer
 * by calling HandleTcpCommand again with list or state, so their replies have that command's
 * shape. Any line that matches nothing gets an info event listing the command syntax.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Media;
using Windows.Media.Casting;
using Windows.Media.Core;
using Windows.Media.Playback;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace WelnoVik
{
    public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
    {
        /// <summary>
        /// Debug control channel: a line-oriented command set so the app can be driven
        /// from outside the process. Lines are trimmed; each command answers with a
        /// JSON event broadcast over the debug TCP server.
        /// </summary>
        private void HandleTcpCommand(string msg)
        {
            // Only the synchronous part of each branch is covered by this try. Exceptions thrown
            // inside the Task.Run and UI-dispatch bodies stay on those tasks or callbacks and
            // never reach the catch at the end, which only logs and swallows.
            try
            {
                // A null line stays null and a whitespace-only line becomes empty, so both return
                // on the next line without any reply.
                msg = msg?.Trim();
                if (string.IsNullOrEmpty(msg)) return;
                // Matching uses this lower-cased copy, but every argument is cut from msg, so
                // paths, names, URLs and credentials keep their case. The Substring offsets below
                // are the lengths of the command prefixes they strip, and Trim takes up any space
                // that is left.
                var lower = msg.ToLowerInvariant();

                // ui and state are synonyms and produce one flat snapshot. rows counts Files in
                // the folder list, while templateRows counts the rendered template table; these
                // are two different tables.
                if (lower == "ui" || lower == "state")
                {
                    var rows = 0;
                    // CountRows is guarded here, so a failure in the template table only zeroes
                    // templateRows. Without the guard the exception would reach the outer catch
                    // and no snapshot would be sent.
                    try { rows = CountRows(); } catch { }
                    // Positions, durations and rates are rounded to three decimals, which is
                    // millisecond precision for the second values. Null strings become empty so
                    // every key is always present. decoder reads ffmpeg while the own engine is in
                    // use and wmf otherwise.
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "state",
                            ["folder"] = FolderPath ?? "",
                            ["folderName"] = FolderName ?? "",
                            ["rows"] = Files.Count,
                            ["playing"] = PlayingFile ?? "",
                            ["positionSeconds"] = Math.Round(PositionSeconds, 3),
                            ["durationSeconds"] = Math.Round(DurationSeconds, 3),
                            ["isPlaying"] = IsPlaying,
                            ["status"] = StatusText ?? "",
                            ["enginesReady"] = EnginesReady,
                            ["templatesVersion"] = TemplateParseVersion,
                            ["registryVersion"] = RegistryVersion,
                            ["decoder"] = _usingOwnEngine ? "ffmpeg" : "wmf",
                            ["codec"] = VideoCodecName ?? "",
                            ["audioCodec"] = AudioCodecName ?? "",
                            ["audioTrack"] = AudioTrackName ?? "",
                            ["audioTrackIndex"] = AudioTrackIndex,
                            ["subtitleTrack"] = SubtitleTrackName ?? "",
                            ["subtitleTrackIndex"] = SubtitleTrackIndex,
                            ["subtitleText"] = SubtitleText ?? "",
                            ["subtitleEngineOffsetSeconds"] = Math.Round(_playback.SubtitleOffset.TotalSeconds, 3),
                            ["mediaPlayerAttached"] = _mediaPlayerAttached,
                            ["canSeek"] = _mediaPlayer?.PlaybackSession?.CanSeek == true,
                            ["mediaPlayerState"] = _mediaPlayer?.PlaybackSession?.PlaybackState.ToString() ?? "",
                            ["chapters"] = Chapters.Count,
                            ["chapter"] = ChapterIndex,
                            ["audioTrackCount"] = AudioTracks.Count,
                            ["subtitleTrackCount"] = SubtitleTracks.Count,
                            ["hasFiles"] = HasFiles,
                            ["hasTracks"] = HasTracks,
                            ["hasChapters"] = HasChapters,
                            ["hasSubtitleImage"] = HasSubtitleImage,
                            ["emptyHint"] = EmptyHint ?? "",
                            ["mediaInfo"] = MediaInfoText ?? "",
                            ["templateVisible"] = TemplateVisible,
                            ["templateName"] = TemplateName ?? "",
                            ["templatePage"] = TemplatePage,
                            ["templateNodes"] = TemplateNodeCount,
                            ["templateRows"] = rows,
                            ["templateStatus"] = TemplateStatus ?? "",
                            ["loopMode"] = LoopMode,
                            ["loopAb"] = LoopABEnabled,
                            ["loopA"] = Math.Round(LoopA, 3),
                            ["loopB"] = Math.Round(LoopB, 3),
                            ["audioBalance"] = Math.Round(AudioBalance, 3),
                            ["volume"] = Math.Round(Volume, 3),
                            ["playbackRate"] = Math.Round(PlaybackRate, 3),
                            ["stretch"] = StretchMode ?? "",
                            ["transform"] = Transform ?? "",
                            ["windowMode"] = WindowMode ?? "",
                            ["subtitleDelaySeconds"] = Math.Round(SubtitleDelaySeconds, 3),
                            ["decoderMode"] = DecoderMode ?? "",
                            ["hdrDisabled"] = HdrDisabled,
                            ["lastScreenshotPath"] = LastScreenshotPath ?? "",
                            ["playbackInfoOverlay"] = PlaybackInfoOverlay ?? "",
                            ["shellHandlersRegistered"] = ScorpioPlayer2027ShellHandlers.RegisteredCount,
                            ["menuCatalogue"] = ScorpioPlayer2027ShellHandlers.Catalogue.Length,
                            ["lastMenuAction"] = LastMenuAction ?? "",
                            ["homeVisible"] = HomeVisible,
                            ["homeRows"] = HomeRowCount,
                            ["homeStatus"] = HomeStatus ?? "",
                            ["remotePort"] = _remoteReceiver.BoundPort,
                            ["remoteCode"] = _remoteReceiver.PairingCode,
                            ["remoteCommands"] = _remoteReceiver.CommandsReceived,
                            ["remoteLast"] = _remoteReceiver.LastCommand
                        }));
                    return;
                }
                // Each audio and subtitle entry is written as stream index|label, and that stream
                // index is the number audio and sub look for first. Chapters are written as
                // position in Chapters|chapter text.
                if (lower == "tracks")
                {
                    var audio = new string[AudioTracks.Count];
                    for (var i = 0; i < AudioTracks.Count; i++) audio[i] = $"{AudioTracks[i].StreamIndex}|{AudioTracks[i].Label}";
                    var subs = new string[SubtitleTracks.Count];
                    for (var i = 0; i < SubtitleTracks.Count; i++) subs[i] = $"{SubtitleTracks[i].StreamIndex}|{SubtitleTracks[i].Label}";
                    var chapters = new string[Chapters.Count];
                    for (var i = 0; i < Chapters.Count; i++) chapters[i] = $"{i}|{Chapters[i]}";
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "tracks",
                            ["audio"] = audio,
                            ["subtitles"] = subs,
                            ["chapters"] = chapters,
                            ["currentAudio"] = AudioTrackIndex,
                            ["currentSubtitle"] = SubtitleTrackIndex,
                            ["videoCodec"] = VideoCodecName ?? "",
                            ["audioCodec"] = AudioCodecName ?? ""
                        }));
                    return;
                }
                // Each row of Files is written as name|size text, next to the current folder and
                // the row count; open answers with this same event.
                if (lower == "list")
                {
                    var rows = new string[Files.Count];
                    for (var i = 0; i < Files.Count; i++) rows[i] = $"{Files[i].Name}|{Files[i].SizeText}";
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        { ["event"] = "list", ["folder"] = FolderPath ?? "", ["count"] = rows.Length, ["rows"] = rows }));
                    return;
                }
                if (lower.StartsWith("open "))
                {
                    // The path is everything after the command word, trimmed, with its original
                    // case, so a path containing spaces arrives whole.
                    var p = msg.Substring(5).Trim();
                    // The folder is read off the calling thread. If ReadFolderAsync throws, the
                    // exception stays on this task and no list reply is sent.
                    Task.Run(async () =>
                    {
                        await ReadFolderAsync(p);
                        // Answered with the listing, as `list` reports it.
                        HandleTcpCommand("list");
                    });
                    return;
                }
                // && binds tighter than ||, so this matches play followed by a space, or a bare
                // play only when Files has rows. A bare play on an empty list falls through every
                // later test to the help reply.
                if (lower.StartsWith("play ") || lower == "play" && Files.Count > 0)
                {
                    int idx = 0;
                    // idx starts at 0, so a bare play starts the first row, and a non-numeric
                    // argument sets -1. Traced with three files: play 2 plays row 2, while play 7
                    // and play x both restart the current file.
                    if (lower.StartsWith("play ") && !int.TryParse(msg.Substring(5).Trim(), out idx)) idx = -1;
                    // The task ends by broadcasting state even when nothing was started. For
                    // example, play 9 with nothing playing still gets a reply.
                    Task.Run(async () =>
                    {
                        // The list's play path: the own engine, else Media Foundation. Without a
                        // valid index the current file starts again.
                        if (idx >= 0 && idx < Files.Count) await PlayPathAsync(Files[idx].Path, Files[idx].Name);
                        else if (!string.IsNullOrEmpty(_playingPath)) await PlayPathAsync(_playingPath, PlayingFile);
                        // Answered with the player state, as `state` reports it.
                        HandleTcpCommand("state");
                    });
                    return;
                }
                if (lower == "pause")
                {
                    Task.Run(async () =>
                    {
                        // pause hands off to PlayPauseAsync and reports the bool it returns as
                        // isPlaying. The reply therefore describes whatever state that call
                        // leaves, not necessarily a paused one.
                        var playing = await PlayPauseAsync();
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            { ["event"] = "pause", ["isPlaying"] = playing }));
                    });
                    return;
                }
                if (lower.StartsWith("seek "))
                {
                    // The seconds are parsed with the invariant culture, so a dot is the decimal
                    // separator whatever the system locale. NumberStyles.Any also admits a sign,
                    // thousands separators and an exponent.
                    if (double.TryParse(msg.Substring(5).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sec))
                    {
                        // The seek is issued at once, and three follow-ups are then scheduled: a
                        // one-time end-of-file check, a cue purge on the UI thread, and the
                        // delayed reply.
                        Seek(sec);
                        // MF can ignore a destination it deems "unrepresentable";
                        // verify after a beat and re-apply the seek once.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(600);
                            var p = PositionSeconds;
                            var dur = DurationSeconds;
                            // After 600 ms the player counts as parked at the end when the
                            // position is within 0.15 s of the duration and the target was more
                            // than 1.5 s before it. For a 120 s file, target 30 with position
                            // 119.9 is seeked again, but target 119 is not, because 119 is not
                            // below 118.5. Durations of 1 s or less never trigger a second seek.
                            if (dur > 1.0 && p >= dur - 0.15 && sec < dur - 1.5)
                            {
                                Log($"seek {sec}: MF parked at end ({p}); re-applying once");
                                Seek(sec);
                            }
                        });
                        // Purge cues that end before the destination.
                        UiDispatch.RunAtUI(() =>
                        {
                            lock (_cueLock)
                            {
                                // The loop walks backwards so that RemoveAt never shifts an entry
                                // it has not visited yet. The whole purge runs under _cueLock.
                                for (var i = _cueQueue.Count - 1; i >= 0; i--)
                                {
                                    var c = _cueQueue[i];
                                    // A cue whose Duration is zero or negative counts as ending at
                                    // its start. A cue at 10 s lasting 2 s ends at 12, so it
                                    // survives a seek to 11.5 but is dropped by a seek to 12.5.
                                    var end = c.Start.TotalSeconds + (c.Duration > TimeSpan.Zero ? c.Duration.TotalSeconds : 0);
                                    if (end < sec) _cueQueue.RemoveAt(i);
                                }
                                // The cue on screen is cleared as well, both its text and its
                                // image, because it belongs to the position just left.
                                _shownCue = null;
                                SubtitleText = "";
                                SubtitleImage = null;
                                HasSubtitleImage = false;
                            }
                        });
                        _ = Task.Run(async () =>
                        {
                            // The reply waits 700 ms, 100 ms longer than the end-of-file check, so
                            // the position it reports is normally read after any repeated seek was
                            // issued.
                            await Task.Delay(700);
                            var p = PositionSeconds;
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                                { ["event"] = "seek", ["positionSeconds"] = Math.Round(p, 3) }));
                        });
                    }
                    else _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        { ["event"] = "error", ["message"] = "seek needs a number of seconds" }));
                    return;
                }
                if (lower.StartsWith("audio "))
                {
                    // A non-integer argument is rejected before any lookup. Negative numbers do
                    // parse and then fail the lookup below unless some track has that stream
                    // index.
                    if (!int.TryParse(msg.Substring(6).Trim(), out var wanted))
                    {
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            { ["event"] = "error", ["message"] = "audio needs a stream index from `tracks` or a 0-based picker ordinal" }));
                        return;
                    }
                    // Match by engine StreamIndex (`tracks` vocabulary); fall back
                    // to the picker ordinal.
                    var target = AudioTracks.ToList().FindIndex(t => t.StreamIndex == wanted);
                    // A stream-index match always wins, and the list position is tried only when
                    // no track has that stream index. With stream indexes 1 and 2, audio 2 picks
                    // position 1, while audio 0 finds no stream 0 and falls back to position 0.
                    if (target < 0 && wanted >= 0 && wanted < AudioTracks.Count) target = wanted;
                    if (target < 0)
                    {
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            { ["event"] = "error", ["message"] = $"audio index {wanted} not a track" }));
                        return;
                    }
                    _ = Task.Run(async () =>
                    {
                        // SelectAudioAsync receives the resolved list position, not the stream
                        // index. The reply reads the selection back afterwards and maps
                        // AudioTrackIndex to its stream index, or to -1 when the index is outside
                        // the list.
                        await SelectAudioAsync(target);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "audio",
                            ["audioTrackIndex"] = AudioTrackIndex,
                            ["audioStreamIndex"] = AudioTrackIndex >= 0 && AudioTrackIndex < AudioTracks.Count
                                ? AudioTracks[AudioTrackIndex].StreamIndex : -1,
                            ["audioTrack"] = AudioTrackName ?? "",
                            ["audioCodec"] = AudioCodecName ?? "",
                            ["audioTrackCount"] = AudioTracks.Count
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("sub "))
                {
                    var wanted = -1;
                    // Accepts an engine stream index from `tracks`, falling back to
                    // the per-kind picker ordinal; 0 or `off` selects none.
                    var tok = msg.Substring(4).Trim();
                    // The off test runs on the original-case token, so only a lowercase off or the
                    // literal -1 matches it. OFF fails the integer parse and gets the error reply.
                    bool off = tok == "off" || tok == "-1";
                    if (!off && !int.TryParse(tok, out wanted))
                    {
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            { ["event"] = "error", ["message"] = "sub needs an engine stream index from `tracks`, 0 or `off` for none" }));
                        return;
                    }
                    // Any zero or negative number also becomes 0, so sub -5 behaves like sub off.
                    if (off || wanted <= 0) wanted = 0;
                    else
                    {
                        // A positive number is first looked up as a stream index, then used as a
                        // list position when it is below the count. With subtitle streams 3 and 4:
                        // sub 4 resolves to position 1, sub 1 resolves to position 1 through the
                        // fallback, and sub 2 is an error.
                        var t = SubtitleTracks.ToList().FindIndex(x => x.StreamIndex == wanted);
                        if (t < 0 && wanted < SubtitleTracks.Count) t = wanted;   // friendly per-kind ordinal
                        if (t < 0)
                        {
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                                { ["event"] = "error", ["message"] = $"sub index {wanted} is not a subtitle stream" }));
                            return;
                        }
                        wanted = t;
                    }
                    var target = wanted;
                    _ = Task.Run(async () =>
                    {
                        // target is the resolved position in SubtitleTracks, or 0 for none. It is
                        // applied through RunAtUIAsync and awaited, so the reply's index and name
                        // are read after that call returns.
                        await RunAtUIAsync(() => SelectSubtitleByComboIndex(target));
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "sub",
                            ["subtitleTrackIndex"] = SubtitleTrackIndex,
                            ["subtitle"] = SubtitleTrackName ?? "",
                            ["subtitleAvailable"] = SubtitleTracks.Count > 0
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("chapter "))
                {
                    // An unparsable index is passed on as -1 instead of being rejected. Unlike
                    // seek, the reply reads PositionSeconds straight after SeekToChapter, with no
                    // delay.
                    if (!int.TryParse(msg.Substring(8).Trim(), out var c)) c = -1;
                    SeekToChapter(c);
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        { ["event"] = "chapter", ["chapter"] = c, ["positionSeconds"] = Math.Round(PositionSeconds, 3) }));
                    return;
                }
                // The match is by prefix, so any line beginning with engines lands here. Each
                // library version comes from a call into ScorpioPlayer2027Interop at reply time.
                // sptcpVersion is filled only while the remote receiver is listening and is empty
                // otherwise.
                if (lower.StartsWith("engines"))
                {
                    // menuRows and accessorBackends come from helper calls made when the reply is
                    // built, while the bundle and source counts are read from view-model state.
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                    {
                        ["event"] = "engines",
                        ["ready"] = EnginesReady,
                        ["templatesVersion"] = TemplateParseVersion,
                        ["registryVersion"] = RegistryVersion,
                        ["sptfVersion"] = ScorpioPlayer2027Interop.SptfVersion(),
                        ["spisVersion"] = ScorpioPlayer2027Interop.SpisVersion(),
                        ["spffaVersion"] = ScorpioPlayer2027Interop.SpffaVersion(),
                        ["spfscVersion"] = ScorpioPlayer2027Interop.SpfscVersion(),
                        ["sprchVersion"] = ScorpioPlayer2027Interop.SprchVersion(),
                        ["sprchCount"] = ScorpioPlayer2027Interop.sprch_count(),
                        ["playbackEngine"] = ScorpioPlayer2027Playback.IsAvailable ? "ScorpioX.ScorpioPlayer.PlaybackEngine" : "unavailable",
                        ["bundle"] = _bundleName ?? "",
                        ["bundleEntries"] = BundleEntries,
                        ["bundleTemplates"] = BundleTemplates,
                        ["menuTemplate"] = MenuTemplate,
                        ["menuRows"] = SafeMenuRows(),
                        ["accessorBackends"] = AccessorBackends(),
                        ["sources"] = _sourceManager.Sources.Count,
                        ["sphrmVersion"] = ScorpioPlayer2027Interop.SphrmVersion(),
                        ["sptcpVersion"] = _remoteReceiver.IsListening ? "1.2.0" : "",
                        ["spsubfetchVersion"] = ScorpioPlayer2027Interop.SpsubfetchVersion(),
                        ["spms3cVersion"] = ScorpioPlayer2027Interop.Spms3cVersion(),
                        ["spsmb3cVersion"] = ScorpioPlayer2027Interop.Spsmb3cVersion(),
                        ["spsftpcVersion"] = ScorpioPlayer2027Interop.SpsftpcVersion(),
                        ["spnfscVersion"] = ScorpioPlayer2027Interop.SpnfscVersion(),
                        ["spwdVersion"] = ScorpioPlayer2027Interop.SpwdVersion(),
                        ["spdmcVersion"] = ScorpioPlayer2027Interop.SpdmcVersion(),
                        ["spjellyVersion"] = ScorpioPlayer2027Interop.SpjellyVersion(),
                        ["spembyVersion"] = ScorpioPlayer2027Interop.SpembyVersion()
                    }));
                    return;
                }
                if (lower == "tpl" || lower.StartsWith("tpl "))
                {
                    // A bare tpl renders settings.json with no page. The first space splits the
                    // template name from the page, and the rest, trimmed, is the page: tpl
                    // menu.json a b renders menu.json at page a b.
                    var arg = msg.Substring(3).Trim();
                    var tmpl = "settings.json"; var page = "";
                    var sp = arg.IndexOf(' ');
                    if (sp < 0) { if (arg.Length > 0) tmpl = arg; }
                    else { tmpl = arg.Substring(0, sp); page = arg.Substring(sp + 1).Trim(); }
                    Task.Run(async () =>
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // The stopwatch times only RenderTemplateAsync, which runs with push set.
                        // The reply pairs the node count it returns with the session's registered
                        // nodes, its sections and the full row table.
                        var n = await RenderTemplateAsync(tmpl, page, push: true);
                        sw.Stop();
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "tpl",
                            ["template"] = tmpl,
                            ["page"] = page,
                            ["nodes"] = n,
                            ["registered"] = _session.Nodes.Count,
                            ["sections"] = _session.Sections(),
                            ["elapsedMs"] = sw.ElapsedMilliseconds,
                            ["status"] = TemplateStatus,
                            ["nodeTable"] = TemplateRowsJson()
                        }));
                    });
                    return;
                }
                if (lower == "tplrows")
                {
                    // Last render's table without re-rendering.
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        { ["event"] = "tplrows", ["template"] = TemplateName, ["page"] = TemplatePage,
                          ["rows"] = TemplateRowsJson() }));
                    return;
                }
                if (lower.StartsWith("tplclick "))
                {
                    // Everything after the command word is the node path, with its case kept.
                    var path = msg.Substring(9).Trim();
                    // Resolve the path against the live session. An exact match
                    // wins; then the path under the current page, then a path
                    // suffix, then a key match, then the last path segment.
                    var node = _session.Nodes.Find(n => n.Path == path)
                        ?? _session.Nodes.Find(n => !string.IsNullOrEmpty(_session.PageKey)
                            && n.Path == _session.PageKey.TrimEnd('/') + "/" + path)
                        ?? _session.Nodes.Find(n => n.Path.EndsWith("/" + path, StringComparison.Ordinal))
                        ?? _session.Nodes.Find(n => n.Key == path)
                        ?? _session.Nodes.Find(n => n.Path == path.Substring(path.LastIndexOf('/') + 1));
                    // The last fallback compares node paths with the segment after the final
                    // slash, so a/b/c tries c. A path with no slash gives LastIndexOf -1, so the
                    // whole path is tried again just as in the first test. When nothing matches,
                    // the reply carries the page key and the node count, and nothing is invoked.
                    if (node is null)
                    {
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "tplclick",
                            ["path"] = path,
                            ["result"] = "not-found",
                            ["detail"] = $"no node at path {path} (page {_session.PageKey})",
                            ["nodes"] = _session.Nodes.Count
                        }));
                        return;
                    }
                    Task.Run(async () =>
                    {
                        // rc stays 0 for navigation, because that path produces no code.
                        var rc = 0;
                        var result = "invoke";
                        // A PageGroup node navigates and reports navigate. Any other node is
                        // invoked with the current settings and reports value when it has no
                        // handler, or keeps the initial invoke when it has one.
                        if (node.Type == "PageGroup")
                        {
                            await OnTemplateNavigateAsync(node);
                            result = "navigate";
                        }
                        else if (string.IsNullOrEmpty(node.Handler))
                        {
                            // For a node without a handler, only the code from Invoke is used.
                            // LastTemplateAction is written here so the reply's action names the
                            // node and says it has no native handler, with that code.
                            var r = _session.Invoke(node, CurrentSettingsForHandler());
                            rc = r.Code;
                            result = "value";
                            LastTemplateAction = $"{node.Type} {node.Key}: no native handler (rc={rc})";
                        }
                        else
                        {
                            // With a handler, this method does not set LastTemplateAction, so the
                            // reply's action is whatever that property holds after Invoke.
                            rc = _session.Invoke(node, CurrentSettingsForHandler()).Code;
                        }
                        Log($"tplclick {path} type={node.Type} handler='{node.Handler}' rc={rc} -> {LastTemplateAction}");
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "tplclick",
                            ["path"] = path,
                            ["result"] = result,
                            ["action"] = LastTemplateAction,
                            ["page"] = TemplateName,
                            ["subpage"] = TemplatePage,
                            ["nodes"] = _session.Nodes.Count,
                            ["rows"] = CountRows()
                        }));
                    });
                    return;
                }
                if (lower == "tplback")
                {
                    Task.Run(async () =>
                    {
                        // The bool from TemplateBackAsync goes out as moved. The template, subpage
                        // and row count are read after the call, so they show where the session
                        // ended up.
                        var ok = await TemplateBackAsync();
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "tplback",
                            ["moved"] = ok,
                            ["template"] = TemplateName,
                            ["subpage"] = TemplatePage,
                            ["rows"] = CountRows()
                        }));
                    });
                    return;
                }
                // Any line starting with menu enters here, including menuinvoke. The inner test
                // admits only menu and menu followed by a space, so menuinvoke falls through to
                // the next branch without returning.
                if (lower.StartsWith("menu"))
                {
                    // "menu [show]" — build the player menu as a real MenuFlyout and
                    // report what came out; "show" also opens it in the window.
                    if (lower == "menu" || lower.StartsWith("menu "))
                    {
                        // show is true for menu show and for any longer word that starts with show
                        // after menu.
                        var show = lower.StartsWith("menu show");
                        _ = Task.Run(() =>
                        {
                            // The row count is taken on the pool thread. The flyout is built and
                            // shown inside RunAtUI because a MenuFlyout is a XAML object and must
                            // be created on the UI thread.
                            var rows = PlayerMenuRowCount();
                            UiDispatch.RunAtUI(() =>
                            {
                                var flyout = BuildPlayerMenu();
                                if (show)
                                {
                                    try
                                    {
                                        // ShowAt anchors the flyout to PageRoot at its bottom
                                        // edge, right-aligned. With no PageRoot, or on an
                                        // exception, only a log line records the outcome, and the
                                        // reply still reports shown as it was requested.
                                        if (PageRoot is not null)
                                            flyout.ShowAt(PageRoot, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
                                        else Log("menu show: no page anchor");
                                    }
                                    catch (Exception ex) { Log($"menu show failed: {ex.Message}"); }
                                }
                                // flyoutItems and flyoutTop both count the top-level items.
                                // subitems lists each submenu as text(child count), joined by a
                                // pipe.
                                _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                                {
                                    ["event"] = "menu",
                                    ["template"] = MenuTemplate,
                                    ["menuRows"] = rows,
                                    ["flyoutItems"] = flyout.Items.Count,
                                    ["flyoutTop"] = flyout.Items.Count,
                                    ["shown"] = show,
                                    ["subitems"] = string.Join(" | ", flyout.Items.OfType<MenuFlyoutSubItem>().Select(x => $"{x.Text}({x.Items.Count})"))
                                }));
                            });
                        });
                        return;
                    }
                }
                if (lower == "menuinvoke" || lower.StartsWith("menuinvoke "))
                {
                    // "menuinvoke <path|all>" — invoke the built menu's item(s).
                    var what = lower.Length > 11 ? msg.Substring(11).Trim() : "";
                    // menuinvoke is ten characters, so a length over 11 means text follows its
                    // space. A bare menuinvoke passes an empty selector, and any reply is left to
                    // HandleMenuInvoke.
                    Task.Run(() => HandleMenuInvoke(what));
                    return;
                }
                if (lower.StartsWith("nettest "))
                {
                    // Probe raw TCP reachability from inside the app process.
                    var parts = msg.Substring(8).Trim().Split(' ');
                    var host = parts[0];
                    // The arguments split on single spaces, host first and port second. A missing
                    // or non-numeric port falls back to 445, so nettest followed by only a host
                    // probes that port.
                    var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 445;
                    _ = Task.Run(() =>
                    {
                        var result = "unknown";
                        var sw = Stopwatch.StartNew();
                        try
                        {
                            using var c = new System.Net.Sockets.TcpClient();
                            var iar = c.BeginConnect(host, port, null, null);
                            // The connect attempt is bounded by a 5000 ms wait. On timeout the
                            // using disposes the client without calling EndConnect. A refused or
                            // failed connect signals the wait, and EndConnect then throws, which
                            // the catch turns into the exception type name and message.
                            if (!iar.AsyncWaitHandle.WaitOne(5000)) result = "timeout 5000ms";
                            else { c.EndConnect(iar); result = "connected"; }
                        }
                        catch (Exception ex) { result = $"{ex.GetType().Name}: {ex.Message}"; }
                        // The elapsed time covers the whole attempt, so a refused connection
                        // reports how quickly it failed and a timeout reports about 5000 ms.
                        sw.Stop();
                        Log($"nettest {host}:{port} -> {result} ({sw.ElapsedMilliseconds} ms)");
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "nettest",
                            ["host"] = host,
                            ["port"] = port,
                            ["result"] = result,
                            ["elapsedMs"] = sw.ElapsedMilliseconds
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("source add "))
                {
                    var parts = msg.Substring(11).Trim().Split(' ');
                    // The argument splits on single spaces, so no field can contain a space. Fewer
                    // than three fields gets the usage error.
                    if (parts.Length < 3)
                    {
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            { ["event"] = "error", ["message"] = "source add <name> <type> <url> [folder] [user] [password]" }));
                        return;
                    }
                    var name = parts[0]; var type = parts[1]; var url = parts[2];
                    // A dash keeps an optional slot empty while still allowing later fields. For
                    // example, source add n t u - guest leaves the folder empty and sets the user
                    // to guest.
                    var folder = parts.Length > 3 && parts[3] != "-" ? parts[3] : "";
                    var srcUser = parts.Length > 4 && parts[4] != "-" ? parts[4] : "";
                    var srcPass = parts.Length > 5 && parts[5] != "-" ? parts[5] : "";
                    Task.Run(async () =>
                    {
                        // The code returned by AddSourceAsync is sent as result, together with the
                        // manager's LastError as it stands after the call.
                        var rc = await AddSourceAsync(name, type, url, folder, srcUser, srcPass);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "source",
                            ["op"] = "add",
                            ["name"] = name,
                            ["type"] = type,
                            ["url"] = url,
                            ["result"] = rc,
                            ["error"] = _sourceManager.LastError
                        }));
                    });
                    return;
                }
                if (lower == "sources")
                {
                    // Each source is written as name|runtime type|server url, read synchronously
                    // from _sourceManager.
                    var list = _sourceManager.Sources;
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                    {
                        ["event"] = "sources",
                        ["count"] = list.Count,
                        ["sources"] = list.Select(s => $"{s.Name}|{s.RuntimeType}|{s.ServerUrl}").ToArray()
                    }));
                    return;
                }
                if (lower.StartsWith("validate"))
                {
                    // validate is eight characters, so rest is whatever follows it. The first
                    // space splits the name from via, and via is the whole remainder. The native
                    // path is therefore taken only when that remainder is exactly sprch, as in
                    // validate Films sprch.
                    var rest = msg.Length > 8 ? msg.Substring(8).Trim() : "";
                    var name = rest; var via = "";
                    var sp = rest.IndexOf(' ');
                    if (sp > 0) { name = rest.Substring(0, sp); via = rest.Substring(sp + 1).Trim(); }
                    // With no name, the first entry of Sources is used. If Sources is empty, the
                    // lookup below finds nothing and the reply carries path ? and result -1.
                    if (name.Length == 0 && Sources.Count > 0) name = Sources[0].Name;
                    _ = Task.Run(() =>
                    {
                        var s = _sourceManager.Find(name);
                        int r;
                        string path;
                        if (s != null && via == "sprch")
                        {
                            path = "sprch";
                            // The native check validates the source's SettingsJson. Its last error
                            // is copied into LastError only on a nonzero return, so a zero result
                            // leaves any earlier LastError in the reply.
                            r = ScorpioPlayer2027Interop.sprch_validate(s.SettingsJson);
                            if (r != 0) _sourceManager.LastError = ScorpioPlayer2027Interop.SprchLastError();
                        }
                        else if (s != null)
                        {
                            path = "accessor";
                            // The accessor path discards the out value of Validate and reports
                            // only its code.
                            r = _sourceManager.Validate(s, out _);
                        }
                        else { path = "?"; r = -1; _sourceManager.LastError = $"no source {name}"; }
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "validate",
                            ["name"] = name,
                            ["path"] = path,
                            ["result"] = r,
                            ["error"] = _sourceManager.LastError
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("browse"))
                {
                    // Same splitting as validate: a bare browse picks the first source with an
                    // empty path, and browse Films a/b passes a/b as the path.
                    var rest = msg.Length > 6 ? msg.Substring(6).Trim() : "";
                    var name = rest; var path = "";
                    var sp = rest.IndexOf(' ');
                    if (sp > 0) { name = rest.Substring(0, sp); path = rest.Substring(sp + 1).Trim(); }
                    if (name.Length == 0 && Sources.Count > 0) name = Sources[0].Name;
                    _ = Task.Run(async () =>
                    {
                        // The count returned by BrowseSourceAsync goes out as result.
                        // SourceItemsJson and LastError are read after the browse has finished.
                        var n = await BrowseSourceAsync(name, path);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "browse",
                            ["source"] = name,
                            ["path"] = path,
                            ["result"] = n,
                            ["error"] = _sourceManager.LastError,
                            ["items"] = SourceItemsJson()
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("netplay"))
                {
                    // `netplay [--stream] <index|url>` resolves a browsed source item
                    // by position, or a url.
                    var arg = (msg.Length > 7 ? msg.Substring(7).Trim() : "");
                    var viaStream = false;
                    if (arg.StartsWith("--stream ")) { viaStream = true; arg = arg.Substring(9).Trim(); }
                    var url = arg; var label = arg;
                    ScorpioPlayer2027Source? itemSrc = null;
                    // A numeric argument picks from the cached browse results.
                    ScorpioPlayer2027SourceItem? srcItem = null;
                    // An integer argument is always taken as a position in
                    // _sourceManager.LastItems, never as a URL. Any other text is used as both the
                    // URL and the label, with no source.
                    if (int.TryParse(arg, out var idx))
                    {
                        var items = _sourceManager.LastItems;
                        if (idx < 0 || idx >= items.Count)
                        {
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            {
                                ["event"] = "netplay",
                                ["ok"] = false,
                                ["url"] = "",
                                ["source"] = "",
                                ["label"] = "",
                                ["error"] = $"no item {idx} (browse returned {items.Count})"
                            }));
                            return;
                        }
                        srcItem = items[idx];
                        // The owning source is looked up by the item's SourceName. If no source
                        // has that name, itemSrc stays null and the item's URL plays without any
                        // source settings.
                        itemSrc = _sourceManager.Find(srcItem.SourceName);
                        url = srcItem.Url; label = srcItem.Name;
                    }
                    _ = Task.Run(async () =>
                    {
                        var startTick = Environment.TickCount64;
                        var itemDto = new ScorpioPlayer2027SourceItem { Url = url, Name = label };
                        // op ends up as the source's OperationName, or null when there is no
                        // source, and a null op is reported below as container.
                        var op = itemSrc != null ? "item" : null;
                        var srcDto = new ScorpioPlayer2027Source();
                        if (itemSrc != null)
                        {
                            op = itemSrc.OperationName;
                            // Carry the item's concrete type and the owning
                            // source's settings and saved credentials.
                            if (srcItem is not null) srcDto.RuntimeType = srcItem.RuntimeType;
                            // The source DTO carries over the item's runtime type and the owning
                            // source's settings, server, operation and saved credentials.
                            srcDto.SettingsJson = itemSrc.SettingsJson;
                            srcDto.ServerUrl = itemSrc.ServerUrl;
                            srcDto.OperationName = itemSrc.OperationName;
                            srcDto.UserName = itemSrc.UserName;
                            srcDto.Password = itemSrc.Password;
                        }
                        if (viaStream)
                        {
                            var sr = FilesBrowserNative.CreateStreamer(url);
                            Log($"stream '{url}' -> rc={sr.Rc}");
                            // The stream mode asks FilesBrowserNative for a streamer over the URL,
                            // then picks a LAN URL from the URL the streamer returns. ok, hashOk
                            // and connected all equal one flag, which needs both a successful
                            // streamer and a non-empty LAN URL.
                            var lanUrl = FilesBrowserNative.PickLanUrl(sr.Url);
                            var streamOk = sr.Ok && !string.IsNullOrEmpty(lanUrl);
                            // err is never assigned after this line, so the stream reply's error
                            // field always carries the name of the enum's zero value.
                            Windows.Media.Casting.CastingConnectionErrorStatus err = 0;
                            Log($"streamer hashed={lanUrl} ok={streamOk} rc={sr.Rc}");
                            // In this reply hashUs is the milliseconds elapsed since startTick, or
                            // 0 when no LAN URL came back.
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            {
                                ["event"] = "netplay",
                                ["ok"] = streamOk,
                                ["mode"] = "stream",
                                ["url"] = url,
                                ["source"] = itemSrc?.Name ?? "",
                                ["label"] = label,
                                ["hash"] = lanUrl ?? "",
                                ["hashOk"] = streamOk,
                                ["connected"] = streamOk,
                                ["error"] = err.ToString(),
                                ["hashUs"] = lanUrl is not null && Environment.TickCount64 - startTick > 0 ? Environment.TickCount64 - startTick : 0
                            }));
                            // The stream mode returns here, so the cast path below never runs for
                            // it.
                            return;
                        }
                        Windows.Media.Casting.CastingConnectionErrorStatus error = default;
                        var connected = false;
                        try
                        {
                            // ResolvePlayableAsync turns the item and source DTOs into a playable
                            // and the server to cast to, and the casting connection is created
                            // from that server.
                            var resolved = await ScorpioPlayer2027.Services.ScorpioPlayer2027SourceAccessor.ResolvePlayableAsync(itemDto, srcDto);
                            var server = resolved.Server;
                            var connection = server.CreateConnection();
                            // The handler keeps the last error status the connection raises.
                            // connected later requires both the Connected state and no recorded
                            // error.
                            connection.ErrorOccurred += (_, e) => error = e.ErrorStatus;
                            var res = await ScorpioPlayer2027Playback.PrepareForCastAsync(resolved.Playable, connection);
                            // After PrepareForCastAsync, the 600 ms pause gives the connection
                            // time to change state or raise an error before it is sampled once.
                            // hashUs is the total milliseconds since the command started.
                            await System.Threading.Tasks.Task.Delay(600);
                            connected = connection.State == Windows.Media.Casting.CastingConnectionState.Connected && error == 0;
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                            {
                                ["event"] = "netplay",
                                ["ok"] = connected,
                                ["mode"] = op ?? "container",
                                ["url"] = url,
                                ["source"] = itemSrc?.Name ?? "",
                                ["label"] = label,
                                ["hash"] = res.CastUri.ToString(),
                                ["hashOk"] = res.IsOk,
                                ["connected"] = connected,
                                ["error"] = error.ToString(),
                                ["hashUs"] = Environment.TickCount64 - startTick
                            }));
                        }
                        catch (Exception ex)
                        {
                            // Any exception from resolving, connecting or preparing gives an ok
                            // false reply with the exception message. That reply has no label,
                            // mode or hash.
                            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                                { ["event"] = "netplay", ["ok"] = false, ["url"] = url, ["source"] = itemSrc?.Name ?? "", ["error"] = ex.Message }));
                        }
                    });
                    return;
                }
                if (lower == "bm")
                {
                    // The bookmark is added at the current position, and the reply carries its
                    // label and the full bookmark list from BookmarksJson.
                    var label = AddBookmark(PositionSeconds);
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                    {
                        ["event"] = "bm",
                        ["label"] = label,
                        ["positionSeconds"] = Math.Round(PositionSeconds, 3),
                        ["bookmarks"] = BookmarksJson()
                    }));
                    return;
                }
                if (lower == "resume")
                {
                    // Force a save of the current position first.
                    if (PositionSeconds > 5)
                    {
                        // Only positions past 5 s are saved. _lastResumeSave takes the same value,
                        // and a failing RememberPosition is ignored so the reply still goes out.
                        _lastResumeSave = PositionSeconds;
                        try { RememberPosition(PositionSeconds); } catch { }
                    }
                    // ResumeForCurrent is queried after any save has run. At 3 s nothing was saved
                    // just now, so the reply shows only what that call returns from earlier state.
                    var pos = ResumeForCurrent();
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                    {
                        ["event"] = "resume",
                        ["file"] = PlayingFile,
                        ["resumedSeconds"] = Math.Round(pos, 3)
                    }));
                    return;
                }
                // Exact matches only, so home play skips this branch and reaches the next one.
                // RefreshHomeAsync is asked to show the pane. HomeRowsJson is parsed into a JArray
                // so the rows reach the serializer as structured data rather than as one string.
                if (lower == "home" || lower == "home refresh")
                {
                    _ = Task.Run(async () =>
                    {
                        var n = await RefreshHomeAsync(showPane: true);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "home",
                            ["result"] = n,
                            ["rows"] = HomeItems.Count,
                            ["status"] = HomeStatus ?? "",
                            ["items"] = JArray.Parse(HomeRowsJson())
                        }));
                    });
                    return;
                }
                if (lower.StartsWith("home play "))
                {
                    var parts = msg.Substring(10).Trim().Split(' ');
                    // TryParse sets its out value to 0 on failure, so a missing or non-numeric row
                    // or chunk counts as 0: home play 2 means row 2, chunk 0.
                    int.TryParse(parts.Length > 0 ? parts[0] : "0", out var hr);
                    int.TryParse(parts.Length > 1 ? parts[1] : "0", out var hc);
                    _ = Task.Run(async () =>
                    {
                        // started is the result of PlayHomeCellAsync. The file, position and
                        // status in the reply are read after it finishes.
                        var started = await PlayHomeCellAsync(hr, hc);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "homeplay",
                            ["row"] = hr,
                            ["chunk"] = hc,
                            ["started"] = started,
                            ["file"] = PlayingFile ?? "",
                            ["position"] = Math.Round(PositionSeconds, 3),
                            ["status"] = StatusText ?? ""
                        }));
                    });
                    return;
                }
                if (lower == "remote" || lower.StartsWith("remote "))
                {
                    // remote is six characters, so a bare remote leaves arg empty and gets the
                    // status reply.
                    var arg = msg.Length > 6 ? msg.Substring(6).Trim() : "";
                    // remote pair starts a new pairing and does not return, so the status reply
                    // that follows already carries the new code and pairing JSON.
                    if (arg.Equals("pair", StringComparison.OrdinalIgnoreCase))
                        _remoteReceiver.BeginNewPairing();
                    else if (arg.StartsWith("sendtest ", StringComparison.OrdinalIgnoreCase))
                    {
                        // "remote sendtest <cmd> [seq]" — loopback test of the
                        // remote protocol.
                        var testArgs = arg.Substring(9).Trim().Split(' ');
                        var cmd = testArgs[0];
                        // seq defaults to 0 when it is missing or not a number. SendSelfTest sends
                        // the named command and reports through its out string, which goes out as
                        // detail.
                        long seq = 0; long.TryParse(testArgs.Length > 1 ? testArgs[1] : "0", out seq);
                        var sent = _remoteReceiver.SendSelfTest(cmd, seq, out var why);
                        _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                        {
                            ["event"] = "remote",
                            ["op"] = "sendtest",
                            ["sent"] = sent,
                            ["cmd"] = cmd,
                            ["detail"] = why,
                            ["port"] = _remoteReceiver.BoundPort,
                            ["commandsReceived"] = _remoteReceiver.CommandsReceived,
                            ["last"] = _remoteReceiver.LastCommand
                        }));
                        return;
                    }
                    // Any other remote argument is ignored and also gets this status reply.
                    _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                    {
                        ["event"] = "remote",
                        ["listening"] = _remoteReceiver.IsListening,
                        ["port"] = _remoteReceiver.BoundPort,
                        ["code"] = _remoteReceiver.PairingCode,
                        ["pairing"] = _remoteReceiver.PairingJson,
                        ["commandsReceived"] = _remoteReceiver.CommandsReceived,
                        ["rejected"] = _remoteReceiver.RejectedCount,
                        ["last"] = _remoteReceiver.LastCommand,
                        ["negotiatedLevel"] = _remoteReceiver.NegotiatedLevel,
                        ["lastError"] = _remoteReceiver.LastError
                    }));
                    return;
                }
                if (lower == "agent" || lower.StartsWith("agent "))
                {
                    // Everything after agent is passed on as one string, empty for a bare agent,
                    // and this method broadcasts nothing for it.
                    HandleAgentTcp(msg.Length > 5 ? msg.Substring(5).Trim() : "");
                    return;
                }
                if (lower == "subsearch" || lower.StartsWith("subsearch "))
                {
                    var q = msg.Length > 9 ? msg.Substring(9).Trim() : "";
                    _ = Task.Run(() =>
                    {
                        // An empty query passes null to SearchSubtitles with language en. The JSON
                        // string it returns is broadcast unchanged, so its event shape comes from
                        // that method.
                        var json = SearchSubtitles(string.IsNullOrEmpty(q) ? null : q, "en");
                        _debugTcpServer?.BroadcastEvent(json);
                    });
                    return;
                }
                if (lower == "subdl" || lower.StartsWith("subdl "))
                {
                    var idxToken = msg.Length > 5 ? msg.Substring(5).Trim() : "0";
                    // A missing or non-numeric index means 0. The JSON that DownloadSubtitleAsync
                    // returns is broadcast as it comes.
                    var idx = int.TryParse(idxToken, out var k) ? k : 0;
                    _ = Task.Run(async () =>
                    {
                        var json = await DownloadSubtitleAsync(idx);
                        _debugTcpServer?.BroadcastEvent(json);
                    });
                    return;
                }
                // Reached by every line that no branch claimed, including a bare play with no
                // files and a bare source add without its trailing space. The message lists the
                // syntax of each command.
                _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new Dictionary<string, object?>
                {
                    ["event"] = "info",
                    ["message"] = "commands: state | list | open <path> | play [index] | pause | seek <sec> | tracks | audio <idx> | sub <idx> | chapter <idx> | engines | tpl [template] [page] | tplrows | tplclick <path> | tplback | menu | menuinvoke <path|all> | source add <name> <type> <url> [folder] [user] [password] | sources | validate <name> [via sprch] | browse [name] [path] | netplay <index|url> | home [refresh|play r c] | remote [pair|sendtest cmd] | subsearch [q] | subdl [idx] | agent [status|start [port=N mcp=0|1 ro=0|1 auth=-1|0|1 bind=host persist=0|1]|stop|pair|show] | bm | resume | ui"
                }));
            }
            catch (Exception ex) { Log($"tcp command error: {ex.Message}"); }
        }
    }
}
