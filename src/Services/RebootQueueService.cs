/*
 * Reads, writes and cleans the boot-time file rename queue held in the Session Manager
 * PendingFileRenameOperations multi-string value, and records when a replacement was armed. The
 * probes re-read the whole value through TryReadAll and map unreadable to Unknown, found to
 * Confirmed and absent to Missing. Writes go through QueueDeleteThroughGate or
 * QueueReplaceThroughGate, which validate through RebootQueueGate before touching the queue and
 * then read it back with a probe. Cleanup goes through RewritePairs, which filters whole src/dst
 * pairs and refuses odd-length or half-owned arrays. A replace pair counts as live while the armed
 * timestamp in the product key is not older than the current boot.
 */
using System.IO;
using System.Runtime.InteropServices;

using DXApplication1.Models;
using Microsoft.Win32;

namespace DXApplication1.Services
{
    /// <summary>
    /// 重启队列账本核对。
    /// 权威 = HKLM\…\Session Manager 的 PendingFileRenameOperations（REG_MULTI_SZ）：
    ///   "src\0dst\0src2\0dst2..." 的平坦交错对，按出现顺序执行。
    ///   删除对 = dst 为空。
    ///
    /// 读不到（键空洞 / 权限 / 异常）= Unknown。
    /// 绝不把 Unknown 当 "没登记"（判不了 ≠ 没有）。
    /// </summary>
    public sealed class RebootQueueService : IRebootQueue
    {
        /// <summary>
        /// The same key is opened read-only by TryReadAll and writable by AppendPairsOrThrow and
        /// RewritePairs.
        /// </summary>
        internal const string SessionManagerRegistryPath = "SYSTEM\\CurrentControlSet\\Control\\Session Manager";
        private const string ValueName = "PendingFileRenameOperations";
        /// <summary>
        /// One value under the product key holds a single round-trip UTC timestamp, shared by every
        /// swap pair, so each new replace overwrites it.
        /// </summary>
        private const string SwapArmedUtcValueName = "LastBootSwapArmedUtc";

        public static RebootQueueService Instance { get; } = new RebootQueueService();

        private static readonly string LogModule = CmdTokens.RebootQueueWord;

        /// <summary>
        /// Every comparison in this class goes through this one normalisation, so queue entries and
        /// caller paths are compared after the same transformation.
        /// </summary>
        public static string NormalizeEntry(string entry)
            => RebootQueueGate.NormalizeEntry(entry);

        /// <summary>
        /// Both sides are normalised and compared case-insensitively, so two entries that differ
        /// only in letter case count as the same path.
        /// </summary>
        public static bool IsSamePath(string a, string b)
            => string.Equals(NormalizeEntry(a), NormalizeEntry(b), StringComparison.OrdinalIgnoreCase);

        private static string Full(string path)
        {
            // Path.GetFullPath first resolves a relative path against the process's current
            // directory. An empty or malformed path makes it throw, and the probes that call this
            // do not catch that.
            return NormalizeEntry(Path.GetFullPath(path));
        }

