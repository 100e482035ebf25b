using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using ScorpioXMediaSource = ScorpioX.ScorpioPlayer.PlaybackEngine.MediaSource;
using ScorpioXMediaSourceConfig = ScorpioX.ScorpioPlayer.PlaybackEngine.MediaSourceConfig;

namespace WelnoVik;

/// <summary>
/// Wrapper around ScorpioPlayer's MediaSource (FFmpeg Windows.Media.Playback bridge).
/// Initialises lazily.
/// </summary>
public sealed class ScorpioPlayer2027Playback
{
    private ScorpioXMediaSource? _source;
    private MediaPlaybackItem? _item;
    private bool _dllDirSet;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectoryW(string path);

    public static bool IsAvailable => true;
    public string VideoCodec { get; private set; } = "";
    public string AudioCodec { get; private set; } = "";
    public TimeSpan Duration { get; private set; }
    public bool IsHdr { get; private set; }
    public int SelectedAudioIndex { get; private set; } = -1;
    /// <summary>
    /// Position to seek to after opening, set only when creating the item at the
    /// start time failed and it was opened at 0 instead. -1 when not in effect.
    /// </summary>
    public double PendingSeekSeconds { get; private set; } = -1;
    public List<ScorpioPlayer2027Track> AudioTracks { get; } = new();
    public List<ScorpioPlayer2027Track> SubtitleTracks { get; } = new();
    public List<string> Chapters { get; } = new();
    public List<TimeSpan> ChapterStarts { get; } = new();
    public TimeSpan SubtitleOffset { get; private set; }

    /// <summary>Diagnostic hook: playback/subtitle messages.</summary>
    public static Action<string>? LogHook;
    public event Action<ScorpioPlayer2027Cue>? CueEntered;

    private void EnsureDllDirectory()
    {
        // The flag is set before the call, so the directory is set at most once per instance even
        // if the call fails.
        if (_dllDirSet) return;
        _dllDirSet = true;
        var exeDir = AppPaths.InstalledLocation;
        // This falls back to the application base directory when no install location is available.
        if (string.IsNullOrEmpty(exeDir)) exeDir = AppContext.BaseDirectory;
        // The native DLLs are loaded from the install directory.
        try { SetDllDirectoryW(exeDir); } catch { }
    }

    public Task<bool> OpenAsync(string path, int audioStreamIndex)
    {
        return OpenAsync(path, audioStreamIndex, -1);
    }

    public async Task<bool> OpenAsync(string path, int audioStreamIndex, double startAtSeconds)
    {
        // Releasing the previous source first keeps cue handlers from stacking across reopens and
        // clears any stale pending seek.
        Shutdown();
        try
        {
            EnsureDllDirectory();

            var config = new ScorpioXMediaSourceConfig
            {
                GeneralOpenTimeoutMs = 15000,
                GeneralAutoExtendDuration = false,
                GeneralFastSeek = false,
            };
            // A negative index leaves the audio stream choice to the engine.
            if (audioStreamIndex >= 0) config.AudioStreamIndex = audioStreamIndex;

            _source = await ScorpioXMediaSource.CreateFromFileAsync(path, config);
            if (_source is null)
            {
                return false;
            }

            ApplySourceMetadata(startAtSeconds, audioStreamIndex);

            // Success means a playback item exists, not merely that the source opened.
            return _item is not null;
        }
        catch (Exception ex)
        {
            LogHook?.Invoke($"OpenAsync({path}) failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} msg='{ex.Message}'");
            // A failure part-way through leaves nothing half-open: the source, item and pending
            // seek are all cleared.
            Shutdown();
            return false;
        }
    }

