/*
 * Turns volume and self-extract directory lookups into results that do not throw. VolumeSpace
 * records whether a drive was ready, not ready or unreadable, and the shared SystemResourceProbe
 * instance fills it from DriveInfo.
 */
namespace DXApplication1.Services
{
    using System;
    using System.IO;

    internal readonly struct VolumeSpace
    {
        /// <summary>
        /// The constructor is private, so the three factories are the only way to build a value,
        /// and FreeBytes is 0 for every state other than Ready. Callers must check State rather
        /// than read 0 as a full volume.
        /// </summary>
        private VolumeSpace(VolumeSpaceState state, long freeBytes, Exception error)
        {
            State = state;
            FreeBytes = freeBytes;
            Error = error;
        }

        public VolumeSpaceState State { get; }

        public long FreeBytes { get; }

        public Exception Error { get; }

        public static VolumeSpace Ready(long freeBytes)
            => new VolumeSpace(VolumeSpaceState.Ready, freeBytes, null);

        public static VolumeSpace NotReady()
            => new VolumeSpace(VolumeSpaceState.NotReady, 0L, null);

        public static VolumeSpace Unreadable(Exception error)
            => new VolumeSpace(VolumeSpaceState.Unreadable, 0L, error);
    }

    internal sealed class SystemResourceProbe : IResourceProbe
    {
        public static readonly SystemResourceProbe Instance = new SystemResourceProbe();

        public VolumeSpace ProbeVolume(string volume)
        {
            try
            {
                // DriveInfo throws on malformed volume names; that exception and any failure
                // reading free space both become Unreadable.
                DriveInfo drive = new DriveInfo(volume);
                return drive.IsReady
                    ? VolumeSpace.Ready(drive.AvailableFreeSpace)
                    : VolumeSpace.NotReady();
            }
            catch (Exception ex)
            {
                return VolumeSpace.Unreadable(ex);
            }
        }

        // 自解压目录; 取不到或为空时返回 null.
        public string TryGetSelfExtractDirectory()
        {
            try
            {
                string dir = InstallEngine.SelfExtractBaseDir();
                // A whitespace-only path is turned into null, the same result a failed lookup
                // gives.
                return string.IsNullOrWhiteSpace(dir) ? null : dir;
            }
            catch { return null; }
        }
    }
}
