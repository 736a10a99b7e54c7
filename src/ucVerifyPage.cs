/*
 * Checks the network adapters after an install and shows the result as one wizard page, with a
 * read-only grid and a coloured summary line. When the page becomes ready, it reads the shared
 * setup state and decides whether to run the check; if not, it marks itself done at once.
 * Otherwise the check runs on a worker thread. Its rows, or its exception, are passed back to the
 * UI thread, where they are bound to the grid, summarised and coloured. Both paths end in
 * CompleteAndRelease, which sets the view model's Verified flag and tells the wizard the page is
 * finished. Grid events then colour each row by its status and replace the raw status and negative
 * slave-count values with display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.ViewModels;
using DXApplication1.Views;

namespace DXApplication1
{
    public class ucVerifyPage : BaseWizardPage
    {
        /// <summary>
        /// Module tag passed to InstallerLogger for the messages this page logs itself.
        /// </summary>
        private const string LogModule = "VerifyPage";

        /// <summary>
        /// Shared by the summary label and the row styling, so the same status gets the same colour
        /// in both places.
        /// </summary>
        private static readonly Color ColorOk = Color.FromArgb(16, 124, 16);
        private static readonly Color ColorWarn = Color.FromArgb(202, 80, 16);
        private static readonly Color ColorError = Color.FromArgb(196, 43, 28);
        private static readonly Color ColorNeutral = Color.FromArgb(96, 96, 96);

        /// <summary>
        /// Null when PageViewModel is not a VerifyPageViewModel; BeginVerify and CompleteAndRelease
        /// both allow for that.
        /// </summary>
        private VerifyPageViewModel Vm => PageViewModel as VerifyPageViewModel;
        /// <summary>
        /// Set once in BeginVerify and never cleared.
        /// </summary>
        private bool _verifyStarted;

        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup layoutControlGroup1;
        private LabelControl labelControl1;
        private LabelControl labelControl2;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem3;
        private GridControl gridControl1;
        private GridView gridView1;
        private GridColumn colName;
        private GridColumn colDescription;
        private GridColumn colMac;
        private GridColumn colLinkStatus;
        private GridColumn colBound;
        private GridColumn colSlaveCount;
        private GridColumn colStatus;
        private LabelControl lblSummary;
        private LayoutControlItem itemGrid;
        private LayoutControlItem itemSummary;

        public ucVerifyPage()
        {
            InitializeComponent();
        }

        protected override void OnPageReady()
        {
            BeginVerify();
        }

        /// <summary>
        /// Returns at once; when the check runs, its result arrives later through OnVerifyFinished.
        /// </summary>
        private void BeginVerify()
        {
            // OnPageReady can fire again when the user navigates back to this page; the flag keeps
            // the scan to one run per page instance.
            if (_verifyStarted) return;
            _verifyStarted = true;

            var st = Vm?.State;
            // Only a succeeded Install or Repair runs the check. For example, a succeeded
            // Uninstall gives false, and so does a failed Repair.
            bool offerVerify = st != null
                && st.Succeeded
                && (st.Action == SetupAction.Install || st.Action == SetupAction.Repair);

            // Uninstall, failed setups and a missing view model skip the scan, but the page must
            // still be marked complete or the wizard could not move on.
            if (!offerVerify)
            {
                labelControl2.Text = "本页仅在安装成功后验证";
                SetLabel(lblSummary, "本次操作无需自验证 (卸载或安装未成功)。", ColorNeutral);
                LogInfo("跳过自验证 (非安装成功场景), 直接放行");
                CompleteAndRelease();
                return;
            }

            // Captured into locals so the background task reads no view-model state while the UI
            // thread may change it.
            string installRoot = st.InstallPath ?? string.Empty;
            bool driverWasRunning = st.DriverWasRunning;

            // The same driverWasRunning value picks the waiting text here and is passed unchanged
            // to SelfVerifyService.Run.
            SetLabel(lblSummary, driverWasRunning ? "正在验证新驱动文件…" : "正在统计…", ColorNeutral);

            Task.Run(() =>
            {
                List<NicVerifyRow> rows = null;
                Exception failure = null;
                try
                {
                    // Any exception from Run is caught below, so the task itself does not fault
                    // because of the check.
                    rows = SelfVerifyService.Run(installRoot, driverWasRunning);
                }
                catch (Exception ex)
                {
                    failure = ex;
                    InstallerLogger.Error(LogModule, "自验证捕获到未处理异常", ex);
                }

                // The worker thread may finish after the page is closed; BeginInvoke on a disposed
                // control or one with no handle would throw, so the result is dropped instead.
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    // Grid and labels may only be touched on the UI thread, so the result is
                    // marshalled there; rows and failure are passed as captured, one of them
                    // possibly null.
                    BeginInvoke(new Action(() => OnVerifyFinished(rows, failure)));
                }
                catch (Exception ex)
                {
                    // The handle can still be destroyed between the check above and BeginInvoke;
                    // this catch keeps that race from becoming an unobserved task exception.
                    InstallerLogger.Warn(LogModule, "自验证完成回调封送失败 (页面已变更): " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread. rows is null whenever failure is set, and it can also be null
        /// without a failure if Run returned null.
        /// </summary>
        private void OnVerifyFinished(List<NicVerifyRow> rows, Exception failure)
        {
            // Guards against the page being disposed after the callback was queued but before it
            // ran.
            if (IsDisposed) return;

            // A null result is treated like an exception so the user always sees one error row
            // rather than an empty grid.
            if (failure != null || rows == null)
            {
                string reason = failure == null
                    ? "自验证未返回结果"
                    : "自验证异常: " + failure.GetType().Name + " — " + failure.Message;
                // The single fallback row has SlaveCount -1, so the slave-count column shows a
                // dash. Its Error status makes RowStyle paint it in the error colour.
                var fallback = new List<NicVerifyRow>();
                fallback.Add(new NicVerifyRow
                {
                    Name = "—",
                    Description = reason,
                    Mac = string.Empty,
                    LinkStatus = string.Empty,
                    Bound = false,
                    SlaveCount = -1,
                    Note = reason,
                    Status = NicVerifyStatus.Error
                });
                BindRows(fallback);
                labelControl2.Text = "自验证完成 (检测异常)";
                SetLabel(lblSummary, reason + "。可查看安装日志排查。", ColorError);
            }
            else
            {
                BindRows(rows);
                labelControl2.Text = "自验证完成";
                SetLabel(lblSummary, BuildSummary(rows), SummaryColor(rows));
            }

            // Runs on both paths, so a failed check still lets the wizard continue.
            CompleteAndRelease();
        }

        /// <summary>
        /// Shared by the skip path and the finished path; sets Verified before refreshing buttons
        /// so the refresh sees the new state.
        /// </summary>
        private void CompleteAndRelease()
        {
            var vm = Vm;
            if (vm != null) vm.Verified = true;

            RefreshNavButtons();
            WizardViewModel.PageCompleted();
        }

        private void BindRows(List<NicVerifyRow> rows)
        {
            // Each call replaces the data source, so a later bind fully replaces any rows shown
            // earlier.
            gridControl1.DataSource = new BindingList<NicVerifyRow>(rows);
        }

        /// <summary>
        /// Worked example: 3 rows, 2 of them bound, 1 row with SlaveCount 4 and no Error rows. This
        /// gives slaves = 1 and slaveTotal = 4, so the text reports 3 adapters, 1 bound
        /// successfully and 4 slaves found.
        /// </summary>
        private static string BuildSummary(List<NicVerifyRow> rows)
        {
            if (rows.Count == 0) return "未检测到物理网卡。";
            int total = rows.Count;
            int bound = rows.Count(r => r.Bound);
            // Counts adapters, not devices: 2 adapters answering with 3 and 5 slaves give slaves =
            // 2 and slaveTotal = 8.
            int slaves = rows.Count(r => r.SlaveCount > 0);
            int slaveTotal = rows.Where(r => r.SlaveCount > 0).Sum(r => r.SlaveCount);
            // Error rows are mentioned only in the final message; the earlier returns ignore them.
            int abnormal = rows.Count(r => r.Status == NicVerifyStatus.Error);

            // Checked before slave counts, so with nothing bound the text never mentions slaves.
            if (bound == 0) return $"共 {total} 张物理网卡, 均未绑定协议驱动。";
            if (slaves == 0)
            {
                return $"共 {total} 张物理网卡, {bound} 张已绑定协议驱动, 但当前无从站应答。"
                    + "从站未上电 / 网线未插 / 未接线也会这样, 不代表安装失败。";
            }

            // Kept as a fallback wording, though slaves > 0 here already implies slaveTotal > 0.
            string slaveText = slaveTotal > 0 ? $"并扫到 {slaveTotal} 个从站" : "并扫到从站";
            string abnormalText = abnormal > 0 ? $" ({abnormal} 张检测异常)" : string.Empty;
            return $"共 {total} 张物理网卡, {slaves} 张绑定成功{slaveText}{abnormalText}。";
        }

        /// <summary>
        /// Priority order: any Error row makes the summary red even when other adapters answered.
        /// </summary>
        private static Color SummaryColor(List<NicVerifyRow> rows)
        {
            // Example: one row with 3 slaves plus one bound row with none gives ColorOk. If no row
            // has slaves but one is bound, the result is ColorWarn.
            if (rows.Count == 0) return ColorNeutral;
            if (rows.Any(r => r.Status == NicVerifyStatus.Error)) return ColorError;
            if (rows.Any(r => r.SlaveCount > 0)) return ColorOk;
            if (rows.Any(r => r.Bound)) return ColorWarn;
            return ColorNeutral;
        }

        /// <summary>
        /// Hooked up in InitializeComponent. Only Status picks the row colour; Bound and SlaveCount
        /// are not consulted here.
        /// </summary>
        private void gridView1_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are group or special rows with no NicVerifyRow behind them.
            if (e.RowHandle < 0) return;
            var row = gridView1.GetRow(e.RowHandle) as NicVerifyRow;
            if (row == null) return;

            Color fore;
            switch (row.Status)
            {
                case NicVerifyStatus.Ok: fore = ColorOk; break;
                case NicVerifyStatus.BoundNoSlave: fore = ColorWarn; break;
                case NicVerifyStatus.Error: fore = ColorError; break;
                // NotBound and Unknown share the neutral grey.
                default: fore = ColorNeutral; break;
            }
            e.Appearance.ForeColor = fore;
        }

        private void gridView1_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            // Any value no branch matches keeps the grid's default text, including a status value
            // the switch does not list.
            if (e.Column == colStatus)
            {
                if (e.Value is NicVerifyStatus s)
                {
                    switch (s)
                    {
                        case NicVerifyStatus.Ok: e.DisplayText = "正常"; break;
                        case NicVerifyStatus.BoundNoSlave: e.DisplayText = "已绑定无从站"; break;
                        case NicVerifyStatus.NotBound: e.DisplayText = "未绑定"; break;
                        case NicVerifyStatus.Unknown: e.DisplayText = "无法判定"; break;
                        case NicVerifyStatus.Error: e.DisplayText = "异常"; break;
                    }
                }
            }
            else if (e.Column == colSlaveCount)
            {
                // Only negative counts are replaced; 0 still shows as 0, meaning bound but no
                // answer.
                if (e.Value is int n && n < 0) e.DisplayText = "—";
            }
        }

        /// <summary>
        /// Static, so it can be used for any label on the page; the caller must be on the UI
        /// thread.
        /// </summary>
        private static void SetLabel(LabelControl label, string text, Color color)
        {
            label.Text = text;
            // UseForeColor must be set or the style controller's colour overrides the one assigned
            // here.
            label.Appearance.ForeColor = color;
            label.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Controls added to Controls are released by the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stacks the title, the status line, the grid and the summary vertically inside a 700×460
        /// layout. The grid is read-only, with grouping, column moving and the column menu turned
        /// off. Both grid event handlers are attached here, so they are active before any rows are
        /// bound.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new LayoutControl();
            this.gridControl1 = new GridControl();
            this.gridView1 = new GridView();
            this.colName = new GridColumn();
            this.colDescription = new GridColumn();
            this.colMac = new GridColumn();
            this.colLinkStatus = new GridColumn();
            this.colBound = new GridColumn();
            this.colSlaveCount = new GridColumn();
            this.colStatus = new GridColumn();
            this.lblSummary = new LabelControl();
            this.labelControl2 = new LabelControl();
            this.labelControl1 = new LabelControl();
            this.layoutControlGroup1 = new LayoutControlGroup();
            this.layoutControlItem1 = new LayoutControlItem();
            this.layoutControlItem3 = new LayoutControlItem();
            this.itemGrid = new LayoutControlItem();
            this.itemSummary = new LayoutControlItem();
            ((ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)(this.gridControl1)).BeginInit();
            ((ISupportInitialize)(this.gridView1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((ISupportInitialize)(this.itemGrid)).BeginInit();
            ((ISupportInitialize)(this.itemSummary)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.AllowCustomization = false;
            this.layoutControl1.Controls.Add(this.gridControl1);
            this.layoutControl1.Controls.Add(this.lblSummary);
            this.layoutControl1.Controls.Add(this.labelControl2);
            this.layoutControl1.Controls.Add(this.labelControl1);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new Size(700, 460);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // gridControl1
            // 
            this.gridControl1.Location = new Point(36, 138);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.Size = new Size(628, 240);
            this.gridControl1.TabIndex = 10;
            this.gridControl1.ViewCollection.AddRange(new BaseView[] { this.gridView1 });
            // 
            // gridView1
            // 
            this.gridView1.Columns.AddRange(new GridColumn[] {
                this.colName,
                this.colDescription,
                this.colMac,
                this.colLinkStatus,
                this.colBound,
                this.colSlaveCount,
                this.colStatus });
            this.gridView1.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsBehavior.Editable = false;
            this.gridView1.OptionsBehavior.ReadOnly = true;
            this.gridView1.OptionsCustomization.AllowColumnMoving = false;
            this.gridView1.OptionsCustomization.AllowGroup = false;
            this.gridView1.OptionsMenu.EnableColumnMenu = false;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            this.gridView1.OptionsView.ShowIndicator = false;
            this.gridView1.RowStyle += new RowStyleEventHandler(this.gridView1_RowStyle);
            this.gridView1.CustomColumnDisplayText += new CustomColumnDisplayTextEventHandler(this.gridView1_CustomColumnDisplayText);
            // 
            // colName
            // 
            this.colName.Caption = "网卡";
            this.colName.FieldName = "Name";
            this.colName.Name = "colName";
            this.colName.Visible = true;
            this.colName.VisibleIndex = 0;
            this.colName.Width = 92;
            // 
            // colDescription
            // 
            this.colDescription.Caption = "描述";
            this.colDescription.FieldName = "Description";
            this.colDescription.Name = "colDescription";
            this.colDescription.Visible = true;
            this.colDescription.VisibleIndex = 1;
            this.colDescription.Width = 160;
            // 
            // colMac
            // 
            this.colMac.Caption = "MAC";
            this.colMac.FieldName = "Mac";
            this.colMac.Name = "colMac";
            this.colMac.Visible = true;
            this.colMac.VisibleIndex = 2;
            this.colMac.Width = 108;
            // 
            // colLinkStatus
            // 
            this.colLinkStatus.Caption = "链接状态";
            this.colLinkStatus.FieldName = "LinkStatus";
            this.colLinkStatus.Name = "colLinkStatus";
            this.colLinkStatus.Visible = true;
            this.colLinkStatus.VisibleIndex = 3;
            this.colLinkStatus.Width = 70;
            // 
            // colBound
            // 
            this.colBound.Caption = "绑定";
            this.colBound.FieldName = "Bound";
            this.colBound.Name = "colBound";
            this.colBound.Visible = true;
            this.colBound.VisibleIndex = 4;
            this.colBound.Width = 46;
            // 
            // colSlaveCount
            // 
            this.colSlaveCount.Caption = "从站数";
            this.colSlaveCount.DisplayFormat.FormatType = FormatType.None;
            this.colSlaveCount.FieldName = "SlaveCount";
            this.colSlaveCount.Name = "colSlaveCount";
            this.colSlaveCount.Visible = true;
            this.colSlaveCount.VisibleIndex = 5;
            this.colSlaveCount.Width = 56;
            // 
            // colStatus
            // 
            this.colStatus.Caption = "状态";
            this.colStatus.FieldName = "Status";
            this.colStatus.Name = "colStatus";
            this.colStatus.Visible = true;
            this.colStatus.VisibleIndex = 6;
            this.colStatus.Width = 96;
            // 
            // lblSummary
            // 
            this.lblSummary.Appearance.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblSummary.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            this.lblSummary.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblSummary.Location = new Point(36, 390);
            this.lblSummary.Name = "lblSummary";
            this.lblSummary.Size = new Size(628, 42);
            this.lblSummary.StyleController = this.layoutControl1;
            this.lblSummary.TabIndex = 11;
            this.lblSummary.Text = "正在统计…";
            // 
            // labelControl2
            // 
            this.labelControl2.Appearance.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.labelControl2.AutoSizeMode = LabelAutoSizeMode.None;
            this.labelControl2.Location = new Point(36, 90);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new Size(628, 35);
            this.labelControl2.StyleController = this.layoutControl1;
            this.labelControl2.TabIndex = 6;
            this.labelControl2.Text = "正在检测网卡绑定与从站通讯…";
            // 
            // labelControl1
            // 
            this.labelControl1.Appearance.Font = new Font("Segoe UI Semibold", 15.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelControl1.AutoSizeMode = LabelAutoSizeMode.None;
            this.labelControl1.Location = new Point(36, 28);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new Size(628, 50);
            this.labelControl1.StyleController = this.layoutControl1;
            this.labelControl1.TabIndex = 4;
            this.labelControl1.Text = "安装自验证";
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(36, 28, 36, 28);
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] {
                this.layoutControlItem1,
                this.layoutControlItem3,
                this.itemGrid,
                this.itemSummary });
            this.layoutControlGroup1.Location = new Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new Size(700, 460);
            this.layoutControlGroup1.Text = "layoutControlGroup1";
            this.layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.labelControl1;
            this.layoutControlItem1.CustomizationFormText = "layoutControlItem1";
            this.layoutControlItem1.Location = new Point(0, 0);
            this.layoutControlItem1.MaxSize = new Size(0, 62);
            this.layoutControlItem1.MinSize = new Size(24, 62);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItem1.Size = new Size(628, 62);
            this.layoutControlItem1.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem1.Text = "layoutControlItem1";
            this.layoutControlItem1.TextSize = new Size(0, 0);
            this.layoutControlItem1.TextToControlDistance = 0;
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.labelControl2;
            this.layoutControlItem3.CustomizationFormText = "layoutControlItem3";
            this.layoutControlItem3.Location = new Point(0, 62);
            this.layoutControlItem3.MaxSize = new Size(0, 48);
            this.layoutControlItem3.MinSize = new Size(24, 48);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 16);
            this.layoutControlItem3.Size = new Size(628, 48);
            this.layoutControlItem3.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItem3.Text = "layoutControlItem3";
            this.layoutControlItem3.TextSize = new Size(0, 0);
            this.layoutControlItem3.TextToControlDistance = 0;
            this.layoutControlItem3.TextVisible = false;
            // 
            // itemGrid
            // 
            this.itemGrid.Control = this.gridControl1;
            this.itemGrid.CustomizationFormText = "itemGrid";
            this.itemGrid.Location = new Point(0, 110);
            this.itemGrid.Name = "itemGrid";
            this.itemGrid.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 12);
            this.itemGrid.Size = new Size(628, 252);
            this.itemGrid.Text = "itemGrid";
            this.itemGrid.TextSize = new Size(0, 0);
            this.itemGrid.TextToControlDistance = 0;
            this.itemGrid.TextVisible = false;
            // 
            // itemSummary
            // 
            this.itemSummary.Control = this.lblSummary;
            this.itemSummary.CustomizationFormText = "itemSummary";
            this.itemSummary.Location = new Point(0, 362);
            this.itemSummary.MaxSize = new Size(0, 46);
            this.itemSummary.MinSize = new Size(24, 46);
            this.itemSummary.Name = "itemSummary";
            this.itemSummary.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 4, 0, 4);
            this.itemSummary.Size = new Size(628, 46);
            this.itemSummary.SizeConstraintsType = SizeConstraintsType.Custom;
            this.itemSummary.Text = "itemSummary";
            this.itemSummary.TextSize = new Size(0, 0);
            this.itemSummary.TextToControlDistance = 0;
            this.itemSummary.TextVisible = false;
            // 
            // ucVerifyPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.layoutControl1);
            this.Name = "ucVerifyPage";
            this.Size = new Size(700, 460);
            ((ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.gridControl1)).EndInit();
            ((ISupportInitialize)(this.gridView1)).EndInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((ISupportInitialize)(this.itemGrid)).EndInit();
            ((ISupportInitialize)(this.itemSummary)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
