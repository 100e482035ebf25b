namespace WelnoVik
{
    public sealed partial class ScorpioPlayer2027Page : global::Microsoft.UI.Xaml.Controls.Page
    {
        private bool _syncingAgent;

        public ScorpioPlayer2027PageViewModel VM = IOC.Container.GetInstance<ScorpioPlayer2027PageViewModel>();
        public ScorpioPlayer2027Page()
        {
            InitializeComponent();
            DataContext = VM;
            VM.SetMediaPlayerCallback = mp => Player.SetMediaPlayer(mp);
            VM.PageRoot = this;
            VM.SetStretchCallback = mode => Player.Stretch = mode switch
            {
                "None" => Microsoft.UI.Xaml.Media.Stretch.None,
                "Fill" => Microsoft.UI.Xaml.Media.Stretch.Fill,
                "UniformToFill" => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                _ => Microsoft.UI.Xaml.Media.Stretch.Uniform
            };
            VM.SetTransformCallback = ApplyTransform;
            VM.SetWindowModeCallback = ApplyWindowMode;
            VM.SubtitlePickerCallback = () => _ = PickAndLoadSubtitleAsync();
            // 把视频矩形换算到窗口坐标（乘以缩放比例）。取不到返回空矩形。
            VM.VideoRectInWindowCallback = () =>
            {
                try
                {
                    var root = App.MainWindow?.Content;
                    if (root == null || Player.ActualWidth <= 0) return default;
                    var p = Player.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
                    var scale = XamlRoot?.RasterizationScale ?? 1.0;
                    return new Windows.Foundation.Rect(p.X * scale, p.Y * scale, Player.ActualWidth * scale, Player.ActualHeight * scale);
                }
                catch { return default; }
            };
            VM.AgentStatusChanged += () => UiDispatch.RunAtUI(SyncAgentToggles);
            Loaded += ScorpioPlayer2027Page_Loaded;
        }

        private void ScorpioPlayer2027Page_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var file = App.TakeInitialOpenPath();
            if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
            {
                _ = VM.PlayPathAsync(file, System.IO.Path.GetFileName(file));
            }
        }

        private void SyncAgentToggles()
        {
            _syncingAgent = true;
            try
            {
                var s = VM.AgentSettings;
                AgentRestToggle.IsOn = s.Enabled;
                AgentMcpToggle.IsOn = s.EnableMcp;
                AgentReadOnlyToggle.IsOn = s.ReadOnly;
                AgentLanToggle.IsOn = s.IsLan;
            }
            finally { _syncingAgent = false; }
        }

        private void Agent_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SyncAgentToggles();
            VM.ShowAgentPanel();
        }

        private void AgentClose_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            VM.AgentVisible = false;
        }

        private void AgentToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_syncingAgent) return;
            var s = VM.AgentSettings;
            s.Enabled = AgentRestToggle.IsOn;
            s.EnableMcp = AgentMcpToggle.IsOn;
            s.ReadOnly = AgentReadOnlyToggle.IsOn;
            s.BindHost = AgentLanToggle.IsOn ? "0.0.0.0" : "127.0.0.1";
            s.RequireAuth = AgentLanToggle.IsOn ? 1 : -1;
            _ = VM.ApplyAgentSettingsAsync(s);
        }

        private async void AgentPair_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (!VM.Agent.IsRunning)
            {
                var s = VM.AgentSettings;
                s.Enabled = true;
                await VM.ApplyAgentSettingsAsync(s);
            }
            await VM.GenerateAgentPairingCodeAsync();
        }
        private void ApplyTransform(string transform)
        {
            var rotate = new Microsoft.UI.Xaml.Media.RotateTransform();
            bool flipX = false, flipY = false;
            switch (transform)
            {
                case "left90": rotate.Angle = -90; break;
                case "right90": rotate.Angle = 90; break;
                case "rot180": rotate.Angle = 180; break;
                case "flipX": flipX = true; break;
                case "flipY": flipY = true; break;
                default: rotate.Angle = 0; break;
            }

            var group = new Microsoft.UI.Xaml.Media.TransformGroup();
            group.Children.Add(new Microsoft.UI.Xaml.Media.ScaleTransform
            {
                ScaleX = flipX ? -1 : 1,
                ScaleY = flipY ? -1 : 1,
                CenterX = Player.ActualWidth / 2,
                CenterY = Player.ActualHeight / 2
            });
            group.Children.Add(new Microsoft.UI.Xaml.Media.RotateTransform
            {
                Angle = rotate.Angle,
                CenterX = Player.ActualWidth / 2,
                CenterY = Player.ActualHeight / 2
            });
            Player.RenderTransform = group;
        }
        private void ApplyWindowMode(string mode)
        {
            try
            {
                var aw = App.MainWindow?.AppWindow;
                if (aw == null) return;
                switch (mode)
                {
                    case "fullscreen":
                        aw.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
                        break;
                    case "pip":
                        aw.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.CompactOverlay);
                        break;
                    default:
                        aw.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                        break;
                }
            }
            catch (System.Exception ex) { VM.NoteMenuFailure("window mode " + mode + ": " + ex.Message); }
        }

        private async System.Threading.Tasks.Task PickAndLoadSubtitleAsync()
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                picker.FileTypeFilter.Add(".srt"); picker.FileTypeFilter.Add(".ass");
                picker.FileTypeFilter.Add(".ssa"); picker.FileTypeFilter.Add(".vtt"); picker.FileTypeFilter.Add(".sub");
                PickerExtensions.Initialize(picker);
                var f = await picker.PickSingleFileAsync();
                if (f != null) await VM.LoadSubtitleFileAsync(f.Path);
            }
            catch (System.Exception ex) { VM.NoteMenuFailure("subtitle picker: " + ex.Message); }
        }

        private void FilesList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (FilesList.SelectedItem is ScorpioPlayer2027FileItem f) _ = VM.PlayPathAsync(f.Path, f.Name);
        }

        private void AudioCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // 仅当下拉所选与当前音轨不同时才驱动切换（防循环）。
            if (AudioCombo.SelectedIndex == VM.AudioTrackIndex) return;
            _ = VM.SelectAudioAsync(AudioCombo.SelectedIndex);
        }

        private void SubtitleCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            VM.SelectSubtitleByComboIndex(SubtitleCombo.SelectedIndex);
        }

        private void ChapterCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            VM.SeekToChapter(ChapterCombo.SelectedIndex);
        }

        // ── Menu 按钮：弹出播放器菜单 ──
        private void Menu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.FrameworkElement fe) VM.ShowPlayerMenu(fe, null);
        }

        // ── 画面区右键：菜单出现在鼠标位置 ──
        private void Player_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.FrameworkElement fe) VM.ShowPlayerMenu(fe, e.GetPosition(fe));
        }

        // ── 右键菜单打开在鼠标位置 ──
        private void Player_ContextRequested(Microsoft.UI.Xaml.UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs e)
        {
            if (e.TryGetPosition(sender, out var p) && sender is Microsoft.UI.Xaml.FrameworkElement fe) { VM.ShowPlayerMenu(fe, p); e.Handled = true; }
        }

        private void Settings_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
            => VM.RenderTemplateAsync("settings.json", "", true);

        private void TemplateBack_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => VM.TemplateBackAsync();
        private void TemplateClose_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => VM.TemplateVisible = false;
    }
}
