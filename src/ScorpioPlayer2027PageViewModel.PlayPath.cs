/*
 * Plays a path through the app's own engine and falls back to Windows Media Foundation when that
 * engine is unavailable or cannot open the path. It also reopens the last folder saved in the
 * future-access list, and saves the frame at the current position as a PNG. Before each open,
 * PlayPathAsync bumps _playGeneration and clears the cue and external-subtitle state under
 * _cueLock. Every method here logs its errors instead of throwing; SaveScreenshotAsync returns ""
 * on failure.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Foundation.Collections;

namespace WelnoVik;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase {
    public async Task PlayPathAsync(string path, string name, int audioStreamIndex = -1,
        double startAtSeconds = 0)
    {
        // This is set before the try block, so it keeps the requested path even when opening
        // fails.
        _playingPath = path;
        try {
            await EnsureMediaPlayerOnUI();
            // Incremented on every call, whichever branch then opens the item.
            _playGeneration++;
            // All four cue fields are reset inside one lock, so code that holds _cueLock never
            // sees a half-cleared state.
            lock (_cueLock) {
                _cueQueue.Clear();
                _shownCue = null;
                _externalSubTracks.Clear();
                _activeExternalSubStream = 0;
            }
            // No explicit override (Up Next, reopen, API) -> reuse the last
            // audio track chosen in the playback menu, persisted across
            // sessions.
            if (audioStreamIndex < 0 && MenuSetting("RememberLastPlaybackAudioTrack") &&
                int.TryParse(ScorpioPlayer2027TemplateSession.GetValue(
                    "menu.LastAudioStreamIndex", "", ItemStoreScope.Local),
                    out var lastAudio) && lastAudio >= 0) {
                // For example, a call with -1 and a stored value of "2" becomes 2, while an
                // explicit 1 is kept; an unparsable or negative stored value leaves -1.
                audioStreamIndex = lastAudio;
            }
            bool opened = false;
            // This is recorded even when the engine is unavailable, and it stays -1 when no track
            // was chosen.
            _audioPreselect = audioStreamIndex;
            // When the engine is unavailable, opened stays false and the Media Foundation branch
            // runs.
            if (ScorpioPlayer2027Playback.IsAvailable)
                opened = await _playback.OpenAsync(path, audioStreamIndex, startAtSeconds);

            if (opened) {
                _usingOwnEngine = true;
                var audioList = new List<ScorpioPlayer2027Track>(_playback.AudioTracks);
                var subList = new List<ScorpioPlayer2027Track>(_playback.SubtitleTracks);
                var chapterList = new List<string>(_playback.Chapters);
                // Both indices are read before subtitles may be switched off, so the log shows the
                // engine's own initial choice.
                int selectedAudio = _playback.SelectedAudioIndex;
                int selectedSub = _playback.PrimarySubtitleIndex;
                // Turns subtitles off only when the file has any; the engine then reports no
                // selected subtitle, so the menu shows the off entry.
                if (MenuSetting("DisableSubtitleAutoSelectFeature") && subList.Count > 0)
                    _playback.SelectSubtitle(-1);
                // This UI's codecs, duration, track lists, selections and media player take the
                // opened item the same way a stream opened for a source item does.
                await AdoptOpenSourceAsync(name, startAtSeconds);

                Log($"play (engine): {path} audio={selectedAudio} sub={selectedSub} " +
                    $"duration={_playback.Duration} chapters={chapterList.Count} " +
                    $"a={audioList.Count} s={subList.Count} v={VideoCodecName}");
            }
            else {
                Log($"engine could not open {path} — falling back to Media Foundation");
                _usingOwnEngine = false;
                // "http" also matches "https"; any other path is opened as a local file, and a
                // missing file throws into the catch below.
                var source = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path))
                    : Windows.Media.Core.MediaSource.CreateFromStorageFile(
                        await StorageFile.GetFileFromPathAsync(path));
                // The source, volume, playback and bound properties are all set on the UI thread.
                await RunAtUIAsync(() => {
                    _mediaPlayer.Source = source;
                    // Volume is kept as a 0-1 fraction, as the player takes it.
                    _mediaPlayer.Volume = Volume;
                    _mediaPlayer.Play();
                    PlayingFile = name; StatusText = name; IsPlaying = true;
                });
                Log($"play (WMF fallback): {path}");
            }
        }
        catch (Exception ex) {
            // A failure in either branch ends here: the status shows the name and nothing is
            // rethrown.
            Log($"play path error: {ex.Message}");
            UiDispatch.RunAtUI(() => { StatusText = $"Could not play: {name}"; });
        }
    }

    public async Task RestoreLastFolderAsync() {
        try {
            var path = await GlobalApp.GetFutureAccessListFolderAsync(FalToken);
            // A token that resolves to nothing, or a folder that no longer exists, is skipped
            // silently without a log entry.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) {
                var folder = await StorageFolder.GetFolderFromPathAsync(path);
                await ListFolderAsync(folder);
                Log($"restored last folder: {path}");
            }
        }
        catch (Exception ex) {
            Log($"restore folder error: {ex.Message}");
        }
    }

    public async Task<string> SaveScreenshotAsync() {
        try {
            var (pixels, width, height, stride) =
                await _playback.GrabFrameBgraAsync(PositionSeconds);
            // An empty grab returns the same "" as a failure.
            if (pixels == null || width <= 0 || height <= 0)
                return "";

            // Source rows may be padded. For example, with width 1000 and stride 4096, each of the
            // 4000 pixel bytes in a row is copied from row*4096 to row*4000, which drops 96
            // padding bytes per row.
            int rowBytes = width * 4;
            var packed = new byte[rowBytes * height];
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(pixels, row * stride, packed, row * rowBytes, rowBytes);

            string folder = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyPictures), "ScorpioPlayer2027");
            Directory.CreateDirectory(folder);
            // Names have one-second resolution, so two shots taken in the same second overwrite
            // each other through ReplaceExisting.
            string name = "shot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
            string file = Path.Combine(folder, name);

            var fileEntry = await (await StorageFolder.GetFolderFromPathAsync(folder))
                .CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
            using (var stream = await fileEntry.OpenAsync(FileAccessMode.ReadWrite)) {
                var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                    Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
                // The tightly packed buffer is encoded as BGRA with alpha ignored, at 96 DPI.
                encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                    (uint)width, (uint)height, 96, 96, packed);
                await encoder.FlushAsync();
            }
            // The path is assigned here, but its change notice is raised on the UI thread.
            LastScreenshotPath = file;

            UiDispatch.RunAtUI(() => {
                RaisePropertyChanged(nameof(LastScreenshotPath));
            });

            Log($"screenshot -> {file} ({width}x{height} stride={stride})");
            return file;
        }
        catch (Exception ex) {
            Log($"screenshot failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} msg='{ex.Message}'");
            return "";
        }
    }
}
