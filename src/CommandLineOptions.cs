/*
 * Parses the process arguments once into flags and values, which the rest of the installer reads
 * through the static Current instance. Parse walks the arguments from index 1 and matches each
 * token, ignoring case, against a fixed set of switches. When --path or --rt-masters takes the
 * next token as its value, the loop index moves past that token. Unknown tokens are skipped
 * without error. Missing or bad values are recorded in properties rather than thrown, so the
 * caller decides how to report them. Headless is computed from the parsed flags each time it is
 * read.
 */
using System;
using DXApplication1.Models;
using DXApplication1.Services;

namespace DXApplication1
{
    /// <summary>
    /// 命令行解析器: 从进程参数 (跳过第 0 项 exe 路径) 解析安装程序支持的开关。
    /// 未识别的参数被忽略, 缺值或非法值通过对应属性报告给调用方。
    /// </summary>
    internal sealed class CommandLineOptions
    {
        /// <summary>按当前进程参数解析一次的结果。</summary>
        internal static CommandLineOptions Current { get; } = Parse(Environment.GetCommandLineArgs());

        /// <summary>--silent / --headless / /S / /qn 出现。</summary>
        public bool Silent { get; private set; }

        /// <summary>--install / --uninstall; null 表示未指定。</summary>
        public SetupAction? Action { get; private set; }

        /// <summary>旧的 --repair 开关出现; 仍接收, 不报未识别参数。</summary>
        public bool RepairRequested { get; private set; }

        /// <summary>--resume 出现。</summary>
        public bool Resume { get; private set; }

        /// <summary>--no-rt-optimize 出现。</summary>
        public bool NoRtOptimize { get; private set; }

        /// <summary>--restore-rt 出现。</summary>
        public bool RestoreRt { get; private set; }


        /// <summary>--path given (用户显式传路径, 不论是否给值)。</summary>
        public bool PathGiven { get; private set; }

        /// <summary>--path 后的值 (没值时 <see cref="PathGiven"/>=true 但本字段 null, 让调用方格式化报错)。</summary>
        public string? PathValue { get; private set; }

        /// <summary>--path flag 出现但没后续值 (典型: <c>--path</c> 是 args 末尾, 或后面紧跟另一个开关)。
        /// 调用方可借此区分「--path 完全没传」 与「--path 缺值」。</summary>
        public bool PathValueMissing { get; private set; }


        /// <summary>--rt-masters 被显式传 (<see cref="RtMastersValue"/> 是否解析成功取决于值合法性)。</summary>
        public bool RtMastersGiven { get; private set; }

        /// <summary>--rt-masters N 的 N, null 表示没传或解析失败。</summary>
        public int? RtMastersValue { get; private set; }

        /// <summary>--rt-masters 缺值 / 非法时的原因; null 表示没有问题。</summary>
        public string? RtMastersError { get; private set; }

        /// <summary>
        /// 是否走无界面路径: 给了静默开关、动作开关、--repair、--resume 或 --restore-rt 中任一项。
        /// </summary>
        public bool Headless => Silent || Action.HasValue || RepairRequested || Resume || RestoreRt;

        /// <summary>
        /// Four spellings turn on silent mode, and case is ignored, so "/s", "/QN" and "--Silent"
        /// all match.
        /// </summary>
        private static bool IsSilentSwitch(string a) =>
            String.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(a, "/S", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(a, "/qn", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 动作开关的统一判别: --install / --uninstall。
        /// </summary>
        private static bool IsActionSwitch(string a) =>
            String.Equals(a, "--install", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 旧修复开关 --repair 的判别。
        /// </summary>
        private static bool IsRetiredRepairSwitch(string a) =>
            String.Equals(a, "--repair", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Index 0 is skipped because Environment.GetCommandLineArgs puts the executable path
        /// there, and a null array is treated as empty. Repeated boolean switches just stay true. A
        /// later --install/--uninstall, --path or --rt-masters overwrites what an earlier one set,
        /// so the last occurrence wins.
        /// </summary>
        internal static CommandLineOptions Parse(string[] args)
        {
            CommandLineOptions o = new CommandLineOptions();
            string[] av = args ?? Array.Empty<string>();

            int i;
            string tok;
            int n;
            string reason;
            for (i = 1; i < av.Length; i++)
            {
                tok = av[i];
                if (IsSilentSwitch(tok)) { o.Silent = true; }
                else if (IsRetiredRepairSwitch(tok)) { o.RepairRequested = true; }
                else if (String.Equals(tok, "--resume", StringComparison.OrdinalIgnoreCase)) { o.Resume = true; }
                else if (String.Equals(tok, "--no-rt-optimize", StringComparison.OrdinalIgnoreCase)) { o.NoRtOptimize = true; }
                else if (String.Equals(tok, "--restore-rt", StringComparison.OrdinalIgnoreCase)) { o.RestoreRt = true; }
                else if (IsActionSwitch(tok))
                {
                    // Trimming the leading dashes turns "--uninstall" into "uninstall", which
                    // selects Uninstall. The only other token that reaches this branch is
                    // --install, which maps to Install.
                    o.Action = String.Equals(tok.TrimStart('-'), "uninstall", StringComparison.OrdinalIgnoreCase)
                        ? SetupAction.Uninstall
                        : SetupAction.Install;
                }
                else if (String.Equals(tok, "--path", StringComparison.OrdinalIgnoreCase))
                {
                    o.PathGiven = true;
                    // The next token is the value only if it exists and does not begin with '-'.
                    // For example, ["setup.exe","--path","D:\Gx"] stores "D:\Gx" and skips it.
                    // ["setup.exe","--path","--silent"] marks the value missing and leaves
                    // --silent to be parsed on the next pass. As a result, a path that begins with
                    // '-' cannot be given.
                    if (i + 1 < av.Length && !av[i + 1].StartsWith("-", StringComparison.Ordinal))
                    {
                        o.PathValue = av[++i];
                        o.PathValueMissing = false;
                    }
                    else
                    {
                        // --path 后无值 或 后接另一个开关: 标记 PathValueMissing, 让调用方显式报 --path 缺值。
                        o.PathValue = null;
                        o.PathValueMissing = true;
                    }
                }
                else if (String.Equals(tok, "--rt-masters", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike --path, a token that starts with '-' still counts as the value when
                    // it parses as an Int32. So "--rt-masters -1" hands "-1" to
                    // RtMastersResolver.TryParseExplicit instead of treating the value as missing.
                    // "--rt-masters --resume" passes "" and leaves --resume for the next
                    // iteration.
                    o.RtMastersGiven = true;
                    // 下一项不是开关 (或是整数, 含负数) 就当作值; 否则按空值交给解析器报错。
                    bool hasValue = i + 1 < av.Length &&
                                    (!av[i + 1].StartsWith("-", StringComparison.Ordinal) ||
                                     Int32.TryParse(av[i + 1], out _));
                    // When no value was found, an empty string is passed, so whatever reason the
                    // resolver returns for it becomes RtMastersError.
                    if (RtMastersResolver.TryParseExplicit(hasValue ? av[++i] : "", out n, out reason))
                    {
                        o.RtMastersValue = n;
                        o.RtMastersError = null;
                    }
                    else
                    {
                        // Value and error are always set as a pair, so a later --rt-masters fully
                        // replaces the result of an earlier one.
                        o.RtMastersValue = null;
                        o.RtMastersError = reason;
                    }
                }
            }
            return o;
        }
    }
}