    private void ApplySourceMetadata(double startAtSeconds, int audioStreamIndex)
    {
        Duration = _source!.Duration;
        VideoCodec = _source.VideoCodecName ?? "";
        AudioCodec = _source.AudioCodecName ?? "";
        IsHdr = _source.IsHDR;

        AudioTracks.Clear();
        SubtitleTracks.Clear();
        Chapters.Clear();
        ChapterStarts.Clear();

        int firstAudioDefault = -1;
        foreach (var a in _source.AudioStreams)
        {
            // Only the first default-flagged stream is remembered; later defaults are ignored.
            if (a.IsDefault && firstAudioDefault < 0) firstAudioDefault = a.StreamIndex;
            AudioTracks.Add(new ScorpioPlayer2027Track
            {
                StreamIndex = a.StreamIndex,
                Ordinal = AudioTracks.Count,
                Codec = a.CodecName ?? "",
                Language = a.Language ?? "",
                Label = BuildLabel("a", a.StreamIndex, a.CodecName, a.Language, a.Channels > 0 ? a.Channels + "ch" : ""),
            });
        }

        foreach (var s in _source.SubtitleStreams)
        {
            SubtitleTracks.Add(new ScorpioPlayer2027Track
            {
                StreamIndex = s.StreamIndex,
                Ordinal = SubtitleTracks.Count,
                Codec = s.CodecName ?? "",
                Language = s.Language ?? "",
                IsImage = s.IsImageType,
                Label = BuildLabel("s", s.StreamIndex, s.CodecName, s.Language, ""),
            });
        }

        foreach (var c in _source.Chapters)
        {
            Chapters.Add($"{c.StartTime:mm\\:ss} — {c.Title}");
            ChapterStarts.Add(c.StartTime);
        }

        // An explicit index wins. Next comes the first stream flagged as default, then the first
        // listed audio stream, and -1 when there is no audio.
        SelectedAudioIndex = audioStreamIndex >= 0
            ? audioStreamIndex
            : firstAudioDefault >= 0 ? firstAudioDefault : (AudioTracks.Count > 0 ? AudioTracks[0].StreamIndex : -1);

        // Shutdown removes this handler, so each source has exactly one subscription.
        _source.SubtitleCueEntered += OnCue;

        // Opens the item at the resume position; falls back to an item at 0
        // plus a pending seek only if the start-time item path itself fails.
        try
        {
            // Only a positive start time uses the start-time overload; zero or negative opens at
            // the beginning.
            _item = startAtSeconds > 0
                ? _source.CreateMediaPlaybackItem(TimeSpan.FromSeconds(startAtSeconds))
                : _source.CreateMediaPlaybackItem();
        }
        catch (Exception ex) when (startAtSeconds > 0)
        {
            // The exception filter means a failure at position 0 is not caught here and falls
            // through to the caller's catch, which shuts everything down.
            LogHook?.Invoke($"start-time item failed (0x{ex.HResult:X8}) — opening at 0 and seeking to {startAtSeconds:0.0}s");
            _item = _source.CreateMediaPlaybackItem();
            // Otherwise this stays -1, because the Shutdown at the start of every open resets it.
            PendingSeekSeconds = startAtSeconds;
        }
        // A new source starts without any subtitle delay, so the recorded offset is reset to
        // match.
        SubtitleOffset = TimeSpan.Zero;
    }

    /// <summary>
    /// Opens the source from an <see cref="IRandomAccessStream"/> instead of a file path.
    /// <paramref name="nameHint"/> is the file name passed to the engine with the stream.
    /// </summary>
    public async Task<bool> OpenStreamAsync(IRandomAccessStream stream, string nameHint, int audioStreamIndex = -1, double startAtSeconds = 0)
    {
        Shutdown();
        try
        {
            EnsureDllDirectory();

            var config = new ScorpioXMediaSourceConfig
            {
                GeneralOpenTimeoutMs = 15000,
                GeneralAutoExtendDuration = false,
                GeneralFastSeek = false,
            };
            if (audioStreamIndex >= 0) config.AudioStreamIndex = audioStreamIndex;

            _source = await ScorpioXMediaSource.CreateFromStreamAsync(stream, nameHint, config);
            if (_source is null) { LogHook?.Invoke("CreateFromStreamAsync returned null"); return false; }

            ApplySourceMetadata(startAtSeconds, audioStreamIndex);
            return _item is not null;
        }
        catch (Exception ex)
        {
            LogHook?.Invoke($"OpenStreamAsync failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} msg='{ex.Message}'");
            Shutdown();
            return false;
        }
    }

