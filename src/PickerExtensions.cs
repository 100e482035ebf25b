/*
 * Binds file open, file save and folder pickers to the main window's handle before they are shown.
 * Each overload passes its picker to one shared helper.
 */
using Windows.Storage.Pickers;

namespace WelnoVik
{
    /// <summary>把文件/文件夹选择器关联到主窗口句柄（桌面应用必需）。</summary>
    public static class PickerExtensions
    {
        private static void InitializeCore(object picker)
        {
            // App.MainWindow is assigned in OnLaunched, so these calls must come after launch.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        }

        public static void Initialize(this FileOpenPicker picker)
        {
            InitializeCore(picker);
        }

        public static void Initialize(this FileSavePicker picker)
        {
            InitializeCore(picker);
        }

        public static void Initialize(this FolderPicker picker)
        {
            InitializeCore(picker);
        }
    }
}
