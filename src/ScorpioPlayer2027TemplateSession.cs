/*
 * Renders a named template through the native engine into a flat node list, then lets callers
 * group those nodes by section and run a node's native handler. Render resets and refills Nodes
 * and Warnings from per-index native field reads, and ItemsOfSection and Sections only read that
 * list. Invoke begins a handler call, passes the node's item JSON plus Key and Parameter
 * arguments, runs it, then reads every result field back. The static SetValue and GetValue use the
 * native store's settings container directly.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelnoVik;

/// <summary>
/// One live template session. Wraps the native sptpl_* calls and the native-handler registry (spnh_*):
/// render -> nodes grouped by section -> Invoke(node) through the handler registry.
/// </summary>
public sealed class ScorpioPlayer2027TemplateSession
{
    public string TemplateName { get; private set; } = "";
    public string PageKey { get; private set; } = "";
    public List<ScorpioPlayer2027Node> Nodes { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>Render a template into this session's node list.</summary>
    public bool Render(string templateName, string pageKey, int maxDepth = 0)
    {
        // Clearing first means a failed render leaves no nodes and only the render error in
        // Warnings.
        Nodes.Clear();
        Warnings.Clear();
        TemplateName = templateName ?? "";
        PageKey = pageKey ?? "";
        // The depth limit is pushed before every render, so the default 0 is sent even after an
        // earlier render used another value.
        ScorpioPlayer2027Interop.sptpl_set_max_depth(maxDepth);
        int rc = ScorpioPlayer2027Interop.sptpl_render(TemplateName, PageKey);
        if (rc != 0)
        {
            Warnings.Add($"render rc={rc} {ScorpioPlayer2027Interop.SptplLastError()}");
            return false;
        }
        // Nodes are read by index from 0 to count-1, and each node keeps that index as its Index.
        int n = ScorpioPlayer2027Interop.sptpl_node_count();
        for (int i = 0; i < n; i++)
        {
            var node = new ScorpioPlayer2027Node
            {
                Index = i,
                Kind = F(i, "kind"),
                Key = F(i, "key"),
                Type = F(i, "type"),
                Text = F(i, "text"),
                Subtitle = F(i, "subtitle"),
                Placeholder = F(i, "placeholder"),
                DefaultValue = F(i, "default"),
                Section = F(i, "section"),
                Path = F(i, "path"),
                Url = F(i, "url"),
                Icon = F(i, "icon")
            };
            node.IsSection = node.Kind == "section";
            // Whitespace-only section names collapse to empty, so they match the implicit
            // headerless section that Sections reports.
            if (string.IsNullOrWhiteSpace(node.Section)) node.Section = "";
            // Items without text show their key instead.
            if (node.Text.Length == 0) node.Text = node.Key;
            // a section is a pure grouping header (no action); an item carries a handler — `handler`
            // or the am.* value
            string handler = F(i, "handler");
            // Sections never fall back to the am.* handler code, but an explicit handler field is
            // still kept on a section.
            if (handler.Length == 0 && !node.IsSection) handler = F(i, "am.NativeHandlerCode");
            node.Handler = handler;
            // The ext.UWP field wins, and the am.* field is used only when it is empty; ItemJson
            // sends the parameter back under Extension.UWP.
            node.Parameter = F(i, "ext.UWP.NativeHandlerParameter");
            if (node.Parameter.Length == 0) node.Parameter = F(i, "am.NativeHandlerParameter");
            // A null depth and an unparsable one both give 0, e.g. "2" gives 2 and "x" gives 0.
            node.Depth = ScorpioPlayer2027Interop.sptpl_node_field_is_null(i, "depth") == 1 ? 0 : (int.TryParse(F(i, "depth"), out var d) ? d : 0);
            // A missing or non-numeric parent gives -1.
            if (int.TryParse(F(i, "parent"), out var p)) node.Parent = p; else node.Parent = -1;
            int vc = ScorpioPlayer2027Interop.sptpl_node_value_count(i);
            // A negative value count is treated as none, so the value loop is skipped.
            node.ValueCount = vc < 0 ? 0 : vc;
            for (int v = 0; v < node.ValueCount; v++)
            {
                var val = new ScorpioPlayer2027NodeValue
                {
                    Key = NV(i, v, "key"),
                    Text = NV(i, v, "text"),
                    Type = NV(i, v, "type"),
                    DefaultValue = NV(i, v, "default")
                };
                string en = NV(i, v, "enabled");
                // Only the exact strings False and false disable a value; empty or any other text
                // leaves it enabled.
                val.Enabled = !(en == "False" || en == "false");
                if (val.Text.Length == 0) val.Text = val.Key;
                node.Values.Add(val);
            }
            Nodes.Add(node);
        }
        int w = ScorpioPlayer2027Interop.sptpl_warning_count();
        // Native warnings are appended only after a successful render.
        for (int i = 0; i < w; i++) Warnings.Add(ScorpioPlayer2027Interop.SptplWarning(i));
        return true;
    }

    /// <summary>Nodes grouped under a section header.</summary>
    public List<ScorpioPlayer2027Node> ItemsOfSection(string section)
    {
        var list = new List<ScorpioPlayer2027Node>();
        foreach (var n in Nodes)
            if (!n.IsSection && string.Equals(n.Section, section, StringComparison.Ordinal)) list.Add(n);
        return list;
    }

    public List<string> Sections()
    {
        var list = new List<string>();
        foreach (var n in Nodes)
            if (n.IsSection && !list.Contains(n.Section)) list.Add(n.Section);
        // Duplicates are dropped in first-seen order; with no headers but some nodes, one empty
        // name stands for all of them.
        if (list.Count == 0 && Nodes.Count > 0) list.Add("");   // flat template: implicit headerless section
        return list;
    }

    /// <summary>Run a node's native handler and collect its result (message, dismiss, go back,
    /// reload, new page, item, result JSON).</summary>
    public ScorpioPlayer2027HandlerResult Invoke(ScorpioPlayer2027Node node, IDictionary<string, string>? settings = null)
    {
        var r = new ScorpioPlayer2027HandlerResult();
        // -5 marks the local no-handler case, and no native call is made.
        if (node == null || string.IsNullOrEmpty(node.Handler))
        {
            r.Code = -5;
            r.Message = "node has no handler";
            return r;
        }
        // A failed begin passes its return code through and sets no arguments.
        int rc = ScorpioPlayer2027Interop.spnh_invoke_begin(node.Handler);
        if (rc != 0)
        {
            r.Code = rc;
            r.Message = "invoke_begin " + node.Handler + " -> " + rc;
            return r;
        }
        // The item JSON goes in first; Key and Parameter are sent only when non-empty.
        ScorpioPlayer2027Interop.spnh_arg_set_item(ItemJson(node, settings));
        if (!string.IsNullOrEmpty(node.Key))       ScorpioPlayer2027Interop.spnh_arg_set("Key", node.Key);
        if (!string.IsNullOrEmpty(node.Parameter)) ScorpioPlayer2027Interop.spnh_arg_set("Parameter", node.Parameter);
        // Every result field is read after the invoke whatever its return code, so Code and Ok are
        // reported separately.
        r.Code = ScorpioPlayer2027Interop.spnh_invoke();
        r.Ok = ScorpioPlayer2027Interop.spnh_result_ok() != 0;
        r.Message = ScorpioPlayer2027Interop.SpnhResultMessage();
        r.MessageKey = ScorpioPlayer2027Interop.SpnhResultMessageKey();
        r.Dismiss = ScorpioPlayer2027Interop.spnh_result_dismiss() != 0;
        r.GoBack = ScorpioPlayer2027Interop.spnh_result_go_back() != 0;
        r.Reload = ScorpioPlayer2027Interop.spnh_result_reload() != 0;
        r.NewPageJson = ScorpioPlayer2027Interop.SpnhResultNewPage();
        r.ItemJson = ScorpioPlayer2027Interop.SpnhResultItem();
        r.ResultJson = ScorpioPlayer2027Interop.SpnhResultJson();
        return r;
    }

    /// <summary>The invoked item's JSON — carrying its Extension/UWP channel (Parameter) when set,
    /// its Path, and any extra settings.</summary>
    public static string ItemJson(ScorpioPlayer2027Node node, IDictionary<string, string>? settings = null)
    {
        // A null node yields an empty JSON object.
        if (node == null) return "{}";
        var item = new JObject
        {
            ["Key"] = node.Key,
            ["DisplayName"] = node.Text,
            ["Type"] = node.Type,
            ["DefaultValue"] = node.DefaultValue,
            ["Path"] = node.Path,
            ["Section"] = node.Section
        };
        if (!string.IsNullOrEmpty(node.Parameter))
            item["Extension"] = new JObject { ["UWP"] = new JObject { ["NativeHandlerParameter"] = node.Parameter } };
        // Settings are written after the fixed fields, so a setting named Key or Path replaces
        // that field.
        if (settings != null) foreach (var kv in settings) item[kv.Key] = kv.Value;
        return item.ToString(Formatting.None);
    }

    /// <summary>Write a setting value into the "settings" container of the given scope, without
    /// invoking a handler. One value per call.</summary>
    public static bool SetValue(string key, string value, ItemStoreScope scope = ItemStoreScope.Local)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // A null value is stored as empty text, and success means a zero return.
        return ScorpioPlayer2027Interop.spis_set_str((int)scope, "settings", key, value ?? "") == 0;
    }

    public static string GetValue(string key, string fallback = "", ItemStoreScope scope = ItemStoreScope.Local)
    {
        if (string.IsNullOrEmpty(key)) return fallback;
        // A failed read, a null pointer and an empty string all return the fallback, so a stored
        // empty value looks the same as a missing one.
        if (ScorpioPlayer2027Interop.spis_get_str((int)scope, "settings", key, out nint p) != 0) return fallback;
        string s = p != IntPtr.Zero ? (Marshal.PtrToStringUTF8(p) ?? "") : "";
        return s.Length > 0 ? s : fallback;
    }

    /// <summary>
    /// A negative index gives empty text without a native call; NV has no such guard.
    /// </summary>
    private static string F(int i, string f) => i < 0 ? "" : ScorpioPlayer2027Interop.SptplNodeField(i, f);
    private static string NV(int i, int v, string f) => ScorpioPlayer2027Interop.SptplNodeValueField(i, v, f);
}
