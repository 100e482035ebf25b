/*
 * Holds the display name, size text and path of one listed file, raising a change notification
 * through Set whenever any of those three properties is assigned.
 */
namespace WelnoVik;

public class ScorpioPlayer2027FileItem : ViewModelBase {
    private string _name = "";
    public string Name
    {
        get => _name; 
        set => Set("Name", ref _name, value);
    }
    private string _sizeText = "";
    public string SizeText
    {
        get => _sizeText;
        set => Set("SizeText", ref _sizeText, value);
    }
    private string _path = "";
    public string Path
    {
        get => _path;
        set => Set("Path", ref _path, value);
    }
    /// <summary>
    /// Unlike the three properties above, SizeBytes raises no change notification.
    /// </summary>
    public long SizeBytes { get; set; }
}
