/*
 * Checks that resume points, bookmarks and sources saved through ScorpioPlayer2027Remember and
 * ScorpioPlayer2027SourceManager reach the store's files. spis_load reloads the store from those
 * files, which lets a test tell what was saved from what only stayed in memory. The module
 * initializer points XDG_DATA_HOME at a new temp folder before any test runs. The constructor
 * installs the backend before each test.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

// The item store is one per process and these tests reload it from its files: they run alone.
[CollectionDefinition(nameof(ItemStoreTests), DisableParallelization = true)]
public class ItemStoreCollection { }

[Collection(nameof(ItemStoreTests))]
public class ItemStoreTests
{
    // ItemStoreBackend writes under LocalApplicationData, $XDG_DATA_HOME here (read at each call):
    // a temp folder, set before any test runs, keeps the user's own store out of reach.
    [ModuleInitializer]
    internal static void UseTempDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("sp2027-data-").FullName);

    /// <summary>
    /// xUnit creates a new instance for each test, so Install runs before every test and must
    /// return 0.
    /// </summary>
    public ItemStoreTests() => Assert.Equal(0, ScorpioPlayer2027ItemStoreBackend.Install());

    [Fact]
    public void ResumePositionIsSavedToTheFilesAndReadBackAfterAFreshLoad()
    {
        string key = ScorpioPlayer2027Remember.KeyFor("local", "/films", "Film 1.mkv");
        // A key that was never saved gives a resume of 0.
        Assert.Equal(0, ScorpioPlayer2027Remember.GetResume(ScorpioPlayer2027Remember.KeyFor("local", "/films", "Never played.mkv")));
        Assert.True(ScorpioPlayer2027Remember.SetResume(key, 12.3456));

        // The fresh load must take the file's value, not what the store still holds.
        string roaming = Path.Combine(ScorpioPlayer2027ItemStoreBackend.Directory, "roaming.json");
        // The file is copied after the first save and written back after saving 30. Memory then
        // holds 30 while the file holds 12.3456, and only the value from the file may survive the
        // reload.
        byte[] saved = File.ReadAllBytes(roaming);
        Assert.True(ScorpioPlayer2027Remember.SetResume(key, 30));
        File.WriteAllBytes(roaming, saved);
        Assert.Equal(0, ScorpioPlayer2027Interop.spis_load());
        // The saved value comes back rounded to three decimals: 12.3456 gives 12.346.
        Assert.Equal(12.346, ScorpioPlayer2027Remember.GetResume(key));
    }

    [Fact]
    public void BookmarksAreListedUnderTheirMediaKeyOnly()
    {
        string key = ScorpioPlayer2027Remember.KeyFor("local", "/films", "Film 2.mkv");
        // Two bookmarks at the same position get distinct keys and are listed in the order they
        // were added. 61.5 seconds is stored as start_ms 61500.
        string first = ScorpioPlayer2027Remember.AddBookmark(key, 61.5, "chapter two");
        string second = ScorpioPlayer2027Remember.AddBookmark(key, 61.5, "same spot");
        Assert.NotEqual("", first);
        Assert.NotEqual(first, second);

        var marks = JArray.Parse(ScorpioPlayer2027Remember.BookmarksJson(key));
        Assert.Equal(new[] { first, second }, marks.Select(m => (string)m["key"]!));
        Assert.Equal("chapter two", (string)marks[0]["label"]!);
        Assert.Equal(61500, (long)marks[0]["start_ms"]!);
        // Another file's key lists none of these bookmarks.
        Assert.Empty(JArray.Parse(ScorpioPlayer2027Remember.BookmarksJson(ScorpioPlayer2027Remember.KeyFor("local", "/films", "Film 3.mkv"))));
    }

    [Fact]
    public void SourcesAreSavedFoundByAFreshLoadInOrderAndRemoved()
    {
        // Names are added in the order 3, 2, 1 and the middle one is removed, so the remaining
        // ones are listed in insertion order as 3 then 1, not sorted by name.
        var manager = new ScorpioPlayer2027SourceManager();
        foreach (string name in new[] { "Test NAS 3", "Test NAS 2", "Test NAS 1" })
            Assert.True(manager.Add(new ScorpioPlayer2027Source { Name = name, RuntimeType = "SMB2", ServerUrl = "smb://nas.invalid/media", UserName = "me", Password = "1234" }));
        Assert.True(manager.Remove("Test NAS 2"));

        // The store is reloaded from its files and read by a new manager. Only the "Test NAS"
        // names are compared, so other sources in the store do not matter.
        Assert.Equal(0, ScorpioPlayer2027Interop.spis_load());
        var fresh = new ScorpioPlayer2027SourceManager();
        fresh.Load();
        // A fresh load lists them as they were added, as the adding manager does.
        Assert.Equal(manager.Sources.Select(s => s.Name), fresh.Sources.Select(s => s.Name).Where(n => n.StartsWith("Test NAS")));
        Assert.Equal(new[] { "Test NAS 3", "Test NAS 1" }, manager.Sources.Select(s => s.Name));
        var nas = fresh.Find("Test NAS 3");
        // Every field survives the reload, the password included, and SettingsJson holds the
        // runtime type.
        Assert.Equal(("SMB2", "smb://nas.invalid/media", "me", "1234"), (nas.RuntimeType, nas.ServerUrl, nas.UserName, nas.Password));
        Assert.Contains("\"RuntimeType\":\"SMB2\"", nas.SettingsJson);

        Assert.True(fresh.Remove("Test NAS 1"));
        Assert.True(fresh.Remove("Test NAS 3"));
        // Removing a name that is already gone returns false and sets LastError.
        Assert.False(fresh.Remove("Test NAS 3"));
        Assert.NotEqual("", fresh.LastError);
        // A reload after the removals shows that they reached the files.
        Assert.Equal(0, ScorpioPlayer2027Interop.spis_load());
        fresh.Load();
        Assert.Null(fresh.Find("Test NAS 1"));
    }

    [Fact]
    public async Task KeyForIsStableAndDistinctPerBackendFolderAndName()
    {
        string key = ScorpioPlayer2027Remember.KeyFor("smb2", "/tv", "Show 01.mkv");
        // The same key must come back on another thread.
        Assert.Equal(key, await Task.Run(() => ScorpioPlayer2027Remember.KeyFor("smb2", "/tv", "Show 01.mkv")));
        Assert.DoesNotContain("|", key);
        Assert.InRange(key.Length, 1, 255);
        var others = new[]
        {
            ScorpioPlayer2027Remember.KeyFor("sftp", "/tv", "Show 01.mkv"),
            ScorpioPlayer2027Remember.KeyFor("smb2", "/tv/old", "Show 01.mkv"),
            ScorpioPlayer2027Remember.KeyFor("smb2", "/tv", "Show 02.mkv"),
            ScorpioPlayer2027Remember.KeyFor("smb2", "/t", "vShow 01.mkv"),
        };
        Assert.Equal(5, others.Append(key).Distinct().Count());
    }
}
