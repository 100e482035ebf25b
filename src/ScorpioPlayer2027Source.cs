using System.Collections.Generic;
using Microsoft.UI.Xaml.Media.Imaging;

namespace WelnoVik;

/// <summary>
/// A browsable media source provided by a plugin.
/// </summary>
public sealed class ScorpioPlayer2027Source
{
    public bool LastUsed { get; set; }

    public string Name { get; set; } = "";
    public string RuntimeType { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public string Folder { get; set; } = "";
    public string SettingsJson { get; set; } = "";
    public string UserName { get; set; } = "";
    /// <summary>
    /// Held as plain text in memory alongside the other settings.
    /// </summary>
    public string Password { get; set; } = "";

    private string? _operationName;
    /// <summary>
    /// Unless set, the engine route Validate and Browse take for this source's runtime type.
    /// </summary>
    public string OperationName
    {
        get => _operationName ?? RuntimeType switch { "SPFS" => "spfsc", "SMB2" or "SMB3" or "SFTP" or "NFS" => "spffa", _ => "sprch" };
        set => _operationName = value;
    }

    /// <summary>
    /// Leaves out credentials so the text can be shown or logged.
    /// </summary>
    public override string ToString() => $"{Name} ({RuntimeType}) {ServerUrl}";
}

/// <summary>One entry in a source page.</summary>
public sealed class ScorpioPlayer2027SourceItem
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsFolder { get; set; }
    /// <summary>
    /// -1 means the size is unknown.
    /// </summary>
    public long Size { get; set; } = -1;
    public string Url { get; set; } = "";
    public string Id { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string SourceName { get; set; } = "";
    /// <summary>The runtime type of the source the item came from.</summary>
    public string RuntimeType { get; set; } = "";
    public string RawJson { get; set; } = "";

    /// <summary>
    /// Its values are not defined by this class.
    /// </summary>
    public int Kind { get; set; }

    /// <summary>Request headers needed to fetch <see cref="Url"/>, if any.</summary>
    public Dictionary<string, string>? Headers { get; set; }

    public override string ToString() => Name;
}
