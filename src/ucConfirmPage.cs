using System.ComponentModel;
using System.Windows.Forms;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.Views;

namespace DXApplication1
{
    /// <summary>
    /// Confirm page: the path, the RT master count and RT tuning (install only) and what the chosen
    /// action will do, before the user confirms.
    /// </summary>
    public class ucConfirmPage : BaseWizardPage
    {
        private IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem1;
        private DevExpress.XtraEditors.LabelControl lblIntro;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemIntro;

        private ViewModels.ConfirmPageViewModel Vm => this.PageViewModel as ViewModels.ConfirmPageViewModel;

        public ucConfirmPage()
        {
            this.InitializeComponent();
        }

        protected override void OnPageReady()
        {
            var state = this.Vm?.State;
            if (state == null) return;
            bool install = state.Action == SetupAction.Install;
            this.lblIntro.Text = "操作: " + (install ? "安装" : "卸载") + Environment.NewLine
                + "安装路径: " + state.InstallPath + Environment.NewLine
                + (install ? "RT 主站数: " + state.RtMasters + Environment.NewLine
                    + "RT 实时优化: " + (state.RunRtOptimize ? "是" : "否") + Environment.NewLine : string.Empty)
                + Environment.NewLine
                + (install
                    ? "将把主程序解到上述目录, 安装/更新 EtherCAT 驱动与网络协议" + (state.RunRtOptimize ? ", 并执行 RT 实时优化" : string.Empty) + "。"
                    : "将卸载 EtherCAT 驱动与网络协议, 并删除该目录下全部程序文件与配置。")
                + Environment.NewLine + Environment.NewLine + "点「确认」后开始执行。";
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
            this.lblIntro = new DevExpress.XtraEditors.LabelControl();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.simpleLabelItem1 = new DevExpress.XtraLayout.SimpleLabelItem();
            this.layoutControlItemIntro = new DevExpress.XtraLayout.LayoutControlItem();
            ((ISupportInitialize)this.layoutControl1).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)this.layoutControlGroup1).BeginInit();
            ((ISupportInitialize)this.simpleLabelItem1).BeginInit();
            ((ISupportInitialize)this.layoutControlItemIntro).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.lblIntro);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(700, 460);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // lblIntro
            // 
            this.lblIntro.Appearance.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblIntro.Appearance.Options.UseFont = true;
            this.lblIntro.Appearance.Options.UseTextOptions = true;
            this.lblIntro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblIntro.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblIntro.Location = new System.Drawing.Point(36, 74);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new System.Drawing.Size(628, 358);
            this.lblIntro.StyleController = this.layoutControl1;
            this.lblIntro.TabIndex = 1;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.simpleLabelItem1,
                this.layoutControlItemIntro});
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
            this.simpleLabelItem1.Text = "确认";
            this.simpleLabelItem1.TextSize = new System.Drawing.Size(300, 30);
            // 
            // layoutControlItemIntro
            // 
            this.layoutControlItemIntro.Control = this.lblIntro;
            this.layoutControlItemIntro.Location = new System.Drawing.Point(0, 46);
            this.layoutControlItemIntro.Name = "layoutControlItemIntro";
            this.layoutControlItemIntro.Size = new System.Drawing.Size(628, 358);
            this.layoutControlItemIntro.TextVisible = false;
            // 
            // ucConfirmPage
            // 
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucConfirmPage";
            this.Size = new System.Drawing.Size(700, 460);
            ((ISupportInitialize)this.layoutControl1).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)this.layoutControlGroup1).EndInit();
            ((ISupportInitialize)this.simpleLabelItem1).EndInit();
            ((ISupportInitialize)this.layoutControlItemIntro).EndInit();
            this.ResumeLayout(false);
        }
    }
}
