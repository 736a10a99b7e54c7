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
                return options.Headless ? CommandMode.Run(options) : ExitCodes.Success;
            }
            catch (Exception ex)
            {
                InstallerLogger.Fatal(LogModule, "未处理异常", ex);
                InstallerLogger.WriteSessionFooter(ExitCodes.Failure, ExitCodes.Describe(ExitCodes.Failure), null);
                ConsoleBridge.WriteLine($"{ex.GetType().Name}: {ex.Message}");
                return ExitCodes.Failure;
            }
        }
    }
}
