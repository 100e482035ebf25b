using System;

namespace WelnoVik
{
    /// <summary>应用级全局设置：读环境变量集中在这里，别散落各处。</summary>
    public static class AppGlobalSettings
    {
        /// <summary>调试 TCP 服务开关：仅当环境变量 SX_DEBUG_TCP=1 时启用（默认关闭）。</summary>
        public static bool IsDebuggerTcpEnabled
            => Environment.GetEnvironmentVariable("SX_DEBUG_TCP") == "1";
    }
}
