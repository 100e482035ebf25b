/*
 * Starts the WinUI application and answers XAML type lookups. Main initializes WinRT COM wrapper
 * support and then hands control to Application.Start. Its callback installs a dispatcher-queue
 * synchronization context on the UI thread before constructing App. XamlMetaDataProvider forwards
 * type lookups by type or by name to one XamlTypeInfoProvider, created on first use, and reports
 * no xmlns definitions.
 */
namespace WelnoVik
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.STAThreadAttribute]
        private static void Main(string[] args)
        {
            // Runs before Application.Start so that WinRT interop is ready when the XAML runtime
            // begins creating objects.
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                // This is built inside the callback because GetForCurrentThread returns the queue
                // of the thread running the callback. Installing it lets awaits in App resume on
                // that thread.
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new global::WelnoVik.App();
            });
        }
    }
}
namespace WelnoVik.ScorpioPlayer2027_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.ScorpioPlayer2027VtableClasses.WelnoVik_ScorpioPlayer2027_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlTypeInfoProvider _provider;
        private global::WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlTypeInfoProvider Provider
        {
            get
            {
                // The provider is created on the first lookup and then reused for every later
                // lookup.
                if (_provider is null)
                {
                    _provider = new global::WelnoVik.ScorpioPlayer2027_XamlTypeInfo.XamlTypeInfoProvider();
                }

                return _provider;
            }
        }
        [global::Windows.Foundation.Metadata.DefaultOverload]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // Returns an empty array, so no xmlns prefixes are mapped.
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