        /// <summary>
        /// 受控读队列为有序列表。返回 null = 读不到（键空洞/异常）= Unknown；值不是字符串数组 = 空列表。
        /// </summary>
        private static List<string>? TryReadAll()
        {
            // Any exception, such as access denied, becomes null, so callers report Unknown rather
            // than Missing.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SessionManagerRegistryPath, writable: false);
                // A missing key is Unknown. A present key whose value is missing or not a string
                // array reads as an empty queue, which the probes report as Missing.
                if (key is null) return null;
                if (key.GetValue(ValueName) is not string[] arr) return new List<string>();
                return new List<string>(arr);
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"读取重启队列失败 (判不了, 不当没登记): {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 在队列里找与 path 同一路径的条目。
        /// 找到 = Confirmed；读不到 = Unknown；读到了但没有 = Missing。
        /// </summary>
        public RebootQueueCheck ProbeDelete(string path)
        {
            var all = TryReadAll();
            if (all is null) return RebootQueueCheck.Unknown;

            string full = Full(path);
            foreach (var entry in all)
            {
                // Empty strings are the destination halves of delete pairs, so they are skipped
                // rather than compared.
                if (string.IsNullOrEmpty(entry)) continue;
                // Any entry matches, whether it is a source or a destination, so a path that
                // appears only as the target of a replace pair also yields Confirmed.
                if (IsSamePath(entry, full)) return RebootQueueCheck.Confirmed;
            }
            return RebootQueueCheck.Missing;
        }

        /// <summary>
        /// 换入对核对：相邻两条依次等于 source、target。
        /// </summary>
        public RebootQueueCheck ProbeReplace(string sourcePath, string targetPath)
        {
            var all = TryReadAll();
            if (all is null) return RebootQueueCheck.Unknown;

            string src = Full(sourcePath);
            string dst = Full(targetPath);
            // Adjacent entries are tested at every offset, not only at even pair boundaries. For
            // example, with entries [A, S, T, ""], source S and target T, the match is found at i
            // = 1.
            for (int i = 0; i + 1 < all.Count; i++)
            {
                // A pair with an empty half is a delete pair and cannot match a replace.
                if (string.IsNullOrEmpty(all[i]) || string.IsNullOrEmpty(all[i + 1])) continue;
                if (IsSamePath(all[i], src) && IsSamePath(all[i + 1], dst)) return RebootQueueCheck.Confirmed;
            }
            return RebootQueueCheck.Missing;
        }

        // ============================================================
        //  清理自有重启队列条目（ClearOurEntries）
        // ============================================================

        /// <summary>
        /// 统计队列里归本产品的条目数。
        /// </summary>
        public RebootQueueReport InspectOurEntries()
        {
            var all = TryReadAll();
            // An OurEntryCount of -1 marks the count as undeterminable.
            if (all is null)
                return new RebootQueueReport(RebootQueueCheck.Unknown, -1,
                    "重启队列读不到, 有没有待执行的文件变更无法判定 (判不了 ≠ 没有)");

            // Individual entries are counted, not pairs: a replace pair with both halves ours adds
            // 2, and a delete pair adds 1.
            int ours = 0;
            foreach (var entry in all)
            {
                if (string.IsNullOrEmpty(entry)) continue;
                if (IsOurs(NormalizeEntry(entry))) ours++;
            }
            return ours > 0
                ? new RebootQueueReport(RebootQueueCheck.Confirmed, ours,
                    $"重启队列里有 {ours} 项本产品的文件变更要重启后才执行")
                : new RebootQueueReport(RebootQueueCheck.Missing, 0, "重启队列里没有本产品的待执行项");
        }

        public bool? HasPendingOurEntries()
        {
            var report = InspectOurEntries();
            // The three-state check maps to bool?, which is null only when the queue could not be
            // read.
            return report.Check switch
            {
                RebootQueueCheck.Confirmed => report.OurEntryCount > 0,
                RebootQueueCheck.Unknown => null,
                _ => false,
            };
        }

        /// <summary>
        /// The normalised path is checked case-insensitively for substrings, with the directory
        /// fragment tested in both its backslash and its slash form.
        /// </summary>
        private static bool IsOurs(string normalizedPath)
        {
            return normalizedPath.Contains(CmdTokens.EthBase, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.Contains("EltaTo", StringComparison.OrdinalIgnoreCase)
                || normalizedPath.Contains("\\Garlavex\\EtherCAT\\", StringComparison.OrdinalIgnoreCase)
                || normalizedPath.Contains("/Garlavex/EtherCAT/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 一条（原始、可能 NT 形的）队列条目是否归本产品（先 NormalizeEntry 再按 IsOurs 判）。
        /// </summary>
        public static bool IsOurEntry(string entry) => IsOurs(NormalizeEntry(entry));

        // ============================================================
        //  不变式出口：写入重启队列 = 合法性在先
        // ============================================================

        /// <summary>
        /// 删除对的入队口（唯一）。先裁决再写。
        /// </summary>
        public static RebootQueueCheck QueueDeleteThroughGate(string filePath)
        {
            // Validation throws before anything is written, so a rejected path leaves the queue
            // untouched.
            string file = RebootQueueGate.ValidateDriverSysOrThrow(filePath);
            // The converted form is what gets written. The read-back below probes the validated
            // file path, which ProbeDelete fully qualifies and normalises itself.
            string src = RebootQueueGate.ToNtDeleteSource(file);
            AppendPairsOrThrow(new[] { (src, "") });
            // The queue is read back: Confirmed means the new entry is visible, and Unknown means
            // the queue could not be re-read.
            return Instance.ProbeDelete(file);
        }

        /// <summary>
        /// 换入对的入队口（唯一）。先裁决再写：目标须过 RebootQueueGate.Judge，
        /// 源/目标须过 ValidateReplaceOrThrow；登记前先落 armed 时间戳。
        /// </summary>
        public static RebootQueueCheck QueueReplaceThroughGate(string sourcePath, string destPath)
        {
            // Judge rules on the destination and yields the target string that is actually handed
            // to MoveFileExW.
            RebootQueueVerdict verdict = RebootQueueGate.Judge(destPath, out var target, out var why);
            if (verdict != RebootQueueVerdict.Allowed)
            {
                InstallerLogger.Error(LogModule, $"拒绝写入重启队列替换对 [{verdict}] {why}");
                throw new InvalidOperationException($"拒绝写入重启队列替换对 [{verdict}] {why}");
            }
            RebootQueueGate.ValidateReplaceOrThrow(sourcePath, destPath);
            // The armed timestamp is stored before queueing. If the stamp cannot be written, this
            // throws and MoveFileExW is never called.
            StampSwapArmedOrThrow(DateTime.UtcNow);
            // The normalized source goes to MoveFileExW together with the target returned by
            // Judge.
            // 重启时执行，目标已存在则覆盖。
            if (!NativeMoveFile.MoveFileExW(NormalizeEntry(sourcePath), target, NativeMoveFile.MOVEFILE_REPLACE_EXISTING | NativeMoveFile.MOVEFILE_DELAY_UNTIL_REBOOT))
            {
                // The code is read right after the failed call, before logging, so the logged
                // number belongs to MoveFileExW.
                int err = Marshal.GetLastWin32Error();
                InstallerLogger.Error(LogModule, $"排队失败: 换入对写入被系统拒绝 win32={err}");
                throw new InvalidOperationException($"排队失败: 换入对写入被系统拒绝 win32={err}");
            }
            // The read-back confirms that source and target landed as adjacent entries.
            return Instance.ProbeReplace(sourcePath, destPath);
        }

        private static void AppendPairsOrThrow((string src, string dst)[] newPairs)
        {
            // Each pair is validated again. An empty destination means a delete pair, which must
            // pass the driver-file check; otherwise the replace check applies. A failure throws
            // before the registry is opened.
            foreach (var p in newPairs)
            {
                if (string.IsNullOrEmpty(p.dst)) RebootQueueGate.ValidateDriverSysOrThrow(p.src);
                else RebootQueueGate.ValidateReplaceOrThrow(p.src, p.dst);
            }
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SessionManagerRegistryPath, writable: true);
                if (key is null)
                {
                    InstallerLogger.Error(LogModule, "排队失败: Session Manager 键不可写");
                    throw new InvalidOperationException("排队失败: Session Manager 键不可写");
                }
                // This is a read-modify-write: existing entries keep their order and new pairs go
                // at the end, so they execute after everything already queued.
                var list = key.GetValue(ValueName) is string[] arr ? new List<string>(arr) : new List<string>();
                // Each pair becomes two consecutive strings, which keeps the array even-length. A
                // delete pair writes an empty string as its destination.
                foreach (var p in newPairs) { list.Add(p.src); list.Add(p.dst); }
                // REG_MULTI_SZ (不是 REG_SZ!)
                key.SetValue(ValueName, list.ToArray(), RegistryValueKind.MultiString);
                InstallerLogger.Info(LogModule, $"重启队列写入 {newPairs.Length} 对 (全部已过驱动 sys 白名单)");
            }
            catch (Exception ex) when (ex is not InvalidOperationException) // 本文件自产的 InvalidOperationException 原样外抛
            {
                // Other failures, such as access or I/O errors, are logged and rethrown unchanged.
                // The filter excludes InvalidOperationException, so the one thrown above is not
                // logged a second time.
                InstallerLogger.Error(LogModule, $"排队写入异常: {ex.GetType().Name} — {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// 按 dropPair 改写队列（成对过滤）。条目数为奇数或某对只有一半归本产品时 fail-closed，不改写。
        /// 成功（含无需清理）= true。
        /// </summary>
        public static bool RewritePairs(Func<string, string, bool> dropPair, string what)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SessionManagerRegistryPath, writable: true);
                if (key is null)
                {
                    InstallerLogger.Error(LogModule, "清理重启队列失败: Session Manager 键不可写");
                    return false;
                }
                // A missing value, a value that is not a string array, or an empty array means
                // there is nothing to clean, and that counts as success.
                if (key.GetValue(ValueName) is not string[] entries || entries.Length == 0) return true;
                // The odd-count and half-owned checks scan the whole array before any write, so a
                // refusal leaves the value exactly as found.
                if (entries.Length % 2 != 0)
                {
                    InstallerLogger.Error(LogModule, $"重启队列条目数是奇数 ({entries.Length}), 已撕坏; 拒绝对这份数组做任何改写 (fail-closed)");
                    return false;
                }
                // The loop steps by two over (src, dst) pairs, and null entries are treated as
                // empty.
                for (int i = 0; i + 1 < entries.Length; i += 2)
                {
                    string src = entries[i] ?? "";
                    string dst = entries[i + 1] ?? "";
                    if (string.IsNullOrEmpty(src) && string.IsNullOrEmpty(dst)) continue;
                    bool srcOurs = IsOurEntry(NormalizeEntry(src));
                    bool dstOurs = IsOurEntry(NormalizeEntry(dst));
                    // Only pairs with both halves non-empty are checked. An owned source with a
                    // foreign destination, or the reverse, aborts the whole rewrite.
                    if (!string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(dst) && srcOurs != dstOurs)
                    {
                        InstallerLogger.Error(LogModule, $"重启队列疑似错位 (只有一半归本产品): [{src}] → [{dst}]; "
                            + "拒绝对这份数组做任何改写 (fail-closed), 请重启让 SMSS 消化现有队列后再清理");
                        return false;
                    }
                }
                // FilterPairs applies dropPair and reports how many entries it removed. When the
                // count is zero, the unchanged queue is not written back.
                string[] kept = RebootQueueGate.FilterPairs(entries, dropPair, out int removed);
                if (removed == 0)
                {
                    InstallerLogger.Info(LogModule, $"重启队列检查: 无 {what} 条目 (无需清理)");
                    return true;
                }
                key.SetValue(ValueName, kept, RegistryValueKind.MultiString);
                InstallerLogger.Warn(LogModule, $"重启队列已清理 {what} 条目: 移除 {removed} 条, 剩余 {kept.Length} 条");
                return true;
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, $"清理重启队列异常: {ex.GetType().Name} — {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>清掉队列里整对归本产品的条目。</summary>
        public static bool ClearOurEntries()
            => RewritePairs((src, dst) =>
            {
                // Live swap pairs return false and stay queued; only dead pairs are logged and
                // dropped.
                if (!IsDeadOurPair(src, dst)) return false;
                InstallerLogger.Info(LogModule, "接管清账, 移除队列对: " + DescribePair(src, dst));
                return true;
            }, "本产品");

        /// <summary>
        /// A pair counts as dead when it is fully ours and not a live swap pair, so an armed
        /// replacement still runs at the next boot.
        /// </summary>
        public static bool IsDeadOurPair(string src, string dst) => IsFullyOurs(src, dst) && !IsLiveOwnSwapPair(src, dst, out _);

        /// <summary>src 归本产品，且 dst 为空或同样归本产品。</summary>
        public static bool IsFullyOurs(string src, string dst)
            => IsOurEntry(src) && (string.IsNullOrEmpty(dst) || IsOurEntry(dst));

        /// <param name="fileName">要清掉的队列对所涉及的文件名（例 "EthercatDrv.sys"）。</param>
        public static bool ClearEntriesForFileName(string fileName)
        {
            // An empty name has nothing to match, so this reports success without opening the
            // registry.
            if (string.IsNullOrEmpty(fileName)) return true;
            // Unlike ClearOurEntries, this predicate does not check liveness, so a matching live
            // swap pair is removed too. Pairs with a foreign half are never dropped.
            return RewritePairs(
                (src, dst) => IsFullyOurs(src, dst) && (IsSameFileName(src, fileName) || IsSameFileName(dst, fileName)),
                $"同名 {fileName}");
        }

        /// <summary>
        /// Only the last path component of the normalised entry is compared, case-insensitively.
        /// </summary>
        private static bool IsSameFileName(string entry, string fileName)
            => !string.IsNullOrEmpty(entry)
               && !string.IsNullOrEmpty(fileName)
               && string.Equals(Path.GetFileName(NormalizeEntry(entry)), fileName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 换入对是否仍「活」：armed 时间戳不早于本次开机 = 挂上后还没开过机，换入还没轮到执行。
        /// 删除对、白名单外的对、无时间戳的对一律按不活处理。
        /// </summary>
        public static bool IsLiveOwnSwapPair(string src, string dst, out string detail)
        {
            string dstN = NormalizeEntry(dst);
            // An empty normalised destination means a delete pair, which is never kept as live.
            if (string.IsNullOrEmpty(dstN))
            {
                detail = $"删除对, 不归换入对保留 (装侧收尾照旧清): {DescribePair(src, dst)}";
                return false;
            }
            // Replace pairs that fail the gate's replace rules are treated as leftovers.
            if (RebootQueueGate.JudgeReplace(src, dst, out var why) != RebootQueueVerdict.Allowed)
            {
                detail = $"不是换入对 (白名单外), 按残留清: {why}";
                return false;
            }

            // Both times are UTC. For example, a boot at 08:00 and an armed stamp at 09:30 gives
            // live. A stamp from the previous day with the pair still present means that boot did
            // not perform the swap, so the pair is dead.
            DateTime? armedUtc = TryReadSwapArmedUtc();
            DateTime bootUtc = CurrentBootUtc();
            // Without a stamp, liveness cannot be shown, so the pair counts as dead.
            if (armedUtc is null)
            {
                detail = $"死换入对: 无 armed 时间戳, 换入还会不会发生证明不了 — {DescribePair(src, dst)}";
                return false;
            }
            if (armedUtc.Value >= bootUtc)
            {
                // The note on whether the source file exists only changes the detail text, not the
                // live result.
                detail = $"活换入对: armed {armedUtc.Value:u} 不早于本次开机 {bootUtc:u} " +
                         $"(armed 后没开过机, 换入还没轮到执行) — {DescribePair(src, dst)}" +
                         (SafeFileExists(NormalizeEntry(src)) ? " (换入源仍在盘上)" : " (⚠ 换入源已不在盘上, 开机换不入)");
                return true;
            }
            detail = $"死换入对: armed {armedUtc.Value:u} 早于本次开机 {bootUtc:u} 而对仍在 = 那次开机没换成 — {DescribePair(src, dst)}";
            return false;
        }

        /// <summary>本次开机时刻（UTC）= 现在 − 开机以来的毫秒数。</summary>
        public static DateTime CurrentBootUtc()
            => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

        private static void StampSwapArmedOrThrow(DateTime armedUtc)
        {
            try
            {
                // The product key is opened or created, and the time is stored in round-trip "o"
                // format, which TryReadSwapArmedUtc parses back.
                using var k = Registry.LocalMachine.CreateSubKey(CmdTokens.SoftwareProductKey, writable: true);
                if (k is null) throw new InvalidOperationException("产品状态键打不开, armed 时间戳落不下");
                k.SetValue(SwapArmedUtcValueName, armedUtc.ToString("o"), RegistryValueKind.String);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                InstallerLogger.Error(LogModule, $"armed 时间戳写入失败: {ex.GetType().Name} — {ex.Message}", ex);
                // Registry failures are wrapped in InvalidOperationException, so callers see one
                // exception type for every stamp failure.
                throw new InvalidOperationException($"armed 时间戳写入失败: {ex.Message}", ex);
            }
        }

        private static DateTime? TryReadSwapArmedUtc()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(CmdTokens.SoftwareProductKey, writable: false);
                string? raw = k?.GetValue(SwapArmedUtcValueName) as string;
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // AssumeUniversal together with AdjustToUniversal keeps the parsed value in UTC
                // for the comparison with CurrentBootUtc. An unparsable string yields null, the
                // same as a missing value.
                return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                                         System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                         out var v) ? v : null;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"armed 时间戳读不到 (按无时间戳处理): {ex.GetType().Name} — {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// An exception counts as the file not being there. The result only shapes the live-pair
        /// detail text.
        /// </summary>
        private static bool SafeFileExists(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, $"文件存在性判不了, 按不在算: {path} — {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A delete pair is recognised by an empty normalised destination, the same test
        /// IsLiveOwnSwapPair uses.
        /// </summary>
        private static string DescribePair(string src, string dst)
            => string.IsNullOrEmpty(NormalizeEntry(dst))
                ? $"删除对 [{NormalizeEntry(src)}]"
                : $"换入对 [{NormalizeEntry(src)}] → [{NormalizeEntry(dst)}]";

        /// <summary>
        /// Any value other than Confirmed or Missing, including Unknown, gets the cannot-confirm
        /// text.
        /// </summary>
        public static string Describe(RebootQueueCheck check, string what) => check switch
        {
            RebootQueueCheck.Confirmed => $"已登记进重启队列: {what}",
            RebootQueueCheck.Missing => $"重启队列里没有这一条 (登记没落上, 重启后不会执行): {what}",
            _ => $"重启队列读不到, 无法确认是否已登记 (判不了 ≠ 已登记): {what}",
        };
    }
}
