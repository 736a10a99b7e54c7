namespace DXApplication1
{
    /// <summary>
    /// 静默/命令模式的进程退出码.
    ///
    /// 0 / 1602 / 1603 / 1618 / 3010 沿用 Windows Installer 的返回码语义, 其余是本产品专属码.
    /// 集中定义在这里, 调用方按返回码做机读判定; 新增退出码时只改此处.
    /// </summary>
    internal static class ExitCodes
    {
        /// <summary>成功完成.</summary>
        public const int Success = 0;

        /// <summary>未预期异常: 没经过流程而冒到顶层的崩溃.</summary>
        public const int Failure = 1;

        /// <summary>用户取消, 动作没有执行; 与 Windows Installer UserExit 共用同一个值.</summary>
        public const int UserExit = 1602;

        /// <summary>安装/卸载流程时发生严重错误.</summary>
        public const int ActionFailed = 1603;

        /// <summary>
        /// 卸载未做全: 已跳过递归删除安装目录, 机器上还剩文件.
        /// 与 ActionFailed 刻意分开: 前者是流程自己挂了, 这里是"部分落地".
        /// </summary>
        public const int PartialScope = 1604;

        /// <summary>
        /// 定位不到本产品的安装目录, 而机器上还有残留.
        /// 与 1603 分开, 入口脚本才能按返回码把"流程挂了"和"机器上不是本产品"切开.
        /// </summary>
        public const int ProductMismatch = 1605;

        /// <summary>另一个安装/卸载事务正在跑; 与 Windows Installer ERROR_INSTALL_ALREADY_RUNNING 共用同一个值.</summary>
        public const int AlreadyRunning = 1618;

        /// <summary>
        /// 操作日志哪里都写不进去, 该动作已停手.
        /// 这是部署问题, 不是入参问题, 所以给它独立码.
        /// </summary>
        public const int LogUnavailable = 1622;

        /// <summary>命令行参数对该动作不可用.</summary>
        public const int InvalidCommandLine = 1639;

        /// <summary>操作成功, 但要重启才生效; 与 Windows Installer 通用码 ERROR_SUCCESS_REBOOT_REQUIRED 同值.</summary>
        public const int RebootRequired = 3010;

        /// <summary>调试/日志用的返回码说明; 不要用于向用户解释失败原因.</summary>
        public static string Describe(int code)
        {
            // Keep this switch in step with the constants above; an unlisted code falls to the
            // default text rather than throwing.
            switch (code)
            {
                case Success: return "(成功)";
                case Failure: return "(失败)";
                case UserExit: return "(用户取消, 动作没有执行)";
                case ActionFailed: return "(安装时发生严重错误)";
                case PartialScope: return "(卸载未做全: 已跳过递归删除安装目录, 机器上还剩文件)";
                case ProductMismatch: return "(定位不到本产品的安装目录, 而机器上还有残留)";
                case AlreadyRunning: return "(另一个安装/卸载事务正在跑)";
                case LogUnavailable: return "(日志哪里都写不进去, 该动作已停手)";
                case InvalidCommandLine: return "(命令行参数对该动作不可用)";
                case RebootRequired: return "(操作成功, 重启后生效)";
                // Any undefined value, negative numbers included, ends up here.
                default: return "(未知退出码)";
            }
        }
    }
}
