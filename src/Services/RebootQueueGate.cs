/*
 * Guards what may go into the PendingFileRenameOperations reboot queue. Entries are first
 * normalized to Win32 paths. Judge then requires a fully qualified target directly in the System32
 * drivers directory, named as one of the two product driver files, and JudgeReplace also requires
 * the source to be the target plus ".new". The Validate methods turn any verdict other than
 * Allowed into a logged exception. FilterPairs drops whole source/target pairs from an existing
 * queue.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DXApplication1.Services
{
    /// <summary>
    /// 重启队列 (PendingFileRenameOperations) 的准入规则: 本程序只往队列里写本产品的驱动 sys ——
    /// 删除对只删 System32\drivers 下的本产品 sys / 备用 sys; 换入对只把同目录的 "&lt;sys&gt;.new" 换到该 sys 上。
    /// 判不了 (取不到驱动目录) 与拒绝分开报。
    /// </summary>
    public static class RebootQueueGate
    {
        private static readonly string LogModule = CmdTokens.RebootQueueWord;

        /// <summary>
        /// 队列条目还原成 Win32 路径: 去掉换入目标的 "!" 前缀与 NT 形 "\??\" / "\\?\" 前缀。空白 → ""。
        /// </summary>
        public static string NormalizeEntry(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return "";
            string s = entry.Trim();
            // Strips one leading "!" before the NT prefix, so "!\??\C:\x.sys" becomes "C:\x.sys";
            // the final Trim removes whitespace exposed by the prefix removal.
            if (s.StartsWith("!", StringComparison.Ordinal)) s = s.Substring(1);
            if (s.StartsWith(@"\??\", StringComparison.Ordinal) || s.StartsWith(@"\\?\", StringComparison.Ordinal)) s = s.Substring(4);
            return s.Trim();
        }

        /// <summary>删除对的源写成 NT 形 (与 MoveFileEx 登记的形态一致)。</summary>
        public static string ToNtDeleteSource(string file) => @"\??\" + NormalizeEntry(file);

        /// <summary>删除对的源必须是本产品驱动 sys; 返回还原后的 Win32 路径, 否则抛出。</summary>
        public static string ValidateDriverSysOrThrow(string filePath)
        {
            RebootQueueVerdict verdict = Judge(filePath, out string target, out string why);
            // Undeterminable is refused just like Rejected; only the verdict name in the message
            // tells them apart.
            if (verdict != RebootQueueVerdict.Allowed)
            {
                InstallerLogger.Error(LogModule, $"拒绝写入重启队列删除对 [{verdict}] {why}");
                throw new InvalidOperationException($"拒绝写入重启队列删除对 [{verdict}] {why}");
            }
            return target;
        }

        /// <summary>
        /// 裁决一个删除/换入目标: System32\drivers 下的本产品 sys 或备用 sys = Allowed (target 为还原后的路径);
        /// 其余 = Rejected; 取不到驱动目录 = Undeterminable。
        /// </summary>
        public static RebootQueueVerdict Judge(string destPath, out string target, out string why)
        {
            target = NormalizeEntry(destPath);
            // Null or whitespace-only input normalizes to an empty string and is rejected before
            // the drivers directory is looked up.
            if (target.Length == 0)
            {
                why = "目标路径为空";
                return RebootQueueVerdict.Rejected;
            }
            string driversDir;
            try
            {
                driversDir = DefaultDriversDir();
            }
            catch (Exception ex)
            {
                driversDir = null;
                InstallerLogger.Warn(LogModule, $"取驱动目录失败: {ex.GetType().Name} — {ex.Message}");
            }
            // A thrown error or a null result from the System32 lookup gives Undeterminable rather
            // than Rejected, since there is nothing to compare the target with.
            if (string.IsNullOrWhiteSpace(driversDir))
            {
                why = $"取不到 System32\\drivers, 判不了: {target}";
                return RebootQueueVerdict.Undeterminable;
            }
            string canon = Canon(target);
            // Only a fully qualified path without "." or ".." segments can be compared by text.
            if (!Path.IsPathFullyQualified(canon) || canon.Contains(@"\.\") || canon.Contains(@"\..\") || canon.EndsWith(@"\..", StringComparison.Ordinal))
            {
                why = $"不是规范的完整路径: {target}";
                return RebootQueueVerdict.Rejected;
            }
            // A fully qualified path in backslash form always contains a backslash. Example:
            // "C:/Windows/System32/drivers/a.sys" gives dir "C:\Windows\System32\drivers" and name
            // "a.sys".
            int cut = canon.LastIndexOf('\\');
            string dir = canon.Substring(0, cut);
            string name = canon.Substring(cut + 1);
            // The directory must match exactly, ignoring case and a trailing backslash on the
            // drivers path, so a file in a subfolder of drivers is rejected.
            if (!string.Equals(dir, Canon(driversDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                why = $"不在 System32\\drivers 下: {target}";
                return RebootQueueVerdict.Rejected;
            }
            if (!string.Equals(name, CmdTokens.SysName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, CmdTokens.AltSysName, StringComparison.OrdinalIgnoreCase))
            {
                why = $"不是本产品驱动 sys: {target}";
                return RebootQueueVerdict.Rejected;
            }
            why = $"本产品驱动 sys: {target}";
            return RebootQueueVerdict.Allowed;
        }

        /// <summary>换入对: 目标须过 <see cref="Judge"/>, 源须是目标旁的 "&lt;目标&gt;.new"。</summary>
        public static RebootQueueVerdict JudgeReplace(string src, string dst, out string why)
        {
            RebootQueueVerdict verdict = Judge(dst, out string target, out why);
            if (verdict != RebootQueueVerdict.Allowed) return verdict;
            // The source is normalized the same way and must equal the target plus ".new",
            // ignoring case and slash direction: for target "C:\Windows\System32\drivers\a.sys"
            // only "C:\Windows\System32\drivers\a.sys.new" passes.
            if (!string.Equals(Canon(NormalizeEntry(src)), Canon(target) + ".new", StringComparison.OrdinalIgnoreCase))
            {
                why = $"换入源不是目标旁的 .new 副本: {NormalizeEntry(src)} → {target}";
                return RebootQueueVerdict.Rejected;
            }
            why = $"本产品换入对: {NormalizeEntry(src)} → {target}";
            return RebootQueueVerdict.Allowed;
        }

        public static void ValidateReplaceOrThrow(string sourcePath, string destPath)
        {
            RebootQueueVerdict verdict = JudgeReplace(sourcePath, destPath, out string why);
            if (verdict == RebootQueueVerdict.Allowed) return;
            InstallerLogger.Error(LogModule, $"拒绝写入重启队列替换对 [{verdict}] {why}");
            throw new InvalidOperationException($"拒绝写入重启队列替换对 [{verdict}] {why}");
        }

        /// <summary>
        /// 成对过滤: dropPair 为真的 [源, 目标] 对整对去掉; 落单的末条原样保留。removed = 去掉的条目数。
        /// </summary>
        public static string[] FilterPairs(string[] entries, Func<string, string, bool> dropPair, out int removed)
        {
            var kept = new List<string>(entries.Length);
            removed = 0;
            int i = 0;
            // Steps two entries at a time. With five entries, indexes 0–1 and 2–3 are pairs and
            // index 4 is left over; if dropPair is true for 0–1, removed is 2 and the result holds
            // entries 2, 3 and 4.
            for (; i + 1 < entries.Length; i += 2)
            {
                // Null entries are passed to dropPair, and kept, as empty strings.
                string src = entries[i] ?? "";
                string dst = entries[i + 1] ?? "";
                if (dropPair(src, dst))
                {
                    removed += 2;
                    continue;
                }
                kept.Add(src);
                kept.Add(dst);
            }
            if (i < entries.Length) kept.Add(entries[i] ?? "");
            return kept.ToArray();
        }

        private static string DefaultDriversDir()
        {
            string system32 = SystemDirs.TrySystem32();
            return system32 == null ? null : Path.Combine(system32, "drivers");
        }

        private static string Canon(string path) => path.Replace('/', '\\');
    }
}
