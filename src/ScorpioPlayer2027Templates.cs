using Newtonsoft.Json.Linq;

namespace WelnoVik;

/// <summary>
/// App-facing template layer built on the playback-lib template engine.
/// </summary>
public static class ScorpioPlayer2027Templates
{
    /// <summary>Load a template bundle from bytes before the first render. Returns the entry count.</summary>
    public static int LoadBundle(byte[] bytes, out int templates, out string error)
    {
        templates = 0;
        error = "";
        // An empty or null bundle is rejected before the native loader is called. On any failure
        // both counts stay 0.
        if (bytes == null || bytes.Length == 0) { error = "empty bundle"; return 0; }
        int rc = ScorpioPlayer2027Interop.SptplLoadBytes(bytes);
        if (rc != 0) { error = ScorpioPlayer2027Interop.SptplLastError(); return 0; }
        // The template count and the entry count are separate. The return value is the entry
        // count, and the template count is returned through the out parameter.
        templates = ScorpioPlayer2027Interop.sptpl_template_count();
        return ScorpioPlayer2027Interop.sptpl_entry_count();
    }

    /// <summary>Caller-owned content goes in as plain JSON under a name.</summary>
    public static bool AddTemplate(string name, string json)
        => ScorpioPlayer2027Interop.sptpl_add_template(name, json) == 0;

    /// <summary>Runtime context: platform UWP, device Desktop / Xbox, optional app version and language,
    /// form factor desktop / tv.</summary>
    public static void ConfigureContext(string language, string appVersion, bool tv = false)
    {
        // The platform is always UWP. Only the device and form factor follow the tv flag.
        ScorpioPlayer2027Interop.sptpl_set_platform("UWP");
        ScorpioPlayer2027Interop.sptpl_set_device(tv ? "Xbox" : "Desktop");
        // Empty version and language values are skipped, so those stay at their earlier native
        // values instead of being cleared.
        if (!string.IsNullOrEmpty(appVersion)) ScorpioPlayer2027Interop.sptpl_set_app_version(appVersion);
        if (!string.IsNullOrEmpty(language)) ScorpioPlayer2027Interop.sptpl_set_language(language);
        ScorpioPlayer2027Interop.sptpl_set_form_factor(tv ? "tv" : "desktop");
        // Feature flags are applied last, after every other context value has been set.
        ScorpioPlayer2027Interop.sptpl_use_bundle_feature_flags();
    }

    public static string Version => ScorpioPlayer2027Interop.SptplVersion();
    public static string Language => ScorpioPlayer2027Interop.SptplLanguage();
    public static int Languages => ScorpioPlayer2027Interop.sptpl_language_count();
    public static string TemplateName(int i) => ScorpioPlayer2027Interop.SptplTemplateName(i);
    public static bool Has(string name) => ScorpioPlayer2027Interop.sptpl_has_template(name) != 0;

    /// <summary>Catalog translation of a key.</summary>
    public static string Translate(string key) => ScorpioPlayer2027Interop.SptplTranslate(key);

    /// <summary>Adds playermenu.json; false when the JSON is missing or not accepted.</summary>
    public static bool EnsurePlayerMenu(string json)
        => !string.IsNullOrEmpty(json) && AddTemplate("playermenu.json", json);
}

/// <summary>Reduces a node to a navigate / invoke / setting / open-url action.</summary>
public sealed class ScorpioPlayer2027TemplateAction
{
    public TemplateActionKind Kind { get; set; }
    public ScorpioPlayer2027Node Node { get; set; } = null!;
    /// <summary>
    /// What Value holds depends on Kind: Navigate stores the path, Invoke the handler code,
    /// SetValue the supplied value, and OpenUrl the URL.
    /// </summary>
    public string Value { get; set; } = "";   // path / handler code / value

    public static ScorpioPlayer2027TemplateAction Navigate(ScorpioPlayer2027Node n) => new() { Kind = TemplateActionKind.Navigate, Node = n, Value = n.Path };
    public static ScorpioPlayer2027TemplateAction Invoke(ScorpioPlayer2027Node n) => new() { Kind = TemplateActionKind.Invoke, Node = n, Value = n.Handler };
    public static ScorpioPlayer2027TemplateAction Setting(ScorpioPlayer2027Node n, string v) => new() { Kind = TemplateActionKind.SetValue, Node = n, Value = v };
    public static ScorpioPlayer2027TemplateAction OpenUrl(ScorpioPlayer2027Node n) => new() { Kind = TemplateActionKind.OpenUrl, Node = n, Value = n.Url };
}
