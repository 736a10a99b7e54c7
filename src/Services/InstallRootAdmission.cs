/*
 * Decides whether an install root given on the command line can be used for a setup action, and
 * which directory the action should work on. Analyze trims and unquotes the raw string, then runs
 * ordered shape and location checks and reports exactly one RootIssue with the normalized path.
 * Evaluate asks the action's IRootPolicy how to tolerate that issue and builds a RootDecision. For
 * roles that need a product fingerprint, ResolveUninstallTarget keeps the operative root only if
 * it holds a fingerprint file; otherwise ResolveInstalled searches the registry-recorded location,
 * the default root and the hint, in that order. If nothing is found, ProbeProductResidue chooses
 * between reporting no install and degrading to the steps that need no directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DXApplication1.Models;
using Microsoft.Win32;

namespace DXApplication1.Services
{
    /// <summary>安装目录的取舍 (路径不可用时怎么办) —— 纯静态判定, 无副作用。</summary>
    /// <remarks>
    /// <para>
    /// 命令行传进来的路径只是"候选"。先判它的形态与所在位置能不能用,
    /// 再按动作角色 (<see cref="IRootPolicy"/>) 决定是接受、降级还是拒绝。
    /// 需要产品指纹的角色 (卸载) 还要把操作根解析成真实存在的本产品安装目录。
    /// </para>
    /// <para>只依赖 .NET, 不引 DevExpress、不引 UI。</para>
    /// </remarks>
    internal static class InstallRootAdmission
    {
        /// <summary>产品默认安装根。</summary>
        public const string DefaultRoot = @"C:\GARLAVEX\EtherCAT_Master";

        /// <summary>本产品的卸载条目子键 (HKLM), 安装位置记录在值 CmdTokens.ArpLocationName 里。</summary>
        internal const string UninstallEntryRegistryPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarlavexEtherCAT";

        /// <summary>Windows 老 API 的 MAX_PATH (带 \\?\ 前缀可豁免; 我们不用那个前缀)。</summary>
        internal const int MaxPathChars = 260;

        /// <summary>路径长度预算里在根与最长载荷条目之外再留的余量。</summary>
        internal const int PathLengthHeadroom = 20;

        /// <summary>
        /// Module tag passed to every InstallerLogger call in this class.
        /// </summary>
        private const string LogModule = "PathAdmission";

        /// <summary>
        /// Maps an action to its policy singleton. Repair gets the strict policy and Uninstall the
        /// uninstall policy; any other SetupAction value falls through to the install policy.
        /// </summary>
        internal static IRootPolicy PolicyFor(SetupAction action)
        {
            switch (action)
            {
                case SetupAction.Repair:
                    return StrictRootPolicy.Instance;
                case SetupAction.Uninstall:
                    return UninstallRootPolicy.Instance;
                default:
                    return InstallRootPolicy.Instance;
            }
        }

        // --- 去脏: 形态判定 ---

        /// <summary>看一个路径能不能用, 返回问题分类、规整后的路径与说明。</summary>
        /// <remarks>
        /// 顺序是规格: 空 → device → unc → relative → unparsable → illegal-chars → missing-volume
        /// → volume-root → system-dir → user-profile-dir → existing-file → over-length。
        /// 同一个脏值该落哪个码要保持确定, 所以判定顺序别随手调。
        /// </remarks>
        internal static (RootIssue issue, string full, string detail) Analyze(string raw)
        {
            // Null means no path was given at all, which differs from an empty string. It yields
            // no issue and no path; Evaluate handles null itself before it ever calls Analyze.
            if (raw == null)
            {
                return (RootIssue.None, null, string.Empty);
            }

            // 去首尾空白与成对引号; 没配对的引号留着, 落到 illegal-chars。
            string core = raw.Trim();
            // Quotes are stripped only when the first and last characters are the same kind. A
            // lone trailing quote such as C:\x" stays in place and is later reported by the
            // illegal-character check.
            if (core.Length >= 2
                && ((core[0] == '"' && core[core.Length - 1] == '"')
                    || (core[0] == '\'' && core[core.Length - 1] == '\'')))
            {
                // The inner text is trimmed again, so a quoted value with spaces inside the quotes
                // normalizes the same way as an unquoted one.
                core = core.Substring(1, core.Length - 2).Trim();
            }

            // An argument made only of whitespace, or only a pair of quotes, ends up empty here.
            if (core.Length == 0)
            {
                return (RootIssue.Empty, null, "路径为空");
            }

            // \\?\ / \\.\ 先于 UNC 的 \\server\ 判定
            if (core.StartsWith(@"\\?\", StringComparison.Ordinal)
                || core.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return (RootIssue.Device, null, $"不支持设备路径 (\\\\?\\ 或 \\\\.\\ 形态): {core}");
            }

            // Reached only after the device prefixes are excluded, so any remaining leading double
            // backslash is treated as a UNC share.
            if (core.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return (RootIssue.Unc, null, $"不支持网络路径 (\\\\server\\share 形态): {core}");
            }

            // 只认完整的绝对路径, 不让 GetFullPath 按当前目录补全。
            if (!Path.IsPathFullyQualified(core))
            {
                return (RootIssue.Relative, null, $"必须是绝对路径 (盘符开头), 不接受相对路径: {core}");
            }

            // The input is already fully qualified, so GetFullPath only resolves dot segments and
            // normalizes separators here; for example, C:\a\..\b becomes C:\b.
            string full;
            try
            {
                full = Path.GetFullPath(core);
            }
            catch (Exception e)
            {
                // Every exception type from GetFullPath maps to Unparsable, so Analyze reports a
                // classification instead of throwing to its caller.
                return (RootIssue.Unparsable, null, $"路径格式非法 ({e.GetType().Name}): {core}");
            }

            // The scan runs on the normalized path, and the first offending character found is
            // quoted in the detail text.
            int bad = full.IndexOfAny(new[] { '"', '<', '>', '|', '*', '?' });
            if (bad >= 0)
            {
                return (RootIssue.IllegalChars, null, $"路径含非法字符 '{full[bad]}': {core}");
            }

            // --- 探活: 那个位置值不值得继续想 ---

            string root = Path.GetPathRoot(full) ?? string.Empty;
            // Trailing separators are removed only when the path is longer than its root. C:\
            // keeps its backslash and can equal the root below, while C:\App\ becomes C:\App.
            string trimmed = full.Length > root.Length
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : full;
            // Keeps trimmed non-empty, so later comparisons and messages always have a path to
            // work with.
            if (trimmed.Length == 0)
            {
                trimmed = full;
            }

            // From this check on, the trimmed path is returned even when an issue is found,
            // because Evaluate may still use it if the policy tolerates the issue. A root that
            // cannot be read is worded differently from a root that is missing.
            PathPresence rootPresence = string.IsNullOrEmpty(root) ? PathPresence.Missing : ProbePath(root);
            if (rootPresence != PathPresence.Directory)
            {
                string shown = string.IsNullOrEmpty(root) ? trimmed : root;
                return (RootIssue.MissingVolume, trimmed, rootPresence == PathPresence.Unreadable
                    ? $"盘符/根读不到 (判不了它在不在): {shown}"
                    : $"盘符/根不存在: {shown}");
            }

            // Case-insensitive equality with the root catches a bare drive whatever its letter
            // case, for example c:\ against C:\.
            if (string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase))
            {
                return (RootIssue.VolumeRoot, trimmed,
                    $"不允许直接指到盘符根目录 ({trimmed}): 覆盖安装会按顶层通配清文件、卸载会递归清空该目录, 盘根上会波及无关文件");
            }

            if (IsUnderWindowsDirectory(trimmed))
            {
                return (RootIssue.SystemDir, trimmed, $"落在 Windows 系统目录里: {trimmed}");
            }

            if (IsUnderUserProfileDirectory(trimmed))
            {
                return (RootIssue.UserProfileDir, trimmed, $"落在用户 profile 目录树下: {trimmed}");
            }

            // Only an existing file blocks here. A missing path or an existing directory passes,
            // and an Unreadable probe is not treated as a file.
            if (ProbePath(trimmed) == PathPresence.File)
            {
                return (RootIssue.ExistingFile, trimmed, $"该路径已存在同名文件, 不是目录: {trimmed}");
            }

            // The length is measured without the trailing separator, and the limit shrinks as the
            // longest payload entry name grows.
            int longest = InstallEngine.LongestPayloadEntryName;
            int budget = BudgetFor(longest);
            if (trimmed.Length > budget)
            {
                return (RootIssue.OverLength, trimmed,
                    $"路径太长 ({trimmed.Length} 字符, 上限 {budget}): 根 + 最长载荷条目 {longest} 字符 "
                    + $"余量 {PathLengthHeadroom} 要留在 {MaxPathChars} 字符内, 否则解包时会中途报路径过长: {trimmed}");
            }

            // On success the trimmed full path is returned, not the raw input, so callers compare
            // and display the normalized form.
            return (RootIssue.None, trimmed, string.Empty);
        }

        /// <summary>安装根允许的最大长度: MAX_PATH 去掉结尾空字符、反斜杠、最长载荷条目名与余量。</summary>
        internal static int BudgetFor(int longestEntryName)
        {
            // Subtracts 1 for the terminating null and 1 for the separator between root and entry.
            // For example, with a 40-character entry name the budget is 260 - 1 - 40 - 1 - 20 =
            // 198 characters for the root.
            return MaxPathChars - 1 - longestEntryName - 1 - PathLengthHeadroom;
        }

        /// <summary>路径是否就是 Windows 目录或在它下面。</summary>
        internal static bool IsUnderWindowsDirectory(string path)
        {
            // Gathers the Windows folder, the SystemRoot variable and Environment.SystemDirectory.
            // Any source that is blank is skipped below.
            string[] candidates =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetEnvironmentVariable("SystemRoot"),
                Environment.SystemDirectory,
            };
            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }
                // The candidate's trailing separator is trimmed, so the equality test and the
                // prefix test both use one form.
                string dir = Path.TrimEndingDirectorySeparator(candidate);
                if (dir.Length == 0)
                {
                    continue;
                }
                if (string.Equals(path, dir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // A separator is appended before the prefix test, so C:\WindowsApps does not count
                // as being under C:\Windows.
                if (path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>路径是否就是用户目录树 (Users 根或当前用户 profile) 或在它下面。</summary>
        internal static bool IsUnderUserProfileDirectory(string path)
        {
            // A blank path is never treated as part of the profile tree.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            string normalized = Path.TrimEndingDirectorySeparator(path);
            var roots = new List<string>();

            // The Users root is built once from SystemDrive and again from the root of the Windows
            // folder. The two candidates may be identical, which only repeats a comparison.
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            if (!string.IsNullOrWhiteSpace(systemDrive))
            {
                roots.Add(systemDrive + @"\Users");
            }

            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string windowsRoot = null;
            // A failure from GetPathRoot is swallowed, so an odd Windows folder value only drops
            // this one candidate.
            try
            {
                windowsRoot = Path.GetPathRoot(windowsDir);
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(windowsRoot))
            {
                roots.Add(Path.Combine(windowsRoot, "Users"));
            }

            // The current user's own profile is added as well, which covers a profile stored
            // outside any Users folder.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile))
            {
                roots.Add(profile);
            }

            foreach (string candidate in roots)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }
                string dir = Path.TrimEndingDirectorySeparator(candidate);
                if (dir.Length == 0)
                {
                    continue;
                }
                if (string.Equals(normalized, dir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // The same separator-suffixed prefix test as in IsUnderWindowsDirectory keeps
                // sibling names from matching.
                if (normalized.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>按动作角色判定命令行给的安装路径能否使用, 结果写进 <paramref name="decision"/>。</summary>
        internal static void Evaluate(string raw, SetupAction action, RootSource source, out RootDecision decision)
        {
            // Every decision built from here on, including in ResolveUninstallTarget, carries this
            // policy's RejectCode.
            IRootPolicy policy = PolicyFor(action);

            // 该动作不接受命令行路径时, 用户给的路径直接拒绝。
            if (source == RootSource.CommandLine && !policy.AcceptsCommandLinePath)
            {
                // A command-line path is refused before its shape is even looked at. The rejected
                // decision carries no path.
                decision = new RootDecision(RootVerdict.RecognizedSuspect, RootIssue.None, RootTolerance.Reject, null,
                    false, false, false,
                    $"命令行对该动作不可用 (动作: {policy.Action})", policy.RejectCode);
                return;
            }

            // 没给路径: 不需要产品指纹的动作按默认根; 需要的按机器记录定位。
            if (raw == null)
            {
                // Roles that need no fingerprint get DefaultRoot without any check. Fingerprint
                // roles still have to find a real installation, starting from DefaultRoot as the
                // operative root.
                if (!policy.RequiresProductFingerprint)
                {
                    decision = new RootDecision(RootVerdict.Recognized, RootIssue.None, RootTolerance.Admit, DefaultRoot,
                        false, false, false,
                        "没有指定路径, 按默认根", policy.RejectCode);
                    return;
                }
                ResolveUninstallTarget(DefaultRoot, RootIssue.None, RootTolerance.Admit,
                    "没有指定路径, 按默认根", policy, out decision);
                return;
            }

            (RootIssue issue, string full, string detail) = Analyze(raw);
            // The policy alone decides whether each issue is admitted, degraded or rejected;
            // Analyze never rejects anything on its own.
            RootTolerance tolerance = policy.Tolerate(issue);

            // 角色不容忍的形态直接拒绝。
            if (tolerance == RootTolerance.Reject)
            {
                // A rejected decision carries no path, whatever Analyze returned.
                decision = new RootDecision(VerdictFor(issue), issue, tolerance, null, false, false, false, detail, policy.RejectCode);
                return;
            }

            if (!policy.RequiresProductFingerprint)
            {
                // full is null only for issues caught before a path is parsed (Empty, Device, Unc,
                // Relative, Unparsable, IllegalChars). If the policy tolerates one of them, the
                // action falls back to DefaultRoot.
                decision = new RootDecision(VerdictFor(issue), issue, tolerance, full ?? DefaultRoot, false, false, false, detail, policy.RejectCode);
                return;
            }

            // 形态坏到当不成路径的, 改按机器记录定位; 其余形态仍以给的路径为操作根。
            string operative = NeedsAuthoritySwitch(issue) ? null : (full ?? DefaultRoot);
            if (NeedsAuthoritySwitch(issue))
            {
                InstallerLogger.Info(LogModule, $"命令行给的路径不可用于定位目录 ({detail}), 改为按机器记录的安装位置定位: {DefaultRoot} 或注册表里记的那个位置");
            }
            ResolveUninstallTarget(operative, issue, tolerance, detail, policy, out decision);
        }

        /// <summary>形态是否坏到必须改按机器记录定位目录 (相对/非法/非法字符/卷不在)。</summary>
        internal static bool NeedsAuthoritySwitch(RootIssue issue) => issue switch
        {
            RootIssue.Relative or RootIssue.Unparsable or RootIssue.IllegalChars or RootIssue.MissingVolume => true,
            _ => false,
        };

        /// <summary>把操作根解析成真实存在的本产品安装目录: 操作根本身带产品指纹就用它,
        /// 否则按机器记录 (卸载条目、默认根) 找; 找不到时按残留探测结果决定是否降级。</summary>
        private static void ResolveUninstallTarget(string operative, RootIssue issue, RootTolerance tolerance,
            string reason, IRootPolicy policy, out RootDecision decision)
        {
            // switched is set only when the target came from ResolveInstalled. It then replaces
            // the reason in the final decision.
            string target = null;
            string switched = null;

            // The operative root wins only on a positive fingerprint match. Undeterminable is not
            // enough and sends the search to the machine records.
            if (operative != null && IsProductDirectory(operative) == FingerprintState.Match)
            {
                target = operative;
            }
            else
            {
                // The operative root is passed as the last hint, so a fingerprinted registry
                // location or DefaultRoot takes precedence over it.
                target = ResolveInstalled(operative);
                if (target != null)
                {
                    string given = operative ?? "(没有可用的路径)";
                    switched = $"你给的路径不是本产品的安装目录 (或形态不可用): {given}; "
                        + $"操作根已按机器记录换成: {target}";
                    // 换了操作根要记下来, 否则日志里看不出原先给的是哪个。
                    InstallerLogger.Warn(LogModule, switched);
                }
            }

            if (target == null)
            {
                // 判不了有没有残留时不能当作没装过。
                bool? residue = ProbeProductResidue();
                // false admits with no path as not installed. true degrades using the given or
                // default root. null also degrades, but with an Undeterminable verdict so the
                // uncertainty is reported.
                switch (residue)
                {
                    case false:
                        decision = new RootDecision(RootVerdict.Recognized, issue, RootTolerance.Admit, null,
                            false, false, true, "本机没有安装过本产品", policy.RejectCode);
                        break;
                    case true:
                        decision = new RootDecision(RootVerdict.RecognizedSuspect, issue, RootTolerance.Degrade, operative ?? DefaultRoot,
                            false, false, false,
                            "定位不到本产品的安装目录, 但机器上还有本产品的残留, 只做不需要目录判定的那几步", policy.RejectCode);
                        break;
                    default:
                        decision = new RootDecision(RootVerdict.Undeterminable, issue, RootTolerance.Degrade, operative ?? DefaultRoot,
                            false, false, false,
                            "定位不到本产品的安装目录, 也没能确认机器上有没有残留 (注册表/数据目录读不到), 只做不需要目录判定的那几步", policy.RejectCode);
                        break;
                }
                return;
            }

            // 解析出来的目录若是盘符根/系统目录/用户目录, 标记为不可递归删除。
            decision = new RootDecision(RootVerdict.Recognized, issue, tolerance, target,
                true, !IsUnsafeDeleteTarget(target), false,
                switched ?? reason, policy.RejectCode);
        }

        /// <summary>操作根是否绝不能递归清空: 空值、Windows 目录、用户 profile 树、盘符根或没有卷信息的路径。</summary>
        internal static bool IsUnsafeDeleteTarget(string path)
        {
            // Any single hit returns true. For example, D:\ is unsafe and D:\Tools is not,
            // provided D:\Tools lies outside the Windows and profile trees.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            if (IsUnderWindowsDirectory(path))
            {
                return true;
            }
            if (IsUnderUserProfileDirectory(path))
            {
                return true;
            }
            string root = Path.GetPathRoot(path) ?? string.Empty;
            if (root.Length == 0)
            {
                return true; // 没有卷信息的形态
            }
            // Both sides are trimmed the same way, so a trailing separator on either one does not
            // affect the drive-root comparison.
            return string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>没有问题的形态为"认得出", 其余为"认得出它不合用"。</summary>
        private static RootVerdict VerdictFor(RootIssue issue)
        {
            return issue == RootIssue.None ? RootVerdict.Recognized : RootVerdict.RecognizedSuspect;
        }

        // --- 产品指纹 ---

        /// <summary>产品指纹文件; 目录里任意一个以文件形式存在即 Match。</summary>
        internal static readonly string[] ProductFingerprintFiles =
        {
            "Garlavex.Core.dll",
            "Garlavex_EtherCAT_Master.exe",
            "GarlavexEthGui.exe",
        };

        /// <summary>这个目录是不是本产品的安装目录: 直接含任一指纹文件为 Match;
        /// 没有命中但有文件读不到时为 Undeterminable, 不能当成 Mismatch。</summary>
        internal static FingerprintState IsProductDirectory(string dir)
        {
            // A blank directory is never a product directory.
            if (string.IsNullOrWhiteSpace(dir))
            {
                return FingerprintState.Mismatch;
            }
            bool anyUndeterminable = false;
            // Stops at the first fingerprint found as a file; a directory with the same name does
            // not count. Unreadable probes only matter when no file is found at all.
            foreach (string name in ProductFingerprintFiles)
            {
                switch (ProbePath(Path.Combine(dir, name)))
                {
                    case PathPresence.File:
                        return FingerprintState.Match;
                    case PathPresence.Unreadable:
                        anyUndeterminable = true;
                        break;
                }
            }
            return anyUndeterminable ? FingerprintState.Undeterminable : FingerprintState.Mismatch;
        }

        // --- 定位"本机的安装在哪" ---

        /// <summary>给一次卸载找安装目录。候选依次为: 卸载条目里记录的安装位置、默认根、给定的路径;
        /// 第一个带产品指纹的候选解析成完整路径返回; 都不是时返回 null。</summary>
        internal static string ResolveInstalled(string hint)
        {
            // List order sets the priority: registry location, then DefaultRoot, then the hint.
            // The same directory may appear more than once, which only costs a repeated probe.
            var candidates = new List<string>();
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallEntryRegistryPath, writable: false);
                // Only a non-blank string value counts. A missing key, a missing value or a value
                // of another type leaves the registry candidate out.
                if (key?.GetValue(CmdTokens.ArpLocationName) is string loc && !string.IsNullOrWhiteSpace(loc))
                {
                    candidates.Add(loc.Trim());
                }
            }
            catch (Exception e)
            {
                // 注册表读不了 —— 记下来再往下试默认根
                InstallerLogger.Warn(LogModule, $"读卸载项里记录的安装位置失败: {e.GetType().Name}: {e.Message}");
            }
            candidates.Add(DefaultRoot);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                candidates.Add(hint.Trim());
            }

            foreach (string raw in candidates)
            {
                // 先剥尾随分隔符, 再证实它真是本产品的安装目录。
                string candidate = Path.TrimEndingDirectorySeparator(raw);
                // Only a positive fingerprint match is accepted; Undeterminable and Mismatch both
                // move on to the next candidate.
                if (candidate.Length == 0 || IsProductDirectory(candidate) != FingerprintState.Match)
                {
                    continue;
                }
                try
                {
                    // The first match is returned in full-path form. A candidate that GetFullPath
                    // rejects is logged and the search continues.
                    return Path.GetFullPath(candidate);
                }
                catch (Exception e)
                {
                    InstallerLogger.Warn(LogModule, $"记录里的安装位置解析失败 (跳过): {candidate} — {e.GetType().Name}: {e.Message}");
                }
            }
            return null;
        }

        // --- 探活用的基础读探 ---

        /// <summary>本机是否有本产品的残留: true 有, false 没有, null 判不了。</summary>
        internal static bool? ProbeProductResidue()
        {
            // Detect is called with null. Verdict None maps to false, Any maps to true, and every
            // other verdict maps to unknown.
            switch (ProductPresence.Detect(null).Verdict)
            {
                case PresenceVerdict.None:
                    return false;
                case PresenceVerdict.Any:
                    return true;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A single GetAttributes call tells a file from a directory. Not-found of either kind
        /// means Missing, and any other failure, such as access denied, is Unreadable so callers
        /// never mistake it for absence.
        /// </summary>
        internal static PathPresence ProbePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return PathPresence.Missing;
            }
            try
            {
                FileAttributes attrs = File.GetAttributes(path);
                return (attrs & FileAttributes.Directory) != 0 ? PathPresence.Directory : PathPresence.File;
            }
            catch (FileNotFoundException)
            {
                return PathPresence.Missing;
            }
            catch (DirectoryNotFoundException)
            {
                return PathPresence.Missing;
            }
            catch (Exception e)
            {
                InstallerLogger.DebugLog(LogModule, $"路径存在性判定不了 {path}: {e.GetType().Name}: {e.Message}");
                return PathPresence.Unreadable;
            }
        }

        /// <summary>判定结论的日志用词。</summary>
        internal static string DescribeVerdict(RootVerdict verdict) => verdict switch
        {
            RootVerdict.Recognized => "认得出",
            RootVerdict.RecognizedSuspect => "认得出它不合用",
            _ => "判不了",
        };

        /// <summary>把判定理由翻成用户能看懂的话。</summary>
        internal static string DescribeIssue(RootIssue issue) => issue switch
        {
            RootIssue.None => "形态没有问题",
            RootIssue.Empty => "命令行给了路径但值是空的",
            RootIssue.Unc => "不支持网络路径",
            RootIssue.Device => "不支持设备路径",
            RootIssue.Relative => "不接受相对路径",
            RootIssue.Unparsable => "路径格式非法, 解析不成绝对路径",
            RootIssue.IllegalChars => "路径含非法字符",
            RootIssue.MissingVolume => "盘符或根不存在 (卷没挂上)",
            RootIssue.VolumeRoot => "不允许直接指到盘符根目录",
            RootIssue.ExistingFile => "这个位置是个已有的文件, 不是目录",
            RootIssue.OverLength => "路径太长",
            RootIssue.SystemDir => "落在 Windows 系统目录里",
            RootIssue.UserProfileDir => "落在用户 profile 目录树下",
            _ => "路径不可用",
        };

        /// <summary>降级提示的文案 —— 用户可见。降级只跳过递归删除安装目录那一步, 其余步骤照常执行。</summary>
        internal static string DegradeNotice(RootIssue issue, string reason, string path)
        {
            string shown = string.IsNullOrWhiteSpace(path) ? "(没有可用的路径)" : path;
            // A supplied reason takes precedence over the generic issue text. Its trailing full
            // stops and spaces are removed so the sentence below does not end in doubled
            // punctuation.
            string cause = string.IsNullOrWhiteSpace(reason) ? DescribeIssue(issue) : reason.TrimEnd('。', '.', ' ');
            // This notice says that only the recursive delete was skipped and that the directory
            // must be cleaned up by hand.
            return "已跳过「递归删除安装目录」这一步, 其余步骤照常执行。"
                + $"原因: {cause} —— {shown}。"
                + "这台机器上的安装目录仍然保留, 需要人工清理: 以管理员身份确认该目录里确实是本产品的文件后删掉它。";
        }
    }
}
