using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using WelnoVik.ScorpioPlayer2027_XamlTypeInfo;
using WinRT;
using WinRT.ScorpioPlayer2027VtableClasses;
using static IOC.Container;

namespace WelnoVik
{
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.ScorpioPlayer2027VtableClasses.WelnoVik_AppWinRTTypeDetails))]
    public partial class App : Application, IXamlMetadataProvider
    {
        /// <summary>
        /// 启动指定文件（打开方式关联）时暂存的路径，MainWindow 建立后一次性读取。
        /// </summary>
        private static string _initialOpenPath;
        /// <summary>The file taken from the command line; reading it does not clear it.</summary>
        public static string LastOpenedFilePath { get; private set; }
        public static string TakeInitialOpenPath()
        {
            string p = _initialOpenPath;
            _initialOpenPath = null;
            return p;
        }

        public App()
        {
            // 日志：把未处理异常追加写入调试日志
            void log(string s)
            {
                try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "scorpioplayer2027-debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {s}\n"); } catch { }
            }
            this.UnhandledException += (s, e) => log($"UNHANDLED: {e.Message}\n{e.Exception}");
            InitializeComponent();
            Register<IUnkownFunctions>(new UnknownFunctions());
        }

        public static Window MainWindow { get; private set; }
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            UiDispatch.Queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            try
            {
                var argv = Environment.GetCommandLineArgs();
                for (int i = 1; i < argv.Length; i++)
                {
                    string tok = argv[i]?.Trim().Trim('"');
                    if (string.IsNullOrEmpty(tok) || tok.StartsWith("-") || tok.StartsWith("/")) continue;
                    if (File.Exists(tok)) { _initialOpenPath = LastOpenedFilePath = Path.GetFullPath(tok); break; }
                }
            }
            catch { }
            var w = new MainWindow();
            MainWindow = w;
            w.Activate();
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }


        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        [DebuggerNonUserCode]
        private WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if(__appProvider == null)
                {
                    __appProvider = new WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        [DebuggerNonUserCode]
        public IXamlType GetXamlType(Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        [DebuggerNonUserCode]
        public IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        [DebuggerNonUserCode]
        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        private bool _contentLoaded;

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2604")]
        private global::WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlMetaDataProvider __appProvider;
    }
}
