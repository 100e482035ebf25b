/*
 * A plain data record for one cell on the home screen: its identifiers, row and cell position,
 * resume point, source location and the command that plays it. None of its properties raise change
 * notifications.
 */
namespace WelnoVik;

public sealed class ScorpioPlayer2027HomeItem {
    public string ItemId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string RowKey { get; set; } = "";
    public string RowTitle { get; set; } = "";
    public double ResumeSeconds { get; set; }
    public bool Playable { get; set; }
    public int RowIndex { get; set; }
    public int CellIndex { get; set; }
    public string SourceName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public XamlCommand<ScorpioPlayer2027HomeItem> PlayCommand { get; set; }
}
