/*
 * Sends text either to a console or to a log file appended under the common application data
 * folder. TryAttach makes one attempt to join the parent process's console and caches the result.
 * Write and WriteLine then ask CanWriteConsole, under the shared Sync lock, where each piece of
 * text goes: the console when attached or when output is redirected, the file otherwise. If a
 * console write throws, every later write goes to the file. Detach flushes and releases the
 * console and keeps it from being attached again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DXApplication1
{
    /// <summary>
    /// 控制台模式的输出桥.
    ///
    /// 标记为 WinExe 让界面模式不再弹黑窗, 代价是 WinExe 启动时不绑任何控制台句柄,
    /// 这时挂到父进程的控制台即可 —— 静默/命令模式从 cmd / 计划任务 / CI 跑时仍能把结果打出来.
    ///
    /// 父进程没有控制台时 (桌面双击启动) AttachConsole 失败, 输出改落盘:
    /// %ProgramData%\GarlavexEtherCAT\rt_restore_console.log
    /// ACL 沿用 GarlavexEtherCAT 目录自己的继承.
    /// </summary>
    internal static class ConsoleBridge
    {
        /// <summary>
        /// AttachConsole 附父进程用的伪进程号 ATTACH_PARENT_PROCESS, 即 (DWORD)-1.
        /// </summary>
        private const uint AttachParentProcess = 0xFFFFFFFFu;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        /// <summary>
        /// Set by the first TryAttach or by Detach, so AttachConsole runs at most once per process.
        /// </summary>
        private static bool _attachAttempted;
        /// <summary>
        /// True only between a successful attach and Detach; CanWriteConsole treats it as
        /// permission to use the console.
        /// </summary>
        private static bool _attached;
        /// <summary>
        /// Once set by a failed console write it is never cleared, so every later write goes
        /// straight to the file.
        /// </summary>
        private static bool _consoleFailed;
        /// <summary>
        /// True when the file ends with a Write segment that no WriteLine has ended yet; it
        /// suppresses the timestamp on the next Write.
        /// </summary>
        private static bool _lineOpen;

        internal static readonly string FallbackLogPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GarlavexEtherCAT",
                "rt_restore_console.log");

        // 落盘日志用 UTF-8 无 BOM.
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Guards all four flags and serializes file appends, so concurrent Write and WriteLine
        /// calls don't interleave their text.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// 尝试挂到父进程控制台, 只在第一次调用时动手. 之后每次输出前都以此判断去向.
        /// </summary>
        internal static bool TryAttach(out bool attached)
        {
            lock (Sync)
            {
                // Later calls skip straight to returning the cached result.
                if (!_attachAttempted)
                {
                    _attachAttempted = true;
                    try
                    {
                        _attached = AttachConsole(AttachParentProcess);
                    }
                    catch (Exception ex)
                    {
                        // 不具备 kernel32 的环境下 AttachConsole 能直接抛 DllNotFoundException,
                        // 沿调用链冒上去就从"输出降级"变成"调用直接崩", 把退出码换成未处理异常.
                        _attached = false;
                        SafeDebug("[ConsoleBridge] AttachConsole 不可用: " + ex.GetType().Name + ": " + ex.Message);
                    }

                    // The output encoding is set only after a successful attach, when there is a
                    // console to configure.
                    if (_attached)
                    {
                        try { Console.OutputEncoding = Encoding.UTF8; }
                        catch (Exception ex)
                        {
                            // 设不上编码只影响个别 CJK 字符的显示, 不能因为这个把整个输出判成没挂上控制台.
                            SafeDebug("[ConsoleBridge] 设置控制台编码失败: " + ex.GetType().Name + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        SafeDebug("[ConsoleBridge] 未连到父控制台, 输出改落 " + FallbackLogPath);
                    }
                }

                // The out parameter and the return value always carry the same cached value.
                attached = _attached;
                return _attached;
            }
        }

        internal static void WriteLine(string text)
        {
            // A null argument becomes an empty line, so the file still gets a timestamp and a
            // newline.
            if (text == null) text = string.Empty;

            lock (Sync)
            {
                if (CanWriteConsole())
                {
                    try
                    {
                        Console.WriteLine(text);
                        // Returning skips the file; if the write throws, execution falls through
                        // and this same text is written to the file instead.
                        return;
                    }
                    catch (Exception ex)
                    {
                        _consoleFailed = true;
                        SafeDebug("[ConsoleBridge] 控制台写入失败, 后续转落盘: "
                            + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // WriteLine always stamps its own text and closes the line, so the next Write
                // starts with a fresh timestamp.
                _lineOpen = false;
                WriteFallback(Stamp() + text + Environment.NewLine);
            }
        }

        /// <summary>
        /// 写一段不换行的进度文本. 下一段先落在同一行上, 再由 WriteLine 补换行.
        /// WriteLine 落盘后 _lineOpen 回到 false, 下一段 Write 重新带时间戳.
        /// </summary>
        internal static void Write(string text)
        {
            if (text == null) text = string.Empty;

            lock (Sync)
            {
                if (CanWriteConsole())
                {
                    try
                    {
                        Console.Write(text);
                        return;
                    }
                    catch (Exception ex)
                    {
                        _consoleFailed = true;
                        SafeDebug("[ConsoleBridge] 控制台写入失败, 后续转落盘: "
                            + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // For example, Write("a") then Write("b") both going to the file produce "[stamp]
                // a" followed by "b" on the same line.
                WriteFallback((_lineOpen ? string.Empty : Stamp()) + text);
                _lineOpen = true;
            }
        }

        /// <summary>
        /// 释放挂接的父控制台. 终结进程时系统会替我们关掉这个句柄, 所以平时不调也无所谓;
        /// 只在需要让父 cmd 立刻交还 shell 时显式调用.
        /// </summary>
        internal static void Detach()
        {
            lock (Sync)
            {
                // Returns early when nothing is attached, which also covers a second Detach call.
                if (!_attached) return;
                try { Console.Out.Flush(); }
                catch (Exception ex)
                {
                    SafeDebug("[ConsoleBridge] 释放控制台前 flush 失败: " + ex.GetType().Name + ": " + ex.Message);
                }
                try { FreeConsole(); }
                catch (Exception ex) { SafeDebug("[ConsoleBridge] FreeConsole 失败: " + ex.GetType().Name + ": " + ex.Message); }
                _attached = false;
                // Keeps TryAttach from calling AttachConsole again after the console has been
                // released.
                _attachAttempted = true;
            }
        }

        private static bool CanWriteConsole()
        {
            // The failure check comes first, so even an attached console is not used again after a
            // write has thrown.
            if (_consoleFailed) return false;
            if (_attached) return true;

            // 没挂到父控制台但输出被重定向 (管道/文件) 时, Console.Out 仍然可写.
            try { return Console.IsOutputRedirected; } catch { return false; }
        }

        private static void WriteFallback(string text)
        {
            SafeDebug(text);

            try
            {
                string dir = Path.GetDirectoryName(FallbackLogPath);
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every append.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Each call opens, appends to and closes the file; any failure is caught, so a
                // write never throws to the caller.
                File.AppendAllText(FallbackLogPath, text, Utf8NoBom);
            }
            catch (Exception ex)
            {
                SafeDebug("[ConsoleBridge] 落盘失败: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static string Stamp()
        {
            // Local time with one-second resolution, such as "[2024-01-31 08:05:09] ".
            return "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] ";
        }

        private static void SafeDebug(string text)
        {
        }
    }
}
