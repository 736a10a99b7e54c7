/*
 * Runs one headless install, uninstall or RT-config restore and turns its outcome into a process
 * exit code. Run takes the machine-wide run mutex and hands off to Execute. Execute rejects bad
 * switches in a fixed order, admits the install root, then drives InstallEngine or
 * UninstallService synchronously with a console progress sink. Every return from Execute and
 * RestoreRt goes through Finish, which writes the message to the log result, the console and an
 * info line. Run then writes the session footer and the exit-code line, unless a non-cancellation
 * exception escapes to the caller.
 */
using DXApplication1.Models;
using DXApplication1.Services;

namespace DXApplication1
{
    /// <summary>
    /// 静默/命令模式: 不开窗口, 进度与结论经 <see cref="ConsoleBridge"/> 打到父控制台 (或其落盘文件),
    /// 结论记进日志的会话尾行, 返回 <see cref="ExitCodes"/> 里的退出码。
    /// </summary>
    internal static class CommandMode
    {
        private const string LogModule = "CommandMode";

        /// <summary>
        /// The mutex is held for the whole run, so a window-mode run started meanwhile finds it
        /// taken and stops.
        /// </summary>
        internal static int Run(CommandLineOptions options)
        {
            // The attach outcome is ignored; output goes through ConsoleBridge either way.
            ConsoleBridge.TryAttach(out _);
            using Mutex runMutex = Program.TryTakeRunMutex();
            int code;
            try
            {
                // A null mutex means another run holds it; Execute is then never entered, so no
                // install or uninstall step runs.
                code = runMutex == null ? Finish(ExitCodes.AlreadyRunning, Program.AlreadyRunningText) : Execute(options);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is mapped here; any other exception leaves Run before the
                // footer and reaches Main, which logs it and writes a footer with the generic
                // failure code.
                code = Finish(ExitCodes.UserExit, "操作已被取消。");
            }
            // The footer is written after the cancel mapping, so a cancelled run still records its
            // code; command mode passes no install path.
            InstallerLogger.WriteSessionFooter(code, ExitCodes.Describe(code), null);
            ConsoleBridge.WriteLine($"退出码: {code} {ExitCodes.Describe(code)}");
            // Released explicitly before the using declaration disposes it; the null check covers
            // the already-running case, where nothing was acquired.
            runMutex?.ReleaseMutex();
            return code;
        }

