namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Class containing an initializer automatically run at startup by the runtime.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Method that automatically runs on module initialization.
        /// </summary>
        /// <remarks>
        /// Ensures the Windows App SDK bootstrapper DLL is imported and ready before any calls are issued to APIs in it.
        /// </remarks>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // Runs as a module initializer, so the Windows App SDK runtime is loaded before any
            // code in this assembly calls into it.
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
