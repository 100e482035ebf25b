#pragma warning disable 1591

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Class which activates Undocked RegFree WinRT
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Activates Undocked RegFree Winrt. Calls an exported function from Microsoft.WindowsAppRuntime.dll.
        /// </summary>
        /// <remarks>
        /// Fails-fast if Microsoft.WindowsAppRuntime.dll does not contain the function.
        /// </remarks>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