        /// <summary>
        /// The guard order matters: an unusable log stops everything first, and --restore-rt is
        /// checked before the action, so it needs neither --install nor --uninstall; path and
        /// RT-master errors are reported only once an action exists.
        /// </summary>
        private static int Execute(CommandLineOptions options)
        {
            if (InstallerLogger.StartupIssue == LogStartupIssue.Unavailable)
                return Finish(ExitCodes.LogUnavailable, "日志落点不可用, 本次装不了: " + InstallerLogger.StartupIssueDetail);
            if (options.RepairRequested)
                return Finish(ExitCodes.InvalidCommandLine, "安装器已取消覆盖更新。请使用「安装」完成升级。");
            if (options.RestoreRt)
                return RestoreRt();
            // The type pattern both rejects a missing action and binds the non-null value to
            // action.
            if (options.Action is not SetupAction action)
                return Finish(ExitCodes.InvalidCommandLine, "没有指定动作: 请加 --install 或 --uninstall。");
            if (options.PathGiven && options.PathValueMissing)
                return Finish(ExitCodes.InvalidCommandLine, "--path 缺值: 请在 --path 后给出安装目录。");
            if (options.RtMastersGiven && options.RtMastersError != null)
                return Finish(ExitCodes.InvalidCommandLine, options.RtMastersError);

            // Without --path the root is evaluated as a caller-supplied null rather than a
            // command-line value, so admission can apply different rules by source.
            InstallRootAdmission.Evaluate(options.PathGiven ? options.PathValue : null, action,
                options.PathGiven ? RootSource.CommandLine : RootSource.Caller, out RootDecision decision);
            // Reject ends the run with the code admission chose; Degrade only prints a notice and
            // carries on with decision.Path.
            if (decision.Tolerance == RootTolerance.Reject)
                return Finish(decision.RejectCode, $"安装目录不可用 ({InstallRootAdmission.DescribeIssue(decision.Issue)}): {decision.Reason}");
            if (decision.Tolerance == RootTolerance.Degrade)
                ConsoleBridge.WriteLine(InstallRootAdmission.DegradeNotice(decision.Issue, decision.Reason, decision.Path));

            // 续装/续卸的标记在这里被消费; 本趟若又需重启, 流程会重新挂上。
            if (options.Resume) ResumeMarkerService.Instance.Clear();

            var progress = new ConsoleProgress();
            if (action == SetupAction.Install)
            {
                // An explicit --rt-masters value wins; otherwise the resolver supplies one, so the
                // engine always gets a concrete count.
                int rtMasters = options.RtMastersValue ?? RtMastersResolver.ResolveUnspecified();
                // CancellationToken.None means this code never requests cancellation; the engine
                // runs to its own end.
                var engine = new InstallEngine(decision.Path, rtMasters, !options.NoRtOptimize, progress, CancellationToken.None, true);
                (bool success, bool needsReboot, _) = engine.RunAsync().GetAwaiter().GetResult();
                // Failure outranks reboot: success=false with needsReboot=true still gives
                // ActionFailed.
                return Finish(!success ? ExitCodes.ActionFailed : needsReboot ? ExitCodes.RebootRequired : ExitCodes.Success, engine.ResultSummary);
            }

            // The service admits the same given path itself, so it reaches the same decision.
            var uninstall = new UninstallService(options.PathGiven ? options.PathValue : null, progress, CancellationToken.None);
            bool ok = uninstall.RunAsync().GetAwaiter().GetResult();
            // A no-op uninstall is reported as success before the located and scope checks, so a
            // machine with nothing installed never gets a mismatch code.
            if (ok && uninstall.Noop)
                return Finish(ExitCodes.Success, "本机没有安装过本产品，无需卸载。");
            // 残留在而目录定位不到: 判定理由就是 1605 的含义。
            bool located = decision.Tolerance != RootTolerance.Degrade || decision.Verdict != RootVerdict.RecognizedSuspect;
            // The priority order is failure, not located, degraded scope, reboot, success; e.g.
            // ok=true, located, ScopeDegraded=true and NeedsReboot=true gives PartialScope.
            return Finish(!ok ? ExitCodes.ActionFailed
                : !located ? ExitCodes.ProductMismatch
                : uninstall.ScopeDegraded ? ExitCodes.PartialScope
                : uninstall.NeedsReboot ? ExitCodes.RebootRequired
                : ExitCodes.Success, uninstall.ResultSummary);
        }

        /// <summary>--restore-rt: 把保留仓里的机器角色 RT 配置回填到活位置, 打出回填了什么、还缺什么。</summary>
        private static int RestoreRt()
        {
            // RestoreIfNeeded does the work; this method only prints its lists and picks the exit
            // code from NeedsReboot.
            RtProfileRestoreResult r = RtProfilePreserver.RestoreIfNeeded();
            ConsoleBridge.WriteLine("已回填: " + Join(r.RestoredItems));
            ConsoleBridge.WriteLine("仍缺 (必需): " + Join(r.MissingRequired));
            ConsoleBridge.WriteLine("仍缺 (可选): " + Join(r.MissingOptional));
            if (r.UnreservedRtAllowed) ConsoleBridge.WriteLine("AllowUnreservedRt 已配置, 允许无保留 RT");
            return Finish(r.NeedsReboot ? ExitCodes.RebootRequired : ExitCodes.Success,
                r.NeedsReboot ? "RT 配置已回填, 重启后生效。" : "RT 配置回填完成。");
        }

        /// <summary>
        /// An empty list prints as 无 so the console line is never blank; otherwise items are joined
        /// with commas.
        /// </summary>
        private static string Join(IReadOnlyList<string> items) => items.Count == 0 ? "无" : string.Join(", ", items);

        /// <summary>
        /// Returns code unchanged so callers can write return Finish(...); the log result line
        /// comes first, then the console, then the info line with the code description.
        /// </summary>
        private static int Finish(int code, string message)
        {
            InstallerLogger.Result(message);
            ConsoleBridge.WriteLine(message);
            InstallerLogger.Info(LogModule, $"{ExitCodes.Describe(code)} {message}");
            return code;
        }

        /// <summary>
        /// Forwards engine progress to the console: empty messages are dropped, a negative percent
        /// prints the bare message, and 7 prints as [  7%] because the percent is right-aligned to
        /// width 3.
        /// </summary>
        private sealed class ConsoleProgress : IProgress<InstallProgress>
        {
            public void Report(InstallProgress value)
            {
                if (string.IsNullOrEmpty(value.StatusMessage)) return;
                ConsoleBridge.WriteLine(value.PercentComplete >= 0 ? $"[{value.PercentComplete,3}%] {value.StatusMessage}" : value.StatusMessage);
            }
        }
    }
}
