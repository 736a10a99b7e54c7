/*
 * Runs the setup action chosen in the wizard on a background task and shows its progress and
 * result on this page. OnPageReady subscribes to the wizard's start request and calls
 * TryStartExecution. That call passes the CanAutoStartExecution gate, then StartExecution copies
 * the options from the shared State, stores a new CancellationTokenSource on it and hands
 * RunEngineAsync to Task.Run. Engine reports reach the UI context through Progress<T>, where
 * OnProgress merges them into pending fields and FlushPendingProgress writes them out at most once
 * per throttle window. A continuation on the UI scheduler runs OnEngineFinished, which writes the
 * outcome to State and sets IsComplete on success so the wizard can move on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.ViewModels;

namespace DXApplication1
{
    /// <summary>
    /// Install page — runs the selected action (install or uninstall) on a background
    /// task, with live progress, cancellation, and result display.
    ///
    /// Execution contract (single-run, driven by the shell's navigation):
    /// - OnPageReady: refresh UI; if the page should auto-execute and hasn't,
    ///   start exactly once. There is NO ViewModel property-change handler.
    /// - OnVisibleChanged: defensive fallback only; it is not the primary
    ///   auto-run trigger.
    /// - Re-entrancy guard: State.Executing blocks double-start.
    /// - Result handling: Succeeded + NeedsReboot → IsComplete anyway (100%,
    ///   restart notice). The wizard does NOT auto-reboot; the restart is the
    ///   user's to perform.
    /// - Failure handling: if Succeeded is false, IsComplete stays false →
    ///   the Next/Finish button stays locked (user can only Cancel or go Back).
    ///   AppendLog/SetStatus are UI-thread-only; the continuation uses
    ///   TaskScheduler.FromCurrentSynchronizationContext.
    /// </summary>
    public class ucInstallPage : Views.BaseWizardPage
    {
        /// <summary>
        /// Module tag passed to every InstallerLogger call on this page.
        /// </summary>
        private const string LogModule = "InstallPage";
        /// <summary>
        /// Once the memo text passes this size, AppendLog cuts it back to about LogTrimKeepChars.
        /// The memo therefore swings between roughly 250,000 and 500,000 characters instead of
        /// growing without limit.
        /// </summary>
        private const int MaxLogChars = 500000;
        private const int LogTrimKeepChars = 250000;

        // Run-once guard: execution is started at most once per page instance.
        private bool _executionStarted;

        // Terminal state (success / failure / cancel) reached: never re-auto-run.
        private bool _terminalStateReached;

        // 进度写节流: 引擎进度回调高频, 合并后按 120ms 节流写到 UI。
        private readonly Stopwatch _progressThrottle = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no percentage is waiting. FlushPendingProgress skips the bar while the value is
        /// negative and resets it to -1 after writing.
        /// </summary>
        private int _pendingPct = -1;
        private const int ProgressThrottleMs = 120;

        // 最新 Status 始终保留; Log 在节流周期内累积, Flush 时集中写, 不丢中间日志。
        private string _pendingStatus;
        /// <summary>
        /// Unlike the status text, log text is joined with "\n" across reports until the next
        /// flush, and AppendLog splits it back into lines.
        /// </summary>
        private string _pendingLog;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.ProgressBarControl progressEdit;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemProgress;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem1;
        private DevExpress.XtraEditors.LabelControl lblStatus;
        private DevExpress.XtraEditors.MemoEdit memoLog;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemStatus;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemLog;

        /// <summary>
        /// Status label colours: the first for success, the second for failure, the third for
        /// reboot-required and cancelled, and the last for the ready, starting and in-progress
        /// text.
        /// </summary>
        private static readonly Color ColorOk = Color.FromArgb(16, 124, 16);
        private static readonly Color ColorError = Color.FromArgb(196, 43, 28);
        private static readonly Color ColorWarn = Color.FromArgb(202, 80, 16);
        private static readonly Color ColorNeutral = Color.FromArgb(96, 96, 96);

        /// <summary>Active execution state (the wizard model), or null.</summary>
        private InstallPageViewModel Vm => PageViewModel as InstallPageViewModel;

        // -------------------------------------------------------------------
        // Construction — InitializeComponent only; all wiring in OnPageReady
        // -------------------------------------------------------------------

        public ucInstallPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Subscribes to the wizard's start request, resets to a ready-to-start
        /// state if nothing ran yet, repaints, then tries to start execution.
        /// </summary>
        protected override void OnPageReady()
        {
            // Each OnPageReady adds a handler and OnPageNavigatedFrom removes one. A duplicate
            // subscription only produces extra TryStartExecution calls, which the
            // _executionStarted and State.Executing checks turn into no-ops.
            if (WizardViewModel is WizardViewModel wvm)
            {
                wvm.StartExecutionRequested += OnStartExecutionRequested;
            }

            // After a run has started, the existing log and bar are kept when the page is shown
            // again. Only a page that has never run gets the ready status and the summary of
            // chosen options.
            if (!_executionStarted)
            {
                ResetToReadyState();
            }
            // Forces an immediate repaint of the layout, bar, label and memo so the reset text is
            // drawn before a start is attempted on the next line.
            layoutControl1.Refresh(); progressEdit.Refresh(); lblStatus.Refresh(); memoLog.Refresh(); Refresh();
            TryStartExecution();
        }

        private void OnStartExecutionRequested()
        {
            // TryStartExecution is handed to RunOnUi rather than called directly, because the
            // start path touches controls and creates a Progress<T>. Progress<T> binds to the
            // synchronization context that is current when it is constructed.
            RunOnUi(TryStartExecution);
        }

        protected override void OnPageNavigatedFrom()
        {
            if (WizardViewModel is WizardViewModel wizard)
            {
                // Detaches the handler so a start request raised while another page is shown no
                // longer reaches this page.
                wizard.StartExecutionRequested -= OnStartExecutionRequested;
            }
        }

        /// <summary>
        /// Defensive fallback only. The primary trigger is OnPageReady.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Starts only while visible and before any run or terminal result. The extra
            // state.Executing check also skips a run that is already flagged on the shared State.
            if (Visible && !_terminalStateReached && !_executionStarted)
            {
                var state = State;
                if (state != null && !state.Executing)
                {
                    TryStartExecution();
                }
            }
        }

        // -------------------------------------------------------------------
        // Auto-execute gate
        // -------------------------------------------------------------------

        /// <summary>
        /// We execute only when the page has a wizard and state, execution has
        /// not yet started/cancelled/completed, and we are not in design mode.
        /// </summary>
        private bool CanAutoStartExecution()
        {
            // _terminalStateReached and _executionStarted block a rerun within this instance. The
            // State and Vm checks below also stop a new page instance whose shared State is
            // executing, complete or cancelled.
            if (_terminalStateReached)
            {
                return false;
            }
            // DesignMode is true inside the forms designer, so the engine never runs there.
            if (!HasWizard || State == null || Vm == null || DesignMode)
            {
                return false;
            }
            if (_executionStarted) // Auto-execution already started (re-entrant OnPageReady guard)
            {
                return false;
            }
            if (State.Executing)
            {
                return false;
            }
            if (Vm.IsComplete)
            {
                return false;
            }
            if (State.Cancelled)
            {
                return false;
            }
            // Catches a cancellation requested on the token before State.Cancelled was set.
            if (State.ExecutionCts?.IsCancellationRequested == true)
            {
                return false; // cancelled — don't bounce back in and restart
            }

            return true;
        }

        private void TryStartExecution()
        {
            if (!CanAutoStartExecution())
            {
                return;
            }
            // Without a window handle the attempt is queued through RunOnUi instead of starting
            // now, and the whole gate is checked again when it runs.
            if (!IsHandleCreated)
            {
                RunOnUi(TryStartExecution);
                return;
            }

            // A successful start is logged once, just before StartExecution.
            InstallerLogger.Info(LogModule, "执行页就绪, 自动开始执行");
            StartExecution();
        }

        private void ResetToReadyState()
        {
            if (State == null)
            {
                return;
            }

            // The ready state zeroes the bar, sets the neutral status and writes the chosen action
            // and path as the first log lines. The RT settings are logged only for Install.
            progressEdit.Position = 0;
            progressEdit.EditValue = 0;
            var actionName = GetActionDisplayName(State.Action);
            SetStatus($"准备就绪: 即将执行 {actionName}。", ColorNeutral);

            AppendLog($"[系统] 已选择操作: {actionName}");
            AppendLog($"[系统] 目标路径: {State.InstallPath}");
            if (State.Action == SetupAction.Install)
            {
                AppendLog($"[系统] RT 主站数: {State.RtMasters}, RT 优化: {(State.RunRtOptimize ? "是" : "否")}");
            }
        }

        // -------------------------------------------------------------------
        // Execution
        // -------------------------------------------------------------------

        internal void StartExecution()
        {
            // StartExecution repeats the Executing, _executionStarted and Cancelled guards, but
            // not the _terminalStateReached or Vm.IsComplete checks. A direct caller therefore
            // bypasses those two checks.
            if (State == null || Vm == null)
            {
                return;
            }
            if (State.Executing || _executionStarted)
            {
                return; // re-entrancy guard
            }
            if (State.Cancelled)
            {
                return; // cancelled — never (re)execute
            }

            // Result fields are reset before the engine starts, so anything reading State during
            // the run sees no stale success or message from an earlier run.
            State.Executing = true;
            Vm.IsComplete = false;
            State.Succeeded = false;
            State.Cancelled = false;
            State.ResultMessage = string.Empty;
            SetStatus("正在启动执行...", ColorNeutral);
            AppendLog($"[系统] ── 开始执行 {GetActionDisplayName(State.Action)} ──");

            // 先释放旧的 CTS 并创建新的 CTS, 然后才在后台线程创建 Task。
            State.ExecutionCts?.Dispose();
            // The token handed to the engine comes from the CTS stored on State.
            // OnEngineFinishedCore later reads IsCancellationRequested on that same CTS to
            // classify the outcome.
            State.ExecutionCts = new CancellationTokenSource();
            var ct = State.ExecutionCts.Token;

            // Progress<T> captures SynchronizationContext.Current on the UI thread
            // (StartExecution is called from OnPageReady/OnVisibleChanged), so the
            // handler always fires on the UI thread.
            var progress = new Progress<InstallProgress>(OnProgress);
            // Options are copied into locals so the background task works on a snapshot.
            // RunEngineAsync is static, so it cannot reach State, controls or instance fields.
            var installPath = State.InstallPath;
            var rtMasters = State.RtMasters;
            var runRtOptimize = State.RunRtOptimize;
            var action = State.Action;
            InstallerLogger.Info(LogModule, $"开始执行: 动作={action}, 路径={installPath}, RT主站={rtMasters}, RT优化={runRtOptimize}");

            // Task.Run unwraps the async lambda into a Task of the result tuple.
            // TaskContinuationOptions.None with no token makes the continuation run on success,
            // fault and cancellation alike. FromCurrentSynchronizationContext throws
            // InvalidOperationException if there is no current context.
            Task.Run(() => RunEngineAsync(action, installPath, rtMasters, runRtOptimize, progress, ct))
                .ContinueWith(
                    t => OnEngineFinished(t),
                    default,
                    TaskContinuationOptions.None,
                    TaskScheduler.FromCurrentSynchronizationContext());

            // Set only after the task is scheduled. State.Executing, set above, already blocks
            // re-entry in between.
            _executionStarted = true;
        }

        /// <summary>
        /// Runs the selected engine (or uninstaller) off the UI thread, with
        /// last-resort error containment: any unhandled exception the engine
        /// itself didn't contain is caught here and turned into a failed result.
        /// </summary>
        private static async System.Threading.Tasks.Task<(bool Success, string Message, bool NeedsReboot, bool DriverWasRunning)>
            RunEngineAsync(
                SetupAction action,
                string installPath,
                int rtMasters,
                bool runRtOptimize,
                IProgress<InstallProgress> progress,
                CancellationToken ct)
        {
            // These defaults form the failed result if no branch assigns them.
            bool success = false;
            string msg = "";
            bool needsReboot = false;
            bool driverWasRunning = false;
            string? uninstallNotice = null;
            try
            {
                switch (action)
                {
                    case SetupAction.Repair:
                        // Repair is refused by throwing. The general catch below turns this into a
                        // failed result carrying the message.
                        throw new InvalidOperationException("安装器已取消覆盖更新。请使用「安装」完成升级。");

                    case SetupAction.Uninstall:
                        var uninstall = new UninstallService(installPath, progress, ct);
                        success = await uninstall.RunAsync().ConfigureAwait(false);
                        needsReboot = uninstall.NeedsReboot;
                        msg = uninstall.ResultSummary;
                        // Notices replace the service summary only on success, and Noop takes
                        // precedence over ScopeDegraded when both are set.
                        if (success && uninstall.Noop)
                            uninstallNotice = "本机没有安装过本产品，无需卸载。";
                        else if (success && uninstall.ScopeDegraded)
                            uninstallNotice = "卸载未做全：已跳过删除安装目录，该目录仍留在机器上（其余步骤已完成）。";
                        // Uninstall reports the driver as not running.
                        driverWasRunning = false;
                        break;

                    default:
                        // The default branch covers Install and any other action value.
                        var engine = new InstallEngine(installPath, rtMasters, runRtOptimize, progress, ct, true);
                        (success, needsReboot, driverWasRunning) = await engine.RunAsync().ConfigureAwait(false);
                        msg = engine.ResultSummary;
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either service becomes an ordinary failed result, so the task
                // completes normally rather than faulting. OnEngineFinishedCore then recognises it
                // as cancelled through the token.
                InstallerLogger.Warn(LogModule, "引擎捕获到取消 (顶层兜底)");
                return (false, "操作已被取消。", false, false);
            }
            catch (Exception ex)
            {
                InstallerLogger.Error(LogModule, "引擎执行抛出未处理异常", ex);
                // Any other exception also becomes a failed result that keeps only its message.
                return (false, ex.Message ?? "", false, false);
            }

            if (!success)
            {
                // A failure keeps the service message if it is not blank. Otherwise it uses a
                // generic "not completed" text naming uninstall or install, and Repair is labelled
                // as install here.
                return (false, !string.IsNullOrWhiteSpace(msg) ? msg : $"{(action.Equals(SetupAction.Uninstall) ? "卸载" : "安装")}未完成。", needsReboot, driverWasRunning);
            }

            // Success message priority: the uninstall notice first, then a non-blank service
            // summary, then a generic completion text. For example, Install succeeding with an
            // empty summary and needsReboot true returns the completion text plus the
            // restart-required line, with NeedsReboot true.
            return uninstallNotice != null
                ? (true, uninstallNotice, needsReboot, driverWasRunning)
                : !string.IsNullOrWhiteSpace(msg)
                    ? (true, msg, needsReboot, driverWasRunning)
                    : needsReboot
                        ? (true, $"{(action.Equals(SetupAction.Uninstall) ? "卸载" : "安装")}完成。必须重启电脑后新驱动才生效。", true, driverWasRunning)
                        : (true, $"{(action.Equals(SetupAction.Uninstall) ? "卸载" : "安装")}完成。", false, driverWasRunning);
        }

        private void OnProgress(InstallProgress p)
        {
            // Runs in the UI context through Progress<T>. Negative percentages and empty strings
            // are ignored, so a report carrying only a log line does not clear the pending percent
            // or status.
            if (IsDisposed || p == null)
            {
                return;
            }
            if (p.PercentComplete >= 0)
            {
                _pendingPct = p.PercentComplete; // 最新值覆盖
            }
            if (!string.IsNullOrEmpty(p.StatusMessage))
            {
                _pendingStatus = p.StatusMessage; // 合并, 最新覆盖
            }
            if (!string.IsNullOrEmpty(p.LogMessage))
            {
                // 文本不丢: 合并累积, Flush 时一块写
                _pendingLog = string.IsNullOrEmpty(_pendingLog) ? p.LogMessage : _pendingLog + "\n" + p.LogMessage;
            }
            // Reports within 120 ms of the last flush only accumulate. With reports at 0, 50, 100
            // and 130 ms after a flush, the first three accumulate and the fourth triggers one
            // flush with the latest percent and all four log lines. A final batch can remain
            // pending, which is why OnEngineFinishedCore flushes again.
            if (_progressThrottle.ElapsedMilliseconds < ProgressThrottleMs)
            {
                return;
            }
            _progressThrottle.Restart();
            FlushPendingProgress();
        }

        /// <summary>
        /// 把累积的进度 (Percent/Status/Log) 一次性写到 UI。
        /// 每段独立 try/catch, 任一失败不影响其余。
        /// </summary>
        private void FlushPendingProgress()
        {
            // The percent is copied before _pendingPct is reset, so the status block below can
            // still pass it to Vm.ProgressPercent.
            var pendingPct = _pendingPct;
            if (_pendingPct >= 0)
            {
                try
                {
                    var pct = Math.Clamp(_pendingPct, 0, 100);
                    // The bar only moves forward: 130 is clamped to 100, and a 40 arriving after
                    // 60 is dropped. The pending value is cleared in both cases.
                    if (pct > progressEdit.Position)
                    {
                        progressEdit.Position = pct;
                        progressEdit.EditValue = pct;
                    }
                }
                catch (Exception ex) { InstallerLogger.Warn(LogModule, "进度条更新失败 (已忽略): " + ex.Message); }
                _pendingPct = -1;
            }
            if (!string.IsNullOrEmpty(_pendingStatus))
            {
                // Vm.ProgressPercent receives the unclamped copy, and only when a status is
                // flushed in the same batch. A percent-only batch moves the bar but leaves the
                // view model percent unchanged.
                try { SetStatus(_pendingStatus, ColorNeutral); if (Vm != null) { Vm.StatusText = _pendingStatus; if (pendingPct >= 0) { Vm.ProgressPercent = pendingPct; } } }
                catch (Exception ex) { InstallerLogger.Warn(LogModule, "状态文本更新失败 (已忽略): " + ex.Message); }
                _pendingStatus = null;
            }
            if (!string.IsNullOrEmpty(_pendingLog))
            {
                try { AppendLog(_pendingLog); }
                catch (Exception ex) { InstallerLogger.Warn(LogModule, "日志追加失败 (已忽略): " + ex.Message); }
                _pendingLog = null;
            }
        }

        private void OnEngineFinished(Task<(bool Success, string Message, bool NeedsReboot, bool DriverWasRunning)> t)
        {
            try
            {
                // Any exception from the finishing logic is logged here and not rethrown into the
                // UI continuation.
                OnEngineFinishedCore(t);
            }
            catch (Exception ex)
            {
                // 最后一道防线, 任何 UI 异常都不再向外抛出。
                InstallerLogger.Error(LogModule, "引擎收尾异常 (已兜底, 前端不受影响)", ex);
                // The fallback memo line points the user to the log file; its own failure is only
                // logged.
                try { AppendLog("[系统] 收尾过程发生异常, 详见安装日志文件。"); }
                catch (Exception innerEx)
                {
                    InstallerLogger.Warn(LogModule, "兜底日志也失败: " + innerEx.Message);
                }
            }
        }

        private void OnEngineFinishedCore(Task<(bool Success, string Message, bool NeedsReboot, bool DriverWasRunning)> t)
        {
            // If the page is disposed or the wizard state is gone, the result is dropped without
            // touching State.
            if (IsDisposed || State == null || Vm == null)
            {
                return;
            }

            bool success;
            string message;
            bool needsReboot;
            bool driverWasRunning;

            // RunEngineAsync normally turns exceptions into a result tuple; this branch handles a
            // task that still faults.
            if (t.IsFaulted)
            {
                var ex = t.Exception?.GetBaseException();
                message = $"执行异常: {ex?.GetType().Name} — {ex?.Message}";

                InstallerLogger.Error(LogModule, "引擎任务 Faulted", ex ?? new Exception("未知"));
                success = false;
                needsReboot = false;
                driverWasRunning = false;
            }
            else
            {
                (success, message, needsReboot, driverWasRunning) = t.Result;
            }

            // State is written before branching, so every branch, including the early reboot
            // return, leaves the outcome on State.
            State.Executing = false;
            State.Succeeded = success;
            State.ResultMessage = message;
            State.NeedsReboot = needsReboot;
            State.DriverWasRunning = driverWasRunning;

            // NOT auto-reboot: we only instruct the user to restart themselves.
            if (success && needsReboot)
            {
                // Reboot-required success is checked before cancellation, so it stands even if the
                // token was cancelled late. Pending progress is flushed first so queued log lines
                // come before the closing lines.
                _terminalStateReached = true;
                State.Succeeded = true;
                State.NeedsReboot = true;
                Vm.IsComplete = true;
                FlushPendingProgress();
                try { progressEdit.Position = 100; progressEdit.EditValue = 100; Vm.ProgressPercent = 100; } catch (Exception ex) { InstallerLogger.Warn(LogModule, "进度条收口失败 (已忽略): " + ex.Message); }
                var rebootMsg = $"{GetActionDisplayName(State.Action)}需要重启电脑后才能完成。";
                Vm.StatusText = rebootMsg;
                SetStatus(rebootMsg, ColorWarn);
                AppendLog($"[系统] ── {rebootMsg} ──");
                AppendLog("[系统] 本向导不会自动重启, 请保存工作后手动重启; 重启后的下一步见完成页。");
                InstallerLogger.Info(LogModule, rebootMsg + " 本向导不自动重启, 由用户手动重启。");
                RefreshNavButtons();
                WizardViewModel.PageCompleted();
                return;
            }

            // Cancel does NOT terminate the installer process — it stays open with
            // a Cancelled state for the user to go Back and make different choices.
            FlushPendingProgress();
            // A run counts as cancelled if State.Cancelled is set, or if the token was cancelled
            // and the engine reported failure. A success that finished despite a cancel request
            // goes to the success branch.
            if (State.Cancelled || (State.ExecutionCts?.IsCancellationRequested == true && !success))
            {
                _terminalStateReached = true;
                State.Cancelled = true;
                SetStatus("已取消。", ColorWarn);
                AppendLog($"[系统] ── {GetActionDisplayName(State.Action)} 已取消 ──");
                InstallerLogger.Warn(LogModule, "执行被取消");
            }
            else if (success)
            {
                // The bar is forced to 100 whatever percentage was reported last.
                _terminalStateReached = true;
                progressEdit.Position = 100;
                progressEdit.EditValue = 100;
                Vm.ProgressPercent = 100;

                Vm.StatusText = message;
                SetStatus(message, ColorOk);
                AppendLog($"[系统] ── {GetActionDisplayName(State.Action)} 成功 ──");

                Vm.IsComplete = true;
                InstallerLogger.Info(LogModule, "执行成功完成");
            }
            else
            {
                _terminalStateReached = true;
                SetStatus(message, ColorError);
                AppendLog($"[系统] ── {GetActionDisplayName(State.Action)} 失败: {message} ──");
                Vm.IsComplete = false; // locks the Next/Finish button (Cancel/Back stay usable)
                InstallerLogger.Error(LogModule, $"执行失败: {message}");
                try
                {
                    // The error dialog is owned by the containing form from FindForm. A display
                    // failure is only logged.
                    XtraMessageBox.Show(
                        FindForm(), message, "Garlavex EtherCAT 安装",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn(LogModule, "失败弹窗显示异常: " + ex.Message);
                }
            }

            // Only the success branches set IsComplete. Cancel and failure leave the navigation
            // buttons as they are and do not notify the wizard.
            if (Vm.IsComplete)
            {
                RefreshNavButtons();
                WizardViewModel.PageCompleted();
            }
        }

        private void SetStatus(string text, Color color)
        {
            // Errors are logged and swallowed so a failed label update cannot break a progress
            // flush or the result handling.
            try
            {
                lblStatus.Text = text;
                lblStatus.Appearance.ForeColor = color;
                lblStatus.Appearance.Options.UseForeColor = true;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, "SetStatus 失败 (已忽略): " + ex.Message);
            }
        }

        private void AppendLog(string line)
        {
            if (IsDisposed || string.IsNullOrEmpty(line))
            {
                return;
            }
            try
            {
                // CRLF is normalised before splitting, and empty parts are skipped, so blank lines
                // never reach the memo.
                foreach (var part in line.Replace("\r\n", "\n").Split('\n'))
                {
                    if (!string.IsNullOrEmpty(part))
                    {
                        memoLog.AppendText(part + Environment.NewLine);
                    }
                }

                var text = memoLog.Text;
                if (text.Length > MaxLogChars)
                {
                    // Trim example: at 500,010 characters, keepFrom is 250,010 and the last
                    // 250,000 characters are kept. That text is then cut after its first newline
                    // so no partial line remains, and a header naming the log file, when known, is
                    // placed in front.
                    var keepFrom = text.Length - LogTrimKeepChars;
                    var keep = text.Substring(keepFrom);

                    var firstNewline = keep.IndexOf('\n');
                    if (firstNewline >= 0 && firstNewline < keep.Length - 1)
                    {
                        keep = keep.Substring(firstNewline + 1);
                    }

                    var logPath = InstallerLogger.LogFilePath ?? string.Empty;
                    var head = string.IsNullOrEmpty(logPath)
                        ? "[... 日志已裁剪, 详见安装日志 ...]"
                        : $"[... 日志已裁剪, 详见安装日志: {logPath} ...]";

                    memoLog.Text = head + Environment.NewLine + keep;
                }

                // Moves the caret to the end and scrolls so the newest line stays in view after
                // every append or trim.
                memoLog.SelectionStart = memoLog.Text.Length;
                memoLog.SelectionLength = 0;
                memoLog.ScrollToCaret();
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn(LogModule, "AppendLog 失败 (已忽略): " + ex.GetType().Name + " — " + ex.Message);
            }
        }

        /// <summary>Chinese display name for a setup action.</summary>
        private static string GetActionDisplayName(SetupAction action)
        {
            // Unknown actions are shown as install, matching the default branch of RunEngineAsync.
            return action switch
            {
                SetupAction.Install => "安装",
                SetupAction.Repair => "更新",
                SetupAction.Uninstall => "卸载",
                _ => "安装",
            };
        }

        protected override void Dispose(bool disposing)
        {
            // The layout controls created in InitializeComponent are not added to components; they
            // are released through the Controls tree by base.Dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stacks a title, a 0–100 progress bar, a status label and a read-only, non-wrapping log
        /// memo in a borderless root group. The bar's range matches the clamp used in
        /// FlushPendingProgress.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.progressEdit = new DevExpress.XtraEditors.ProgressBarControl();
            this.lblStatus = new DevExpress.XtraEditors.LabelControl();
            this.memoLog = new DevExpress.XtraEditors.MemoEdit();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.simpleLabelItem1 = new DevExpress.XtraLayout.SimpleLabelItem();
            this.layoutControlItemProgress = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemStatus = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemLog = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progressEdit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoLog.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.simpleLabelItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemProgress)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLog)).BeginInit();
            this.SuspendLayout();
            //
            // layoutControl1
            //
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.progressEdit);
            this.layoutControl1.Controls.Add(this.lblStatus);
            this.layoutControl1.Controls.Add(this.memoLog);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(-1469, 300, 450, 350);
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(700, 460);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = "layoutControl1";
            this.layoutControl1.Visible = true;
            //
            // progressEdit
            //
            this.progressEdit.EditValue = 0;
            this.progressEdit.Location = new System.Drawing.Point(36, 70);
            this.progressEdit.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.progressEdit.MinimumSize = new System.Drawing.Size(0, 26);
            this.progressEdit.Name = "progressEdit";
            this.progressEdit.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressEdit.Properties.Minimum = 0;
            this.progressEdit.Properties.Maximum = 100;
            this.progressEdit.Size = new System.Drawing.Size(628, 26);
            this.progressEdit.StyleController = this.layoutControl1;
            this.progressEdit.TabIndex = 8;
            this.progressEdit.Visible = true;
            //
            // lblStatus
            //
            this.lblStatus.Appearance.Font = new System.Drawing.Font("Segoe UI", 10.5F);
            this.lblStatus.Appearance.Options.UseFont = true;
            this.lblStatus.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblStatus.Location = new System.Drawing.Point(36, 104);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(628, 20);
            this.lblStatus.StyleController = this.layoutControl1;
            this.lblStatus.TabIndex = 9;
            this.lblStatus.Text = "就绪";
            this.lblStatus.Visible = true;
            //
            // memoLog
            //
            this.memoLog.Location = new System.Drawing.Point(36, 134);
            this.memoLog.Name = "memoLog";
            this.memoLog.Properties.Appearance.Font = new System.Drawing.Font("Consolas", 9F);
            this.memoLog.Properties.Appearance.Options.UseFont = true;
            this.memoLog.Properties.ReadOnly = true;
            this.memoLog.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.memoLog.Properties.WordWrap = false;
            this.memoLog.Size = new System.Drawing.Size(628, 298);
            this.memoLog.StyleController = this.layoutControl1;
            this.memoLog.TabIndex = 10;
            this.memoLog.Visible = true;
            //
            // layoutControlGroup1
            //
            this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.simpleLabelItem1,
            this.layoutControlItemProgress,
            this.layoutControlItemStatus,
            this.layoutControlItemLog});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "Root";
            this.layoutControlGroup1.Size = new System.Drawing.Size(700, 460);
            this.layoutControlGroup1.Text = "Root";
            this.layoutControlGroup1.TextVisible = false;
            //
            // simpleLabelItem1
            //
            this.simpleLabelItem1.AllowHotTrack = false;
            this.simpleLabelItem1.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 15.75F, System.Drawing.FontStyle.Bold);
            this.simpleLabelItem1.AppearanceItemCaption.Options.UseFont = true;
            this.simpleLabelItem1.CustomizationFormText = "执行操作";
            this.simpleLabelItem1.Location = new System.Drawing.Point(0, 0);
            this.simpleLabelItem1.Name = "simpleLabelItem1";
            this.simpleLabelItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.simpleLabelItem1.Size = new System.Drawing.Size(628, 42);
            this.simpleLabelItem1.Text = "执行操作";
            this.simpleLabelItem1.TextSize = new System.Drawing.Size(200, 30);
            //
            // layoutControlItemProgress
            //
            this.layoutControlItemProgress.Control = this.progressEdit;
            this.layoutControlItemProgress.ControlAlignment = System.Drawing.ContentAlignment.TopCenter;
            this.layoutControlItemProgress.CustomizationFormText = "layoutControlItemProgress";
            this.layoutControlItemProgress.Location = new System.Drawing.Point(0, 42);
            this.layoutControlItemProgress.MaxSize = new System.Drawing.Size(0, 34);
            this.layoutControlItemProgress.MinSize = new System.Drawing.Size(1, 34);
            this.layoutControlItemProgress.Name = "layoutControlItemProgress";
            this.layoutControlItemProgress.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemProgress.Size = new System.Drawing.Size(628, 34);
            this.layoutControlItemProgress.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemProgress.Text = "layoutControlItemProgress";
            this.layoutControlItemProgress.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemProgress.TextToControlDistance = 0;
            this.layoutControlItemProgress.TextVisible = false;
            this.layoutControlItemProgress.TrimClientAreaToControl = false;
            //
            // layoutControlItemStatus
            //
            this.layoutControlItemStatus.Control = this.lblStatus;
            this.layoutControlItemStatus.ControlAlignment = System.Drawing.ContentAlignment.TopCenter;
            this.layoutControlItemStatus.CustomizationFormText = "layoutControlItemStatus";
            this.layoutControlItemStatus.Location = new System.Drawing.Point(0, 76);
            this.layoutControlItemStatus.MaxSize = new System.Drawing.Size(0, 30);
            this.layoutControlItemStatus.MinSize = new System.Drawing.Size(1, 30);
            this.layoutControlItemStatus.Name = "layoutControlItemStatus";
            this.layoutControlItemStatus.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemStatus.Size = new System.Drawing.Size(628, 30);
            this.layoutControlItemStatus.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemStatus.Text = "layoutControlItemStatus";
            this.layoutControlItemStatus.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemStatus.TextToControlDistance = 0;
            this.layoutControlItemStatus.TextVisible = false;
            this.layoutControlItemStatus.TrimClientAreaToControl = false;
            //
            // layoutControlItemLog
            //
            this.layoutControlItemLog.Control = this.memoLog;
            this.layoutControlItemLog.ControlAlignment = System.Drawing.ContentAlignment.TopCenter;
            this.layoutControlItemLog.CustomizationFormText = "layoutControlItemLog";
            this.layoutControlItemLog.Location = new System.Drawing.Point(0, 106);
            this.layoutControlItemLog.MinSize = new System.Drawing.Size(1, 180);
            this.layoutControlItemLog.Name = "layoutControlItemLog";
            this.layoutControlItemLog.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.layoutControlItemLog.Size = new System.Drawing.Size(628, 298);
            this.layoutControlItemLog.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemLog.Text = "layoutControlItemLog";
            this.layoutControlItemLog.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemLog.TextToControlDistance = 0;
            this.layoutControlItemLog.TextVisible = false;
            this.layoutControlItemLog.TrimClientAreaToControl = false;
            //
            // ucInstallPage
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucInstallPage";
            this.Size = new System.Drawing.Size(700, 460);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.progressEdit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoLog.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.simpleLabelItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemProgress)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLog)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
