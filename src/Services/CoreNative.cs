/*
 * Reaches the kernel driver through its device name and the native core library through P/Invoke.
 * ProbeKernelDevice opens the device with OpenDevice and sorts the Win32 error into a small result
 * set; OpenDevice also hands an owned handle to callers that send IOCTLs. ResolveCorePath loads
 * the library from the install root once and keeps the module handle in a static, so later
 * DllImport calls bind to that copy. The scan wrappers fail differently: the slave count swallows
 * errors and returns -1, while network enumeration lets a missing library throw to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DXApplication1.Services
{
    /// <summary>
    /// 驱动设备节点探测 (kernel32 打开 <see cref="CmdTokens.DevicePath"/>) 与产品原生库 Garlavex.Core.dll
    /// 的入口 (扫从站数 / 列 pcap 网卡)。原生库是产品自己的构建, 下面的导出名与签名须与它的头文件一致。
    /// </summary>
    public static class CoreNative
    {
        private const string LogModule = "Device";
        private const string CoreDll = "Garlavex.Core.dll";

        public enum DeviceProbeResult
        {
            Present = 0,
            DeviceMissing,
            AccessDenied,
            SignatureBlocked,
            /// <summary>其它 Win32 错误 (错误码见日志)。</summary>
            Unknown,
        }

        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareReadWrite = 0x3;
        private const uint OpenExisting = 3;
        /// <summary>
        /// Makes the loader search the DLL's own folder for its dependencies.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 0x8;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string lpLibFileName, IntPtr hFile, uint dwFlags);

        /// <summary>int QuickSlaveCount(const char* pcapName): &gt;=0 从站数, &lt;0 扫描失败。</summary>
        [DllImport(CoreDll, EntryPoint = "QuickSlaveCount", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int QuickSlaveCount(string pcapName);

        /// <summary>
        /// int EnumerateNetworks(char* buffer, int capacity): 以 UTF-8 写 "pcap名\t描述\n" 行,
        /// 返回所需字节数; buffer 为空时只返回所需字节数; &lt;0 = 失败。
        /// </summary>
        [DllImport(CoreDll, EntryPoint = "EnumerateNetworks", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeEnumerateNetworks(byte[] buffer, int capacity);

        /// <summary>
        /// Set by the first successful load and never freed or replaced; a later call with a
        /// different root keeps using the first module.
        /// </summary>
        private static IntPtr _coreModule;

        /// <summary>打开驱动设备节点: 打得开 = Present; 否则按 Win32 错误归类。</summary>
        public static DeviceProbeResult ProbeKernelDevice()
        {
            using SafeFileHandle device = OpenDevice(out int error);
            // The handle is used only as a probe and is closed at once by the using declaration.
            if (device != null) return DeviceProbeResult.Present;
            // 2 and 3 mean the device name does not exist; TryPrepareKernelUnload reads the same
            // two codes that way.
            switch (error)
            {
                case 2:       // ERROR_FILE_NOT_FOUND
                case 3:       // ERROR_PATH_NOT_FOUND
                    return DeviceProbeResult.DeviceMissing;
                case 5:       // ERROR_ACCESS_DENIED
                    return DeviceProbeResult.AccessDenied;
                case 577:     // ERROR_INVALID_IMAGE_HASH
                case 1275:    // ERROR_DRIVER_BLOCKED
                    return DeviceProbeResult.SignatureBlocked;
            }
            // Only unclassified errors are logged, with the raw code, so an Unknown result can be
            // traced.
            InstallerLogger.Warn(LogModule, $"驱动设备节点 {CmdTokens.DevicePath} 打开失败: win32={error}");
            return DeviceProbeResult.Unknown;
        }

        /// <summary>以读写方式打开驱动设备节点; 打不开返回 null, win32Error 为错误码。调用方负责释放。</summary>
        internal static SafeFileHandle OpenDevice(out int win32Error)
        {
            // OpenExisting never creates anything, and read/write sharing lets other holders keep
            // the device open.
            SafeFileHandle handle = CreateFileW(CmdTokens.DevicePath, GenericRead | GenericWrite, FileShareReadWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                // The error is read right after the failed open, before the invalid handle is
                // disposed.
                win32Error = Marshal.GetLastWin32Error();
                handle.Dispose();
                return null;
            }
            win32Error = 0;
            return handle;
        }

        /// <summary>在安装根下找 Garlavex.Core.dll 并加载, 之后的原生调用都落到这一份。找不到或加载失败 = false。</summary>
        public static bool ResolveCorePath(string installRoot)
        {
            try
            {
                // A blank root fails before any path is built.
                if (string.IsNullOrWhiteSpace(installRoot)) return false;
                string path = Path.Combine(installRoot, CoreDll);
                if (!File.Exists(path))
                {
                    InstallerLogger.Warn(LogModule, $"安装根下没有 {CoreDll}: {path}");
                    return false;
                }
                // Only the first successful load happens; later calls just check that the file
                // exists and that a module is loaded.
                if (_coreModule == IntPtr.Zero)
                    _coreModule = LoadLibraryExW(path, IntPtr.Zero, LoadWithAlteredSearchPath);
                if (_coreModule == IntPtr.Zero)
                {
                    InstallerLogger.Warn(LogModule, $"{CoreDll} 加载失败: win32={Marshal.GetLastWin32Error()} ({path})");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"{CoreDll} 加载失败: {ex.GetType().Name} — {ex.Message}");
                return false;
            }
        }

        /// <summary>扫从站数; 永不抛出: 任何失败 (含原生库缺失) 都返回 -1。</summary>
        public static int SafeQuickSlaveCount(string pcapName)
        {
            try
            {
                // A null name is sent as an empty string; a negative native result passes through
                // unchanged, so a native -1 and a caught missing-library or entry-point exception
                // look the same to callers.
                return QuickSlaveCount(pcapName ?? "");
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"扫从站失败 ({pcapName}): {ex.GetType().Name} — {ex.Message}");
                return -1;
            }
        }

        /// <summary>列出原生库看得到的网卡: (pcap 名, 描述)。原生库不可用时抛出, 由调用方兜底。</summary>
        public static List<(string, string)> EnumerateNetworks()
        {
            var list = new List<(string, string)>();
            // Two-call pattern: a null buffer asks only for the size, and zero or a negative
            // result yields an empty list.
            int size = NativeEnumerateNetworks(null, 0);
            if (size <= 0) return list;
            var buffer = new byte[size];
            // The second call fills the buffer; its return is again the required size.
            int written = NativeEnumerateNetworks(buffer, buffer.Length);
            if (written <= 0) return list;
            // Math.Min clips to the buffer if the list grew between the two calls; trailing NULs
            // are trimmed.
            string text = Encoding.UTF8.GetString(buffer, 0, Math.Min(written, buffer.Length)).TrimEnd('\0');
            foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first tab only, so a description may itself contain tabs, and CR
                // is trimmed for CRLF output; e.g. name\tNIC A gives (name, NIC A), and a line
                // without a tab gives (line, empty).
                string[] parts = line.TrimEnd('\r').Split(new[] { '\t' }, 2);
                // Lines with an empty name are dropped.
                if (parts[0].Length > 0) list.Add((parts[0], parts.Length > 1 ? parts[1] : ""));
            }
            return list;
        }
    }
}
