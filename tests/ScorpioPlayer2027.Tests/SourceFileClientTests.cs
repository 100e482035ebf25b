/*
 * Runs the source manager and the protocol stream against live loopback SFTP and SMB servers, plus
 * unreachable hosts and one SPFS link built offline. Each server test first probes its port, so a
 * missing server fails with one clear message. The shared helpers build a source with its settings
 * JSON, check the root listing, and read a file's tail after a seek.
 */
using System.Net.Sockets;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

// SMB2 / SMB3 / SFTP / NFS sources through the source manager and the protocol stream, against the
// loopback sshd (port 2227) and smbd (port 4455, share "media") that .ci/run starts, both serving
// /srv/sp2027-media to user sp2027: folders alpha/ (holding "My Trip 旅行/trip.mkv") and Zeta/
// (holding z.mkv), files a.mp4 and B.mkv (70000 bytes, byte i = i % 251).
[Collection("Source engines")]
public class SourceFileClientTests
{
    const string User = "sp2027", Password = "sp2027-pass";

    /// <summary>
    /// SourceEngines.Boot runs before every source is built. SettingsJson is derived from the
    /// fields already set, so it must come last; the password parameter lets a test supply a wrong
    /// one.
    /// </summary>
    static ScorpioPlayer2027Source Source(string type, string url, string password = Password)
    {
        SourceEngines.Boot();
        var src = new ScorpioPlayer2027Source { Name = "ci-" + type, RuntimeType = type, ServerUrl = url, UserName = User, Password = password };
        src.SettingsJson = ScorpioPlayer2027SourceManager.BuildSettings(src);
        return src;
    }

    static void RequireServer(string what, int port)
    {
        // A plain TCP connect: a SocketException becomes an assertion that names the server,
        // instead of some error from deep inside a client.
        try { using var c = new TcpClient(); c.Connect("127.0.0.1", port); }
        catch (SocketException) { Assert.Fail($"no {what} test server on 127.0.0.1:{port}: .ci/run starts it"); }
    }

    static void AssertRootListing(ScorpioPlayer2027SourceManager sm, ScorpioPlayer2027Source src, string locatorBase)
    {
        var items = sm.Browse(src, "");
        Assert.Equal("", sm.LastError);
        // Folders come before files, and each group is sorted ignoring case. Ordinal order would
        // put Zeta before alpha and B.mkv before a.mp4.
        Assert.Equal(new[] { "alpha", "Zeta", "a.mp4", "B.mkv" }, items.Select(i => i.Name));
        Assert.Equal(new[] { true, true, false, false }, items.Select(i => i.IsFolder));
        Assert.Equal(70000, items[3].Size);
        Assert.Equal(locatorBase + "/B.mkv", items[3].Url);
        // Browsing Zeta by its item path gives a child whose path is relative to the source root,
        // not to Zeta.
        var sub = sm.Browse(src, items[1].Path);
        Assert.Equal("Zeta/z.mkv", Assert.Single(sub).Path);
    }

    static void AssertReadsAfterSeek(ScorpioPlayer2027Source src, ScorpioPlayer2027SourceItem item)
    {
        var ps = ScorpioPlayer2027ProtocolStream.Open(src, item, out string error);
        Assert.True(ps != null, error);
        using (ps)
        {
            Assert.Equal(70000, ps.Length);
            // Seeking 4000 back from the end of 70000 bytes lands at 66000. The read fills buf
            // from offset 100 with bytes 66000 to 69999, so the first is 66000 % 251 = 238.
            ps.Seek(-4000, SeekOrigin.End);
            var buf = new byte[4100];
            Assert.Equal(4000, ps.Read(buf, 100, 4000));
            Assert.Equal(Enumerable.Range(66000, 4000).Select(i => (byte)(i % 251)), buf.Skip(100).Take(4000));
            // At the end a read returns 0 and the position stays at the length.
            Assert.Equal(0, ps.Read(buf, 0, 10));
            Assert.Equal(70000, ps.Position);
        }
        // Leaving the using block disposes the stream, so a later read must throw.
        Assert.Throws<ObjectDisposedException>(() => ps.Read(new byte[1], 0, 1));
    }

