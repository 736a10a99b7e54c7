/*
 * Records the user's Install or Uninstall choice and shows a fresh environment snapshot on every
 * arrival. OnPageReady applies the radio choice, clears State.Env and starts
 * EnvironmentChecker.Capture on the thread pool. The continuation comes back through RunOnUi to
 * store the snapshot and show driver, service and adapter status. The nav buttons are refreshed
 * when capture starts and again when it ends, because Env goes from null to set.
 */
using System.ComponentModel;
using System.Windows.Forms;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.Views;

namespace DXApplication1
{
    /// <summary>
    /// Action page: captures the environment off the UI thread into State.Env, shows what this
    /// machine has installed, and takes the user's choice of Install or Uninstall.
    /// </summary>
    public class ucActionPage : BaseWizardPage
    {
        /// <summary>
        /// True from the start of a capture until OnCaptured runs; while it is true, a new arrival
        /// only reapplies the choice.
        /// </summary>
        private bool _capturing;

        private IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem1;
        private DevExpress.XtraEditors.LabelControl lblEnv;
        private RadioButton radioInstall;
        private RadioButton radioUninstall;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemEnv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemInstall;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemUninstall;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;

        private ViewModels.ActionPageViewModel Vm => this.PageViewModel as ViewModels.ActionPageViewModel;

        public ucActionPage()
        {
            this.InitializeComponent();
        }

        /// <summary>Captures afresh on every arrival, so a machine fixed meanwhile is seen as it is now.</summary>
        protected override void OnPageReady()
        {
            var vm = this.Vm;
            if (vm?.State == null) return;
            this.ApplyChoice();
            // A capture is already pending, and its result will still be applied, so no second
            // capture starts.
            if (this._capturing) return;
            this._capturing = true;
            // Clears the snapshot from an earlier visit so it is not used while the new capture
            // runs.
            vm.State.Env = null;
            this.lblEnv.Text = "正在检测本机环境...";
            this.RefreshNavButtons();
            // The continuation runs whether the capture fails or succeeds, and RunOnUi brings it
            // back to the UI thread.
            Task.Run(() => EnvironmentChecker.Capture(null))
                .ContinueWith(t => this.RunOnUi(() => this.OnCaptured(t)));
        }

        private void OnCaptured(Task<EnvironmentSnapshot> t)
        {
            // Reset before the view-model check, so a later arrival can capture again even if this
            // result is dropped.
            this._capturing = false;
            var vm = this.Vm;
            if (vm?.State == null) return;
            // On failure Env stays null, and the text tells the user to leave the page and come
            // back to retry.
            if (t.IsFaulted)
            {
                var ex = t.Exception.GetBaseException();
                InstallerLogger.Error("ActionPage", "环境检测失败", ex);
                this.lblEnv.Text = "环境检测失败: " + ex.Message + Environment.NewLine + "请返回上一页后重新进入本页再试。";
            }
            else
            {
                EnvironmentSnapshot env = t.Result;
                vm.State.Env = env;
                // Shows the adapter name when there is one; otherwise it falls back to the
                // AdapterBound flag.
                this.lblEnv.Text = "驱动: " + DescribeStatus(env.DriverStatus) + ", 版本 " + env.DriverVersion + Environment.NewLine
                    + "驱动服务: " + env.DriverServiceStatus + Environment.NewLine
                    + "绑定网卡: " + (env.BoundAdapterName ?? (env.AdapterBound ? "已绑定" : "无"));
            }
            this.RefreshNavButtons();
        }

        /// <summary>
        /// Any status not listed, including future enum values, shows as undetermined.
        /// </summary>
        private static string DescribeStatus(DriverInstallStatus status) => status switch
        {
            DriverInstallStatus.Installed => "已安装",
            DriverInstallStatus.NotInstalled => "未安装",
            DriverInstallStatus.PartiallyInstalled => "部分安装 (有残留)",
            _ => "判不了",
        };

        private void ApplyChoice()
        {
            var vm = this.Vm;
            if (vm?.State == null) return;
            // Uninstall only when its radio is checked; every other state maps to Install.
            vm.State.Action = this.radioUninstall.Checked ? SetupAction.Uninstall : SetupAction.Install;
            // The choice is invalid only if neither radio is checked.
            vm.ActionValid = this.radioInstall.Checked || this.radioUninstall.Checked;
        }

