using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelnoVik;

/// <summary>
/// Resume positions and bookmarks for the local player, keyed by the native library's entry key.
/// </summary>
public static class ScorpioPlayer2027Remember
{
    /// <summary>
    /// Store container for resume positions; bookmarks go through their own native calls and do not
    /// use it.
    /// </summary>
    private const string Container = "resume";

    /// <summary>The library key for an entry: set the current folder, load the entry once and read
    /// the key the native library assigned to it. Falls back to backend|folder|name.</summary>
    public static string KeyFor(string backendId, string folderPath, string name)
    {
        // Setting backend and folder changes native state, so an empty backend or folder maps to
        // "local" or "/" before the single-entry listing is loaded; the fallback key uses the same
        // forms.
        if (string.IsNullOrEmpty(backendId)) backendId = "local";
        if (string.IsNullOrEmpty(folderPath)) folderPath = "/";
        ScorpioPlayer2027Interop.spplfm_set_backend_id(backendId);
        ScorpioPlayer2027Interop.spplfm_set_folder_path(folderPath);
        var one = new JArray(new JObject
        {
            ["name"] = name,
            ["path"] = ScorpioPlayer2027SourceManager.JoinPath(folderPath, name),
            ["folder"] = false,
            ["size"] = -1
        });
        // A size of -1 and a one-entry listing are enough for the library to assign a key; if
        // loading fails, the composite fallback is used, e.g. "local|/music|a.mp3".
        if (ScorpioPlayer2027Interop.spplfm_load_listing(one.ToString(Formatting.None)) != 0)
            return backendId + "|" + folderPath + "|" + name;
        // Index 0 is the only entry in the listing that was just loaded.
        var key = ScorpioPlayer2027Interop.SpplfmItemId(0);
        return string.IsNullOrEmpty(key) ? backendId + "|" + folderPath + "|" + name : key;
    }

    // ---- resume ----
    public static bool SetResume(string key, double seconds)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // Seconds are stored as rounded milliseconds in the roaming scope, e.g. 12.3456 s becomes
        // 12346. The store is saved only when the write succeeded.
        int rc = ScorpioPlayer2027Interop.spis_set_i64((int)ItemStoreScope.Roaming, Container, key, (long)Math.Round(seconds * 1000.0));
        if (rc == 0) ScorpioPlayer2027Interop.spis_save();
        return rc == 0;
    }

    public static double GetResume(string key)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        long ms;
        if (ScorpioPlayer2027Interop.spis_get_i64((int)ItemStoreScope.Roaming, Container, key, out ms) != 0) return 0;
        // A missing entry, a failed read, or a zero or negative value all read as 0, meaning
        // "start from the beginning".
        return ms > 0 ? ms / 1000.0 : 0;
    }

    // ---- bookmarks (keyed by the song) ----
    public static string AddBookmark(string key, double seconds, string label)
    {
        // An empty key adds nothing and returns an empty string instead of calling the library.
        return string.IsNullOrEmpty(key) ? "" : ScorpioPlayer2027Interop.SpisBookmarkAddPoint(key, (long)Math.Round(seconds * 1000.0), label);
    }

    public static string BookmarksJson(string key) => ScorpioPlayer2027Interop.SpisBookmarksJson(key, -1);
}
