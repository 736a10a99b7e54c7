using System.Windows.Forms;
using DevExpress.XtraEditors;
using DXApplication1.Services;

namespace DXApplication1
{
    internal static class Program
    {
        private const string LogModule = "Program";

        /// <summary>整个运行期持有的系统级互斥: 同一时刻只许一个安装/卸载在跑 (窗口与命令模式同一把)。</summary>
        internal const string RunMutexName = @"Global\" + CmdTokens.EthBase + ".Setup";

        internal const string AlreadyRunningText = "另一个安装/卸载程序正在运行。请等它结束后再运行本程序。";

        /// <summary>
        /// Log first (every part logs through it), then the command mode when any headless switch
        /// is given, otherwise the wizard window. An exception that escapes both ends with 1.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            try
            {
                InstallerLogger.Initialize();
                CommandLineOptions options = CommandLineOptions.Current;
                return options.Headless ? CommandMode.Run(options) : RunWindow();
            }
            catch (Exception ex)
            {
                InstallerLogger.Fatal(LogModule, "未处理异常", ex);
                InstallerLogger.WriteSessionFooter(ExitCodes.Failure, ExitCodes.Describe(ExitCodes.Failure), null);
                ConsoleBridge.WriteLine($"{ex.GetType().Name}: {ex.Message}");
                return ExitCodes.Failure;
            }
        }

        /// <summary>
        /// The fonts load before Form1 reads them, the localizer before the first message box.
        /// Without administrator rights Form1 says so and is not run. The outcome goes into the
        /// log's session footer, the only way the run's result reaches the file.
        /// </summary>
        private static int RunWindow()
        {
            FontLoader.LoadEmbeddedMiSans();
            InstallerLocalizer.Install();
            using Mutex runMutex = TryTakeRunMutex();
            if (runMutex == null)
            {
                XtraMessageBox.Show(AlreadyRunningText, "Garlavex EtherCAT Master 安装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return ExitCodes.AlreadyRunning;
            }
            using var form = new Form1();
            if (form.PrecheckFailed) return ExitCodes.Success;
            Application.Run(form);
            runMutex.ReleaseMutex();

            var state = form.SharedState;
            int code = state.ExecutionCts == null ? ExitCodes.Success
                : state.Cancelled ? ExitCodes.UserExit
                : !state.Succeeded ? ExitCodes.ActionFailed
                : state.NeedsReboot ? ExitCodes.RebootRequired
                : ExitCodes.Success;
            InstallerLogger.WriteSessionFooter(code, ExitCodes.Describe(code), state.InstallPath);
            return code;
        }

        /// <summary>拿运行互斥; 另一个运行持有时返回 null。</summary>
        internal static Mutex? TryTakeRunMutex() => DriverManager.TryAcquireNamedMutex(RunMutexName, 0);
    }
}
