/*
 * Restarts the app, first through the app-lifecycle restart API. If that call throws, or returns
 * any failure other than RestartPending, it instead starts a new copy of the current executable
 * through the shell and ends this process with exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace WelnoVik
{
    public sealed class UnknownFunctions : IUnkownFunctions
    {
        public void AppInstanceRestart()
        {
            // Store/MSIX 打包版可正常使用。成功时不返回；返回的失败原因（如不在前台）走下面的回退，
            // 只有重启已在进行中（RestartPending）才直接返回。
            try { if (global::Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty) == global::Windows.ApplicationModel.Core.AppRestartFailureReason.RestartPending) return; }
            catch { }

            // 便携版没有包身份，应用模型的重启 API 会直接异常。
            // 回退策略：由自己启动一个新进程，然后退出当前进程完成“重启”。
            // 备注：便携版重启不会复用参数，应用从默认启动页重新开始。
            try
            {
                string exe = Environment.ProcessPath;
                // When the executable path is empty or missing, nothing happens and the current
                // process keeps running.
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                {
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                    Environment.Exit(0);
                }
            }
            catch { }
        }
    }
}
