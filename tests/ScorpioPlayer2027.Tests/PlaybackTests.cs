/*
 * Each test builds a new ScorpioPlayer2027Playback. The first test routes logging through the
 * static LogHook to check that a failed open logs the path. The second test checks the empty
 * answer that each call gives when no source has been opened.
 */
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

// Windows' media stack does not run here: these cover what ScorpioPlayer2027Playback answers
// when the engine has nothing open or cannot open a file.
public class PlaybackTests
{
    [Fact]
    public async Task FailedOpenLeavesNothingHalfOpenAndLogsTheReason()
    {
        var log = new List<string>();
        ScorpioPlayer2027Playback.LogHook = log.Add;
        var playback = new ScorpioPlayer2027Playback();

        // A missing file makes the open return false and leaves no item, and no pending seek,
        // which reads -1.
        Assert.False(await playback.OpenAsync(Path.Combine(Path.GetTempPath(), "no-such-file.mkv"), 1, 42));
        Assert.Null(playback.Item);
        Assert.Equal(-1, playback.PendingSeekSeconds);
        Assert.Contains(log, l => l.StartsWith("OpenAsync(") && l.Contains("no-such-file.mkv"));
    }

    [Fact]
    public async Task WithoutAnOpenSourceEveryCallAnswersNothing()
    {
        var playback = new ScorpioPlayer2027Playback();

        Assert.Equal(-1, await playback.AddExternalSubtitleAsync("sub.srt"));
        // With no source, the frame grab gives null bytes and zero sizes, the subtitle offset
        // stays zero, and subtitle selection stays at -1.
        var (bytes, width, height, stride) = await playback.GrabFrameBgraAsync(5);
        Assert.Null(bytes);
        Assert.Equal((0, 0, 0), (width, height, stride));
        playback.SetSubtitleOffset(TimeSpan.FromSeconds(2));
        Assert.Equal(TimeSpan.Zero, playback.SubtitleOffset);
        playback.SelectSubtitle(3);
        Assert.Equal(-1, playback.PrimarySubtitleIndex);
    }
}
