using Newtonsoft.Json.Linq;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

// Resume and bookmarks as the player keeps them for Home and the debug `bm` / `resume` commands.
// The store is reloaded from its files, so these run with the item store tests.
[Collection(nameof(ItemStoreTests))]
public class SourcesHomeResumeTests
{
    public SourcesHomeResumeTests() => Assert.Equal(0, ScorpioPlayer2027ItemStoreBackend.Install());

    [Fact]
    public void ABookmarkIsInTheFilesAsSoonAsItIsAdded()
    {
        // The player saves nothing after adding a bookmark (debug `bm`): a fresh load must still list it.
        string key = ScorpioPlayer2027Remember.KeyFor("local", "Films", "Film.mkv");
        string mark = ScorpioPlayer2027Remember.AddBookmark(key, 75, "scene");
        Assert.Equal(0, ScorpioPlayer2027Interop.spis_load());
        Assert.Equal(mark, (string)Assert.Single(JArray.Parse(ScorpioPlayer2027Remember.BookmarksJson(key)))["key"]!);
    }
}
