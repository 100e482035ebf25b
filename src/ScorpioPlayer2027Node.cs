using System.Collections.Generic;

namespace WelnoVik;

/// <summary>
/// One row of a rendered template page: a section header or an item.
/// </summary>
public sealed class ScorpioPlayer2027Node
{
    public int Index { get; set; }

    public string Kind { get; set; } = "";
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    /// <summary>
    /// The owning section's id, the same string on the section header and its items.
    /// </summary>
    public string Section { get; set; } = "";
    /// <summary>
    /// Relative to the page the node was rendered on.
    /// </summary>
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Handler { get; set; } = "";
    public string Parameter { get; set; } = "";
    public int Depth { get; set; }
    /// <summary>
    /// -1 means the node has no parent.
    /// </summary>
    public int Parent { get; set; } = -1;
    public int ValueCount { get; set; }
    public bool IsSection { get; set; }

    /// <summary>
    /// Read from Kind, as IsSection is.
    /// </summary>
    public bool IsSeparator => Kind == "separator";

    public List<ScorpioPlayer2027NodeValue> Values { get; } = new();
}

/// <summary>One choice of a MultiValue or RadioButton node.</summary>
public sealed class ScorpioPlayer2027NodeValue
{
    public string Key { get; set; } = "";
    public string Text { get; set; } = "";
    public string Type { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