        /// <summary>
        /// Both radios share this handler, so one switch raises it twice, once for each button.
        /// </summary>
        private void radio_CheckedChanged(object sender, EventArgs e)
        {
            this.ApplyChoice();
            this.RefreshNavButtons();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.lblEnv = new DevExpress.XtraEditors.LabelControl();
            this.radioInstall = new RadioButton();
            this.radioUninstall = new RadioButton();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.simpleLabelItem1 = new DevExpress.XtraLayout.SimpleLabelItem();
            this.layoutControlItemEnv = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemInstall = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemUninstall = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            ((ISupportInitialize)this.layoutControl1).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)this.layoutControlGroup1).BeginInit();
            ((ISupportInitialize)this.simpleLabelItem1).BeginInit();
            ((ISupportInitialize)this.layoutControlItemEnv).BeginInit();
            ((ISupportInitialize)this.layoutControlItemInstall).BeginInit();
            ((ISupportInitialize)this.layoutControlItemUninstall).BeginInit();
            ((ISupportInitialize)this.emptySpaceItem1).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.lblEnv);
            this.layoutControl1.Controls.Add(this.radioInstall);
            this.layoutControl1.Controls.Add(this.radioUninstall);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(700, 460);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // lblEnv
            // 
            this.lblEnv.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblEnv.Appearance.Options.UseFont = true;
            this.lblEnv.Appearance.Options.UseTextOptions = true;
            this.lblEnv.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEnv.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblEnv.Location = new System.Drawing.Point(36, 92);
            this.lblEnv.Name = "lblEnv";
            this.lblEnv.Size = new System.Drawing.Size(628, 80);
            this.lblEnv.StyleController = this.layoutControl1;
            this.lblEnv.TabIndex = 1;
            // 
            // radioInstall
            // 
            this.radioInstall.Checked = true;
            this.radioInstall.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.radioInstall.Location = new System.Drawing.Point(36, 188);
            this.radioInstall.Name = "radioInstall";
            this.radioInstall.Size = new System.Drawing.Size(628, 28);
            this.radioInstall.TabIndex = 2;
            this.radioInstall.Text = "安装 (已安装时覆盖为本版)";
            this.radioInstall.CheckedChanged += new EventHandler(this.radio_CheckedChanged);
            // 
            // radioUninstall
            // 
            this.radioUninstall.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.radioUninstall.Location = new System.Drawing.Point(36, 224);
            this.radioUninstall.Name = "radioUninstall";
            this.radioUninstall.Size = new System.Drawing.Size(628, 28);
            this.radioUninstall.TabIndex = 3;
            this.radioUninstall.Text = "卸载";
            this.radioUninstall.CheckedChanged += new EventHandler(this.radio_CheckedChanged);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.simpleLabelItem1,
                this.layoutControlItemEnv,
                this.layoutControlItemInstall,
                this.layoutControlItemUninstall,
                this.emptySpaceItem1});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "Root";
            this.layoutControlGroup1.Size = new System.Drawing.Size(700, 460);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // simpleLabelItem1
            // 
            this.simpleLabelItem1.AllowHotTrack = false;
            this.simpleLabelItem1.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 15.75F, System.Drawing.FontStyle.Bold);
            this.simpleLabelItem1.AppearanceItemCaption.Options.UseFont = true;
            this.simpleLabelItem1.Location = new System.Drawing.Point(0, 0);
            this.simpleLabelItem1.Name = "simpleLabelItem1";
            this.simpleLabelItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.simpleLabelItem1.Size = new System.Drawing.Size(628, 46);
            this.simpleLabelItem1.Text = "选择操作";
            this.simpleLabelItem1.TextSize = new System.Drawing.Size(120, 30);
            // 
            // layoutControlItemEnv
            // 
            this.layoutControlItemEnv.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.layoutControlItemEnv.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemEnv.Control = this.lblEnv;
            this.layoutControlItemEnv.Location = new System.Drawing.Point(0, 46);
            this.layoutControlItemEnv.Name = "layoutControlItemEnv";
            this.layoutControlItemEnv.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItemEnv.Size = new System.Drawing.Size(628, 126);
            this.layoutControlItemEnv.Text = "本机现状:";
            this.layoutControlItemEnv.TextLocation = DevExpress.Utils.Locations.Top;
            this.layoutControlItemEnv.TextSize = new System.Drawing.Size(120, 18);
            // 
            // layoutControlItemInstall
            // 
            this.layoutControlItemInstall.Control = this.radioInstall;
            this.layoutControlItemInstall.Location = new System.Drawing.Point(0, 172);
            this.layoutControlItemInstall.Name = "layoutControlItemInstall";
            this.layoutControlItemInstall.Size = new System.Drawing.Size(628, 36);
            this.layoutControlItemInstall.TextVisible = false;
            // 
            // layoutControlItemUninstall
            // 
            this.layoutControlItemUninstall.Control = this.radioUninstall;
            this.layoutControlItemUninstall.Location = new System.Drawing.Point(0, 208);
            this.layoutControlItemUninstall.Name = "layoutControlItemUninstall";
            this.layoutControlItemUninstall.Size = new System.Drawing.Size(628, 36);
            this.layoutControlItemUninstall.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.AllowHotTrack = false;
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 244);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(628, 160);
            // 
            // ucActionPage
            // 
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucActionPage";
            this.Size = new System.Drawing.Size(700, 460);
            ((ISupportInitialize)this.layoutControl1).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)this.layoutControlGroup1).EndInit();
            ((ISupportInitialize)this.simpleLabelItem1).EndInit();
            ((ISupportInitialize)this.layoutControlItemEnv).EndInit();
            ((ISupportInitialize)this.layoutControlItemInstall).EndInit();
            ((ISupportInitialize)this.layoutControlItemUninstall).EndInit();
            ((ISupportInitialize)this.emptySpaceItem1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
