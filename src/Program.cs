using DXApplication1.Services;

namespace DXApplication1
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            InstallerLogger.Initialize();
            return 0;
        }
    }
}
