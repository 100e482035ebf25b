/*
 * Plays an item from a configured source in one of two ways: an SMB2, SMB3, SFTP, NFS or SPMS
 * runtime opens a protocol stream for the player's own engine, and any other runtime resolves a
 * stream URL and passes it to PlayRemoteAsync. Once the engine has a stream open,
 * AdoptOpenSourceAsync copies its tracks, chapters, codecs and duration into the bound properties
 * on the UI thread and starts the media player. The key chosen at play time is stored with the
 * playing path in _sourceItemKey, and PlayingKey uses that key for resume positions and bookmarks
 * only while that path is still playing. Debug helpers run a player action and broadcast its
 * outcome as a JSON event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.Media.Core;
using System.Net.Http;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.IO;
using System.Net.Sockets;

namespace WelnoVik
{
    public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
    {
        /// <summary>
        /// Showing the agent hides the template view but shows home; HideAgent leaves
        /// TemplateVisible as it was, while ForceHideAgent clears it too.
        /// </summary>
        private void ShowAgent() { AgentVisible = true; TemplateVisible = false; HomeVisible = true; }
        private void HideAgent() { AgentVisible = false; HomeVisible = false; }
        private void ForceHideAgent() { AgentVisible = false; HomeVisible = false; TemplateVisible = false; }
        /// <summary>
        /// Returns false when either argument is null, when the protocol stream or the engine fails
        /// to open, or when no stream URL resolves; each of these failures puts a message in
        /// StatusText. A given startAtOverride is used as-is, even 0.
        /// </summary>
        public async Task<bool> PlaySourceItemAsync(ScorpioPlayer2027Source src, ScorpioPlayer2027SourceItem item, bool viaStream = false, double? startAtOverride = null)
        {
            if (src == null || item == null) return false;
            string rt = (src.RuntimeType ?? "").ToUpperInvariant();
            // explicit start position wins; otherwise resume a remembered position past 5s
            string key = !string.IsNullOrEmpty(item.Id) ? item.Id : ScorpioPlayer2027Remember.KeyFor(rt.ToLowerInvariant(), src.Folder ?? "", item.Name);
            double rememberedResume = ScorpioPlayer2027Remember.GetResume(key);
            // Example: a remembered 4.2s gives startAt 0 and a remembered 12.5s gives 12.5, while
            // an override of 0 still starts at 0.
            double startAt = startAtOverride ?? (rememberedResume > 5d ? rememberedResume : 0d);
            if (rt == "SMB2" || rt == "SMB3" || rt == "SFTP" || rt == "NFS" || rt == "SPMS")
            {
                await EnsureMediaPlayerOnUI();
                // Incrementing _playGeneration marks a new play, and the cue queue and shown cue
                // are cleared under _cueLock before the new stream opens.
                _playGeneration++;
                lock (_cueLock) { _cueQueue.Clear(); _shownCue = null; }
                // The previous protocol stream is disposed before the next one is opened, and
                // errors from disposing it are ignored.
                try { _activeStream?.Dispose(); } catch { }
                _activeStream = null;
                string err;
                var ps = ScorpioPlayer2027ProtocolStream.Open(src, item, out err);
                if (ps == null) { await RunAtUIAsync(() => StatusText = err); Log("netplay " + rt + " open failed: " + err); return false; }
                // If the engine refuses the stream, the new stream is disposed here, because
                // _activeStream does not own it yet.
                if (!await _playback.OpenStreamAsync(ps.AsRandomAccessStream(), item.Name, -1, startAt))
                { try { ps.Dispose(); } catch { } await RunAtUIAsync(() => StatusText = "engine failed to open " + rt + " stream: " + item.Name); return false; }
                _activeStream = ps;
                _usingOwnEngine = true;
                _playingPath = rt.ToLowerInvariant() + "://" + src.Name + "/" + item.Path;
                // This is set after _playingPath so that the paths match in PlayingKey and the
                // item key is used.
                _sourceItemKey = (_playingPath, key);
                await AdoptOpenSourceAsync(item.Name, startAt);
                Log("netplay protocol stream: " + ps.ToString());
                return true;
            }
            string url, uerr; Dictionary<string, string> headers;
            if (_sourceManager.TryResolveStreamUrl(src, item, out url, out headers, out uerr))
            {
                // The url becomes the playing path, so this play's positions are kept under the
                // item's key.
                _sourceItemKey = (url, key);
                return await PlayRemoteAsync(url, item.Name, viaStream, headers, startAt);
            }
            await RunAtUIAsync(()=> StatusText = uerr);
            Log("netplay resolve url failed: " + uerr);
            return false;
        }

        /// <summary>The playing path of the last source item played and the key its resume
        /// positions and bookmarks are kept under; other plays key by folder and file name.</summary>
        private (string Path, string Key) _sourceItemKey;

        /// <summary>The key the playing file's resume position and bookmarks are kept under.</summary>
        private string PlayingKey => _sourceItemKey.Path == _playingPath ? _sourceItemKey.Key : ScorpioPlayer2027Remember.KeyFor(_playingPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "http" : "local", FolderName, PlayingFile);

        // engine owns the opened source; adopt its metadata
        private async Task AdoptOpenSourceAsync(string name, double startAtSeconds)
        {
            // Tracks and chapters are copied off the engine before the code switches to the UI
            // thread.
            var audioList = new List<ScorpioPlayer2027Track>(_playback.AudioTracks);
            var subList = new List<ScorpioPlayer2027Track>(_playback.SubtitleTracks);
            var chapterList = new List<string>(_playback.Chapters);
            int selectedAudio = _playback.SelectedAudioIndex;
            int selectedSub = _playback.PrimarySubtitleIndex;
            // The engine reports selections as stream indices, and FindIndex maps them to list
            // positions, giving -1 when nothing matches.
            int audioIdx = audioList.FindIndex(t => t.StreamIndex == selectedAudio);
            int subIdx = subList.FindIndex(t => t.StreamIndex == selectedSub);
            var item = _playback.Item;
            await RunAtUIAsync(() =>
            {
                VideoCodecName = _playback.VideoCodec; AudioCodecName = _playback.AudioCodec;
                DurationSeconds = _playback.Duration.TotalSeconds;
                // The audio combo follows AudioTrackIndex one way. The index is cleared with the
                // list, so the index set below reaches the combo even when it is the same number.
                AudioTrackIndex = -1; AudioTracks.Clear(); foreach (var t in audioList) AudioTracks.Add(t);
                SubtitleTracks.Clear();
                // The Off entry, with StreamIndex -1, is added only when subtitles exist, so
                // SubtitleTrackIndex is shifted by one below.
                if (subList.Count > 0) SubtitleTracks.Add(new ScorpioPlayer2027Track { StreamIndex = -1, Label = TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_SubtitlesOff) });
                foreach (var t in subList) SubtitleTracks.Add(t);
                Chapters.Clear(); foreach (var t in chapterList) Chapters.Add(t);
                // The tracks panel shows only when there is something to choose: more than one
                // audio track, any subtitle or any chapter.
                HasTracks = AudioTracks.Count > 1 || subList.Count > 0 || chapterList.Count > 0;
                HasChapters = Chapters.Count > 0;
                // Example: with three subtitles and the second selected, subIdx is 1 and
                // SubtitleTrackIndex is 2; with no match, subIdx is -1 and Off is selected at 0.
                AudioTrackIndex = audioIdx; SubtitleTrackIndex = subList.Count > 0 ? subIdx + 1 : -1; ChapterIndex = -1;
                SubtitleText = ""; SubtitleImage = null; HasSubtitleImage = false;
                AudioTrackName = audioIdx >= 0 ? AudioTracks[audioIdx].Label : "";
                SubtitleTrackName = (subIdx >= 0 && subIdx < subList.Count) ? subList[subIdx].Label : "";
                MediaInfoText = BuildMediaInfo();
                _mediaPlayer.Source = item;
                // An error when setting the position is swallowed, and PositionSeconds still gets
                // the same clamped start.
                try { _mediaPlayer.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Max(0, startAtSeconds)); } catch { }
                PlayingFile = name; StatusText = name;
                PositionSeconds = Math.Max(0, startAtSeconds);
                _mediaPlayer.Play(); IsPlaying = true;
            });
            // apply a pending seek once playback has started
            double pending = _playback.PendingSeekSeconds;
            // A positive PendingSeekSeconds is applied again 400 ms after Play, on the UI thread.
            if (pending > 0)
            {
                await Task.Delay(400);
                await RunAtUIAsync(() => { try { _mediaPlayer.PlaybackSession.Position = TimeSpan.FromSeconds(pending); } catch { } PositionSeconds = pending; });
                Log($"resume applied after play: {pending:0.0}s");
            }
        }

        /// <summary>
        /// Nothing is stored when no file is playing.
        /// </summary>
        public void RememberPosition(double seconds)
        {
            if (string.IsNullOrEmpty(PlayingFile)) return;
            ScorpioPlayer2027Remember.SetResume(PlayingKey, seconds);
        }
        /// <summary>
        /// Returns the key from ScorpioPlayer2027Remember.AddBookmark, or an empty string when no
        /// file is playing.
        /// </summary>
        public string AddBookmark(double seconds, string label = "")
        {
            if (string.IsNullOrEmpty(PlayingFile)) return "";
            string key = ScorpioPlayer2027Remember.AddBookmark(PlayingKey, seconds, label);
            Log($"bookmark {key} at {seconds:0.0}s");
            return key;
        }
        /// <summary>
        /// Unlike the two methods above, this one and ResumeForCurrent read through PlayingKey
        /// without checking PlayingFile.
        /// </summary>
        public string BookmarksJson()
        {
            return ScorpioPlayer2027Remember.BookmarksJson(PlayingKey);
        }
        public double ResumeForCurrent()
        {
            return ScorpioPlayer2027Remember.GetResume(PlayingKey);
        }

        /// <summary>
        /// The debug log is written to scorpioplayer2027-debug.log under the user's local
        /// application data folder.
        /// </summary>
        private static readonly string _logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "scorpioplayer2027-debug.log");
		private static string AppVersionString { get { return AppPaths.AppVersion; } }
        private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".avi", ".m4v", ".ts", ".m2ts", ".webm", ".wmv" };
        private static readonly List<nint> _pinnedNativeStructs = new List<nint>();

        private async Task PlayPauseFromDebugAsync()
        {
            bool playing = await PlayPauseAsync();
            // The event carries the value that PlayPauseAsync returned.
            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new { type = "pause", pause = playing }));
        }

        private async Task SeekDebugAsync()
        {
            // PositionSeconds is read 700 ms after the call and rounded to three decimals.
            await Task.Delay(700);
            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new { type = "seek", position = Math.Round(PositionSeconds, 3) }));
        }

        private async Task TemplateBackFromDebugAsync()
        {
            bool ok = await TemplateBackAsync();
            // The event reports whether going back worked, together with the template name, the
            // page and the row count after the step.
            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new { type = "tplback", ok = ok, name = TemplateName, page = TemplatePage, rows = CountRows() }));
        }

        private async Task RefreshHomeFromDebugAsync()
        {
            int n = await RefreshHomeAsync(true);
            // HomeRowsJson is parsed into a JArray, so the rows nest in the event as JSON rather
            // than as a quoted string.
            _debugTcpServer?.BroadcastEvent(JsonExtensions.ToJSONString(new { type = "home", count = n, items = HomeItems.Count, status = HomeStatus ?? "", rows = JArray.Parse(HomeRowsJson()) }));
        }
    }
}
