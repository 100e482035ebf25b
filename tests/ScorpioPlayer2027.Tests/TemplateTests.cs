/*
 * Loads the installed template bundle and player menu into the native template and handler engines
 * before each test, then renders pages through template sessions and invokes rows through the
 * handler registry. Rendering yields sections, rows and their handlers. Invoke passes a row's item
 * and parameters to the handler registered under its name and returns the code, ok flag and
 * message. Values set by rows go to the item store, and a reload from its files shows what
 * persisted. Added templates, context filters and translation fallbacks are checked against small
 * inline pages.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

/// <summary>
/// The shipped bundle and player menu through the template session and the handler registry, as
/// the view model joins them (BootEnginesAsync, RenderTemplateAsync, the menu walk, Invoke).
/// </summary>
public class TemplateTests
{
    /// <summary>
    /// Folder holding runtimetemplatebundle.txt and playermenu.json, which the constructor and
    /// several tests read.
    /// </summary>
    static readonly string Dir = AppPaths.InstalledLocation;
    /// <summary>
    /// App version used for context filtering: 2026.1015.1000.0 keeps a row with MinAppVersion
    /// 2026.1015 and drops rows with MaxAppVersion 2026.1 or MinAppVersion 2027.
    /// </summary>
    const string Version = "2026.1015.1000.0";

    /// <summary>
    /// Names of every shell handler, the set the player menu must cover.
    /// </summary>
    static readonly string[] Catalogue = ScorpioPlayer2027ShellHandlers.Catalogue.Select(c => c.Name).ToArray();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int SpnhFn(nint name, nint ctx);
    /// <summary>
    /// Held in static fields so the delegates stay reachable while native code holds the function
    /// pointers made from them; a collected delegate would leave a dangling pointer.
    /// </summary>
    static SpnhFn? _first, _second;

    /// <summary>
    /// Runs before every test, because xUnit creates one instance per test. LoadBundle must report
    /// two entries, and the context is set before any render.
    /// </summary>
    public TemplateTests()
    {
        Assert.Equal(0, ScorpioPlayer2027Interop.sptpl_init());
        Assert.Equal(0, ScorpioPlayer2027Interop.spnh_init());
        // Settings go to the item store's files, as at the view model's boot.
        Assert.Equal(0, ScorpioPlayer2027ItemStoreBackend.Install());
        Assert.Equal(2, ScorpioPlayer2027Templates.LoadBundle(File.ReadAllBytes(Path.Combine(Dir, "runtimetemplatebundle.txt")), out _, out _));
        Assert.True(ScorpioPlayer2027Templates.EnsurePlayerMenu(File.ReadAllText(Path.Combine(Dir, "playermenu.json"))));
        ScorpioPlayer2027Templates.ConfigureContext(ScorpioPlayer2027Interop.SptplLanguage(), Version);
    }

    static ScorpioPlayer2027TemplateSession Render(string template, string page)
    {
        var s = new ScorpioPlayer2027TemplateSession();
        Assert.True(s.Render(template, page), string.Join("; ", s.Warnings));
        return s;
    }

    /// <summary>Every row of a template with the page it is on, walking PageGroups as CollectMenuRows does.</summary>
    static void Rows(string template, string pageKey, List<(string Page, ScorpioPlayer2027Node Node)> into)
    {
        var s = Render(template, pageKey);
        foreach (var sec in s.Sections())
            foreach (var n in s.ItemsOfSection(sec))
            {
                into.Add((pageKey, n));
                // A PageGroup's rows are on a sub-page keyed by its Path, prefixed with the parent
                // page's key. A group loop at the top gives page "loop", and a group x inside it
                // would give "loop/x".
                if (n.Type == "PageGroup") Rows(template, pageKey.Length == 0 ? n.Path : pageKey + "/" + n.Path, into);
            }
    }

    [Fact]
    public void BundleLoadsWithTheSettingsTemplate()
    {
        // Loaded again on top of the constructor's load, and it still gives two entries, one of
        // them a template, with no error.
        int entries = ScorpioPlayer2027Templates.LoadBundle(File.ReadAllBytes(Path.Combine(Dir, "runtimetemplatebundle.txt")), out int templates, out string error);
        Assert.Equal((2, 1, ""), (entries, templates, error));
        Assert.True(ScorpioPlayer2027Templates.Has("settings.json"));
        Assert.False(string.IsNullOrEmpty(ScorpioPlayer2027Templates.Version));
        Assert.Equal("en-US", ScorpioPlayer2027Templates.Language);
    }

    [Fact]
    public void SettingsRenderWithSectionsRowsValuesAndSubPagesByKey()
    {
        var s = Render("settings.json", "");
        Assert.Equal(new[] { "Settings_Playback", "Settings_Subtitles", "Settings_Data" }, s.Sections());
        Assert.Equal(new[] { "Playback", "Subtitles", "Data" }, s.Sections().Select(ScorpioPlayer2027Templates.Translate));
        var playback = s.ItemsOfSection("Settings_Playback");
        Assert.Equal(new[] { "menu.RememberLastPlaybackAudioTrack", "decoder" }, playback.Select(n => n.Key));
        Assert.Equal(("ToggleSwitch", "False", "Remember the last audio track"), (playback[0].Type, playback[0].DefaultValue, playback[0].Text));
        // Parent is the index in Nodes of the row's section node.
        Assert.Equal(s.Nodes.FindIndex(n => n.IsSection && n.Section == "Settings_Playback"), playback[0].Parent);
        Assert.Equal("menu.DisableSubtitleAutoSelectFeature", s.ItemsOfSection("Settings_Subtitles")[0].Key);
        var delay = s.ItemsOfSection("Settings_Subtitles")[1];
        Assert.Equal(("OpenCommand", "(Open.Delay"), (delay.Handler, delay.Parameter));

        // A sub-page is reached by rendering the same template with the row's Path as the page
        // key.
        var decoder = Render("settings.json", playback[1].Path);
        Assert.Equal("decoder", decoder.PageKey);
        Assert.Equal(new[] { "Decode.System", "Decode.Video", "Decode.Audio", "Effect.DisableHDR" }, decoder.ItemsOfSection("Settings_Decoder").Select(n => n.Parameter));
        Assert.Equal("DecodeCommand", decoder.ItemsOfSection("Settings_Decoder")[0].Handler);
        // A trailing slash on the page key still resolves the reset page.
        var reset = Render("settings.json", "reset/");
        Assert.All(reset.ItemsOfSection("Settings_Reset"), n => Assert.Equal("MiscCommand", n.Handler));
    }

    [Fact]
    public void PlayerMenuHasARowForEveryCommand()
    {
        var rows = new List<(string Page, ScorpioPlayer2027Node Node)>();
        Rows("playermenu.json", "", rows);
        // Checked both ways: every catalogue handler has a row, and no row names a handler outside
        // the catalogue apart from SubtitleDelayCommand.
        Assert.Empty(Catalogue.Except(rows.Select(r => r.Node.Handler)));
        Assert.Empty(rows.Select(r => r.Node.Handler).Where(h => h.Length > 0).Except(Catalogue.Append("SubtitleDelayCommand")));
        // Each section is a submenu at the top; the loop rows sit on the "loop" page.
        Assert.Equal(new[] { "Playback", "Video", "Audio", "Subtitles", "Tools" }, Render("playermenu.json", "").Sections().Select(ScorpioPlayer2027Templates.Translate));
        var ab = rows.Single(r => r.Node.Parameter == "Loop.ToggleAB");
        Assert.Equal(("loop", "loop_ab", "LoopCommand"), (ab.Page, ab.Node.Path, ab.Node.Handler));
        // Exactly one separator row in the whole menu, sub-pages included.
        Assert.Single(rows, r => r.Node.IsSeparator);
        // A row whose handler no other row uses is keyed by that handler: menu_invoke finds it by its code alone.
        Assert.All(rows.GroupBy(r => r.Node.Handler).Where(g => g.Key.Length > 0 && g.Count() == 1), g => Assert.Equal(g.Key, g.Single().Node.Key));
    }

    [Fact]
    public void SettingWrittenWithSetValueReadsBack()
    {
        // Waits on the item store (spis_*).
        Assert.True(ScorpioPlayer2027TemplateSession.SetValue("menu.DisableSubtitleAutoSelectFeature", "True"));
        Assert.Equal("True", ScorpioPlayer2027TemplateSession.GetValue("menu.DisableSubtitleAutoSelectFeature", "False"));
        // A null value clears the setting, so GetValue falls back to the default it is given.
        Assert.True(ScorpioPlayer2027TemplateSession.SetValue("menu.DisableSubtitleAutoSelectFeature", null!));
        Assert.Equal("False", ScorpioPlayer2027TemplateSession.GetValue("menu.DisableSubtitleAutoSelectFeature", "False"));
    }

    [Fact]
    public void InvokeRunsTheRegisteredHandlerWithTheRowsItemAndParameter()
    {
        var seen = new List<string>();
        _first = (name, ctx) =>
        {
            seen.Add(Marshal.PtrToStringUTF8(name)!);
            // The row's parameter is seen both as an item field and as the input Parameter.
            seen.Add(ScorpioPlayer2027Interop.SpnhItemGet("Extension.UWP.NativeHandlerParameter"));
            seen.Add(ScorpioPlayer2027Interop.SpnhInGet("Parameter"));
            // Entries of the dictionary passed to Invoke read back as item fields next to the
            // row's own Key.
            seen.Add(ScorpioPlayer2027Interop.SpnhItemGet("Key") + "|" + ScorpioPlayer2027Interop.SpnhItemGet("volume"));
            // A handler may render a page before it answers (OpenSettingsCommand does).
            seen.Add(new ScorpioPlayer2027TemplateSession().Render("settings.json", "") + "");
            ScorpioPlayer2027Interop.spnh_result_set_ok(1);
            ScorpioPlayer2027Interop.spnh_result_set_message(null!, "loop Current");
            return 0;
        };
        Assert.Equal(0, ScorpioPlayer2027Interop.spnh_register("LoopCommand", Marshal.GetFunctionPointerForDelegate(_first), 0));
        var row = Render("playermenu.json", "loop").Nodes.Single(n => n.Key == "loop_current");
        var r = new ScorpioPlayer2027TemplateSession().Invoke(row, new Dictionary<string, string> { ["volume"] = "80" });
        // Five entries in order: the handler name, the item parameter, the input parameter,
        // Key|volume and the nested render's result.
        Assert.Equal(new[] { "LoopCommand", "Loop.Current", "Loop.Current", "loop_current|80", "True" }, seen);
        // Code is the handler's return value; Ok and Message come from what the handler set, and
        // there is no action.
        Assert.Equal((0, true, "loop Current", false), (r.Code, r.Ok, r.Message, r.HasAction));
        Assert.Contains("\"name\":\"LoopCommand\"", r.ResultJson);

        // Registering the name again replaces the handler; one that sets no result is ok by its rc.
        _second = (name, ctx) => -3;
        Assert.Equal(0, ScorpioPlayer2027Interop.spnh_register("LoopCommand", Marshal.GetFunctionPointerForDelegate(_second), 0));
        r = new ScorpioPlayer2027TemplateSession().Invoke(row);
        Assert.Equal((-3, false, ""), (r.Code, r.Ok, r.Message));
        // Still five entries, so the replaced handler is not called again.
        Assert.Equal(5, seen.Count);
    }

    [Fact]
    public void ASettingsPageToggleIsTheMenuSettingItsMenuRowFlips()
    {
        // The view model's constructor builds WinUI objects; the toggle handler needs only its instance.
        var vm = (ScorpioPlayer2027PageViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ScorpioPlayer2027PageViewModel));
        Assert.Equal(Catalogue.Length + 1, ScorpioPlayer2027ShellHandlers.Register(vm));
        var menu = Render("playermenu.json", "");
        foreach (var toggle in Render("settings.json", "").Nodes.Where(n => n.Type == "ToggleSwitch"))
        {
            // A settings key "menu.X" maps to menu setting X and to the menu row whose Parameter
            // is "Toggle.X".
            string name = toggle.Key.Substring("menu.".Length);
            Assert.True(ScorpioPlayer2027TemplateSession.SetValue(toggle.Key, "True"));
            Assert.True(vm.MenuSetting(name));
            var r = new ScorpioPlayer2027TemplateSession().Invoke(menu.Nodes.Single(n => n.Parameter == "Toggle." + name));
            Assert.True(r.Ok, r.Message);
            // Invoking the row flips the stored True to False.
            Assert.Equal("False", ScorpioPlayer2027TemplateSession.GetValue(toggle.Key, toggle.DefaultValue));
        }
        // What the menu flipped is in the files a fresh load (the next start) reads.
        Assert.Equal(0, ScorpioPlayer2027Interop.spis_load());
        // The default "unsaved" would show through if the flipped value had not reached the files.
        Assert.All(Render("settings.json", "").Nodes.Where(n => n.Type == "ToggleSwitch"),
            toggle => Assert.Equal("False", ScorpioPlayer2027TemplateSession.GetValue(toggle.Key, "unsaved")));
    }

    [Fact]
    public void InvokeWithoutAHandlerIsMinus5AndOfAnUnknownHandlerMinus1()
    {
        var toggle = Render("settings.json", "").Nodes.Single(n => n.Key == "menu.RememberLastPlaybackAudioTrack");
        // A settings toggle row has no handler, which Invoke reports as -5.
        Assert.Equal(-5, new ScorpioPlayer2027TemplateSession().Invoke(toggle).Code);
        // A generated page row (as RenderTemplateJsonAsync adds it) whose handler nobody registered.
        Assert.True(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json",
            "{\"Settings\":[{\"Key\":\"S\",\"Items\":[{\"Key\":\"x\",\"Type\":\"NativeHandlerAdvanceMenu\",\"DefaultValue\":\"NoSuchCommand\"}]}]}"));
        var row = Render("handlerpage.json", "").ItemsOfSection("S")[0];
        // For a NativeHandlerAdvanceMenu row the DefaultValue becomes the handler name; nothing is
        // registered under it, so Invoke gives -1.
        Assert.Equal("NoSuchCommand", row.Handler);
        Assert.Equal(-1, new ScorpioPlayer2027TemplateSession().Invoke(row).Code);
    }

    [Fact]
    public void UnknownTemplateOrPageFailsAndLeavesNoNodes()
    {
        var s = Render("settings.json", "");
        // A row key such as menu.RememberLastPlaybackAudioTrack is not a page, so rendering it
        // fails like the unknown names.
        foreach (var (template, page) in new[] { ("settings.json", "nosuch"), ("settings.json", "decoder/nosuch"), ("settings.json", "menu.RememberLastPlaybackAudioTrack"), ("nosuch.json", "") })
        {
            // Each failing render reuses the session from the successful one: its nodes are
            // cleared and only that render's single warning remains.
            Assert.False(s.Render(template, page));
            Assert.Empty(s.Nodes);
            Assert.Single(s.Warnings);
        }
        Assert.False(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", "not json"));
        // A '[' followed by a NUL byte cannot be parsed, so the count is not positive and error
        // says why.
        Assert.False(ScorpioPlayer2027Templates.LoadBundle(new byte[] { (byte)'[', 0 }, out _, out var error) > 0);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void AddedTemplateReplacesTheOldOneAndSurvivesABundleReload()
    {
        Assert.True(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", "{\"Settings\":[{\"Key\":\"A\",\"Items\":[{\"Key\":\"a\"}]}]}"));
        // The second add replaces the first, so only section B is rendered below.
        Assert.True(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", "{\"Settings\":[{\"Key\":\"B\",\"Items\":[{\"Key\":\"b\"},{\"Key\":\"b\"}]}]}"));
        // Reloading the bundle keeps the added template and the player menu.
        ScorpioPlayer2027Templates.LoadBundle(File.ReadAllBytes(Path.Combine(Dir, "runtimetemplatebundle.txt")), out _, out _);
        var s = Render("handlerpage.json", "");
        Assert.Equal(new[] { "B" }, s.Sections());
        Assert.Equal(new[] { "b", "b" }, s.ItemsOfSection("B").Select(n => n.Key));
        // Duplicate row keys are both rendered, with a warning naming the key.
        Assert.Contains(s.Warnings, w => w.Contains("b"));
        Assert.True(ScorpioPlayer2027Templates.Has("playermenu.json"));
    }

    [Fact]
    public void TranslateUsesTheCatalogueThenTheSectionTitleAndEchoesAMiss()
    {
        Assert.True(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", "{\"Settings\":[{\"Key\":\"B\",\"DisplayName\":\"Bee\",\"Items\":[]}]}"));
        // Rendered so that the section title Bee is known to Translate.
        Render("handlerpage.json", "");
        Assert.Equal("Bee", ScorpioPlayer2027Templates.Translate("B"));
        Assert.Equal("Playback", ScorpioPlayer2027Templates.Translate("Settings_Playback"));
        Assert.Equal("no.such.key", ScorpioPlayer2027Templates.Translate("no.such.key"));
        // Another language falls back to the bundle's default catalogue.
        ScorpioPlayer2027Templates.ConfigureContext("de-DE", Version);
        // The language is restored even if the assert fails, leaving the shared native context in
        // en-US.
        try { Assert.Equal("Subtitles", ScorpioPlayer2027Templates.Translate("Settings_Subtitles")); }
        finally { ScorpioPlayer2027Templates.ConfigureContext("en-US", Version); }
    }

    [Fact]
    public void ContextFiltersRowsAndValuesCarryTheirEnabledState()
    {
        Assert.True(ScorpioPlayer2027Templates.AddTemplate("handlerpage.json", "{\"Settings\":[{\"Key\":\"S\",\"Items\":[" +
            "{\"Key\":\"uwp\",\"Platforms\":[\"UWP\"],\"FormFactors\":[\"Desktop\"]},{\"Key\":\"xbox\",\"Devices\":[\"Xbox\"]}," +
            "{\"Key\":\"old\",\"MaxAppVersion\":\"2026.1\"},{\"Key\":\"future\",\"MinAppVersion\":\"2027\"},{\"Key\":\"now\",\"MinAppVersion\":\"2026.1015\"},{\"Key\":\"flagged\",\"FeatureFlag\":\"Nope\"}," +
            "{\"Key\":\"mode\",\"Type\":\"MultiValue\",\"DefaultValue\":\"b\",\"Values\":[{\"Key\":\"a\",\"DisplayName\":\"A\"},{\"Key\":\"b\",\"Enabled\":false},\"c\"]}]}," +
            "{\"Key\":\"T\",\"Platforms\":[\"Android\"],\"Items\":[{\"Key\":\"t\"}]}]}"));
        var s = Render("handlerpage.json", "");
        Assert.Equal(new[] { "S" }, s.Sections());
        // The context is UWP on Desktop, not Xbox, at the version in Version, with flag Nope
        // unset. So uwp, now and mode survive, and section T, which is for Android only, is
        // dropped.
        Assert.Equal(new[] { "uwp", "now", "mode" }, s.ItemsOfSection("S").Select(n => n.Key));
        var mode = s.ItemsOfSection("S")[2];
        // A value's Text is its DisplayName or else its key, a bare string becomes a value with
        // that key, and Enabled false is carried through.
        Assert.Equal(new[] { ("a", "A", true), ("b", "b", false), ("c", "c", true) }, mode.Values.Select(v => (v.Key, v.Text, v.Enabled)));
    }
}
