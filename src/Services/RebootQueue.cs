/*
 * Types for checking entries queued to act at reboot. They include two three-way result enums and
 * an immutable report that pairs a check with a count of our entries and detail text. There is
 * also a probing interface whose nullable answer allows a third state, and a MoveFileExW P/Invoke
 * whose delay-until-reboot flag queues a move or delete for the next restart.
 */
using System.Runtime.InteropServices;

namespace DXApplication1.Services
{
    public enum RebootQueueCheck { Confirmed, Missing, Unknown }

    public enum RebootQueueVerdict { Allowed, Rejected, Undeterminable }

    public sealed class RebootQueueReport
    {
        public RebootQueueReport(RebootQueueCheck check, int ourEntryCount, string detail)
        {
            Check = check;
            OurEntryCount = ourEntryCount;
            Detail = detail;
        }

        public RebootQueueCheck Check { get; }
        public int OurEntryCount { get; }
        public string Detail { get; }
    }

    internal enum PathPresence { Missing, Directory, File, Unreadable }

    public interface IRebootQueue
    {
        RebootQueueCheck ProbeDelete(string path);

        RebootQueueCheck ProbeReplace(string sourcePath, string targetPath);

        RebootQueueReport InspectOurEntries();

        bool? HasPendingOurEntries();
    }

    internal static class NativeMoveFile
    {
        public const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
        public const int MOVEFILE_REPLACE_EXISTING = 1;

        /// <summary>
        /// SetLastError lets callers read the Win32 error with Marshal.GetLastWin32Error after a
        /// false return.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, int dwFlags);
    }

}
