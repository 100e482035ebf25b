using Microsoft.UI.Xaml.Media;

namespace WelnoVik;

/// <summary>
/// One embedded audio/subtitle/video stream.
/// </summary>
public sealed class ScorpioPlayer2027Track {
    public string Label { get; set; } = "";
    /// <summary>
    /// The engine's stream index. Selection is matched on this, not on list position.
    /// </summary>
    public int StreamIndex { get; set; }
    public string Language { get; set; } = "";
    public string Codec { get; set; } = "";
    public bool IsImage { get; set; }
    public int Ordinal { get; set; }
    /// <summary>
    /// Lists bound directly to tracks display the Label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// A timed subtitle entry carrying either <see cref="Text"/> or an
/// <see cref="Image"/>.
/// </summary>
public sealed class ScorpioPlayer2027Cue {
    /// <summary>
    /// Defaults to empty so text cues need no null check.
    /// </summary>
    public string Text { get; set; } = "";
    public ImageSource Image { get; set; }
    /// <summary>
    /// Start and Duration give the cue's timing.
    /// </summary>
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
    public int StreamIndex { get; set; }
}
