/*
 * Works out how much disk and memory an install needs. A nested static class measures the embedded
 * payload zip and the running executable once. It falls back to fixed measured sizes when that
 * fails. The public static fields turn those sizes into per-volume headroom and peak memory. The
 * helper methods are pure arithmetic over these values: RequiredBytesOnVolume adds up one volume's
 * need, and JudgeUninstallerCopySpace folds the uninstaller copy into that total before comparing
 * it with free space.
 */
using System;
using System.IO;
using System.Reflection;
using System.IO.Compression;

namespace DXApplication1.Services
{
    // 安装期磁盘空间与内存需求判据.
    // 门限函数是纯函数且不做 I/O; 载荷量从内嵌资源的元数据读出, 读不到时用实测常量.
    public static class InstallResourceRequirements
    {
        /// <summary>
        /// Peak memory assumes two copies of the archive at once; with the fallback archive size
        /// that is 663,896,550 bytes.
        /// </summary>
        private const int PayloadMemoryCopies = 2;

        /// <summary>
        /// Reading this first touches PayloadProbe, whose static constructor then runs once for all
        /// three sizes.
        /// </summary>
        public static readonly long PayloadArchiveBytes = PayloadProbe.Archive;

        public static readonly long PayloadUnpackedBytes = PayloadProbe.Unpacked;
        public static readonly long BundleSelfExtractBytes = PayloadProbe.SelfExtract;

        // 日志上限(2 x 4 MB).
        public static readonly long LogBudgetBytes = 8L * 1024 * 1024;

        // 驱动文件暂存.
        public static readonly long DriverStagingBytes = 1L << 20;

        public static readonly long SafetyMarginBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Static readonly fields initialize in textual order, so the three parts must stay
        /// declared above this line or they read as zero. The sum is 8 MiB + 1 MiB + 64 MiB =
        /// 76,546,048 bytes.
        /// </summary>
        public static readonly long HeadroomBytes = LogBudgetBytes + DriverStagingBytes + SafetyMarginBytes;

        // 峰值内存按载荷归档的份数估算.
        public static readonly long PayloadPeakMemoryBytes = PayloadArchiveBytes * PayloadMemoryCopies;

        // true = 卷上有足够空间. free == required 判够.
        internal static bool IsEnough(long freeBytes, long requiredBytes)
        {
            return freeBytes >= requiredBytes;
        }

        /// <summary>
        /// Divides by decimal millions and truncates, so the 76,546,048-byte headroom shows as 76
        /// MB, while the constants here are counted in binary units.
        /// </summary>
        internal static long ToMb(long bytes) { return bytes / (1000L * 1000L); }

