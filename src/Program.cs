using System.Windows.Forms;
using DXApplication1.Services;

namespace DXApplication1
{
    internal static class Program
    {
        private const string LogModule = "Program";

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
            using var form = new Form1();
            if (form.PrecheckFailed) return ExitCodes.Success;
            Application.Run(form);

            var state = form.SharedState;
            int code = state.ExecutionCts == null ? ExitCodes.Success
                : state.Cancelled ? ExitCodes.UserExit
                : !state.Succeeded ? ExitCodes.ActionFailed
                : state.NeedsReboot ? ExitCodes.RebootRequired
                : ExitCodes.Success;
            InstallerLogger.WriteSessionFooter(code, ExitCodes.Describe(code), state.InstallPath);
            return code;
        }
    }
}
