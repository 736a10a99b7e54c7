/*
 * Decides whether a pending reboot should block setup by reading three registry sources and
 * passing their states to PreflightJudge.JudgeRebootPending. Check calls ProbeAndJudge, which runs
 * the rename-queue probe and the two flag probes (CBS and Windows Update). Each probe returns a
 * ProbeReading with a state, reason, evidence and warning, and the reason and evidence strings are
 * built from those readings. The rename queue is judged pair by pair. Product-owned entries are
 * tolerated; foreign entries that touch product paths and still exist on disk make the reading
 * Pending; entries whose file state cannot be read make it Unreadable. Exceptions become Unknown
 * results, never a pass.
 */
using Microsoft.Win32;

namespace DXApplication1.Services;

    public sealed class RebootPendingGate : IPreflightGate
    {
        /// <summary>
        /// Outcome of classifying one foreign rename-queue pair: already done on disk, touching
        /// product files that still exist, touching only third-party files, or touching product
        /// files whose file state could not be read.
        /// </summary>
        private enum ForeignKind
        {
            Satisfied,
            BlocksOurInstall,
            ForeignOnly,
            Undeterminable
        }

        /// <summary>
        /// Registry subkeys under HKLM that the probes actually open.
        /// </summary>
        private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string ComponentBasedServicing = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
        private const string WindowsUpdate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";

        /// <summary>
        /// Display forms of the three values with the HKLM prefix; they appear only in reason and
        /// evidence text and are never opened.
        /// </summary>
        private const string RenameValuePath = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\PendingFileRenameOperations";
        private const string CbsValuePath = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string WuValuePath = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

        public string Name => "待重启";

        public bool AppliesTo(Models.SetupAction action)
        {
            // The gate is skipped for uninstall and runs for every other setup action.
            return action != Models.SetupAction.Uninstall;
        }

        public PreflightResult Check(string installRoot)
        {
            try
            {
                // The warning is forwarded only on Pass; any verdict other than Pass or Reject
                // falls to the default branch and reports Unknown.
                var (verdict, reason, evidence, warning) = ProbeAndJudge(installRoot);
                switch (verdict)
                {
                    case GateVerdict.Pass:
                        return PreflightResult.Pass(Name, reason + "。实读: " + evidence, warning);
                    case GateVerdict.Reject:
                        return PreflightResult.Reject(Name, "系统有未完成的重启动作 (" + reason + "), 请先重启电脑, 再运行安装程序。实读: " + evidence);
                    default:
                        return PreflightResult.Unknown(Name, "待重启状态无法确认 (判不了, 不放行): " + reason + "。实读: " + evidence);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the probes becomes Unknown, so a failure cannot turn into
                // a pass.
                return PreflightResult.Unknown(Name, "待重启状态无法确认 (判不了, 不放行): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// With installRoot null, only the product's own entries, branded file names, matching
        /// driver-store packages and the common data folder mark a path as the product's.
        /// </summary>
        internal static (GateVerdict verdict, string reason, string evidence, string warning) ProbeAndJudge(string? installRoot = null)
        {
            // The order of readings fixes the order of reason and evidence segments: rename queue
            // first, then CBS, then Windows Update.
            var readings = new List<PreflightJudge.ProbeReading>
            {
                ProbePendingFileRename(installRoot),
                ProbeRebootValue(ComponentBasedServicing, "RebootPending", CbsValuePath, "系统组件服务要求重启"),
                ProbeRebootValue(WindowsUpdate, "RebootRequired", WuValuePath, "系统更新要求重启")
            };

            var inputs = new List<PreflightJudge.SourceState>();
            var warnings = new List<string>();
            foreach (var r in readings)
            {
                inputs.Add(r.State);
                // Warnings from Pending readings are dropped; every other reading's non-empty
                // warning is joined with "; " into the returned warning.
                if (r.State != PreflightJudge.SourceState.Pending)
                {
                    var w = r.Warning;
                    if (!string.IsNullOrEmpty(w))
                    {
                        warnings.Add(w);
                    }
                }
            }

            // The judge sees only the states; the reason and evidence text is built afterwards
            // from the same readings.
            var verdict = PreflightJudge.JudgeRebootPending(inputs);
            return (verdict, DescribeReason(verdict, readings), DescribeEvidence(readings), string.Join("; ", warnings));
        }

        // 文件名带 Garlavex 品牌前缀时, 认作本产品文件的后缀.
        private static readonly string[] ProductFileExtensions = [".sys", ".dll", ".cat", ".inf"];

        /// <summary>
        /// A missing key or value, or a blank single string, counts as Clear. A non-MultiString
        /// value with content is Unreadable, and so is any exception while opening or reading. A
        /// MultiString array goes to JudgeRenameQueue.
        /// </summary>
        private static PreflightJudge.ProbeReading ProbePendingFileRename(string? installRoot)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SessionManager);
                if (key == null)
                {
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                        RenameValuePath + " 所在键不存在, 无排队中的文件变更", "");
                }

                // 值不存在: RegistryKey.GetValue 返回 null — 无待办, 与 CBS/WU 两路同构, 不是读不到.
                var raw = key.GetValue("PendingFileRenameOperations");
                if (raw == null)
                {
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                        RenameValuePath + " 值不存在, 无排队中的文件变更", "");
                }

                // 值存在但形态不是 MultiString → 读不出 [源,目标] 对子 → 第 1 路不可读, fail closed.
                if (raw is not string[] ops)
                {
                    // A plain string is accepted only when empty or whitespace; "  " gives Clear,
                    // while any visible text gives Unreadable.
                    if (raw is string single)
                    {
                        // 单值 String 形态: 空/空白 = 无待办, 非空 = 形态读不懂 → 不可读.
                        return single.Trim().Length == 0
                            ? new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                                RenameValuePath + " 值为空 (" + DescribeValueShape(raw) + "), 无排队中的文件变更", "")
                            : new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Unreadable, "第 1 路 (排队中的文件替换/删除) 形态读不懂",
                                RenameValuePath + " 形态不是 MultiString, 读不出 [源,目标] 对子: " + DescribeValueShape(raw), "");
                    }

                    // Any other shape, such as a DWord or Binary value, is spelled out by
                    // DescribeValueShape in the evidence.
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Unreadable, "第 1 路 (排队中的文件替换/删除) 形态读不懂",
                        RenameValuePath + " 形态不是 MultiString, 读不出 [源,目标] 对子: " + DescribeValueShape(raw), "");
                }

                return JudgeRenameQueue(ops, installRoot);
            }
            catch (Exception ex)
            {
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Unreadable, "第 1 路 (排队中的文件替换/删除) 读不到",
                    RenameValuePath + " 读取异常: " + ex.GetType().Name + ": " + ex.Message, "");
            }
        }

        /// <summary>
        /// 逐对裁判排队:
        /// - 属本产品的一个完整对 → 新版安装接管, 不阻塞;
        /// - 别家条目落到本产品文件且文件还在 → 挡; 文件系统状态读不到 → Unknown;
        /// - 只关第三方文件 → 不硬卡, 只摆出来.
        /// 文件已经不在 = 那条排队动作是过去式 → 判完成, 不当挡.
        /// 两边都空白的对子只计数, 不当条目.
        /// </summary>
        private static PreflightJudge.ProbeReading JudgeRenameQueue(string[] ops, string? installRoot)
        {
            // A value with zero entries has no work queued and counts as Clear.
            if (ops.Length == 0)
            {
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                    RenameValuePath + " 值存在但无条目 (MultiString 0 条), 无排队中的文件变更", "");
            }

            // ourPairs and otherPairs split the non-blank pairs. satisfiedPairs, foreignOnlyPairs
            // and blockingPairs subdivide otherPairs, and Undeterminable pairs land in none of
            // them. blankEntries counts entries, not pairs.
            int ourPairs = 0, otherPairs = 0, blankEntries = 0, blockingPairs = 0;
            int satisfiedPairs = 0, foreignOnlyPairs = 0;
            // Samples are capped: two each for product pairs and raw foreign pairs, and three each
            // for blocking and foreign-only paths through the Add*Sample helpers.
            var otherSamples = new List<string>();
            var foreignOnlySamples = new List<string>();
            var blockingSamples = new List<string>();
            var ourSamples = new List<string>();
            // Holds only the first Undeterminable entry's description and stays empty if none
            // occurred.
            string unreadable = "";

            // Walks the entries two at a time as [source, target]. With five entries, i takes 0
            // and 2, and entry 4 is left for the odd-tail step below.
            for (int i = 0; i + 1 < ops.Length; i += 2)
            {
                // Null array elements are treated as empty strings.
                var src = ops[i] ?? "";
                var dst = ops[i + 1] ?? "";

                // 两边都空白: 只计数; 只有一边非空的对子照常分类.
                if (IsBlankEntry(src) && IsBlankEntry(dst))
                {
                    blankEntries += 2;
                    continue;
                }

                // Pairs that RebootQueueService judges fully the product's are never checked on
                // disk.
                if (RebootQueueService.IsFullyOurs(src, dst))
                {
                    ourPairs++;
                    if (ourSamples.Count < 2)
                        ourSamples.Add(DescribePair(src, dst));
                    continue;
                }

                otherPairs++;
                if (otherSamples.Count < 2)
                    otherSamples.Add(DescribePair(src, dst));

                // why is used only when the pair is Undeterminable.
                var kind = ClassifyForeign(src, dst, installRoot, out var why);
                if (kind == ForeignKind.BlocksOurInstall)
                {
                    // Pairs that touch product files and still exist on disk are counted in
                    // blockingPairs. A non-zero count makes the reading Pending, not
                    // Unreadable.
                    blockingPairs++;
                    AddBlockingSample(blockingSamples, src, dst, installRoot, "");
                    continue;
                }

                if (kind == ForeignKind.Satisfied)
                {
                    satisfiedPairs++;
                    continue;
                }

                if (kind == ForeignKind.Undeterminable)
                {
                    // Only the first undeterminable pair is kept for the evidence; later ones are
                    // skipped without a record.
                    if (unreadable == "")
                        unreadable = DescribePair(src, dst) + " (" + why + ")";
                    continue;
                }

                // The only remaining kind here is ForeignOnly.
                foreignOnlyPairs++;
                AddSourceSample(foreignOnlySamples, src, dst, "");
            }

            // 奇数条: 末尾一条落了单 — 它自己就是一个有效条目 (单条删除动作), 不是可有可无的后半边.
            // 落了单也归该本产品/别家/空白三类, 不让"奇数"当免死牌.
            if (ops.Length % 2 != 0)
            {
                // A lone tail is classified with an empty target, so ClassifyForeign probes the
                // tail itself on disk.
                var tail = ops[ops.Length - 1] ?? "";
                if (IsBlankEntry(tail))
                {
                    blankEntries++;
                }
                else if (RebootQueueService.IsOurEntry(tail))
                {
                    ourPairs++;
                    if (ourSamples.Count < 2)
                        ourSamples.Add(Snip(tail) + " (未成对尾条)");
                }
                else
                {
                    otherPairs++;
                    var kind = ClassifyForeign(tail, "", installRoot, out var tailWhy);
                    // A Satisfied tail adds to otherPairs only; it is not counted in
                    // satisfiedPairs.
                    if (kind == ForeignKind.BlocksOurInstall)
                    {
                        blockingPairs++;
                        AddBlockingSample(blockingSamples, tail, "", installRoot, " (未成对尾条)");
                    }
                    else if (kind == ForeignKind.ForeignOnly)
                    {
                        foreignOnlyPairs++;
                        AddSourceSample(foreignOnlySamples, tail, "", " (未成对尾条)");
                    }
                    else if (kind == ForeignKind.Undeterminable && unreadable == "")
                    {
                        unreadable = Snip(tail) + " (未成对尾条) (" + tailWhy + ")";
                    }
                }
            }

            string queueShape = "MultiString " + ops.Length + " 条" + (ops.Length % 2 != 0 ? " (奇数, 对子可能撕开)" : "");
            // Example: entries [a,b,c,d,""] with a→b the product's and c→d foreign-only give
            // "MultiString 5 条 (奇数, 对子可能撕开), 本产品 1 对 + 别家 1 对 (其中只关第三方文件 1 对, ...), 空/归一后为空 1 条".
            string classCounts = "本产品 " + ourPairs + " 对 + 别家 " + otherPairs + " 对"
                + (satisfiedPairs > 0 ? " (其中已作废 " + satisfiedPairs + " 对, 不拦)" : "")
                + (foreignOnlyPairs > 0 ? " (其中只关第三方文件 " + foreignOnlyPairs + " 对, 与本产品无关, 已放行)" : "")
                + (blankEntries > 0 ? ", 空/归一后为空 " + blankEntries + " 条" : "");
            string evidence = RenameValuePath + " " + queueShape + ", " + classCounts;
            // Precedence: an undeterminable product entry makes the reading Unreadable even if
            // blocking pairs were also found. Blocking pairs come next and give Pending; only then
            // is the queue Clear.
            if (unreadable.Length > 0)
            {
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Unreadable, "第 1 路 (排队中的文件替换/删除) 有条目落到本产品路径却判不了文件系统状态",
                    evidence + "; 判不了条目: " + unreadable, "");
            }

            if (blockingPairs > 0)
            {
                string detail = "本产品文件的待重启操作未完成: " + string.Join(" ; ", blockingSamples)
                    + " — 开机时会替换/删除本产品的同一批文件, 覆盖或删除本次安装装入的内容, 必须先重启";
                // When there are more blocking pairs than the three samples, the total is
                // appended; for example, 5 pairs gives "(共 5 对, 列前 3 条)".
                if (blockingPairs > blockingSamples.Count)
                    detail += " (共 " + blockingPairs + " 对, 列前 " + blockingSamples.Count + " 条)";
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Pending, detail, evidence, "");
            }

            // The foreign-only note travels as the reading's warning, which ProbeAndJudge keeps
            // because the state is Clear.
            string foreignOnlyNote = foreignOnlyPairs > 0
                ? "检测到第三方待重启 " + foreignOnlyPairs + " 项 (与本产品无关, 已放行): " + string.Join(" ; ", foreignOnlySamples)
                : "";
            string otherNote = otherPairs > 0
                ? "; 别家条目原文 (前 " + otherSamples.Count + " 条, 与本产品无关, 不拦装): " + string.Join(" ; ", otherSamples)
                : "";
            // Product pairs alone still give Clear, with a reason naming their count so it shows
            // up in the Pass message.
            if (ourPairs > 0)
            {
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear,
                    "检测到本产品驱动开机删除队列 " + ourPairs + " 对 (安装新版接管, 不阻塞)",
                    evidence + "; 本产品条目原文 (前 " + ourSamples.Count + " 条): " + string.Join(" ; ", ourSamples) + otherNote,
                    foreignOnlyNote);
            }

            // Without product pairs the reason stays empty unless foreign-only pairs exist, so
            // DescribeReason then leaves this source out on Pass.
            return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear,
                foreignOnlyPairs > 0 ? "本产品无待重启动作 (第三方待重启项已放行)" : "",
                evidence + (otherPairs > 0 ? otherNote : " (无排队中的文件变更)"), foreignOnlyNote);
        }

        /// <summary>
        /// 别家条目的三分裁判: 碰本产品那片地(品牌文件名 / Garlavex 驱动仓包 / 本产品数据目录 / 安装根)且文件还在 → 挡;
        /// 文件系统状态读不到且它碰本产品 → Unknown; 只关第三方文件 → 放行(与本产品无关, 已摆出来不硬卡).
        /// </summary>
        private static ForeignKind ClassifyForeign(string src, string dst, string? installRoot, out string why)
        {
            why = "";
            // Ownership is judged from both sides, but only one side is probed on disk: the
            // source, or the target when the source is blank.
            bool ours = IsOurProductPath(src, installRoot) || IsOurProductPath(dst, installRoot);
            string probedEntry = IsBlankEntry(src) ? dst : src;
            // An entry already gone, or an empty directory, is Satisfied before ownership is
            // considered, so product entries can pass this way too.
            if (IsAlreadySatisfied(probedEntry, out bool unreadable, out var probeWhy))
            {
                return ForeignKind.Satisfied;
            }

            if (ours)
            {
                why = unreadable ? "本产品文件的待办, 文件系统状态判不了: " + probeWhy : "待办会动到本产品文件";
                return unreadable ? ForeignKind.Undeterminable : ForeignKind.BlocksOurInstall;
            }

            // Third-party entries are ForeignOnly whether or not their file state could be read.
            why = unreadable ? "只关第三方文件 (文件系统状态判不了, 照样放行): " + probeWhy : "只关第三方文件, 与本产品无关, 放行";
            return ForeignKind.ForeignOnly;
        }

        /// <summary>
        /// A path is the product's if RebootQueueService recognises the raw entry, or if its full
        /// path meets any of these tests: a branded file name, inside a matching driver-store
        /// package, under the common-data product folder, or under installRoot. A path that
        /// GetFullPath rejects is treated as not the product's.
        /// </summary>
        private static bool IsOurProductPath(string entry, string? installRoot)
        {
            if (IsBlankEntry(entry)) return false;
            var norm = RebootQueueService.NormalizeEntry(entry);
            if (norm.Length == 0) return false;
            if (RebootQueueService.IsOurEntry(entry)) return true;
            string full;
            try { full = Path.GetFullPath(norm); }
            catch { return false; }

            if (IsOurBrandFileName(full)) return true;
            if (IsInOurDriverStorePackage(full)) return true;

            var ourData = ProductDataRoot();
            if (ourData.Length > 0 && IsUnder(full, ourData)) return true;

            if (string.IsNullOrWhiteSpace(installRoot)) return false;
            try
            {
                // installRoot is normalised the same way as entries before the prefix comparison.
                var root = Path.GetFullPath(RebootQueueService.NormalizeEntry(installRoot));
                return IsUnder(full, root);
            }
            catch { return false; }
        }

        /// <summary>本产品的 sys/dll/cat/inf 都带 Garlavex 品牌前缀.</summary>
        private static bool IsOurBrandFileName(string fullPath)
        {
            var name = Path.GetFileName(fullPath) ?? "";
            // The file name must start with Garlavex and end in one of ProductFileExtensions; any
            // directory qualifies.
            if (name.Length <= 5 || !name.StartsWith("Garlavex", StringComparison.OrdinalIgnoreCase)) return false;
            // Extensions are compared case-insensitively, so ".SYS" matches too.
            foreach (var ext in ProductFileExtensions)
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// 条目落在 System32\DriverStore\FileRepository 下, 且包目录以本产品前缀开头.
        /// </summary>
        private static bool IsInOurDriverStorePackage(string fullPath)
        {
            try
            {
                // The repository path is built from the System folder; if SystemDirs.IsUsableDir
                // rejects that folder, nothing is treated as a product package.
                var sysRoot = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (!SystemDirs.IsUsableDir(sysRoot)) return false;
                var repo = Path.GetFullPath(Path.Combine(sysRoot, CmdTokens.DriverStoreWord, "FileRepository"));
                if (!IsUnder(fullPath, repo)) return false;
                // Removes the repository prefix plus one separator, leaving "package\...". The
                // package folder name is the first segment. Example: repo\garlavex_x.inf_1\a.sys
                // gives top "garlavex_x.inf_1".
                var rel = fullPath[(repo.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).Length..];
                var pkg = rel.IndexOf(Path.DirectorySeparatorChar);
                var top = pkg < 0 ? rel : rel[..pkg];
                // Two package-name prefixes are accepted, compared case-insensitively.
                return top.StartsWith("darrart", StringComparison.OrdinalIgnoreCase)
                    || top.StartsWith("garlavex", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the product folder under common application data in full form, or empty when it
        /// cannot be built; IsOurProductPath skips the check on empty.
        /// </summary>
        private static string ProductDataRoot()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrEmpty(appData)) return "";
                return Path.GetFullPath(Path.Combine(appData, "Garlavex"));
            }
            catch { return ""; }
        }

        private static bool IsUnder(string path, string root)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
            // A separator is appended before the prefix match, so C:\Garlavex does not match
            // C:\GarlavexOther\x. The root itself, with no trailing part, does not count as under.
            var rootNorm = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The match is case-insensitive on the whole prefix including the appended separator.
            return path.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 文件系统状态裁判: 条目指的路径还在不在.
        /// 不存在或是空目录 = 那条排队动作是过去式, 视作已完成; 读不到 = 状态不明, 上层据此判不了;
        /// 还在 (文件或非空目录) = 未完成.
        /// </summary>
        private static bool IsAlreadySatisfied(string entry, out bool unreadable, out string why)
        {
            unreadable = false;
            why = "";
            // An entry that normalises to nothing cannot be located, so it is reported as
            // unreadable rather than done.
            var norm = RebootQueueService.NormalizeEntry(entry);
            if (norm.Length == 0)
            {
                unreadable = true;
                why = "路径还原不出";
                return false;
            }

            try
            {
                // GetAttributes throws for a missing path, which the first catch maps to done; an
                // existing file falls through to false.
                var attrs = File.GetAttributes(norm);
                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // Only the first child is requested, so a large directory is not listed in
                    // full.
                    var it = Directory.EnumerateFileSystemEntries(norm).GetEnumerator();
                    try
                    {
                        return !it.MoveNext();
                    }
                    finally
                    {
                        it.Dispose();
                    }
                }

                return false;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing file and a missing parent directory both mean the queued action has
                // already taken effect.
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure, such as access denied, leaves the state unknown rather than
                // done.
                unreadable = true;
                why = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        private static bool IsBlankEntry(string? entry)
        {
            // An entry that normalises to nothing also counts as blank, so such pairs add to
            // blankEntries instead of being classified.
            return string.IsNullOrWhiteSpace(entry) || RebootQueueService.NormalizeEntry(entry).Length == 0;
        }

        /// <summary>
        /// 条目指向的路径(归一形式优先, 原文兜底); 供样本落句用.
        /// </summary>
        private static string SourcePathOf(string src, string dst)
        {
            // Uses the source unless it is blank, prefers its normalised form and falls back to
            // the raw text; the result is cut to 120 characters.
            var path = !IsBlankEntry(src) ? src ?? "" : dst ?? "";
            var norm = RebootQueueService.NormalizeEntry(path);
            return Snip(norm.Length > 0 ? norm : path);
        }

        private static void AddSourceSample(List<string> samples, string src, string dst, string suffix)
        {
            // At most three samples are kept; later pairs are still counted but not listed.
            if (samples.Count >= 3) return;
            samples.Add(SourcePathOf(src, dst) + suffix);
        }

        /// <summary>阻拦类样本: 取落到本产品路径的那一侧.</summary>
        private static void AddBlockingSample(List<string> samples, string src, string dst, string? installRoot, string suffix)
        {
            if (samples.Count >= 3) return;
            samples.Add(OurPathOf(src, dst, installRoot) + suffix);
        }

        /// <summary>
        /// "落到本产品路径"侧的文件路径: src 是本产品落脚点就用 src, 否则 dst; 两边都不像本产品才退化取来源侧.
        /// </summary>
        private static string OurPathOf(string src, string dst, string? installRoot)
        {
            if (!IsBlankEntry(src) && IsOurProductPath(src, installRoot))
            {
                var norm = RebootQueueService.NormalizeEntry(src);
                return Snip(norm.Length > 0 ? norm : src);
            }

            if (!IsBlankEntry(dst) && IsOurProductPath(dst, installRoot))
            {
                var norm = RebootQueueService.NormalizeEntry(dst);
                return Snip(norm.Length > 0 ? norm : dst);
            }

            return SourcePathOf(src, dst);
        }

        /// <summary>
        /// "<源> → <目标或删除>" 的人话形式, 供报告里列样本用.
        /// </summary>
        private static string DescribePair(string src, string dst)
        {
            // An empty target in the rename queue means deletion, hence "(删除)".
            var s = string.IsNullOrWhiteSpace(src) ? "(空源)" : Snip(src);
            var d = string.IsNullOrWhiteSpace(dst) ? "(删除)" : Snip(dst);
            return s + " → " + d;
        }

        private static string Snip(string s, int max = 120)
        {
            s ??= "";
            // A 130-character path with the default max becomes its first 120 characters followed
            // by "...".
            return s.Length <= max ? s : s[..max] + "...";
        }

        /// <summary>
        /// 值存在但判不了时的形态人话: 留给宣判行写明"读到/形态是什么", 收到报告的人直接知道去看哪一层.
        /// </summary>
        private static string DescribeValueShape(object? raw)
        {
            // Maps the .NET types that RegistryKey.GetValue returns for each registry kind to a
            // short description; strings are cut to 60 characters.
            return raw switch
            {
                null => "不存在",
                string[] ss => "MultiString " + ss.Length + " 条",
                string s1 => "String \"" + Snip(s1, 60) + "\"",
                int i => "DWord=" + i,
                long l => "QWord=" + l,
                byte[] b => "Binary " + b.Length + " 字节",
                _ => raw.GetType().Name + "=" + Snip(Convert.ToString(raw) ?? "", 60)
            };
        }

        /// <summary>
        /// 重启动作的值信号: 只有"存在 + 内容是真信号"才算动作;
        /// REG_DWORD=0 / 空串 = 空壳残留;
        /// 全是空串的数组 = MultiString 空壳.
        /// </summary>
        private static bool IsMeaningfulRebootFlag(object? raw)
        {
            // Any type not listed, such as long or byte[], counts as a real signal even when it is
            // zero or empty.
            return raw switch
            {
                null => false,
                int i => i != 0,
                string s => s.Length > 0,
                string[] arr => arr.Any(e => !string.IsNullOrEmpty(e)),
                _ => true
            };
        }

        /// <summary>
        /// 第 2/3 路 (CBS/WindowsUpdate) 存在信号探针: 同名子键在即判存在, 同名值有真内容才判存在.
        /// 空壳如实归 Clear 并写明空壳形态.
        /// </summary>
        private static PreflightJudge.ProbeReading ProbeRebootValue(string subKey, string valueName, string valuePath, string label)
        {
            try
            {
                // A missing parent key means no signal and counts as Clear.
                using var key = Registry.LocalMachine.OpenSubKey(subKey);
                if (key == null)
                {
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                        valuePath + " 所在键不存在", "");
                }

                // Windows signals these two with a subkey of that name; a same-named value is
                // still read below.
                using var flag = key.OpenSubKey(valueName);
                if (flag != null)
                {
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Pending, label,
                        valuePath + " 子键存在", "");
                }

                // Reached only when no subkey of that name exists.
                var raw = key.GetValue(valueName);
                if (!IsMeaningfulRebootFlag(raw))
                {
                    return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Clear, "",
                        valuePath + " " + (raw == null ? "值不存在" : DescribeValueShape(raw) + " (空壳, 不构成重启动作)"), "");
                }

                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Pending, label,
                    valuePath + " 值存在 (" + DescribeValueShape(raw) + ")", "");
            }
            catch (Exception ex)
            {
                // The subkey and value reads share this catch, so any failure makes the source
                // Unreadable, with its label as the reason.
                return new PreflightJudge.ProbeReading(PreflightJudge.SourceState.Unreadable, label + " 读不到",
                    valuePath + " 读取异常: " + ex.GetType().Name + ": " + ex.Message, "");
            }
        }

        /// <summary>
        /// Chooses which readings' reasons explain the verdict. Pass uses every non-empty reason,
        /// Reject uses Pending and Unreadable readings, and other verdicts use only Unreadable
        /// ones. If nothing is chosen, Pass reads as no pending reboot and other verdicts get a
        /// generic phrase.
        /// </summary>
        private static string DescribeReason(GateVerdict verdict, List<PreflightJudge.ProbeReading> readings)
        {
            var parts = new List<string>();
            foreach (var r in readings)
            {
                bool matter = verdict switch
                {
                    GateVerdict.Pass => r.Reason.Length > 0,
                    GateVerdict.Reject => r.State is PreflightJudge.SourceState.Pending or PreflightJudge.SourceState.Unreadable,
                    _ => r.State == PreflightJudge.SourceState.Unreadable
                };
                if (matter && r.Reason.Length > 0)
                {
                    parts.Add(r.Reason);
                }
            }

            if (parts.Count == 0)
            {
                return verdict == GateVerdict.Pass ? "无待重启动作" : "各路读数汇不出短因";
            }

            return string.Join("; ", parts);
        }

        private static string DescribeEvidence(List<PreflightJudge.ProbeReading> readings)
        {
            // Evidence from all three readings, in probe order, joined by " | ".
            return string.Join(" | ", readings.Select(r => r.Evidence));
        }
    }