    /// <summary>Adds an external subtitle file and re-enumerates the subtitle tracks. Returns the new count.</summary>
    public async Task<int> AddExternalSubtitleAsync(string path)
    {
        // -1 means nothing was attempted (no open source or an empty path), while 0 is returned
        // when loading fails.
        if (_source is null || string.IsNullOrEmpty(path)) return -1;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var added = await _source.AddExternalSubtitleAsync(stream, System.IO.Path.GetFileName(path), "");

            var count = added?.Count ?? 0;
            // The whole subtitle list is replaced by what the engine returns, with Ordinal
            // following that order. Every entry is labelled "ext", embedded tracks included.
            SubtitleTracks.Clear();
            for (int i = 0; i < count; i++)
            {
                var s = added![i];
                SubtitleTracks.Add(new ScorpioPlayer2027Track
                {
                    StreamIndex = s.StreamIndex, Ordinal = i,
                    Codec = s.CodecName ?? "", Language = s.Language ?? "", IsImage = s.IsImageType,
                    Label = BuildLabel("s", s.StreamIndex, s.CodecName, s.Language, "ext"),
                });
            }
            LogHook?.Invoke($"external subtitle {path}: {count} track(s)");
            return count;
        }
        catch (Exception ex)
        {
            LogHook?.Invoke($"AddExternalSubtitleAsync({path}) failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} msg='{ex.Message}'");
            return 0;
        }
    }

    private static string BuildLabel(string kind, int index, string? codec, string? lang, string extra)
    {
        // The order is kind#index, codec, extra, language, with empty parts skipped, e.g. "a#1 ·
        // aac · 2ch · eng".
        var parts = new List<string> { kind + "#" + index };
        if (!string.IsNullOrEmpty(codec)) parts.Add(codec);
        if (!string.IsNullOrEmpty(extra)) parts.Add(extra);
        if (!string.IsNullOrEmpty(lang)) parts.Add(lang);
        return string.Join(" · ", parts);
    }

    public MediaPlaybackItem? Item => _item;

    /// <summary>Index of the primary subtitle stream reported by the engine, or -1.</summary>
    public int PrimarySubtitleIndex
    {
        // An engine error reads as -1, the same as having no source.
        get { try { return _source is null ? -1 : _source.PrimarySubtitleIndex; } catch { return -1; } }
    }

    public void SetSubtitleOffset(TimeSpan offset)
    {
        if (_source is null) return;
        try
        {
            _source.SetSubtitleDelay(offset);
            // The offset is recorded only after the engine accepts it, so a failed call keeps the
            // previous value.
            SubtitleOffset = offset;
        }
        catch { }
    }

    public void SelectSubtitle(int streamIndex)
    {
        if (_source is null) return;
        try { _source.PrimarySubtitleIndex = streamIndex; } catch { }
    }

    /// <summary>
    /// Grabs the frame at <paramref name="atSeconds"/> and returns its raw pixel bytes
    /// with width, height and stride.
    /// </summary>
    public async Task<(byte[] Bytes, int Width, int Height, int Stride)> GrabFrameBgraAsync(double atSeconds)
    {
        // Callers get a null array with zero sizes on every failure path, so they should check
        // Width or Bytes before use.
        if (_source is null) return (null!, 0, 0, 0);
        try
        {
            // Negative times are clamped to the start of the media.
            var thumb = await _source.GrabFrameAsync(TimeSpan.FromSeconds(Math.Max(0, atSeconds)), true);
            if (thumb is null || thumb.Buffer is null || thumb.Buffer.Length == 0) return (null!, 0, 0, 0);

            var bytes = new byte[(int)thumb.Buffer.Length];
            using (var reader = DataReader.FromBuffer(thumb.Buffer)) reader.ReadBytes(bytes);
            return (bytes, thumb.Width, thumb.Height, thumb.Stride);
        }
        catch (Exception ex)
        {
            LogHook?.Invoke($"GrabFrameAsync({atSeconds:0.00}) failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} msg='{ex.Message}'");
            return (null!, 0, 0, 0);
        }
    }

    /// <summary>
    /// FFmpeg video filter chain (e.g. "eq=brightness=0.06:contrast=1.00:saturation=1.15").
    /// Empty clears it.
    /// </summary>
    public void SetVideoFilter(string filters)
    {
        if (_source is null) return;
        // A null filter string is sent as empty, which clears the chain.
        try { _source.SetFFmpegVideoFilters(filters ?? ""); } catch { }
    }

    /// <summary>FFmpeg audio filter chain (e.g. "acompressor=threshold=0.5:ratio=4"). Empty clears it.</summary>
    public void SetAudioFilter(string filters)
    {
        if (_source is null) return;
        // A null filter string is sent as empty, which clears the chain.
        try { _source.SetFFmpegAudioFilters(filters ?? ""); } catch { }
    }

    private void OnCue(object? sender, ScorpioX.ScorpioPlayer.PlaybackEngine.AvSubtitleEventArgs e)
    {
        try
        {
            var cue = new ScorpioPlayer2027Cue
            {
                Start = e.StartTime,
                Duration = e.Duration,
                StreamIndex = e.Index,
                Text = e.Text ?? string.Empty,
            };

            // Both buffers come back null when absent or empty, so the image branch needs only a
            // null check.
            var bitmap = ReadBuffer(e.Buffer);
            var palette = ReadBuffer(e.Buffer2);

            // Text takes precedence, so a bitmap is turned into an image only when the cue carries
            // no text.
            if (!string.IsNullOrEmpty(cue.Text))
            {
                // For ASS tracks the engine hands over the raw Dialogue line —
                // strip to the actual subtitle text.
                var commaCommaIdx = cue.Text.LastIndexOf(",,");
                if (commaCommaIdx >= 0) cue.Text = cue.Text.Substring(commaCommaIdx + 2);
                // Strip an opening ASS override block.
                var closeBrace = cue.Text.IndexOf('}');
                // Only a block at the very start is removed, and only when a '}' follows the
                // opening '{'. Later override blocks stay in the text.
                if (cue.Text.StartsWith("{", StringComparison.Ordinal) && closeBrace > 0)
                    cue.Text = cue.Text.Substring(closeBrace + 1);
                cue.Text = cue.Text.Trim('\r', '\n', '\0', ' ');
            }
            else if (bitmap != null && e.Width > 0 && e.Height > 0)
            {
                // Image subtitle: per-pixel palette indices + optional palette. A XAML image source
                // is created on the UI thread only, so the image cue is built and handed on there.
                int width = e.Width, height = e.Height;
                UiDispatch.RunAtUI(() => { cue.Image = BuildImage(bitmap, palette, width, height); CueEntered?.Invoke(cue); });
                return;
            }

            // Text cues reach subscribers on the engine's event thread; any exception from them or
            // from parsing is swallowed below.
            CueEntered?.Invoke(cue);
        }
        catch { }
    }

    private static byte[]? ReadBuffer(IBuffer? buffer)
    {
        if (buffer is null || buffer.Length == 0) return null;
        var data = new byte[(int)buffer.Length];
        using (var reader = DataReader.FromBuffer(buffer))
        {
            reader.ReadBytes(data);
        }
        return data;
    }

    /// <summary>
    /// Builds a Bgra8 image source from an indexed (per-pixel palette index) bitmap
    /// plus its 4-byte-per-entry palette.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.ImageSource? BuildImage(byte[] bitmap, byte[]? palette, int width, int height)
    {
        if (bitmap == null || width <= 0 || height <= 0) return null;
        // Pixel indices are one byte each, so a 4x2 bitmap needs at least 8 bytes. A shorter
        // buffer yields no image rather than reading past the end, and the long multiply keeps the
        // size check itself from overflowing.
        if (bitmap.Length < (long)width * height) return null;

        // Four output bytes per pixel, so a 4x2 bitmap becomes 32 BGRA bytes.
        var bgra = new byte[(long)width * height * 4];
        var count = width * height;
        for (int i = 0; i < count; i++)
        {
            var idx = bitmap[i];
            var dst = i * 4;
            // Index 0 is always transparent, as is any pixel when there is no palette or when its
            // index points past the palette's end. With a 16-byte palette only indices 1 to 3 get
            // a colour.
            if (idx == 0 || palette == null || (idx * 4 + 3) >= palette.Length)
            {
                bgra[dst + 0] = 0;
                bgra[dst + 1] = 0;
                bgra[dst + 2] = 0;
                bgra[dst + 3] = 0;
                continue;
            }
            var p = idx * 4;
            // Palette entries are copied as-is; a zero alpha is treated as opaque.
            bgra[dst + 0] = palette[p + 0];
            bgra[dst + 1] = palette[p + 1];
            bgra[dst + 2] = palette[p + 2];
            bgra[dst + 3] = palette[p + 3] == 0 ? (byte)255 : palette[p + 3];
        }

        var bmp = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
            Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(bgra),
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            width, height,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var src = new Microsoft.UI.Xaml.Media.Imaging.SoftwareBitmapSource();
        _ = src.SetBitmapAsync(bmp);
        return src;
    }

    /// <summary>
    /// Starts casting <paramref name="playable"/> over an open casting connection: the device is
    /// handed the address itself to fetch. Returns that address and whether the device accepted.
    /// </summary>
    public static async Task<(Uri CastUri, bool IsOk)> PrepareForCastAsync(Uri playable, Windows.Media.Casting.CastingConnection connection)
    {
        var player = new MediaPlayer { Source = Windows.Media.Core.MediaSource.CreateFromUri(playable) };
        var source = player.GetAsCastingSource();
        source.PreferredSourceUri = playable;
        var status = await connection.RequestStartCastingAsync(source);
        return (source.PreferredSourceUri, status == Windows.Media.Casting.CastingConnectionErrorStatus.Succeeded);
    }

    public void Shutdown()
    {
        if (_source is not null)
        {
            // The handler is detached before the engine shuts down, so no cue arrives for a source
            // that is being released.
            try { _source.SubtitleCueEntered -= OnCue; } catch { }
            try { _source.Shutdown(); } catch { }
            _source = null;
        }
        // The item is cleared even when no source was open, so Item reads null after any Shutdown.
        _item = null;
        PendingSeekSeconds = -1;
    }
}
