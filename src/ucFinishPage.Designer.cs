namespace DXApplication1
{
    partial class ucFinishPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.resultPanel = new DevExpress.XtraEditors.PanelControl();
            this.btnViewLog = new DevExpress.XtraEditors.SimpleButton();
            this.btnLaunchApp = new DevExpress.XtraEditors.SimpleButton();
            this.lblRebootHint = new DevExpress.XtraEditors.LabelControl();
            this.btnReboot = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelReboot = new DevExpress.XtraEditors.SimpleButton();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemResult = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem3 = new DevExpress.XtraLayout.EmptySpaceItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.resultPanel)).BeginInit();
            this.resultPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemResult)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem3)).BeginInit();
            this.SuspendLayout();
            // 
            // labelControl1
            // 
            this.labelControl1.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.labelControl1.Location = new System.Drawing.Point(36, 28);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(628, 50);
            this.labelControl1.StyleController = this.layoutControl1;
            this.labelControl1.TabIndex = 5;
            this.labelControl1.Text = "Setup was completed successfully.";
            // 
            // layoutControl1
            // 
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.labelControl1);
            this.layoutControl1.Controls.Add(this.resultPanel);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(700, 460);
            this.layoutControl1.TabIndex = 6;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // resultPanel
            // 
            this.resultPanel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.resultPanel.Controls.Add(this.btnLaunchApp);
            this.resultPanel.Controls.Add(this.btnViewLog);
            this.resultPanel.Controls.Add(this.lblRebootHint);
            this.resultPanel.Controls.Add(this.btnReboot);
            this.resultPanel.Controls.Add(this.btnCancelReboot);
            this.resultPanel.Location = new System.Drawing.Point(36, 90);
            this.resultPanel.Name = "resultPanel";
            this.resultPanel.Padding = new System.Windows.Forms.Padding(30, 0, 10, 0);
            this.resultPanel.Size = new System.Drawing.Size(628, 344);
            this.resultPanel.TabIndex = 11;
            // 
            // btnViewLog
            // 
            this.btnViewLog.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.btnViewLog.Appearance.Options.UseFont = true;
            this.btnViewLog.Location = new System.Drawing.Point(30, 216);
            this.btnViewLog.Name = "btnViewLog";
            this.btnViewLog.Size = new System.Drawing.Size(112, 30);
            this.btnViewLog.TabIndex = 0;
            this.btnViewLog.Text = "查看日志";
            this.btnViewLog.Click += new System.EventHandler(this.btnViewLog_Click);
            // 
            // btnLaunchApp
            // 
            this.btnLaunchApp.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.btnLaunchApp.Appearance.Options.UseFont = true;
            this.btnLaunchApp.Location = new System.Drawing.Point(158, 216);
            this.btnLaunchApp.Name = "btnLaunchApp";
            this.btnLaunchApp.Size = new System.Drawing.Size(112, 30);
            this.btnLaunchApp.TabIndex = 1;
            this.btnLaunchApp.Text = "打开配置工具";
            this.btnLaunchApp.Click += new System.EventHandler(this.btnLaunchApp_Click);
            // 
            // lblRebootHint
            // 
            this.lblRebootHint.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblRebootHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(196, 43, 28);
            this.lblRebootHint.Appearance.Options.UseFont = true;
            this.lblRebootHint.Appearance.Options.UseForeColor = true;
            this.lblRebootHint.Location = new System.Drawing.Point(30, 248);
            this.lblRebootHint.Name = "lblRebootHint";
            this.lblRebootHint.Size = new System.Drawing.Size(600, 46);
            this.lblRebootHint.TabIndex = 2;
            this.lblRebootHint.Text = "必须重启后才能使用: 驱动已更新, 需重启电脑完成收尾。\r\n重启前打开 GUI 会被驱动安全门拒绝 (ACCESS_DENIED)。重启后从开始菜单正常启动即可。";
            this.lblRebootHint.Visible = false;
            // 
            // btnReboot
            // 
            this.btnReboot.Appearance.BackColor = System.Drawing.Color.FromArgb(196, 43, 28);
            this.btnReboot.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnReboot.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnReboot.Appearance.Options.UseBackColor = true;
            this.btnReboot.Appearance.Options.UseFont = true;
            this.btnReboot.Appearance.Options.UseForeColor = true;
            this.btnReboot.Location = new System.Drawing.Point(30, 300);
            this.btnReboot.Name = "btnReboot";
            this.btnReboot.Size = new System.Drawing.Size(130, 34);
            this.btnReboot.TabIndex = 3;
            this.btnReboot.Text = "立即重启";
            this.btnReboot.Visible = false;
            this.btnReboot.Click += new System.EventHandler(this.btnReboot_Click);
            // 
            // btnCancelReboot
            // 
            this.btnCancelReboot.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.btnCancelReboot.Appearance.Options.UseFont = true;
            this.btnCancelReboot.Location = new System.Drawing.Point(172, 300);
            this.btnCancelReboot.Name = "btnCancelReboot";
            this.btnCancelReboot.Size = new System.Drawing.Size(190, 34);
            this.btnCancelReboot.TabIndex = 4;
            this.btnCancelReboot.Text = "稍后手动重启（不推荐）";
            this.btnCancelReboot.Visible = false;
            this.btnCancelReboot.Click += new System.EventHandler(this.btnCancelReboot_Click);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem3,
            this.layoutControlItemResult});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new System.Drawing.Size(700, 460);
            this.layoutControlGroup1.Text = "layoutControlGroup1";
            this.layoutControlGroup1.TextVisible = false;
            //
            // layoutControlItem3
            //
            this.layoutControlItem3.Control = this.labelControl1;
            this.layoutControlItem3.CustomizationFormText = "layoutControlItem3";
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem3.MaxSize = new System.Drawing.Size(0, 62);
            this.layoutControlItem3.MinSize = new System.Drawing.Size(1, 62);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItem3.Size = new System.Drawing.Size(628, 62);
            this.layoutControlItem3.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem3.Text = "layoutControlItem3";
            this.layoutControlItem3.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem3.TextToControlDistance = 0;
            this.layoutControlItem3.TextVisible = false;
            //
            // layoutControlItemResult
            //
            this.layoutControlItemResult.Control = this.resultPanel;
            this.layoutControlItemResult.CustomizationFormText = "layoutControlItemResult";
            this.layoutControlItemResult.Location = new System.Drawing.Point(0, 62);
            this.layoutControlItemResult.Name = "layoutControlItemResult";
            this.layoutControlItemResult.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.layoutControlItemResult.Size = new System.Drawing.Size(628, 344);
            this.layoutControlItemResult.Text = "layoutControlItemResult";
            this.layoutControlItemResult.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItemResult.TextToControlDistance = 0;
            this.layoutControlItemResult.TextVisible = false;
            //
            // emptySpaceItem3
            //
            this.emptySpaceItem3.AllowHotTrack = false;
            this.emptySpaceItem3.CustomizationFormText = "emptySpaceItem2";
            this.emptySpaceItem3.Location = new System.Drawing.Point(206, 0);
            this.emptySpaceItem3.Name = "emptySpaceItem2";
            this.emptySpaceItem3.Size = new System.Drawing.Size(664, 406);
            this.emptySpaceItem3.Text = "emptySpaceItem2";
            this.emptySpaceItem3.TextSize = new System.Drawing.Size(0, 0);
            // 
            // ucFinishPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucFinishPage";
            this.Size = new System.Drawing.Size(700, 460);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.resultPanel)).EndInit();
            this.resultPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemResult)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem3)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem3;
        private DevExpress.XtraEditors.PanelControl resultPanel;
        private DevExpress.XtraEditors.SimpleButton btnViewLog;
        private DevExpress.XtraEditors.SimpleButton btnLaunchApp;
        private DevExpress.XtraEditors.LabelControl lblRebootHint;
        private DevExpress.XtraEditors.SimpleButton btnReboot;
        private DevExpress.XtraEditors.SimpleButton btnCancelReboot;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemResult;
    }
}
