/*
 * Lets script-side commands drive the player page's view model. HandleScorpioPlayer2027Async maps
 * a case-insensitive command word onto folder browsing, scans, playback, template rendering, menu
 * flyouts and control of the agent server, and every case answers through R. Most results also go
 * out as compact JSON events on _debugTcpServer when one exists, since the reply itself carries
 * little. UI work is handed to UiDispatch, and CaptureWindowPixelsAsync uses a
 * TaskCompletionSource to return a UI-thread render to its caller. A template click needs its node
 * resolved by FindTemplateNode before TemplateClickAsync runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace WelnoVik;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    private ScorpioPlayer2027Page page = null!;

    /// <summary>Module asked to re-render the page (set_itemsource/refresh):
    /// synchronous refresh() runs the module's set_page_data here, then the
    /// bindings pick up the fresh nodes.</summary>
    internal async Task ReloadTemplatePageAsync()
    {
        // The name and page are copied to locals first, so the broadcast event reports the pair
        // that was actually rendered even if the properties change during the await.
        string tmpl = TemplateName, pg = TemplatePage;
        if (string.IsNullOrEmpty(tmpl) || string.IsNullOrEmpty(pg)) return;
        var sw = Stopwatch.StartNew();
        int rc = await RenderTemplateAsync(tmpl, pg, push: false);
        sw.Stop();
        _debugTcpServer?.BroadcastEvent(new { evt = "tpl", tpl = tmpl, page = pg, rc = rc, nodes = _session.Nodes.Count, sections = _session.Sections(), ms = sw.ElapsedMilliseconds, status = TemplateStatus, rows = TemplateRowsJson() }.ToJSONString());
    }

    // Template click: resolve the clicked node by full path, page-relative
    // path, path suffix, key, or last path segment.
    ScorpioPlayer2027Node? FindTemplateNode(string arg) =>
        _session.Nodes.FirstOrDefault(n => n.Path == arg)
        ?? _session.Nodes.FirstOrDefault(n => !string.IsNullOrEmpty(_session.PageKey) && n.Path == _session.PageKey.TrimEnd('/') + "/" + arg)
        ?? _session.Nodes.FirstOrDefault(n => n.Path.EndsWith("/" + arg, StringComparison.Ordinal))
        ?? _session.Nodes.FirstOrDefault(n => n.Key == arg)
        ?? _session.Nodes.FirstOrDefault(n => n.Key == arg.Substring(arg.LastIndexOf('/') + 1));

    internal async Task TemplateClickAsync(string arg, ScorpioPlayer2027Node node)
    {
        // rc stays 0 for PageGroup nodes because navigation does not call Invoke.
        int rc = 0;
        string kind = "invoke";
        if (node.Type == "PageGroup")
        {
            await OnTemplateNavigateAsync(node);
            kind = "navigate";
        }
        else if (string.IsNullOrEmpty(node.Handler))
        {
            // A node without a native handler is still invoked with the current settings, and
            // LastTemplateAction is overwritten with a note that carries the returned code.
            rc = _session.Invoke(node, CurrentSettingsForHandler()).Code;
            kind = "value";
            LastTemplateAction = $"{node.Type} {node.Key}: no native handler (rc={rc})";
        }
        else
        {
            // With a handler present, kind stays "invoke" and LastTemplateAction is left as it was
            // before this call.
            rc = _session.Invoke(node, CurrentSettingsForHandler()).Code;
        }
        Log($"tplclick {arg} type={node.Type} handler='{node.Handler}' rc={rc} -> {LastTemplateAction}");
        // rows = CountRows() is evaluated after the invoke or navigation, so the event shows the
        // page state that resulted from the click.
        _debugTcpServer?.BroadcastEvent(new { evt = "tplclick", arg = arg, kind = kind, action = LastTemplateAction, tpl = TemplateName, page = TemplatePage, nodes = _session.Nodes.Count, rows = CountRows() }.ToJSONString());
    }

    void ShowScreenshotStatus(string name) =>
        UiDispatch.RunAtUI(() => StatusText = "screenshot: " + name);

    // Renders the window content on the UI thread and returns its raw pixels.
    internal async Task<(bool Ok, int Width, int Height, byte[]? Pixels, string? Error)> CaptureWindowPixelsAsync()
    {
        string? err = null;
        int w = 0, h = 0;
        byte[]? pixels = null;
        // The lambda writes w, h, pixels and err before it sets the result, so the values read
        // after awaiting tcs.Task are the ones it produced.
        var tcs = new TaskCompletionSource<bool>();
        UiDispatch.RunAtUI(async () =>
        {
            try
            {
                UIElement? content = App.MainWindow?.Content;
                if (content == null)
                {
                    err = "no window content";
                    tcs.TrySetResult(false);
                    return;
                }
                // RenderTargetBitmap renders the whole window content, not just this page.
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(content);
                IBuffer buffer = await bitmap.GetPixelsAsync();
                w = bitmap.PixelWidth;
                h = bitmap.PixelHeight;
                // GetPixelsAsync yields BGRA8 data at 4 bytes per pixel, so an 800x600 render
                // gives a 1,920,000-byte array.
                pixels = new byte[(int)buffer.Length];
                using (var reader = DataReader.FromBuffer(buffer))
                    reader.ReadBytes(pixels);
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                err = ex.GetType().Name + ": " + ex.Message;
                tcs.TrySetResult(false);
            }
        });
        // Each path inside the lambda sets the result exactly once, to true or false, so this
        // await always completes and errors come back in err instead of being thrown.
        bool ok = await tcs.Task;
        return (ok, w, h, pixels, err);
    }

    /// <summary>
    /// Static flag, shared by every instance in the process; once the "open" command sets it, it is
    /// never cleared.
    /// </summary>
    static bool s_initScanned;

    // File rows as JSON.
    string FilesJson()
    {
        var items = new JArray();
        foreach (var f in Files)
            items.Add(new JObject
            {
                ["name"] = f.Name,
                ["path"] = f.Path,
                ["size"] = f.SizeBytes,
                ["folder"] = false,
            });
        return items.ToString(Formatting.None);
    }

    // Reply of the script-side command set: ok, the action's name and whatever it adds.
    static AgentReply R(string what, JObject? extra = null)
    {
        var o = new JObject { ["ok"] = true, ["action"] = what };
        // Merge replaces properties that have the same name, so an extra object can override "ok"
        // or "action".
        if (extra != null) o.Merge(extra);
        return AgentReply.Ok(o);
    }

    internal async Task<AgentReply> HandleScorpioPlayer2027Async(AgentRequest req, string? what)
    {
        // A null command becomes "" and falls through to the "unknown" reply.
        switch ((what ?? "").ToLowerInvariant())
        {
            case "choose":      await OpenFolderAsync(); return R("choose");
            case "scan":
            {
                // The fallback path is the directory of the last opened file. When that path is
                // null or empty, GetDirectoryName returns null and the USERPROFILE variable is
                // used instead.
                string scanPath = req.GetStr("path",
                    Path.GetDirectoryName(App.LastOpenedFilePath ?? "") ??
                    Environment.GetEnvironmentVariable("USERPROFILE") ?? "");
                await ReadFolderAsync(scanPath);
                return R("scan");
            }
            // Directory scan requested by the script side; falls back to the
            // user's .scorpioplayer folder.
            case "scandir":
            {
                // Lookup order is path, then args, then target, then %USERPROFILE%\.scorpioplayer
                // joined with params. For example, params "music/live" yields
                // ...\.scorpioplayer\music\live with the platform separator.
                string a = req.GetStr("path", req.GetStr("args", req.GetStr("target",
                    System.IO.Path.Combine(
                        Environment.GetEnvironmentVariable("USERPROFILE") ?? "", ".scorpioplayer",
                        (req.GetStr("params", "") ?? "").Replace('/', System.IO.Path.DirectorySeparatorChar)))));
                // Existence is tested on the environment-expanded form. A missing folder only
                // produces an exists=false event, and the reply still reports ok.
                if (!string.IsNullOrEmpty(a) && System.IO.Directory.Exists(Environment.ExpandEnvironmentVariables(a)))
                    await ReadFolderAsync(a);
                else
                    _debugTcpServer?.BroadcastEvent(new JObject
                    {
                        ["evt"] = "scandir",
                        ["path"] = a,
                        ["exists"] = false
                    }.ToString(Formatting.None));
                return R("scandir");
            }
            // File rows as JSON.
            case "filelist":
            {
                var items = new JArray();
                // FilesJson runs on the UI thread, and its compact string is parsed back into a
                // fresh JArray that replaces items through the closure.
                await RunAtUIAsync(() => items = JArray.Parse(FilesJson()));
                _debugTcpServer?.BroadcastEvent(new JObject
                {
                    ["evt"] = "files",
                    ["dir"] = FolderPath ?? "",
                    ["count"] = Files.Count,
                    ["items"] = items,
                }.ToString(Formatting.None));
                return R("filelist");
            }
            // IndexOf gives -1 when SelectedFile is null or not in Files.
            case "load":        await PlayFileAsync(Files.IndexOf(SelectedFile)); return R("load");
            case "play-pause":  PlayPause();              return R("play-pause");
            case "stop":        StopAndClose();           return R("stop");
            // "unload" and "stop" take the same path.
            case "unload":      StopAndClose();           return R("unload");
            case "template":
            {
                // The template name comes from args, then name, and defaults to "playing".
                string tmpl = req.GetStr("args", req.GetStr("name", "playing"));
                string pg = req.GetStr("params", TemplatePage == "" ? "player_auto" : TemplatePage);
                // Any page name starting with "player_", including the default "player_auto", is
                // replaced by a fresh one: "player_" plus 32 hex digits of a new Guid, cut to 13
                // characters, such as "player_3f9a1c".
                if (pg.StartsWith("player_"))
                    pg = $"player_{Guid.NewGuid():N}"[..13];
                var sw = Stopwatch.StartNew();
                int rc = await RenderTemplateAsync(tmpl, pg);
                sw.Stop();
                _debugTcpServer?.BroadcastEvent(new { evt = "tpl", tpl = tmpl, page = pg, rc = rc, nodes = _session.Nodes.Count, sections = _session.Sections(), ms = sw.ElapsedMilliseconds, status = TemplateStatus, rows = TemplateRowsJson() }.ToJSONString());
                // Unlike most commands, this reply carries the render code, node count and
                // sections directly.
                return R("template", new JObject { ["rc"] = rc, ["nodes"] = _session.Nodes.Count, ["sections"] = new JArray(_session.Sections().ToArray()) });
            }
            // Render the session's menu as a flyout anchored at the page root.
            // data.show=false builds and reports the tree without opening it.
            case "menu":
            {
                // show defaults to true when data.show is absent.
                bool showMenu = req.GetBool("data.show", true);
                // When a menu template is set, this polls up to 50 times at 100 ms, so it waits at
                // most about 5 seconds for menu rows. With no template it does not wait.
                for (int i = 0; i < 50 && PlayerMenuRowCount() == 0 && !string.IsNullOrEmpty(MenuTemplate); i++)
                    await Task.Delay(100);
                // Rows are counted after the wait and can still be 0 if the timeout expired.
                int rows = PlayerMenuRowCount();
                // The flyout is built and shown later on the UI thread. The reply below is
                // returned without waiting for it, so errors there only reach the log.
                UiDispatch.RunAtUI(() =>
            {
                var flyout = BuildPlayerMenu();
                if (showMenu)
                {
                    try
                    {
                        if (PageRoot != null)
                            flyout.ShowAt(PageRoot, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
                        else
                            Log("menu show: no page anchor");
                    }
                    catch (Exception ex) { Log($"menu show failed: {ex.Message}"); }
                }
                // built and top both hold the top-level item count. subs lists each submenu with
                // its child count, for example "Audio(3) | Video(2)".
                _debugTcpServer?.BroadcastEvent(new { evt = "menu", tpl = MenuTemplate, rows = rows, built = flyout.Items.Count, top = flyout.Items.Count, shown = showMenu, subs = string.Join(" | ", flyout.Items.OfType<MenuFlyoutSubItem>().Select(x => x.Text + "(" + x.Items.Count + ")")) }.ToJSONString());
            });
                return R("menu");
            }
            case "itemclick":
            {
                string key = req.GetStr("args", "");
                // The click is queued on the UI thread, and the reply does not reflect its
                // outcome.
                UiDispatch.RunAtUI(() => HandleMenuInvoke(key));
                return R("itemclick");
            }

            // With no files loaded, browse exactly once per process.
            case "open":
                if (Files.Count == 0 && !s_initScanned)
                {
                    // The flag is set before the picker is awaited, so a second "open" that
                    // arrives while the picker is open does not browse again. It also stays set if
                    // the user picks nothing.
                    s_initScanned = true;
                    await OpenFolderAsync();
                }
                return R("open");
            case "prev":        await StepFileAsync(-1); return R("prev");
            case "next":        await StepFileAsync(+1); return R("next");
            case "agent":
            {
                // Args are space-separated words, for example "start port=9000 ro=1 persist=true".
                // An empty string means "status".
                string[] av = (req.GetStr("args", "") ?? "")
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string sub = av.Length > 0 ? av[0].ToLowerInvariant() : "status";
                try
                {
                    JObject status;
                    if (sub == "start")
                    {
                        // Changes are made on a clone, so _agentSettings stays unchanged until
                        // ApplyAgentSettingsAsync handles the new set.
                        var s = _agentSettings.Clone();
                        s.Enabled = true;
                        bool persist = false;
                        foreach (var kv in av.Skip(1))
                        {
                            int q = kv.IndexOf('=');
                            // Tokens with no '=' or with '=' as the first character are skipped.
                            // Unknown keys are ignored.
                            if (q <= 0) continue;
                            string k = kv.Substring(0, q).ToLowerInvariant();
                            string v = kv.Substring(q + 1);
                            switch (k)
                            {
                                // A port that does not parse as an integer keeps the cloned value.
                                case "port": if (int.TryParse(v, out int pp)) s.Port = pp; break;
                                case "mcp": s.EnableMcp = B(v, s.EnableMcp); break;
                                case "ro": case "readonly": s.ReadOnly = B(v, s.ReadOnly); break;
                                case "auth": if (int.TryParse(v, out int aa)) s.RequireAuth = aa; break;
                                case "bind": s.BindHost = v; break;
                                case "persist": persist = B(v, false); break;
                            }
                        }
                        // Only "start" can ask for the settings to be persisted. "stop" always
                        // passes false.
                        status = await ApplyAgentSettingsAsync(s, persist);
                    }
                    else if (sub == "stop")
                    {
                        var s = _agentSettings.Clone(); s.Enabled = false;
                        status = await ApplyAgentSettingsAsync(s, false);
                    }
                    else if (sub == "pair")
                    {
                        string code = await GenerateAgentPairingCodeAsync();
                        status = Agent.StatusJson();
                        // The pairing code is returned only inside the broadcast status event.
                        status["pair_code"] = code;
                    }
                    else if (sub == "show")
                    {
                        ShowAgentPanel();
                        await Task.Delay(300);
                        status = Agent.StatusJson();
                        status["visible"] = true;
                    }
                    else
                        status = Agent.StatusJson();

                    // The settings are added in every branch after any apply, so the event shows
                    // the settings as they now stand.
                    status["settings"] = _agentSettings.ToJson();
                    // The status goes out only as an event. The reply below carries just the
                    // action name.
                    _debugTcpServer?.BroadcastEvent(status.ToString(Formatting.None));
                }
                catch (Exception ex)
                {
                    // A failure becomes an event with enabled=false and the message, and the
                    // command still replies ok.
                    _debugTcpServer?.BroadcastEvent(new { evt = "agent", enabled = false, error = ex.Message }.ToJSONString());
                }
                return R("agent");
            }
        }
        // Unrecognised commands still reply with ok true and action "unknown".
        return R("unknown");
    }
}