    [Fact]
    public void SftpSourceValidatesBrowsesFoldersFirstAndPlaysAFileFromAnOffset()
    {
        RequireServer("SFTP", 2227);
        var sm = new ScorpioPlayer2027SourceManager();
        var src = Source("SFTP", "sftp://127.0.0.1:2227/srv/sp2027-media");
        Assert.Equal(0, sm.Validate(src));
        // The interop entry takes only the settings JSON and must agree with the manager's own
        // check.
        Assert.Equal(0, ScorpioPlayer2027Interop.sprch_validate(src.SettingsJson));
        AssertRootListing(sm, src, "sftp://127.0.0.1:2227/srv/sp2027-media");
        AssertReadsAfterSeek(src, sm.Browse(src, "").Single(i => i.Name == "B.mkv"));

        // A folder with a space and a non-ASCII letter: the settings keep its path escaped.
        var trip = Source("SFTP", "sftp://127.0.0.1:2227/srv/sp2027-media/alpha/My Trip 旅行");
        // The listing succeeds only if the folder path, with its space and non-ASCII letters,
        // reaches the server intact; trip.mkv holds the five bytes "clip\n".
        var listed = sm.Browse(trip, "");
        Assert.Equal("", sm.LastError);
        var clip = Assert.Single(listed);
        Assert.Equal("trip.mkv", clip.Name);
        using var ps = ScorpioPlayer2027ProtocolStream.Open(trip, clip, out string error);
        Assert.True(ps != null, error);
        Assert.Equal("clip\n", new StreamReader(ps).ReadToEnd());
    }

    [Fact]
    public void SmbSourcesBrowseTheirShareAndPlayAFileFromAnOffset()
    {
        RequireServer("SMB", 4455);
        var sm = new ScorpioPlayer2027SourceManager();
        var smb2 = Source("SMB2", "smb://127.0.0.1:4455/media");
        var smb3 = Source("SMB3", "smb://127.0.0.1:4455/media");
        // SMB2 and SMB3 use the same server and share, so one source validates, the other lists
        // and SMB2 reads.
        Assert.Equal(0, sm.Validate(smb2));
        AssertRootListing(sm, smb3, "smb://127.0.0.1:4455/media");
        AssertReadsAfterSeek(smb2, sm.Browse(smb2, "").Single(i => i.Name == "B.mkv"));
    }

    [Fact]
    public void AWrongPasswordOrAnUnreachableHostGivesTheClientsReasonAndNoItems()
    {
        RequireServer("SFTP", 2227);
        var sm = new ScorpioPlayer2027SourceManager();
        var wrong = Source("SFTP", "sftp://127.0.0.1:2227/srv/sp2027-media", "not-the-password");
        Assert.NotEqual(0, sm.Validate(wrong));
        // The manager surfaces the client's own message in LastError, and the protocol stream
        // prefixes it with its connect step.
        Assert.Contains("SFTP: login failed for sp2027", sm.LastError);
        Assert.Empty(sm.Browse(wrong, ""));
        Assert.Contains("login failed", sm.LastError);
        Assert.Null(ScorpioPlayer2027ProtocolStream.Open(wrong, new ScorpioPlayer2027SourceItem { Name = "B.mkv", Path = "B.mkv" }, out string error));
        Assert.StartsWith("SFTP connect failed: SFTP: login failed", error);

        var missingFolder = Source("SFTP", "sftp://127.0.0.1:2227/srv/no-such-folder");
        Assert.NotEqual(0, sm.Validate(missingFolder));
        Assert.Contains("/srv/no-such-folder is not a folder", sm.LastError);

        // Nothing listens on port 1 of loopback, and no NFS server runs here.
        Assert.NotEqual(0, sm.Validate(Source("SFTP", "sftp://127.0.0.1:1/")));
        // Port 1 has no listener, so this checks the connect failure, not a login failure.
        Assert.Contains("cannot connect to 127.0.0.1:1", sm.LastError);
        Assert.Empty(sm.Browse(Source("NFS", "nfs://127.0.0.1/export"), ""));
        Assert.Contains("NFS: cannot mount 127.0.0.1:/export", sm.LastError);
    }

    [Fact]
    public void AnSpfsLinkNamesTheBrowsedFolderOnce()
    {
        // An SPFS browse path starts with its folder (Browse splits it off for spfsc_list), so the
        // direct link of an item without a server url is built from that path, not Folder + path.
        var sm = new ScorpioPlayer2027SourceManager();
        var src = new ScorpioPlayer2027Source { RuntimeType = "SPFS", ServerUrl = "http://nas.local:8080/", Folder = "Movies" };
        // The browse path already starts with Movies, so Folder is not added again; the space is
        // escaped as %20.
        Assert.Equal("http://nas.local:8080/Movies/Sci%20Fi/a.mkv", sm.UrlFor(src, "Movies/Sci Fi", "a.mkv"));
        // A path outside Folder is used as it stands: TV is not placed under Movies.
        Assert.Equal("http://nas.local:8080/TV/s1/e1.mkv", sm.UrlFor(src, "TV/s1", "e1.mkv"));
    }
}
