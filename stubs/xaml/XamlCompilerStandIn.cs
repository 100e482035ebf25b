// Stand-in for what the WinUI XAML compiler generates from MainWindow.xaml and
// ScorpioPlayer2027Page.xaml: InitializeComponent and the named elements the code uses. That
// compiler needs Windows; there it generates the real code (with the x:Bind bindings and event
// hookups) and this file is not built. Here it only has to let the program compile.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelnoVik
{
    public sealed partial class MainWindow
    {
        internal Grid AppTitleBar;
        internal Frame Root;
        internal TextBlock TitleText;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new System.Uri("ms-appx:///MainWindow.xaml"));
            var root = (FrameworkElement)Content;
            AppTitleBar = (Grid)root.FindName(nameof(AppTitleBar));
            Root = (Frame)root.FindName(nameof(Root));
            TitleText = (TextBlock)root.FindName(nameof(TitleText));
        }
    }

    public sealed partial class ScorpioPlayer2027Page
    {
        internal MediaPlayerElement Player;
        internal ListView FilesList;
        internal ComboBox AudioCombo, SubtitleCombo, ChapterCombo;
        internal ToggleSwitch AgentRestToggle, AgentMcpToggle, AgentReadOnlyToggle, AgentLanToggle;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new System.Uri("ms-appx:///ScorpioPlayer2027Page.xaml"));
            T Find<T>(string name) where T : class => (T)FindName(name);
            Player = Find<MediaPlayerElement>(nameof(Player));
            FilesList = Find<ListView>(nameof(FilesList));
            AudioCombo = Find<ComboBox>(nameof(AudioCombo));
            SubtitleCombo = Find<ComboBox>(nameof(SubtitleCombo));
            ChapterCombo = Find<ComboBox>(nameof(ChapterCombo));
            AgentRestToggle = Find<ToggleSwitch>(nameof(AgentRestToggle));
            AgentMcpToggle = Find<ToggleSwitch>(nameof(AgentMcpToggle));
            AgentReadOnlyToggle = Find<ToggleSwitch>(nameof(AgentReadOnlyToggle));
            AgentLanToggle = Find<ToggleSwitch>(nameof(AgentLanToggle));
        }
    }
}
