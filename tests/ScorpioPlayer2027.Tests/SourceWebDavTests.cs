/*
 * Runs the source manager and the HTTP range stream against a local WebDAV server after the shared
 * engine boot, building sources the way the view model does. Tests that need the server probe it
 * first and fail with a note on how to start it, instead of timing out on each call. Listing
 * order, sizes, failure reasons, stream URLs with their auth header and ranged reads are checked
 * against the known tree and the Numbers file.
 */
using System.Net.Sockets;
using System.Text;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

/// <summary>
/// The shared collection keeps these tests from running in parallel with others in the same
/// collection that use the booted engines.
/// </summary>
[Collection("Source engines")]
public class SourceWebDavTests
{
    // The server and tree .ci/run sets up: rclone serve webdav on loopback with Basic auth.
    const string Server = "http://127.0.0.1:18081/media", User = "sp2027", Pass = "webdav-test";
    /// <summary>
    /// Expected content of "c d.mkv": the lines "1\n" to "60000\n", which come to 9×2 + 90×3 +
    /// 900×4 + 9000×5 + 50001×6 = 348894 bytes.
    /// </summary>
    static readonly byte[] Numbers = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(1, 60000).Select(i => i + "\n")));

    public SourceWebDavTests() => SourceEngines.Boot();

    static void RequireServer()
    {
        using var probe = new TcpClient();
        // A plain TCP connect is enough to tell whether the server is up; a refused connection
        // fails the test and says how to start the server.
        try { probe.Connect("127.0.0.1", 18081); }
        catch (SocketException) { Assert.Fail("the WebDAV test server is not running on 127.0.0.1:18081 (.ci/run starts it)"); }
    }

    // As the view model's AddSourceAsync builds a source.
    static ScorpioPlayer2027Source Source(string type, string url, string password = Pass)
    {
        var src = new ScorpioPlayer2027Source { Name = type.ToLowerInvariant(), RuntimeType = type, ServerUrl = url, UserName = User, Password = password };
        // Built from the fields set just above, so the password given here reaches the settings
        // the engines use.
        src.SettingsJson = ScorpioPlayer2027SourceManager.BuildSettings(src);
        return src;
    }

    [Fact]
    public void AWebDavSourceValidatesAndBrowsesFoldersFirstThenFilesByName()
    {
        RequireServer();
        var m = new ScorpioPlayer2027SourceManager();
        var src = Source("WEBDAV", Server);
        Assert.Equal(0, m.Validate(src));

        var items = m.Browse(src, "");
        Assert.Equal("", m.LastError);
        Assert.Equal(new[] { "films", "zeta", "Alpha.mkv", "b.mp4", "c d.mkv" }, items.Select(i => i.Name));
        Assert.Equal(new[] { true, true, false, false, false }, items.Select(i => i.IsFolder));
        // Only the three files' sizes are checked: 5, 3 and the 348894 bytes of Numbers.
        Assert.Equal(new long[] { 5, 3, Numbers.Length }, items.Skip(2).Select(i => i.Size));
        Assert.All(items, i => Assert.Equal("WEBDAV", i.RuntimeType));

        var inner = Assert.Single(m.Browse(src, items[0].Path));
        // Paths are relative to the source root, so the subfolder's file comes back as
        // films/inner.mp4.
        Assert.Equal(("inner.mp4", "films/inner.mp4", 5L), (inner.Name, inner.Path, inner.Size));
    }

    [Theory]
    [InlineData(Server, "wrong-password", "HTTP 401")]
    [InlineData("http://127.0.0.1:1/media", Pass, "unreachable")]
    public void AWrongPasswordOrAnUnreachableHostGivesTheReasonAndNoItems(string url, string password, string reason)
    {
        RequireServer();
        var m = new ScorpioPlayer2027SourceManager();
        var src = Source("WEBDAV", url, password);
        Assert.NotEqual(0, m.Validate(src, out string why));
        Assert.Contains(reason, why);
        Assert.Equal(why, m.LastError);

        // Browse reports the same failure through an empty list and LastError rather than by
        // throwing.
        Assert.Empty(m.Browse(src, ""));
        Assert.Contains(reason, m.LastError);
    }

    [Theory]
    [InlineData("JELLYFIN", "Jellyfin server not available")]
    [InlineData("SPFS", "SPFS file server not available")]
    public void ASourceWhoseServerCannotBeHadFailsSayingWhatIsMissing(string type, string message)
    {
        var m = new ScorpioPlayer2027SourceManager();
        var src = Source(type, "http://127.0.0.1:8096");
        Assert.NotEqual(0, m.Validate(src, out string why));
        Assert.StartsWith(message, why);
        Assert.Empty(m.Browse(src, ""));
        Assert.Contains(message, m.LastError);
    }

    [Fact]
    public void AResolvedWebDavItemStreamsTheRightBytesAtAnOffsetWithItsHeaders()
    {
        RequireServer();
        var m = new ScorpioPlayer2027SourceManager();
        var src = Source("WEBDAV", Server);
        var item = m.Browse(src, "").Single(i => i.Name == "c d.mkv");
        Assert.True(m.TryResolveStreamUrl(src, item, out string url, out var headers, out string error), error);
        // The space in the file name is percent-encoded in the resolved URL.
        Assert.Equal(Server + "/c%20d.mkv", url);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Pass)), headers!["Authorization"]);

        // The stream gets the resolved headers; without them the server answers 401, as the next
        // test shows.
        using var s = new ScorpioPlayer2027HttpRangeStream(url, 64 * 1024, null, headers);
        Assert.Equal(Numbers.Length, s.Length);
        s.Seek(100_000, SeekOrigin.Begin);
        var buf = new byte[50_000];
        s.ReadExactly(buf);
        Assert.Equal(Numbers.AsSpan(100_000, 50_000).ToArray(), buf);
    }

    [Fact]
    public void TheRangeStreamStopsAtTheEndAndFailsWithoutTheHeaders()
    {
        RequireServer();
        string url = Server + "/c%20d.mkv";
        var auth = new Dictionary<string, string> { ["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Pass)) };
        using (var s = new ScorpioPlayer2027HttpRangeStream(url, 4096, null, auth))
        {
            // Seeking -10 from the end leaves 10 bytes, so the read of 100 returns 10 and the next
            // read returns 0.
            s.Seek(-10, SeekOrigin.End);
            var buf = new byte[100];
            Assert.Equal(10, s.Read(buf, 0, 100));
            Assert.Equal(Numbers[^10..], buf[..10]);
            Assert.Equal(0, s.Read(buf, 0, 100));
        }
        using var anonymous = new ScorpioPlayer2027HttpRangeStream(url, 4096, null, null);
        // Construction alone does not fail; the 401 surfaces as an IOException when Length is
        // first read.
        Assert.Contains("HTTP 401", Assert.Throws<IOException>(() => anonymous.Length).Message);
    }
}
