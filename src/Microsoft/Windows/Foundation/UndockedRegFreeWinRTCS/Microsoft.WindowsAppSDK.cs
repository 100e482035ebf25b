namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Class containing an initializer automatically run at startup by the runtime.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Method that contains the initialization used by code accessing this class and the initializer.
        /// </summary>
        internal static void AccessWindowsAppSDK()
        {
            // The base directory variable must be set before the load call, which reads it to
            // locate the runtime next to the executable.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
