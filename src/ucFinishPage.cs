/*
 * Shows the outcome of the setup run held in the view model's InstallState: a headline and summary
 * colored by outcome, the install path, two RT lines, and a side column with program and driver
 * status. The constructor adds these extra labels to the designer-built resultPanel. On every
 * entry, OnPageReady clears the cached driver probe, fills the results, refreshes the status
 * column and then may queue the reboot popup, so all four read the same probe. Two flags keep the
 * reboot popup and the reboot message from repeating. DoReboot does not restart the machine; it
 * shows a message and closes the hosting Form1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.ViewModels;
using DevExpress.Utils;

namespace DXApplication1
{
    /// <summary>
    /// 完成页：
    /// - 展示操作结果 (安装成功 / 失败原因)；
    /// - 提供"查看日志"/"打开配置工具"按钮：直接由本页自身实现 (记日志 + 给出失败提示)，
    ///   因为这些是界面动作、与向导流程无关、故不下沉到 ViewModel；
    /// - 需重启时提供"立即重启 / 稍后手动重启"按钮。
    /// </summary>
    public partial class ucFinishPage : Views.BaseWizardPage
    {
        /// <summary>
        /// Tag passed to every InstallerLogger call made from this page.
        /// </summary>
        private const string LogModule = "FinishPage";
        /// <summary>
        /// Outcome colors: ColorOk for success and ready states, ColorWarn for partial results,
        /// ColorError for failures and reboot headlines, and ColorNeutral for cancelled runs,
        /// missing results and state labels whose error flag is set.
        /// </summary>
        private static readonly Color ColorOk = Color.FromArgb(16, 124, 16);
        private static readonly Color ColorWarn = Color.FromArgb(202, 80, 16);
        private static readonly Color ColorError = Color.FromArgb(196, 43, 28);
        private static readonly Color ColorNeutral = Color.FromArgb(96, 96, 96);
        /// <summary>
        /// Created in BuildResultLabels rather than by the designer; internal makes them reachable
        /// from other code in the same assembly.
        /// </summary>
        internal LabelControl lblSummary;
        internal LabelControl lblPath;
        internal LabelControl lblRtMasters;
        internal LabelControl lblRtOptimize;

        // 驱动安装/卸载动作执行了 MoveFile(PendingFileRenameOperations) 时
        // 需要重启完成。UI 本身并不是被驱动锁的, 因此重启不是硬物理必需。
        // 用户选"稍后手动重启 (不推荐)"时强提示保留, 关向导由用户手动重启。
        private bool _rebootIssued;
        /// <summary>
        /// Set just before the reboot popup is queued, so later visits to the page do not queue it
        /// again. It is cleared only when queuing throws.
        /// </summary>
        private bool _rebootPromptShown;

        /// <summary>
        /// Cached driver-running probe for one visit to the page. PopulateResults,
        /// ShowRebootArea, the prompt and DoReboot all read it, so they agree on the same
        /// RebootNoticeKind. OnPageReady resets it to null so each entry probes again.
        /// </summary>
        private bool? _driverRunningSnapshot;

        /// <summary>
        /// Header of the right-hand status column; only its text and font are ever set.
        /// </summary>
        private LabelControl lblStateTitle;

        /// <summary>
        /// Lazy probe: the first call after OnPageReady runs RebootNotice.IsDriverRunningNow, and
        /// every later call in the same visit returns that value even if the driver starts or stops
        /// in between.
        /// </summary>
        private bool DriverRunningNow()
        {
            if (!_driverRunningSnapshot.HasValue)
            {
                _driverRunningSnapshot = RebootNotice.IsDriverRunningNow();
            }
            return _driverRunningSnapshot.Value;
        }

        /// <summary>状态面板的动态标签 (OnPageReady 后填真实探测结果)。</summary>
        private readonly List<LabelControl> _stateLabels = new List<LabelControl>();

        /// <summary>
        /// InitializeComponent must run first, because both builders add controls to resultPanel,
        /// which it creates.
        /// </summary>
        public ucFinishPage()
        {
            // 初始化设计器生成的组件
            this.InitializeComponent();

            // 构造四行结果标签, 加入 resultPanel。
            this.BuildResultLabels();
            // 操作结果面板右侧加状态区, 显示"程序"和"驱动"状态。
            // 程序状态: 安装目录下的主程序文件是否存在且非桩。
            // 驱动状态: 映射为 重启生效/已就绪/未就绪。
            this.BuildDriverStatePanel();
        }

        /// <summary>
        /// Null when no view model is attached or it is not a FinishPageViewModel; each reader
        /// either checks for null or uses the ?. operator.
        /// </summary>
        private FinishPageViewModel Vm
        {
            get { return this.PageViewModel as FinishPageViewModel; }
        }

        /// <summary>
        /// The snapshot is reset before anything reads it. The popup step runs last, so the labels
        /// and the in-page reboot area are already filled when it is queued.
        /// </summary>
        protected override void OnPageReady()
        {
            // 每次进入完成页清空驱动运行快照。
            _driverRunningSnapshot = null;
            this.PopulateResults();
            this.RefreshDriverStatePanel();
            this.提示必须重启();
        }

        /// <summary>
        /// A reboot is demanded only for a run that flagged one, succeeded and was not cancelled.
        /// For example, NeedsReboot=true with Succeeded=false gives false, so a failed run shows no
        /// reboot area. The action is not checked here, so an uninstall that needs a reboot still
        /// gets the area and the popup.
        /// </summary>
        private static bool MustReboot(InstallState state)
        {
            if (state == null)
            {
                return false;
            }
            return state.NeedsReboot && state.Succeeded && !state.Cancelled;
        }

        /// <summary>
        /// Queues the reboot popup once per page instance, after all guards pass. BeginInvoke
        /// defers the dialog until the current message has been handled, so the page is drawn
        /// first.
        /// </summary>
        private void 提示必须重启()
        {
            if (this.Vm == null) return;
            if (this.Vm.State == null) return;
            if (_rebootPromptShown) return;
            if (this.IsDisposed) return;
            if (!MustReboot(this.Vm.State)) return;
            // Setting the flag before queuing stops a second OnPageReady from queuing another
            // popup while the first is still waiting.
            _rebootPromptShown = true;
            try
            {
                // The kind is fixed now from the cached probe, so the popup text matches the
                // headline and reboot area already shown.
                RebootNoticeKind kind = RebootNotice.For(this.Vm.State.Action, DriverRunningNow());
                InstallerLogger.Info(LogModule, "reboot-required-prompt: 完成页强制提示必须重启 (判据=" + RebootNotice.LogLabel(kind) + ")");
                // BeginInvoke throws if the control has no window handle yet; the catch below
                // handles that case.
                this.BeginInvoke(new System.Action(() =>
                {
                    // The delegate runs later, and the page may have been disposed by then.
                    if (this.IsDisposed) return;
                    DialogResult r = XtraMessageBox.Show(
                        DevExpress.LookAndFeel.UserLookAndFeel.Default, this,
                        RebootNotice.PopupBody(kind),
                        "Garlavex 安装程序 - 必须重启",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);
                    // Choosing No only closes the popup. The in-page reboot area shown by
                    // ShowRebootArea stays visible.
                    if (r == DialogResult.Yes)
                    {
                        // Yes goes through DoReboot, which has its own once-only guard shared with
                        // the in-page button.
                        this.DoReboot("完成页强制提示选择立即重启");
                    }
                }));
            }
            catch (Exception prompt渲染异常)
            {
                // Clearing the flag lets the next visit to the page try the popup again.
                _rebootPromptShown = false;
                InstallerLogger.Error(LogModule, "重启强制提示弹窗失败", prompt渲染异常);
            }
        }

        /// <summary>
        /// 构造四行结果标签，加入 resultPanel。
        /// </summary>
        private void BuildResultLabels()
        {
            // Each label is docked to the top, and a control added later docks above those added
            // before it. Adding lblSummary last therefore gives the on-screen order summary, path,
            // masters, optimize. They stack to 40 + 3 × 28 = 124 px, above the designer buttons,
            // which start at y = 216.
            this.lblRtOptimize = MakeLineLabel("RT 优化:",
                10F, false, 28);
            this.lblRtMasters = MakeLineLabel("RT 主站:",
                10F, false, 28);
            this.lblPath = MakeLineLabel("安装路径:",
                10F, false, 28);
            this.lblSummary = MakeLineLabel("安装成功完成",
                12F, true, 40);

            // 加到已有 resultPanel（设计器建的），让 label.Dock=Top 从上往下排
            this.resultPanel.Controls.Add(this.lblRtOptimize);
            this.resultPanel.Controls.Add(this.lblRtMasters);
            this.resultPanel.Controls.Add(this.lblPath);
            this.resultPanel.Controls.Add(this.lblSummary);
        }

        /// <summary>
        /// AutoSizeMode.None keeps the given Height; Dock=Top makes the width follow the panel.
        /// </summary>
        private static LabelControl MakeLineLabel(string text, float fontSize, bool bold, int height)
        {
            LabelControl lbl = new LabelControl();
            lbl.Appearance.Font = new Font("Segoe UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular);
            lbl.Appearance.Options.UseFont = true;
            lbl.AutoSizeMode = LabelAutoSizeMode.None;
            lbl.Dock = DockStyle.Top;
            lbl.Height = height;
            lbl.Text = text;
            return lbl;
        }

        /// <summary>
        /// 操作结果面板右侧加一列状态区, 显示"程序"和"驱动"状态。
        /// 面板固定 190px 宽, Dock=Right, 在 resultPanel 的四行标签之后加入。
        /// 调用 RefreshDriverStatePanel 刷新具体数值, OnPageReady 进入完成页时刷新。
        /// </summary>
        private void BuildDriverStatePanel()
        {
            // The panel is fixed at 190 px and docked right.
            PanelControl stateBox = new PanelControl();
            stateBox.Dock = DockStyle.Right;
            stateBox.Width = 190;
            stateBox.BorderStyle = BorderStyles.NoBorder;
            stateBox.Padding = new Padding(10, 6, 0, 0);

            this.lblStateTitle = new LabelControl();
            this.lblStateTitle.Text = "驱动状态";
            this.lblStateTitle.Dock = DockStyle.Top;
            this.lblStateTitle.Height = 24;
            this.lblStateTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStateTitle.Appearance.Options.UseFont = true;

            // 依次加两行状态标签 (Dock=Top 堆叠, 先加"驱动"再加"程序", 最终显示顺序程序在上)。
            string[] rowOrder = new string[] { "程序", "驱动" };
            // Dock=Top places each newly added control above the ones added before it, so the rows
            // go in reverse ("驱动" first, then "程序"). On screen "程序" ends up on top. Each label
            // is inserted at the front of _stateLabels, so index 0 is "程序"'s label and index 1 is
            // "驱动"'s label, the indices RefreshDriverStatePanel writes them to.
            for (int i = rowOrder.Length - 1; i >= 0; i--)
            {
                // Each row starts as "name: --" until RefreshDriverStatePanel writes real values.
                LabelControl lbl = new LabelControl();
                lbl.Text = rowOrder[i] + ": --";
                lbl.Dock = DockStyle.Top;
                lbl.Height = 26;
                lbl.Appearance.Font = new Font("Segoe UI", 9F);
                lbl.Appearance.Options.UseFont = true;
                this._stateLabels.Insert(0, lbl);
                stateBox.Controls.Add(lbl);
            }
            // The title is added last, so it docks above both rows.
            stateBox.Controls.Add(this.lblStateTitle);

            // Added after the four labels, so under the same docking rule it is laid out first and
            // takes the full right edge; the top-docked labels span only the remaining width.
            this.resultPanel.Controls.Add(stateBox);
        }

        /// <summary>
        /// 根据当前操作结果刷新程序/驱动状态颜色与文本。
        /// </summary>
        private void RefreshDriverStatePanel()
        {
            // Skipped at design time because the probes touch the file system, the kernel device
            // and the service manager. Fewer than two labels means the column was never built.
            if (this.IsDisposed || this.DesignMode) return;
            if (this._stateLabels.Count < 2) return;
            try
            {
                // 程序状态：安装目录下主程序是否存在且不小于 20 MB。
                bool programReady = false;
                try
                {
                    // An empty or whitespace path falls back to InstallRootAdmission.DefaultRoot.
                    // The threshold 20971520 equals 20 × 1024 × 1024 bytes. Any exception from the
                    // path or file calls leaves programReady false.
                    string installPath = this.Vm?.State?.InstallPath;
                    if (string.IsNullOrWhiteSpace(installPath)) installPath = InstallRootAdmission.DefaultRoot;
                    string exePath = Path.Combine(installPath, "Garlavex_EtherCAT_Master.exe");
                    programReady = File.Exists(exePath) && new FileInfo(exePath).Length >= 20971520L;
                }
                catch { }
                // The program row never sets the error flag, so it shows only the ok or error
                // color.
                SetStateLabel(this._stateLabels[0], "程序", programReady ? (text: "已就绪", ok: true, error: false) : (text: "未就绪", ok: false, error: false));

                // 驱动状态：先探测内核设备, 失败再读 SCM 服务状态; NeedsReboot=true 时显示"重启生效"。
                string driverText;
                bool driverOk;
                bool driverError;
                {
                    // Assumed not running until one of the two probes says otherwise.
                    bool rawRunning = false;
                    try
                    {
                        // A Present result from the kernel probe counts as running. Any other value
                        // or an exception falls through to the SCM check.
                        if (CoreNative.ProbeKernelDevice() == CoreNative.DeviceProbeResult.Present) rawRunning = true;
                    }
                    catch { }
                    if (!rawRunning)
                    {
                        // Only "运行中" and "启动中" count as running. "读取失败", "不存在" and the rest count
                        // as stopped.
                        var probe = ReadServiceState();
                        rawRunning = probe.Item1 == "运行中" || probe.Item1 == "启动中";
                    }

                    // NeedsReboot outranks the live probe. For example, a stopped driver with
                    // NeedsReboot=true shows "重启生效" in the ok color. Unlike MustReboot, this
                    // branch does not look at Succeeded or Cancelled.
                    if (this.Vm?.State?.NeedsReboot == true)
                    {
                        driverText = "重启生效";
                        driverOk = true;
                        driverError = false;
                    }
                    else if (rawRunning)
                    {
                        driverText = "已就绪";
                        driverOk = true;
                        driverError = false;
                    }
                    else
                    {
                        driverText = "未就绪";
                        driverOk = false;
                        driverError = false;
                    }
                }
                SetStateLabel(this._stateLabels[1], "驱动", (text: driverText, ok: driverOk, error: driverError));
            }
            catch (Exception ex)
            {
                // On any failure the labels keep their previous text, which is "--" on first
                // entry.
                InstallerLogger.Warn(LogModule, "驱动状态面板刷新失败 (已忽略): " + ex.Message);
            }
        }

        /// <summary>
        /// 把状态更新应用到对应标签。
        /// </summary>
        private static void SetStateLabel(LabelControl lbl, string name, (string text, bool ok, bool error) state)
        {
            // The error flag wins over ok: error gives ColorNeutral, otherwise ok gives ColorOk,
            // and anything else gives ColorError.
            lbl.Text = name + ": " + state.text;
            lbl.Appearance.ForeColor = state.error ? ColorNeutral : (state.ok ? ColorOk : ColorError);
            lbl.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// 用 .NET ServiceController 探测服务状态, 映射为人读文本。返回:
        /// item1=状态中文文本, item2=是否 OK, item3=是否探测失败。
        /// </summary>
        private static (string, bool, bool) ReadServiceState()
        {
            try
            {
                // Once opened, the controller is disposed in the finally block on every return
                // path.
                var sc = OpenEthService();
                try
                {
                    if (sc == null) return (text: "不存在", ok: false, error: false);
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Running:      return (text: "运行中", ok: true, error: false);
                        case ServiceControllerStatus.Stopped:      return (text: "已停止", ok: false, error: false);
                        case ServiceControllerStatus.StartPending: return (text: "启动中", ok: true, error: false);
                        case ServiceControllerStatus.StopPending:  return (text: "停止中", ok: false, error: false);
                        // Paused, PausePending, ContinuePending and any other status map to "未知".
                        default:                                   return (text: "未知", ok: false, error: false);
                    }
                }
                finally
                {
                    if (sc != null) sc.Dispose();
                }
            }
            catch (InvalidOperationException)
            {
                // 服务不存在
                return (text: "不存在", ok: false, error: false);
            }
            catch (Exception)
            {
                // Any failure other than InvalidOperationException reports a read failure with the
                // error flag set.
                return (text: "读取失败", ok: false, error: true);
            }
        }

        /// <summary>
        /// 按 CmdTokens.EthServiceWord 打开服务, 不存在返回 null。
        /// </summary>
        private static ServiceController OpenEthService()
        {
            // Reading Status is what checks that the service exists. An InvalidOperationException
            // there disposes the controller and moves to the next name. The first controller that
            // answers is returned undisposed, and the caller owns it.
            foreach (string name in new[] { CmdTokens.EthServiceWord })
            {
                var c = new ServiceController(name);
                try { var _ = c.Status; return c; }
                catch (InvalidOperationException)
                {
                    c.Dispose();
                }
            }
            // Reached when no listed name answered.
            return null;
        }

        /// <summary>
        /// Without a state, the method returns before the path, RT lines, launch button and reboot
        /// area are touched.
        /// </summary>
        private void PopulateResults()
        {
            if (this.Vm == null || this.Vm.State == null)
            {
                SetLabel(this.labelControl1, "操作结果", ColorNeutral);
                SetLabel(this.lblSummary, "未获取到操作结果", ColorNeutral);
                return;
            }

            bool cancelled = this.Vm.State.Cancelled;
            bool succeeded = this.Vm.State.Succeeded;
            SetupAction action = this.Vm.State.Action;

            // Cancelled is checked before Succeeded, so a run that has both flags set shows as
            // cancelled.
            if (cancelled)
            {
                SetLabel(this.labelControl1, "操作已取消", ColorNeutral);
                SetLabel(this.lblSummary, "操作已取消", ColorNeutral);
            }
            else if (succeeded)
            {
                // 卸载有 3 种需区分的成功完成态:
                // (1) "卸载未做全" (已跳过删除安装目录)
                // (2) "无需卸载" (本机没有安装过本产品)
                // (3) "卸载完成" (正常卸载成功)
                if (action == SetupAction.Uninstall &&
                    this.Vm.State.ResultMessage == "卸载未做全：已跳过删除安装目录，该目录仍留在机器上（其余步骤已完成）。")
                {
                    // Both uninstall cases match ResultMessage character for character. Any other
                    // text falls through to the generic uninstall headline.
                    SetLabel(this.labelControl1, "卸载未做全", ColorWarn);
                    SetLabel(this.lblSummary, "卸载未做全：已跳过删除安装目录，该目录仍留在机器上（其余步骤已完成）。", ColorWarn);
                }
                else if (action == SetupAction.Uninstall &&
                    this.Vm.State.ResultMessage == "本机没有安装过本产品，无需卸载。")
                {
                    SetLabel(this.labelControl1, "无需卸载", ColorNeutral);
                    SetLabel(this.lblSummary, "本机没有安装过本产品，无需卸载。", ColorNeutral);
                }
                else
                {
                    // For example, Repair gives "更新完成", Uninstall gives "卸载完成" and any other
                    // action gives "安装完成".
                    string doneText = action == SetupAction.Repair ? "更新完成"
                                    : action == SetupAction.Uninstall ? "卸载完成"
                                    : "安装完成";
                    // 安装/修复后若需重启, 顶部大字改为重启提示文案。
                    if (this.Vm.State.NeedsReboot
                        && action != SetupAction.Uninstall)
                    {
                        // The reboot headline is used only for non-uninstall actions. An uninstall
                        // that needs a reboot still shows "卸载完成" in the ok color here, while
                        // MustReboot opens the reboot area for it.
                        RebootNoticeKind headKind = RebootNotice.For(action, DriverRunningNow());
                        SetLabel(this.labelControl1,
                            RebootNotice.Headline(headKind), ColorError);
                        SetLabel(this.lblSummary,
                            RebootNotice.ResultSummary(headKind), ColorWarn);
                    }
                    else
                    {
                        SetLabel(this.labelControl1, doneText, ColorOk);
                        SetLabel(this.lblSummary, doneText, ColorOk);
                    }
                }
            }
            else
            {
                SetLabel(this.labelControl1, "操作失败", ColorError);
                // A failure with a blank message shows "操作未完成" instead.
                string msg = string.IsNullOrWhiteSpace(this.Vm.State.ResultMessage)
                           ? "操作未完成" : this.Vm.State.ResultMessage;
                SetLabel(this.lblSummary, msg, ColorError);
            }

            // Written for every outcome that has a state, including cancelled and failed runs.
            this.lblPath.Text = "安装路径: " + this.Vm.State.InstallPath;

            PopulateRtLines(this.Vm.State);

            // 安装成功且无需重启时才露"打开配置工具"按钮（卸载/失败/需重启不显示）
            this.btnLaunchApp.Visible = (action == SetupAction.Install)
                                        && succeeded
                                        && !this.Vm.State.NeedsReboot;

            // Runs last; it hides the reboot controls first, so a visit that no longer needs a
            // reboot clears them.
            ShowRebootArea(this.Vm.State);
        }

        /// <summary>填"RT 主站 / RT 优化"两行。</summary>
        private void PopulateRtLines(InstallState state)
        {
            // The masters line appears only for installs; for other actions it is hidden and keeps
            // its old text.
            if (this.lblRtMasters != null)
            {
                bool isInstall = state.Action == SetupAction.Install;
                this.lblRtMasters.Visible = isInstall;
                if (isInstall)
                {
                    this.lblRtMasters.Text = $"RT 主站: {state.RtMasters}";
                }
            }

            if (this.lblRtOptimize != null)
            {
                // The optimize line is shown for every action.
                this.lblRtOptimize.Visible = true;
                this.lblRtOptimize.Text = "RT 优化: " + BuildRtOptimizeText(state);
            }
        }

        /// <summary>RT 优化行文案。</summary>
        private static string BuildRtOptimizeText(InstallState state)
        {
            // Checks run in order: uninstall always gives N/A; repair depends only on Succeeded; a
            // failed install comes before the checkbox test; and the receipt is read only for a
            // successful install with RunRtOptimize set. For example, a successful install with
            // RunRtOptimize=false gives "未执行 (本次未勾选)".
            if (state.Action == SetupAction.Uninstall)
            {
                return "N/A";
            }
            if (state.Action == SetupAction.Repair)
            {
                return state.Succeeded ? "已应用 (修复内置基础优化)" : "未执行 (修复未完成)";
            }
            if (!state.Succeeded)
            {
                return "未执行 (安装失败)";
            }
            if (!state.RunRtOptimize)
            {
                return "未执行 (本次未勾选)";
            }
            // Item1 says whether the last run was applied, and Item2 carries the detail text used
            // in both outcomes.
            var receipt = RtOptimizationCore.ReadLastReceipt();
            bool applied = receipt.Item1;
            string detail = receipt.Item2;
            if (!applied)
            {
                return "未确认全部生效: " + detail;
            }
            return "已应用 (" + detail + "; 硬实时能力需 HIL 验证)";
        }

        /// <summary>
        /// UseForeColor must be set for the assigned ForeColor to take effect over the default
        /// appearance.
        /// </summary>
        private static void SetLabel(LabelControl label, string text, Color color)
        {
            label.Text = text;
            label.Appearance.ForeColor = color;
            label.Appearance.Options.UseForeColor = true;
        }

        #region 按钮事件

        /// <summary>
        /// A null or missing log path gives an information box. A failure to start notepad.exe is
        /// logged as a warning and shown to the user.
        /// </summary>
        private void btnViewLog_Click(object sender, EventArgs e)
        {
            string logFile = InstallerLogger.LogFilePath;
            if (logFile != null && File.Exists(logFile))
            {
                try
                {
                    System.Diagnostics.Process.Start("notepad.exe", logFile);
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn(LogModule, "打开日志失败: " + ex.GetType().Name + " — " + ex.Message);
                    XtraMessageBox.Show(this, "无法打开日志文件。\r\n" + ex.Message, "Garlavex 安装程序",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                XtraMessageBox.Show(this, "未找到安装日志文件。", "Garlavex 安装程序",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Tries three directories in order, and in each of them three file names in order. The
        /// first file that exists is started, so a GUI exe in the install directory beats any file
        /// under bin. An empty InstallPath makes the first candidate "" (Directory.Exists returns
        /// false) and the second the relative path "bin".
        /// </summary>
        private void btnLaunchApp_Click(object sender, EventArgs e)
        {
            // 依次在安装目录、安装目录\bin、Program Files 下的默认目录中查找主程序。
            string installPath = this.Vm?.State?.InstallPath ?? string.Empty;
            string[] exeNames = new[] { "GarlavexEthGui.exe", "Garlavex_EtherCAT_Master.exe", "Garlavex.EtherCAT.Master.exe" };
            var candidateDirs = new[]
            {
                installPath,
                Path.Combine(installPath, "bin"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GARLAVEX", "EtherCAT_Master")
            };

            var tried = new List<string>();
            foreach (var dir in candidateDirs)
            {
                if (!Directory.Exists(dir)) { tried.Add(dir + " (目录不存在)"); continue; }
                foreach (var name in exeNames)
                {
                    var full = Path.Combine(dir, name);
                    tried.Add(full);
                    if (!File.Exists(full)) continue;
                    try
                    {
                        // WorkingDirectory=exe 所在目录: 主程序从工作目录加载引擎 DLL——
                        // 安装在 bin\ 子目录时必须把 cwd 设成 exe 目录。
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = full,
                            WorkingDirectory = dir,
                            UseShellExecute = true
                        });
                        InstallerLogger.Info(LogModule, "已启动应用");
                    }
                    catch (Exception ex)
                    {
                        InstallerLogger.Error(LogModule, "启动应用失败: " + ex.GetType().Name + " — " + ex.Message);
                        XtraMessageBox.Show(this, "启动应用失败。\r\n" + ex.Message, "Garlavex 安装程序",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Returns after the first file that exists, whether or not it started; later
                    // candidates are never tried.
                    return;
                }
            }

            InstallerLogger.Warn(LogModule, "未找到主程序");
            // Reached only when none of the nine candidate paths exists.
            XtraMessageBox.Show(this, "未找到主程序。\r\n安装目录: " + installPath, "Garlavex 安装程序",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #endregion

        #region 重启强制提示

        /// <summary>
        /// 需重启时显示重启强提示区与"立即重启 / 稍后手动重启"按钮;
        /// 本向导不自动重启, 由用户决定。
        /// </summary>
        private void ShowRebootArea(InstallState state)
        {
            // Hiding first means a visit that does not need a reboot leaves no reboot controls
            // from an earlier visit.
            this.HideRebootArea();

            if (!MustReboot(state))
            {
                return;
            }

            // Uses the same cached probe as the headline and popup, so all three show the same
            // kind.
            RebootNoticeKind kind = RebootNotice.For(state.Action, DriverRunningNow());

            // Texts and Enabled are rewritten on each call because the hint depends on the kind.
            this.lblRebootHint.Text = RebootNotice.HintBody(kind);
            this.lblRebootHint.Visible = true;
            this.btnReboot.Text = "立即重启";
            this.btnReboot.Enabled = true;
            this.btnReboot.Visible = true;
            this.btnCancelReboot.Text = "稍后手动重启（不推荐）";
            this.btnCancelReboot.Enabled = true;
            this.btnCancelReboot.Visible = true;
            InstallerLogger.Info(LogModule, "reboot-required-prompt: 需重启 — 已显示重启强提示区 (判据=" + RebootNotice.LogLabel(kind) + ", 本向导不自动重启, 由用户手动重启)");
        }

        /// <summary>
        /// 用户点"立即重启": 本向导不自动重启, 改为提示用户手动重启。
        /// </summary>
        private void btnReboot_Click(object sender, EventArgs e)
        {
            // Shares DoReboot with the popup's Yes, so the message appears at most once.
            this.DoReboot("用户点击立即重启");
        }

        /// <summary>
        /// 用户点"稍后手动重启 (不推荐)": 记日志后关闭向导。
        /// </summary>
        private void btnCancelReboot_Click(object sender, EventArgs e)
        {
            // Nothing closes if the hosting form is not a Form1; in that case only the log line is
            // written.
            InstallerLogger.Info(LogModule,
                "reboot-required-prompt: 用户选择稍后手动重启 (不推荐) — 强提示文案保留, 关闭向导");
            (this.FindForm() as Form1)?.Close();
        }

        private void HideRebootArea()
        {
            // Only visibility changes; ShowRebootArea re-enables the buttons when it shows them
            // again.
            this.lblRebootHint.Visible = false;
            this.btnReboot.Visible = false;
            this.btnCancelReboot.Visible = false;
        }

        /// <summary>
        /// 立即重启的公共入口: 本向导不自动重启, 弹窗提示用户手动重启后关闭向导。
        /// </summary>
        private void DoReboot(string reason)
        {
            // Once-only guard: the first call shows the message, and later calls return at once.
            if (this._rebootIssued)
            {
                return;
            }
            this._rebootIssued = true;

            try
            {
                InstallerLogger.Info(LogModule, "用户要求立即重启 (" + reason + "); 本向导不自动重启, 改为提示用户手动重启");
                // With no state, the enum's default value is passed as the action.
                RebootNoticeKind kind = RebootNotice.For(Vm?.State?.Action ?? default, DriverRunningNow());
                XtraMessageBox.Show(this, RebootNotice.DoRebootBody(kind), "Garlavex 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Information);
                (this.FindForm() as Form1)?.Close();
            }
            catch (Exception ex)
            {
                // Cleared after a failure so another click can try again.
                this._rebootIssued = false;
                InstallerLogger.Error(LogModule, "重启提示显示失败", ex);
            }
        }

        #endregion
    }
}