        private static class PayloadProbe
        {
            static PayloadProbe()
            {
                FallbackReason = "";
                long archive = 331948275L;   // 实测 318.2 MiB.
                long unpacked = 536210092L;  // 实测 496.2 MiB.
                // 读不到就用本机实测常量, 并把原因写进诊断.
                string failure = "";
                try
                {
                    Assembly asm = typeof(PayloadProbe).Assembly;
                    string resourceName = "";
                    foreach (string name in asm.GetManifestResourceNames())
                    {
                        if (name.EndsWith("Payload.zip", StringComparison.OrdinalIgnoreCase)) { resourceName = name; break; }
                    }
                    // Only the first resource whose name ends in Payload.zip, ignoring case, is
                    // used.
                    if (resourceName.Length == 0) { throw new InvalidOperationException("未找到内嵌载荷资源 (名字应以 Payload.zip 结尾)"); }

                    using (Stream res = asm.GetManifestResourceStream(resourceName))
                    {
                        if (res == null) { throw new InvalidOperationException("载荷资源流打开失败: " + resourceName); }
                        // The archive length is taken before the zip is parsed. If parsing then
                        // throws, the measured archive size is kept while the unpacked size falls
                        // back to the constant.
                        archive = res.Length;
                        using (ZipArchive z = new ZipArchive(res, ZipArchiveMode.Read, true))
                        {
                            long sum = 0L;
                            foreach (ZipArchiveEntry e in z.Entries) { sum += e.Length; }
                            // Sums each entry's uncompressed length. An archive whose entries
                            // total zero keeps the fallback rather than reporting zero.
                            if (sum > 0L) { unpacked = sum; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure = "载荷探针失败(用旧实测常量): " + ex.GetType().Name + ": " + ex.Message;
                    // Logging is wrapped so a logger failure cannot escape the static constructor,
                    // where an exception would make the type unusable for the rest of the process.
                    try { InstallerLogger.Warn("EnvironmentChecker", failure); } catch { }
                }

                long selfExtract = 683587733L; // 实测 651.9 MiB.
                try
                {
                    string selfPath = Environment.ProcessPath;
                    // Uses the on-disk size of the running executable as the self-extract bound; a
                    // null or missing path keeps the constant.
                    if (!string.IsNullOrEmpty(selfPath) && File.Exists(selfPath)) { selfExtract = new FileInfo(selfPath).Length; }
                }
                catch (Exception ex)
                {
                    if (failure.Length == 0) { failure = "自解压上界探针失败(用旧实测常量): " + ex.GetType().Name; }
                    try { InstallerLogger.Warn("EnvironmentChecker", failure); } catch { }
                }

                // FallbackReason keeps only the first failure text, so an empty string means
                // neither probe threw.
                Archive = archive; Unpacked = unpacked; SelfExtract = selfExtract; FallbackReason = failure;
            }
            public static readonly long Archive;
            public static readonly long Unpacked;
            public static readonly long SelfExtract;
            public static readonly string FallbackReason;
        }

        // 卷上的需求 = 余量 + 解包载荷(若在此卷) + 自解压内容(若在此卷).
        internal static long RequiredBytesOnVolume(bool holdsPayload, bool holdsSelfExtract)
        {
            // Example with fallback sizes and both flags true: 76,546,048 + 536,210,092 +
            // 683,587,733 = 1,296,343,873 bytes.
            long required = HeadroomBytes;
            if (holdsPayload) { required += PayloadUnpackedBytes; }
            if (holdsSelfExtract) { required += BundleSelfExtractBytes; }
            return required;
        }

        // 卸载器副本的净增量: 自身大小减去已有副本大小.
        internal static long UninstallerCopyNetBytes(long selfBytes, long existingBytes)
        {
            // A non-positive own size yields no increment, a negative existing size counts as
            // zero, and the result is never negative. Example: 5,000,000 against 3,000,000 gives
            // 2,000,000; against 6,000,000 it gives 0.
            if (selfBytes <= 0L)
            {
                return 0L;
            }

            long existing = existingBytes > 0L ? existingBytes : 0L;
            return Math.Max(0L, selfBytes - existing);
        }

        // 差额要先并入安装总量再比较.
        internal static UninstallerCopySpace JudgeUninstallerCopySpace(
            long? selfBytes,
            long? existingBytes,
            long? freeBytes,
            long requiredOnVolume,
            out long netBytes)
        {
            netBytes = 0L;

            // Any missing measurement gives Unknown, with netBytes left at 0.
            if (!selfBytes.HasValue || !existingBytes.HasValue || !freeBytes.HasValue)
            {
                return UninstallerCopySpace.Unknown;
            }

            netBytes = UninstallerCopyNetBytes(selfBytes.Value, existingBytes.Value);
            // A zero increment returns Fits without consulting free space, even if the install
            // itself would not fit there.
            if (netBytes == 0L)
            {
                return UninstallerCopySpace.Fits;
            }

            // Saturates at long.MaxValue instead of overflowing. Example: required 1,296,343,873
            // plus net 2,000,000 gives 1,298,343,873, which exceeds 1,297,000,000 free, so the
            // result is MayNotFit.
            long combined = requiredOnVolume > long.MaxValue - netBytes
                ? long.MaxValue
                : requiredOnVolume + netBytes;
            if (!IsEnough(freeBytes.Value, combined))
            {
                return UninstallerCopySpace.MayNotFit;
            }

            return UninstallerCopySpace.Fits;
        }

        internal enum UninstallerCopySpace { Unknown, Fits, MayNotFit }

        // 卸载入口副本可能写不下时给用户的说明.
        internal static string DescribeUninstallerCopyShortfall(
            long netBytes,
            long freeBytes,
            long requiredOnVolume,
            string volume)
        {
            // The install-need clause is dropped when requiredOnVolume is zero or negative.
            string installNeed = requiredOnVolume > 0L
                ? "本次安装已需 " + ToMb(requiredOnVolume) + " MB, "
                : "";
            return "卸载入口副本可能写不下: " + volume + " 剩余 " + ToMb(freeBytes) + " MB, "
                + installNeed + "卸载入口副本还要净增 " + ToMb(netBytes) + " MB "
                + "(写不下时控制面板里将没有卸载入口)";
        }
    }
}
