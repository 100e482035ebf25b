// Stand-in for the maker's FFmpeg-based playback engine (ScorpioX.ScorpioPlayer.PlaybackEngine): Windows' own
// MediaSource opens and renders the file or stream; it reports what Windows reports and no decoder-only extras.
// A frame of a source opened from a file is grabbed through Windows' media editing API.
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using WinMediaSource = Windows.Media.Core.MediaSource;

namespace ScorpioX.ScorpioPlayer.PlaybackEngine;

/// <summary>Open settings: with Windows opening the source, only the timeout and the audio stream apply.</summary>
public sealed class MediaSourceConfig
{
    public int GeneralOpenTimeoutMs { get; set; } = 30000;
    public bool GeneralAutoExtendDuration { get; set; } = true;
    public bool GeneralFastSeek { get; set; }
    /// <summary>-1 leaves the audio stream to Windows.</summary>
    public int AudioStreamIndex { get; set; } = -1;
}

public sealed class AudioStreamInfo
{
    public int StreamIndex { get; init; }
    public bool IsDefault { get; init; }
    public string? CodecName { get; init; }
    public string? Language { get; init; }
    public int Channels { get; init; }
}

public sealed class SubtitleStreamInfo
{
    public int StreamIndex { get; init; }
    public string? CodecName { get; init; }
    public string? Language { get; init; }
    public bool IsImageType { get; init; }
}

public sealed class ChapterInfo
{
    public TimeSpan StartTime { get; init; }
    public string Title { get; init; } = "";
}

/// <summary>A decoded frame as raw pixel bytes.</summary>
public sealed class FrameGrab
{
    public IBuffer? Buffer { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
}

public sealed class AvSubtitleEventArgs
{
    public TimeSpan StartTime { get; init; }
    public TimeSpan Duration { get; init; }
    public int Index { get; init; }
    public string? Text { get; init; }
    public IBuffer? Buffer { get; init; }
    public IBuffer? Buffer2 { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

public sealed class MediaSource
{
    // Windows allows one playback item per source, so one opened source is read for the streams and
    // the other one plays.
    private readonly WinMediaSource _info, _play;
    private readonly MediaSourceConfig _config;
    // Stream indices run over the whole source as a container numbers them: the video tracks, then the audio
    // tracks, then the timed metadata tracks (subtitles and chapters).
    private readonly int _firstAudio, _firstTimed;
    private MediaPlaybackItem? _item;
    // The file a source was opened from (null for a URL or a stream), for frame grabs.
    private StorageFile? _file;
    private TimeSpan _subtitleDelay;
    private int _primarySubtitle = -1;
    private string _videoFilters = "", _audioFilters = "";

    public TimeSpan Duration { get; }
    public string? VideoCodecName { get; }
    public string? AudioCodecName { get; }
    /// <summary>Windows' track properties carry no HDR flag.</summary>
    public bool IsHDR => false;
    public IReadOnlyList<AudioStreamInfo> AudioStreams { get; }
    public IReadOnlyList<SubtitleStreamInfo> SubtitleStreams { get; }
    public IReadOnlyList<ChapterInfo> Chapters { get; }
    public event EventHandler<AvSubtitleEventArgs>? SubtitleCueEntered;

    private MediaSource(WinMediaSource info, WinMediaSource play, MediaSourceConfig config)
    {
        _info = info; _play = play; _config = config;
        var probe = new MediaPlaybackItem(info);
        _firstAudio = probe.VideoTracks.Count;
        _firstTimed = _firstAudio + probe.AudioTracks.Count;
        Duration = info.Duration ?? TimeSpan.Zero;
        VideoCodecName = probe.VideoTracks.Count > 0 ? probe.VideoTracks[0].GetEncodingProperties().Subtype : null;
        var audio = probe.AudioTracks;
        AudioStreams = audio.Select((a, i) => new AudioStreamInfo
        {
            StreamIndex = _firstAudio + i, IsDefault = i == audio.SelectedIndex, Language = a.Language,
            CodecName = a.GetEncodingProperties().Subtype, Channels = (int)a.GetEncodingProperties().ChannelCount,
        }).ToList();
        int wanted = config.AudioStreamIndex - _firstAudio;
        int selected = wanted >= 0 && wanted < audio.Count ? wanted : Math.Max(audio.SelectedIndex, 0);
        AudioCodecName = selected < AudioStreams.Count ? AudioStreams[selected].CodecName : null;
        var timed = probe.TimedMetadataTracks;
        SubtitleStreams = timed.Select((t, i) => (t.TimedMetadataKind, t.Language, i))
            .Where(t => t.TimedMetadataKind is TimedMetadataKind.Subtitle or TimedMetadataKind.Caption or TimedMetadataKind.ImageSubtitle)
            .Select(t => new SubtitleStreamInfo { StreamIndex = _firstTimed + t.i, Language = t.Language, IsImageType = t.TimedMetadataKind == TimedMetadataKind.ImageSubtitle })
            .ToList();
        Chapters = timed.Where(t => t.TimedMetadataKind == TimedMetadataKind.Chapter)
            .SelectMany(t => t.Cues.OfType<ChapterCue>())
            .Select(c => new ChapterInfo { StartTime = c.StartTime, Title = c.Title })
            .ToList();
    }

    /// <summary>Opens a local file, or a URL when the path is one.</summary>
    public static async Task<MediaSource?> CreateFromFileAsync(string path, MediaSourceConfig config)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile)
            return await OpenAsync(() => WinMediaSource.CreateFromUri(uri), config);
        var file = await StorageFile.GetFileFromPathAsync(path);
        var source = await OpenAsync(() => WinMediaSource.CreateFromStorageFile(file), config);
        if (source is not null) source._file = file;
        return source;
    }

