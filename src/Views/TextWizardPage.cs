/*
 * A reusable wizard page with a bold title and one wrapped text label. Subclasses set Title and
 * Body, which write directly into the layout items that InitializeComponent builds.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace DXApplication1.Views
{
    /// <summary>
    /// A wizard page that shows a title and one block of text, in the pages' LayoutControl style.
    /// </summary>
    public class TextWizardPage : BaseWizardPage
    {
        private IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.SimpleLabelItem simpleLabelItem1;
        private DevExpress.XtraEditors.LabelControl lblIntro;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemIntro;

        public TextWizardPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Write-only. The base constructor has already built the controls, so subclasses can set
        /// it from their own constructors.
        /// </summary>
        protected string Title
        {
            set => this.simpleLabelItem1.Text = value;
        }

        /// <summary>
        /// Fills a fixed-size label that wraps its text, so long text is cut off at the label's
        /// edge and does not scroll.
        /// </summary>
        protected string Body
        {
            set => this.lblIntro.Text = value;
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
            // TextWizardPage
            // 
            this.Controls.Add(this.layoutControl1);
            this.Name = "TextWizardPage";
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
