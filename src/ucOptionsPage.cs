/*
 * A wizard page showing install options: a fixed install path, a spin box for the RT master count,
 * an RT optimization status line, and a banner listing environment blockers and warnings.
 * RefreshFromEnvironment runs when the page is ready and each time it becomes visible. It reads
 * the environment snapshot from the view model's state, decides whether the environment is OK,
 * seeds the spinner, writes the results back through ApplyToState, and then asks the wizard to
 * re-evaluate navigation. The two flags let seeding change the spinner without counting as a user
 * edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.Views;

namespace DXApplication1
{
    public class ucOptionsPage : BaseWizardPage
    {
        /// <summary>
        /// Set to true by the change handler for any spinner change made outside seeding, and only
        /// ever set to true here, so every later refresh passes true to RtMastersSeeding.Choose.
        /// </summary>
        private bool _rtMastersUserEdited;
        /// <summary>
        /// True only while SeedRtMasters writes EditValue. The handler checks it so that write is
        /// not taken as a user edit, and the finally block clears it even if the write throws.
        /// </summary>
        private bool _seedingRtMasters;

        private IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem1;
        private DevExpress.XtraEditors.LabelControl lblPath;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem2;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraEditors.SpinEdit spinRtMasters;
        private DevExpress.XtraEditors.LabelControl lblRtOptimizeStatus;
        private DevExpress.XtraEditors.LabelControl lblEnvWarning;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemPath;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRtMasters;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRtOptimize;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemEnvWarning;

        private InstallState State => this.Vm?.State;

        /// <summary>
        /// Null when PageViewModel is another type, which makes State null as well and turns
        /// RefreshFromEnvironment and the change handler into no-ops.
        /// </summary>
        private ViewModels.OptionsPageViewModel Vm => this.PageViewModel as ViewModels.OptionsPageViewModel;

        public ucOptionsPage()
        {
            this.InitializeComponent();
        }

        protected override void OnPageReady() => this.RefreshFromEnvironment();

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Refreshing on every show re-reads the snapshot, so checks redone on an earlier page
            // appear here when the user comes back.
            if (this.Visible && this.HasWizard)
                this.RefreshFromEnvironment();
        }

        private void RefreshFromEnvironment()
        {
            var vm = this.Vm;
            if (vm == null) return;
            var env = vm.State?.Env;

            // With no snapshot the page still marks the environment not OK and calls
            // PageCompleted, so the wizard re-evaluates navigation and sees the blocked state.
            if (env == null)
            {
                this.SetRtMastersEnabled(false);
                this.lblEnvWarning.Text = "环境检测未完成, 请返回上一页完成检测。";
                this.lblEnvWarning.Visible = true;
                this.layoutControlItemEnvWarning.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                vm.EnvironmentOk = false;
                this.RefreshNavButtons();
                this.WizardViewModel.PageCompleted();
                return;
            }

            this.SetRtMastersEnabled(true);

            // The path must be written before ApplyEnvironmentBlock, because that step passes
            // vm.State?.InstallPath to the preflight gates.
            this.ApplyPathDefault(vm);
            this.ApplyRtOptimizeForced(env);

            // When State is null the action is treated as an install, so every install-only check
            // runs.
            var action = this.State?.Action ?? SetupAction.Install;
            this.ApplyEnvironmentBlock(vm, env, action);
            this.UpdateRtVisibility(action);
            this.SeedRtMasters(vm, action);

            // This runs after seeding, so the view model gets the value the spinner shows now;
            // RunRtOptimize is set to true on every successful refresh.
            this.SyncRtToViewModel(vm);
            vm.ApplyToState();
            this.RefreshNavButtons();
            this.WizardViewModel.PageCompleted();
        }

        private void SetRtMastersEnabled(bool enabled)
        {
            this.spinRtMasters.Enabled = enabled;
        }

        private void SyncRtToViewModel(ViewModels.OptionsPageViewModel vm)
        {
            vm.RtMasters = Convert.ToInt32(this.spinRtMasters.Value);
            vm.RunRtOptimize = true;
        }

        private void SeedRtMasters(ViewModels.OptionsPageViewModel vm, SetupAction action)
        {
            // For uninstall, both the spinner and vm.RtMasters keep their current values.
            if (action == SetupAction.Uninstall) return;

            int auto = RtMastersResolver.ResolveUnspecified();
            int current = Convert.ToInt32(this.spinRtMasters.Value);
            int seeded = RtMastersSeeding.Choose(this._rtMastersUserEdited, current, auto);

            // The spinner is written only when its value changes, so an unchanged value raises no
            // EditValueChanged.
            if (current != seeded)
            {
                this._seedingRtMasters = true;
                try { this.spinRtMasters.EditValue = seeded; }
                finally { this._seedingRtMasters = false; }
            }
            vm.RtMasters = seeded;
        }

        private void ApplyRtOptimizeForced(EnvironmentSnapshot env)
        {
            // The snapshot's summary is shown when it has text; otherwise a generic completed
            // message is used.
            if (env.RtOptimizationDone)
            {
                this.lblRtOptimizeStatus.Text = string.IsNullOrEmpty(env.RtOptimizationSummary)
                    ? "RT 实时优化: 已完成"
                    : "RT 实时优化: " + env.RtOptimizationSummary;
            }
            else
            {
                this.lblRtOptimizeStatus.Text = "RT 实时优化: 将随安装执行";
            }
        }

        /// <summary>
        /// The path is fixed to the product's default root, which goes to State, the label and the
        /// view model.
        /// </summary>
        private void ApplyPathDefault(ViewModels.OptionsPageViewModel vm)
        {
            // With a null State only the label and vm.Path get the root; the state's path stays
            // unset.
            if (vm.State != null)
                vm.State.InstallPath = InstallRootAdmission.DefaultRoot;
            this.lblPath.Text = InstallRootAdmission.DefaultRoot;
            vm.Path = InstallRootAdmission.DefaultRoot;
        }

        private void ApplyEnvironmentBlock(ViewModels.OptionsPageViewModel vm, EnvironmentSnapshot env, SetupAction action)
        {
            // OS support, driver-status and admin checks apply to both install and uninstall; the
            // disk-space, network-component and preflight-gate checks apply to install only.
            bool isUninstall = action == SetupAction.Uninstall;

            var blockers = new List<string>();

            if (!env.OperatingSystemSupported)
                blockers.Add(string.IsNullOrWhiteSpace(env.PlatformError) ? "当前系统不受支持, 无法安装" : env.PlatformError);
            if (env.DriverStatus == DriverInstallStatus.Unknown)
                blockers.Add("驱动安装状态检测失败, 无法确定可执行的操作");
            if (!env.IsAdmin)
                blockers.Add("当前非管理员权限, 无法安装驱动");
            if (!env.DiskSpaceOk && !isUninstall)
                blockers.Add($"目标盘 {env.TargetDrive} 可用空间不足 (至少需要 {InstallResourceRequirements.ToMb(env.RequiredDiskBytes)} MB)");
            // Only checked for install: the protocol cannot be installed without the component.
            if (!isUninstall && !env.NetcfgAvailable)
                blockers.Add("系统网络配置组件缺失, 无法安装网络协议");

            var gateDetails = new List<string>();
            if (!isUninstall)
            {
                foreach (var gate in RunPreflightGates(action, vm.State?.InstallPath))
                {
                    // Only gates with Blocks set add a blocker. Unknown and failed verdicts get
                    // different wording, but both stop the install.
                    if (!gate.Blocks)
                        continue;
                    gateDetails.Add(gate.Detail);
                    blockers.Add(gate.Verdict == GateVerdict.Unknown
                        ? "前置门「" + gate.GateName + "」判不了, 不能继续安装 (判不了不放行): " + gate.Detail
                        : "前置门「" + gate.GateName + "」未通过, 不能继续安装: " + gate.Detail);
                }
            }

            // A warning whose text equals a blocking gate's detail is dropped so the text is not
            // shown twice. For example, if gate detail "X" is also in env.Warnings, it appears
            // only in the blocker list.
            string warning = string.Join("；", env.Warnings.Where(w => !gateDetails.Contains(w)));

            // There are three outcomes: any blocker sets EnvironmentOk to false and shows the
            // banner; warnings alone show the banner but keep it true; with neither, the banner
            // row is hidden.
            if (blockers.Count > 0)
            {
                this.lblEnvWarning.Text = "环境检查未通过: " + string.Join("; ", blockers)
                    + (warning.Length > 0 ? Environment.NewLine + "环境提示: " + warning : string.Empty);
                this.lblEnvWarning.Visible = true;
                this.layoutControlItemEnvWarning.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                vm.EnvironmentOk = false;
            }
            else if (warning.Length > 0)
            {
                this.lblEnvWarning.Text = "环境提示 (不影响安装): " + warning;
                this.lblEnvWarning.Visible = true;
                this.layoutControlItemEnvWarning.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                vm.EnvironmentOk = true;
            }
            else
            {
                this.lblEnvWarning.Text = string.Empty;
                this.lblEnvWarning.Visible = false;
                this.layoutControlItemEnvWarning.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                vm.EnvironmentOk = true;
            }
        }

        /// <summary>
        /// An exception from Preflight.Run is logged and returned as a single
        /// PreflightResult.Unknown entry, so the caller handles a failed evaluation through the
        /// same loop as any other gate result.
        /// </summary>
        private static List<PreflightResult> RunPreflightGates(SetupAction action, string installRoot)
        {
            try
            {
                return Preflight.Run(action, installRoot, null);
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn("Preflight", "前置门评估失败 (判不了, 不放行): " + ex.GetType().Name + " — " + ex.Message);
                return new List<PreflightResult>
                {
                    PreflightResult.Unknown("前置门", "前置门评估失败 (判不了, 不放行): " + ex.GetType().Name + " — " + ex.Message),
                };
            }
        }

        /// <summary>
        /// For uninstall the RT rows are hidden and the second label becomes a deletion notice.
        /// Otherwise that label is cleared and hidden, so its designer text is never shown.
        /// </summary>
        private void UpdateRtVisibility(SetupAction action)
        {
            bool isUninstall = action == SetupAction.Uninstall;
            var visibility = action == SetupAction.Uninstall
                ? DevExpress.XtraLayout.Utils.LayoutVisibility.Never
                : DevExpress.XtraLayout.Utils.LayoutVisibility.Always;

            this.layoutControlItemRtMasters.Visibility = visibility;
            this.layoutControlItemRtOptimize.Visibility = visibility;

            if (isUninstall)
            {
                this.simpleLabelItem2.Text = "将删除该目录下全部程序文件与配置。";
                this.simpleLabelItem2.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
            }
            else
            {
                this.simpleLabelItem2.Text = string.Empty;
                this.simpleLabelItem2.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            }
        }

        private void spinRtMasters_EditValueChanged(object sender, EventArgs e)
        {
            var vm = this.Vm;
            if (vm == null) return;

            // Any change made outside seeding is recorded as a user edit, including typing and
            // spinning.
            if (!this._seedingRtMasters)
                this._rtMastersUserEdited = true;

            // Each change goes straight to the state, and the wizard is asked to re-evaluate, so
            // navigation reflects the new count without waiting for another refresh.
            vm.RtMasters = Convert.ToInt32(this.spinRtMasters.Value);
            vm.ApplyToState();
            this.RefreshNavButtons();
            this.WizardViewModel.PageCompleted();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The spinner accepts integers from 1 to 4. Its initial EditValue is set before the change
        /// handler is attached, so the designer value never marks the spinner as user-edited.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.lblPath = new DevExpress.XtraEditors.LabelControl();
            this.spinRtMasters = new DevExpress.XtraEditors.SpinEdit();
            this.lblRtOptimizeStatus = new DevExpress.XtraEditors.LabelControl();
            this.lblEnvWarning = new DevExpress.XtraEditors.LabelControl();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.simpleLabelItem1 = new DevExpress.XtraLayout.SimpleLabelItem();
            this.layoutControlItemPath = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemRtMasters = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemRtOptimize = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemEnvWarning = new DevExpress.XtraLayout.LayoutControlItem();
            this.simpleLabelItem2 = new DevExpress.XtraLayout.SimpleLabelItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            ((ISupportInitialize)this.layoutControl1).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)this.spinRtMasters.Properties).BeginInit();
            ((ISupportInitialize)this.layoutControlGroup1).BeginInit();
            ((ISupportInitialize)this.simpleLabelItem1).BeginInit();
            ((ISupportInitialize)this.layoutControlItemPath).BeginInit();
            ((ISupportInitialize)this.layoutControlItemRtMasters).BeginInit();
            ((ISupportInitialize)this.layoutControlItemRtOptimize).BeginInit();
            ((ISupportInitialize)this.layoutControlItemEnvWarning).BeginInit();
            ((ISupportInitialize)this.simpleLabelItem2).BeginInit();
            ((ISupportInitialize)this.emptySpaceItem1).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.lblPath);
            this.layoutControl1.Controls.Add(this.spinRtMasters);
            this.layoutControl1.Controls.Add(this.lblRtOptimizeStatus);
            this.layoutControl1.Controls.Add(this.lblEnvWarning);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(700, 460);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // lblPath
            // 
            this.lblPath.Appearance.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblPath.Appearance.Options.UseFont = true;
            this.lblPath.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPath.Location = new System.Drawing.Point(36, 106);
            this.lblPath.Name = "lblPath";
            this.lblPath.Size = new System.Drawing.Size(604, 28);
            this.lblPath.StyleController = this.layoutControl1;
            this.lblPath.TabIndex = 8;
            this.lblPath.Text = "C:\\GARLAVEX\\EtherCAT_Master";
            // 
            // spinRtMasters
            // 
            this.spinRtMasters.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            this.spinRtMasters.Location = new System.Drawing.Point(36, 148);
            this.spinRtMasters.Name = "spinRtMasters";
            this.spinRtMasters.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.spinRtMasters.Properties.Appearance.Options.UseFont = true;
            this.spinRtMasters.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.spinRtMasters.Properties.IsFloatValue = false;
            this.spinRtMasters.Properties.MaskSettings.Set("mask", "N00");
            this.spinRtMasters.Properties.MaxValue = new decimal(new int[] { 4, 0, 0, 0 });
            this.spinRtMasters.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            this.spinRtMasters.Size = new System.Drawing.Size(112, 26);
            this.spinRtMasters.StyleController = this.layoutControl1;
            this.spinRtMasters.TabIndex = 10;
            this.spinRtMasters.EditValueChanged += new EventHandler(this.spinRtMasters_EditValueChanged);
            // 
            // lblRtOptimizeStatus
            // 
            this.lblRtOptimizeStatus.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblRtOptimizeStatus.Appearance.Options.UseFont = true;
            this.lblRtOptimizeStatus.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRtOptimizeStatus.Location = new System.Drawing.Point(44, 184);
            this.lblRtOptimizeStatus.Name = "lblRtOptimizeStatus";
            this.lblRtOptimizeStatus.Size = new System.Drawing.Size(300, 22);
            this.lblRtOptimizeStatus.StyleController = this.layoutControl1;
            this.lblRtOptimizeStatus.TabIndex = 11;
            this.lblRtOptimizeStatus.Text = "RT 实时优化: 强制执行 (安装必需)";
            // 
            // lblEnvWarning
            // 
            this.lblEnvWarning.Appearance.BackColor = System.Drawing.Color.FromArgb(253, 231, 233);
            this.lblEnvWarning.Appearance.ForeColor = System.Drawing.Color.FromArgb(196, 43, 28);
            this.lblEnvWarning.Appearance.Options.UseBackColor = true;
            this.lblEnvWarning.Appearance.Options.UseForeColor = true;
            this.lblEnvWarning.Appearance.Options.UseTextOptions = true;
            this.lblEnvWarning.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEnvWarning.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEnvWarning.Location = new System.Drawing.Point(36, 220);
            this.lblEnvWarning.Name = "lblEnvWarning";
            this.lblEnvWarning.Padding = new Padding(8, 4, 8, 4);
            this.lblEnvWarning.Size = new System.Drawing.Size(628, 42);
            this.lblEnvWarning.StyleController = this.layoutControl1;
            this.lblEnvWarning.TabIndex = 13;
            this.lblEnvWarning.Text = "环境警告";
            this.lblEnvWarning.Visible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.simpleLabelItem1,
                this.layoutControlItemPath,
                this.layoutControlItemRtMasters,
                this.layoutControlItemRtOptimize,
                this.layoutControlItemEnvWarning,
                this.simpleLabelItem2,
                this.emptySpaceItem1});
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
            this.simpleLabelItem1.CustomizationFormText = "安装选项";
            this.simpleLabelItem1.Location = new System.Drawing.Point(0, 0);
            this.simpleLabelItem1.Name = "simpleLabelItem1";
            this.simpleLabelItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.simpleLabelItem1.Size = new System.Drawing.Size(628, 46);
            this.simpleLabelItem1.Text = "安装选项";
            this.simpleLabelItem1.TextSize = new System.Drawing.Size(120, 30);
            // 
            // layoutControlItemPath
            // 
            this.layoutControlItemPath.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.layoutControlItemPath.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemPath.Control = this.lblPath;
            this.layoutControlItemPath.CustomizationFormText = "安装路径:";
            this.layoutControlItemPath.Location = new System.Drawing.Point(0, 46);
            this.layoutControlItemPath.Name = "layoutControlItemPath";
            this.layoutControlItemPath.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemPath.Size = new System.Drawing.Size(628, 64);
            this.layoutControlItemPath.Text = "安装路径:";
            this.layoutControlItemPath.TextLocation = DevExpress.Utils.Locations.Top;
            this.layoutControlItemPath.TextSize = new System.Drawing.Size(120, 18);
            // 
            // layoutControlItemRtMasters
            // 
            this.layoutControlItemRtMasters.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.layoutControlItemRtMasters.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemRtMasters.Control = this.spinRtMasters;
            this.layoutControlItemRtMasters.ControlMaxSize = new System.Drawing.Size(112, 26);
            this.layoutControlItemRtMasters.ControlMinSize = new System.Drawing.Size(112, 26);
            this.layoutControlItemRtMasters.CustomizationFormText = "RT 主站数:";
            this.layoutControlItemRtMasters.Location = new System.Drawing.Point(0, 110);
            this.layoutControlItemRtMasters.Name = "layoutControlItemRtMasters";
            this.layoutControlItemRtMasters.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemRtMasters.Size = new System.Drawing.Size(628, 36);
            this.layoutControlItemRtMasters.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemRtMasters.Text = "RT 主站数";
            this.layoutControlItemRtMasters.TextLocation = DevExpress.Utils.Locations.Left;
            this.layoutControlItemRtMasters.TextSize = new System.Drawing.Size(80, 18);
            // 
            // layoutControlItemRtOptimize
            // 
            this.layoutControlItemRtOptimize.Control = this.lblRtOptimizeStatus;
            this.layoutControlItemRtOptimize.ControlMaxSize = new System.Drawing.Size(300, 22);
            this.layoutControlItemRtOptimize.ControlMinSize = new System.Drawing.Size(300, 22);
            this.layoutControlItemRtOptimize.CustomizationFormText = "layoutControlItemRtOptimize";
            this.layoutControlItemRtOptimize.Location = new System.Drawing.Point(0, 146);
            this.layoutControlItemRtOptimize.Name = "layoutControlItemRtOptimize";
            this.layoutControlItemRtOptimize.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 8, 0, 12);
            this.layoutControlItemRtOptimize.Size = new System.Drawing.Size(628, 38);
            this.layoutControlItemRtOptimize.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemRtOptimize.Text = "layoutControlItemRtOptimize";
            this.layoutControlItemRtOptimize.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemRtOptimize.TextVisible = false;
            // 
            // layoutControlItemEnvWarning
            // 
            this.layoutControlItemEnvWarning.Control = this.lblEnvWarning;
            this.layoutControlItemEnvWarning.CustomizationFormText = "layoutControlItemEnvWarning";
            this.layoutControlItemEnvWarning.Location = new System.Drawing.Point(0, 184);
            this.layoutControlItemEnvWarning.Name = "layoutControlItemEnvWarning";
            this.layoutControlItemEnvWarning.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemEnvWarning.Size = new System.Drawing.Size(628, 54);
            this.layoutControlItemEnvWarning.Text = "layoutControlItemEnvWarning";
            this.layoutControlItemEnvWarning.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemEnvWarning.TextVisible = false;
            this.layoutControlItemEnvWarning.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // simpleLabelItem2
            // 
            this.simpleLabelItem2.AllowHotTrack = false;
            this.simpleLabelItem2.CustomizationFormText = "确认选项后点击\"下一步\"";
            this.simpleLabelItem2.Location = new System.Drawing.Point(0, 238);
            this.simpleLabelItem2.Name = "simpleLabelItem2";
            this.simpleLabelItem2.Size = new System.Drawing.Size(628, 24);
            this.simpleLabelItem2.Text = "确认选项后点击“下一步”";
            this.simpleLabelItem2.TextSize = new System.Drawing.Size(120, 14);
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.AllowHotTrack = false;
            this.emptySpaceItem1.CustomizationFormText = "emptySpaceItem1";
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 262);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(628, 142);
            this.emptySpaceItem1.Text = "emptySpaceItem1";
            this.emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);
            // 
            // ucOptionsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucOptionsPage";
            this.Size = new System.Drawing.Size(700, 460);
            ((ISupportInitialize)this.layoutControl1).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)this.spinRtMasters.Properties).EndInit();
            ((ISupportInitialize)this.layoutControlGroup1).EndInit();
            ((ISupportInitialize)this.simpleLabelItem1).EndInit();
            ((ISupportInitialize)this.layoutControlItemPath).EndInit();
            ((ISupportInitialize)this.layoutControlItemRtMasters).EndInit();
            ((ISupportInitialize)this.layoutControlItemRtOptimize).EndInit();
            ((ISupportInitialize)this.layoutControlItemEnvWarning).EndInit();
            ((ISupportInitialize)this.simpleLabelItem2).EndInit();
            ((ISupportInitialize)this.emptySpaceItem1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