    public static Task<MediaSource?> CreateFromStreamAsync(IRandomAccessStream stream, string nameHint, MediaSourceConfig config)
    {
        // Windows picks its reader by content type, which it registers per file extension.
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(Path.GetExtension(nameHint));
        var contentType = key?.GetValue("Content Type") as string ?? "";
        return OpenAsync(() => { stream.Seek(0); return WinMediaSource.CreateFromStream(stream, contentType); }, config);
    }

    private static async Task<MediaSource?> OpenAsync(Func<WinMediaSource> create, MediaSourceConfig config)
    {
        var timeout = TimeSpan.FromMilliseconds(config.GeneralOpenTimeoutMs);
        var info = create();
        await info.OpenAsync().AsTask().WaitAsync(timeout);
        var play = create();
        await play.OpenAsync().AsTask().WaitAsync(timeout);
        return new MediaSource(info, play, config);
    }

    public MediaPlaybackItem CreateMediaPlaybackItem() => Adopt(new MediaPlaybackItem(_play));

    public MediaPlaybackItem CreateMediaPlaybackItem(TimeSpan startTime) => Adopt(new MediaPlaybackItem(_play, startTime));

    private MediaPlaybackItem Adopt(MediaPlaybackItem item)
    {
        _item = item;
        int audio = _config.AudioStreamIndex - _firstAudio;
        if (audio >= 0 && audio < item.AudioTracks.Count)
            item.AudioTracks.SelectedIndex = audio;
        for (int i = 0; i < item.TimedMetadataTracks.Count; i++)
        {
            int index = i;
            item.TimedMetadataTracks[i].CueEntered += (_, e) => OnCue(_firstTimed + index, e.Cue);
        }
        PrimarySubtitleIndex = _primarySubtitle;
        return item;
    }

    private void OnCue(int index, IMediaCue cue)
    {
        // Only text cues are handed on: the engine's image cues are palette bitmaps, which Windows does not give.
        if (cue is TimedTextCue text)
            SubtitleCueEntered?.Invoke(this, new AvSubtitleEventArgs
            {
                StartTime = cue.StartTime + _subtitleDelay, Duration = cue.Duration, Index = index,
                Text = string.Join("\n", text.Lines.Select(l => l.Text)),
            });
    }

    /// <summary>The subtitle stream whose cues are raised, or -1 for none.</summary>
    public int PrimarySubtitleIndex
    {
        get => _primarySubtitle;
        set
        {
            _primarySubtitle = value;
            // Windows raises cues only for a track the application presents; the others stay off.
            var tracks = _item?.TimedMetadataTracks;
            for (int i = 0; tracks is not null && i < tracks.Count; i++)
                tracks.SetPresentationMode((uint)i, _firstTimed + i == value ? TimedMetadataTrackPresentationMode.ApplicationPresented : TimedMetadataTrackPresentationMode.Disabled);
        }
    }

    public void SetSubtitleDelay(TimeSpan delay) => _subtitleDelay = delay;

    /// <summary>Parsing a subtitle file is the decoder's work: no streams come back.</summary>
    public Task<IReadOnlyList<SubtitleStreamInfo>?> AddExternalSubtitleAsync(IRandomAccessStream stream, string name, string charset)
        => Task.FromResult<IReadOnlyList<SubtitleStreamInfo>?>(null);

    /// <summary>The frame at the position as BGRA8 pixels, for a source opened from a file; a stream gives none.</summary>
    public async Task<FrameGrab?> GrabFrameAsync(TimeSpan position, bool exactSeek)
    {
        if (_file is null) return null;
        var composition = new MediaComposition();
        composition.Clips.Add(await MediaClip.CreateFromFileAsync(_file));
        using var image = await composition.GetThumbnailAsync(position, 0, 0, exactSeek ? VideoFramePrecision.NearestFrame : VideoFramePrecision.NearestKeyFrame);
        var decoder = await BitmapDecoder.CreateAsync(image);
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        int width = (int)decoder.PixelWidth;
        return new FrameGrab { Buffer = pixels.DetachPixelData().AsBuffer(), Width = width, Height = (int)decoder.PixelHeight, Stride = width * 4 };
    }

    /// <summary>The filter chains are kept; with no decoder they apply to nothing.</summary>
    public void SetFFmpegVideoFilters(string filters) => _videoFilters = filters;

    public void SetFFmpegAudioFilters(string filters) => _audioFilters = filters;

    /// <summary>Releases both sources; closing the playing one ends the player's item, so playback stops.</summary>
    public void Shutdown()
    {
        SubtitleCueEntered = null;
        _item = null;
        _info.Dispose();
        _play.Dispose();
    }
}
