/*
 * Exposes player operations to an agent channel as named actions that answer with AgentReply JSON
 * bodies. BrowseSourceToolAsync lists either a local folder, through the same ListFolderAsync path
 * the UI uses, or a named source through the source manager. RunActionAsync parses optional JSON
 * arguments, dispatches on the lower-cased action name, and hands unrecognised names on to
 * HandleScorpioPlayer2027Async. Visibility flags are changed inside RunAtUIAsync before the slower
 * work runs. CaptureFramePngAsync grabs a BGRA frame from the playback engine, strips row padding
 * and encodes it to PNG.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;



namespace WelnoVik;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    #region Agent tools

    /// <summary>
    /// Lists a browse target as JSON: "local" in any letter case means the file system, and any
    /// other value is looked up as a registered source name.
    /// </summary>
    public async Task<AgentReply> BrowseSourceToolAsync(string source, string path)
    {
        if (string.Equals(source, "local", StringComparison.OrdinalIgnoreCase))
        {
            // An empty or null path falls back to FolderPath, the folder currently shown.
            var folder = string.IsNullOrEmpty(path) ? FolderPath : path;
            // A null folder and a missing directory both return NotFound, so the message may end
            // with an empty folder name.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return AgentReply.NotFound("no local folder " + folder);
            var local = await StorageFolder.GetFolderFromPathAsync(folder);
            await ListFolderAsync(local);
            JArray items = new JArray();
            // FilesJson is read on the UI thread after ListFolderAsync has filled the list, so the
            // items reflect the folder just listed.
            await RunAtUIAsync(() => items = JArray.Parse(FilesJson()));
            return AgentReply.Ok(new JObject
            {
                ["ok"] = true, ["source"] = "local", ["path"] = folder,
                ["count"] = items.Count, ["items"] = items
            });
        }

        // An unknown source name is rejected before any browsing starts.
        if (_sourceManager.Find(source) == null)
            return AgentReply.NotFound("no source named " + source);

        // A negative n signals failure: the reply then carries ok false, the negative count and
        // the source manager's LastError.
        int n = await BrowseSourceAsync(source, path ?? "");
        return AgentReply.Ok(new JObject
        {
            ["ok"] = n >= 0, ["source"] = source, ["path"] = path ?? "",
            ["count"] = n, ["error"] = _sourceManager.LastError ?? "",
            ["items"] = JArray.Parse(SourceItemsJson())
        });
    }

    #endregion

    #region Agent actions (list_actions is the source of truth)

    /// <summary>
    /// Runs one named action and always returns a reply, turning bad arguments, bad names and
    /// out-of-range values into Fail or NotFound replies.
    /// </summary>
    public async Task<AgentReply> RunActionAsync(string name, string argsJson)
    {
        JObject args;
        // Malformed JSON, or JSON that is not an object such as "[1]" or "5", yields an empty
        // JObject, so every case falls back to its own defaults.
        try { args = JToken.Parse(string.IsNullOrEmpty(argsJson) ? "{}" : argsJson) as JObject ?? new JObject(); }
        catch { args = new JObject(); }

        // A null name becomes an empty string and reaches the default branch.
        switch ((name ?? "").ToLowerInvariant())
        {
            case "list_actions":
                // This array is maintained by hand, separately from the switch cases, so a new
                // case needs its name added here.
                return AgentReply.Ok(new JObject { ["ok"] = true, ["actions"] = new JArray(
                    "list_actions", "status", "show_home", "show_settings", "show_agent_panel",
                    "close_panels", "show_menu", "play_index", "open_folder", "stretch", "window_mode",
                    "loop", "screenshot", "agent_status", "engines") });

            case "agent_status":
            case "status":
                return AgentReply.Ok(Agent.StatusJson());

            case "engines":
                return AgentReply.Ok(new JObject
                {
                    ["ok"] = true,
                    ["engines_ready"] = EnginesReady,
                    ["sptpl"] = TemplateParseVersion,
                    ["spnh"] = RegistryVersion,
                    ["spctl"] = Agent.Version,
                    ["playback_engine"] = ScorpioPlayer2027Playback.IsAvailable,
                    ["menu_handlers"] = ScorpioPlayer2027ShellHandlers.RegisteredCount
                });

            case "show_home":
                await RunAtUIAsync(() =>
                {
                    AgentVisible = false;
                    TemplateVisible = false;
                    HomeVisible = true;
                });
                // Passing showPane shows the home pane with the refreshed rows, so the reported
                // count reflects a populated panel.
                int rows = await RefreshHomeAsync(showPane: true);
                return AgentReply.Ok(new JObject { ["ok"] = true, ["rows"] = rows });

            case "show_settings":
                await RunAtUIAsync(() =>
                {
                    AgentVisible = false;
                    HomeVisible = false;
                });
                // The template defaults to settings.json and the page to an empty string; a
                // negative row count reports ok false.
                int settingsRows = await RenderTemplateAsync(
                    args.Value<string>("template") ?? "settings.json",
                    args.Value<string>("page") ?? "", push: true);
                return AgentReply.Ok(new JObject { ["ok"] = settingsRows >= 0, ["rows"] = settingsRows });

            case "show_agent_panel":
                ShowAgentPanel();
                return AgentReply.Ok(new JObject { ["ok"] = true });

            case "close_panels":
                await RunAtUIAsync(() =>
                {
                    AgentVisible = false;
                    HomeVisible = false;
                    TemplateVisible = false;
                });
                return AgentReply.Ok(new JObject { ["ok"] = true });

            case "show_menu":
                var root = PageRoot;
                // PageRoot is null until the page is ready, and the menu needs it as its anchor.
                if (root == null) return AgentReply.Fail("page not ready");
                ShowPlayerMenu(root, null);
                return AgentReply.Ok(new JObject { ["ok"] = true, ["rows"] = PlayerMenuRowCount() });

            case "play_index":
                // A missing index defaults to 0, so with an empty Files list the reply is "index 0
                // out of range (0)".
                int i = args.Value<int?>("index") ?? 0;
                if (i < 0 || i >= Files.Count)
                    return AgentReply.NotFound($"index {i} out of range ({Files.Count})");
                await PlayFileAsync(i);
                // Each action passes its own value to StateAfterAsync: 500 here, 300 for
                // window_mode, 100 for stretch and loop, and 0 for open_folder.
                return AgentReply.Ok(await StateAfterAsync(500));

            case "open_folder":
                string path = args.Value<string>("path") ?? "";
                // A missing path becomes an empty string, which fails Directory.Exists and returns
                // NotFound.
                if (!Directory.Exists(path)) return AgentReply.NotFound("no folder " + path);
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path);
                // The folder is registered under FalToken in the future-access list before it is
                // listed.
                GlobalApp.AddUpdateFutureAccessList(FalToken, folder);
                await ListFolderAsync(folder);
                return AgentReply.Ok(await StateAfterAsync(0));

            case "stretch":
                SetStretch(args.Value<string>("mode") ?? "Uniform");
                return AgentReply.Ok(await StateAfterAsync(100));

            case "window_mode":
                SetWindowMode(args.Value<string>("mode") ?? "windowed");
                return AgentReply.Ok(await StateAfterAsync(300));

            case "loop":
                SetLoop(args.Value<string>("mode") ?? "off");
                return AgentReply.Ok(await StateAfterAsync(100));

            case "screenshot":
                string shot = await SaveScreenshotAsync();
                return string.IsNullOrEmpty(shot)
                    ? AgentReply.Fail("engine returned no frame")
                    : AgentReply.Ok(new JObject { ["ok"] = true, ["path"] = shot });

            default:
                // Names this switch does not know go on to the script-side command set, which
                // answers "unknown" for the rest.
                var other = await HandleScorpioPlayer2027Async(new AgentRequest(args), name);
                // A reply with no body, or a body without "action", casts to null and is returned
                // unchanged; only an explicit "unknown" becomes NotFound.
                return (string)other.Body?["action"] != "unknown" ? other
                    : AgentReply.NotFound($"unknown action '{name}' (try list_actions)");
        }
    }

    #endregion

    #region Agent frame capture

    /// <summary>
    /// Captures the current frame as PNG bytes: a copy of the decoder's BGRA buffer, packed to its
    /// visible size and encoded.
    /// </summary>
    public async Task<(byte[] Png, string Error)> CaptureFramePngAsync()
    {
        // No open file means there is no frame to grab.
        if (string.IsNullOrEmpty(_playingPath))
            return (null, "nothing is open");
        if (!_usingOwnEngine)
            return (null, "frame capture needs the FFmpeg engine (WMF fallback is active)");

        // Prefer the media session's position over the cached one when it is available.
        var secs = PositionSeconds;
        // Any exception, or a null player or session, leaves the cached PositionSeconds in place.
        try { secs = _mediaPlayer?.PlaybackSession?.Position.TotalSeconds ?? secs; } catch { }

        // scanline is the byte length of each source row and can be larger than width*4 when the
        // decoder pads its rows.
        var (raw, width, height, scanline) = await _playback.GrabFrameBgraAsync(secs);
        if (raw == null || width <= 0 || height <= 0)
            return (null, "engine returned no frame");

        // Pack to width*4 rows, dropping any row padding.
        int stride = width * 4;
        // For example, width 1918 gives a stride of 7672, and with a scanline of 7680 the 8
        // trailing bytes of each row are skipped.
        var packed = new byte[stride * height];
        for (int y = 0; y < height; y++)
            System.Buffer.BlockCopy(raw, y * scanline, packed, y * stride, stride);

        // Ignore makes the encoder disregard the fourth BGRA byte, so the pixels are not treated
        // as transparent.
        var png = await EncodePngAsync(packed, width, height, BitmapAlphaMode.Ignore);
        Log($"agent frame.png {width}x{height} at {secs:0.00}s -> {png.Length} bytes");
        return (png, "");
    }

    #endregion
}
