/*
 * Carries what a native handler call reported (code, success, navigation flags, message and JSON
 * payloads) as copied field by field by the template session's Invoke.
 */
namespace WelnoVik;

/// <summary>The outcome of invoking a node's native handler.</summary>
public sealed class ScorpioPlayer2027HandlerResult
{
    public int Code { get; set; }
    public bool Ok { get; set; }
    public bool Dismiss { get; set; }
    public bool GoBack { get; set; }
    public bool Reload { get; set; }
    public string Message { get; set; } = "";
    public string MessageKey { get; set; } = "";
    public string NewPageJson { get; set; } = "";
    public string ItemJson { get; set; } = "";
    public string ResultJson { get; set; } = "";

    /// <summary>
    /// Ok, Message and ResultJson do not count here; only a navigation flag or a non-empty page or
    /// item payload makes this true.
    /// </summary>
    public bool HasAction => Dismiss || GoBack || Reload || NewPageJson.Length > 0 || ItemJson.Length > 0;

    public override string ToString()
        => $"rc={Code} ok={Ok} dismiss={Dismiss} back={GoBack} reload={Reload} page={NewPageJson.Length} item={ItemJson.Length} {Message}";
}
