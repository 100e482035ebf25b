/*
 * Builds the main window. It sets the translated title, uses the app's own title bar, sizes the
 * window for the monitor's DPI, and then loads the player page into the Root frame. Sizing and
 * icon failures are swallowed so the window still opens.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace WelnoVik
{
    public sealed partial class MainWindow : Window
    {
        // Hardware-reported DPI for the monitor hosting the window.
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint GetDpiForWindow(nint hwnd);

        public MainWindow()
        {
            InitializeComponent();

            var name = LocalizationUI.ScorpioPlayer2027_AppName.Translate();
            Title = name;
            TitleText.Text = name;
            ExtendsContentIntoTitleBar = true;
            // AppTitleBar becomes the drag region once content extends into the title bar.
            SetTitleBar(AppTitleBar);

            // Size + title bar.
            try
            {
                var aw = AppWindow;
                double scale = 1.0;
                // If the DPI can't be read, the window is sized at a scale of 1.0.
                try { scale = GetScale(); } catch { }

                // Default window size, scaled by the user's DPI.
                var defW = (int)(1280 * scale);
                // At 144 DPI the scale is 1.5, which gives 1920 by 1290 pixels.
                var defH = (int)(860 * scale);
                aw.Resize(new Windows.Graphics.SizeInt32(defW, defH));
                if (aw.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
                {
                    // The minimum size of 1000 by 640 is scaled the same way, for example 1500 by
                    // 960 at a scale of 1.5.
                    op.PreferredMinimumWidth = (int)(1000 * scale);
                    op.PreferredMinimumHeight = (int)(640 * scale);
                }
                try { aw.SetIcon(Path.Combine(AppPaths.InstalledLocation, "Assets", "AppLogo.ico")); } catch { }
                // Transparent caption buttons let the custom title bar's background show behind
                // them.
                aw.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                aw.TitleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            }
            catch { }

            // The suppressed transition shows the first page without an animation.
            Root.Navigate(typeof(ScorpioPlayer2027Page), null, new SuppressNavigationTransitionInfo());
        }

        private double GetScale()
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(hwnd);
            // 96 DPI is the 100% baseline; a zero result falls back to 1.0.
            return dpi > 0 ? dpi / 96.0 : 1.0;
        }
    }
}
