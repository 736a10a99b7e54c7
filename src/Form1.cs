/*
 * Main installer window: a borderless DevExpress WindowsUIView that hosts seven wizard pages in
 * one PageGroup and drives them through a WizardViewModel built around a single InstallState. If
 * the process is not elevated, the constructor shows a warning, sets PrecheckFailed and returns
 * early. In that case it creates no state, view model or pages. Otherwise it builds the page view
 * models and adds the page controls in the same order. On every navigation the view model is
 * passed to the page, and the bottom action buttons are rebuilt according to the
 * executing/finished state and the current page. OnFormClosing refuses to close while an install
 * or uninstall is running.
 */
using DevExpress.XtraBars.Docking2010.Views.WindowsUI;
using DevExpress.XtraEditors;
using DXApplication1.Models;
using DXApplication1.Services;
using DXApplication1.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace DXApplication1
{
    public class Form1 : XtraForm
    {
        /// <summary>
        /// Stays null when the administrator check fails. QueryDocumentActions then adds no buttons
        /// because its type test fails.
        /// </summary>
        private IWizardViewModel wizardViewModel;
        /// <summary>
        /// Null after a failed precheck, which is why OnFormClosing checks for null and SharedState
        /// can return null.
        /// </summary>
        private readonly InstallState _state;
        /// <summary>
        /// Set the first time a close is let through; after that, OnFormClosing returns at once
        /// without any checks.
        /// </summary>
        private bool _allowClose;

        public bool PrecheckFailed { get; private set; }
        public InstallState SharedState => _state;

        public Form1()
        {
            InitializeComponent();
            // The MiSans font replaces the designer font only when FontLoader managed to load it;
            // otherwise the default font stays.
            if (FontLoader.MiSansRegular != null)
                Font = new Font(FontLoader.MiSansRegular, 9f, FontStyle.Regular, GraphicsUnit.Point);

            if (!IsRunAsAdministrator())
            {
                // The flag is set before the modal warning. The return that follows leaves the
                // form with no state, view model or pages.
                PrecheckFailed = true;
                XtraMessageBox.Show(this,
                    "本安装程序需要管理员权限。\r\n请右键点击安装程序, 选择“以管理员身份运行”。",
                    "Garlavex EtherCAT Master 安装",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _state = new InstallState();

            // The order of the page view models matches the order in which the page controls are
            // added to windowsUIView1 below.
            wizardViewModel = new WizardViewModel(new IWizardPageViewModel[]
            {
                new
                WelcomePageViewModel(), new ActionPageViewModel(), new OptionsPageViewModel(),
                new ConfirmPageViewModel(), new InstallPageViewModel(), new VerifyPageViewModel(), new FinishPageViewModel()
            }, windowsUIView1, this, _state);


            Text = "Garlavex EtherCAT Master 安装";
            windowsUIView1.Caption = "Garlavex EtherCAT Master 安装向导";

            // 窗口图标: 从本 exe 自身提取, 不引入图标资源文件。
            try
            {
                // ExtractAssociatedIcon can return null, in which case the generic application
                // icon is used. An exception is only logged, and the form keeps its existing icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn("Nav", "窗口图标提取失败 (忽略, 用默认): " + ex.Message);
            }

            // 标题栏底色设为白色。
            windowsUIView1.AppearanceCaption.BackColor = Color.White;
            windowsUIView1.AppearanceCaption.Options.UseBackColor = true;

            // 置顶, 并在窗口 Shown 时记日志, 便于从日志确认窗口已可见。
            TopMost = true;
            // The handler only writes a log line and changes nothing.
            Shown += (_, __) =>
            {
                InstallerLogger.Info("Nav", "窗口 Shown, 向导应可见");
            };

            InstallerLogger.Info("Nav", "构造页面: Welcome");
            windowsUIView1.AddDocument(new ucWelcomePage { Text = "Welcome" });
            InstallerLogger.Info("Nav", "构造页面: Action");
            windowsUIView1.AddDocument(new ucActionPage { Text = "Action" });
            InstallerLogger.Info("Nav", "构造页面: Options");
            windowsUIView1.AddDocument(new ucOptionsPage { Text = "Options" });
            InstallerLogger.Info("Nav", "构造页面: Confirm");
            windowsUIView1.AddDocument(new ucConfirmPage { Text = "Confirm" });
            InstallerLogger.Info("Nav", "构造页面: Install");
            windowsUIView1.AddDocument(new ucInstallPage { Text = "Install" });
            InstallerLogger.Info("Nav", "构造页面: Verify");
            windowsUIView1.AddDocument(new ucVerifyPage { Text = "Verify" });
            InstallerLogger.Info("Nav", "构造页面: Finish");
            windowsUIView1.AddDocument(new ucFinishPage { Text = "Finish" });

            // Every document goes into the single pageGroup. Its page headers are turned off in
            // InitializeComponent, so pages change only through the action buttons.
            foreach (Document document in windowsUIView1.Documents)
                pageGroup.Items.Add(document);
        }

        /// <summary>
        /// Checks whether the current Windows token is in the built-in Administrators role. The
        /// identity is disposed in finally whether or not IsInRole throws.
        /// </summary>
        private static bool IsRunAsAdministrator()
        {
            WindowsIdentity? identity = WindowsIdentity.GetCurrent();
            try { return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
            finally { identity?.Dispose(); }
        }

        /// <summary>
        /// 离开向导前 (用户点「完成」) 再弹一次 MessageBox 强提示必须重启, 不直接调用关机命令。
        /// 弹窗是同步的: 用户关掉提示后向导才退出。
        /// </summary>
        private static void PromptReboot(InstallState state)
        {
            // A null state is treated as an install. The notice kind combines the action with
            // whether RebootNotice reports the driver as running right now.
            var kind = RebootNotice.For(state?.Action ?? SetupAction.Install,
                                        RebootNotice.IsDriverRunningNow());
            InstallerLogger.Info("Form1", "reboot-required-prompt: 用户在需重启状态下点「完成」, 离开前再次强制提示 (判据=" + RebootNotice.LogLabel(kind) + ")");
            // A failure to show the box is only logged, so the caller still goes on to
            // RequestClose.
            try
            {
                XtraMessageBox.Show(RebootNotice.LeavePrompt(kind),
                    "Garlavex 安装程序 - 必须重启",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                InstallerLogger.Error("Form1", "离向导前的重启强制提示失败", ex);
            }
        }

        /// <summary>
        /// 关闭拦截: 已放行 (<see cref="_allowClose"/>) 时直接关闭; Application.Exit 触发的关闭被取消;
        /// 安装/卸载执行中 (且未取消) 时取消关闭并提示用户; 其余情况放行。
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_allowClose) return;

            // Application.Exit 触发的关闭: 取消。
            if (e.CloseReason == CloseReason.ApplicationExitCall)
            {
                // While the close is not yet allowed, every close caused by Application.Exit is
                // cancelled.
                e.Cancel = true;
                return;
            }

            // 安装/卸载在执行阶段, 禁止关 (避免丢 log/半安装)。
            if (_state != null && _state.Executing && !_state.Cancelled)
            {
                // Closing is refused only while executing and not cancelled. Once Cancelled is
                // set, the window may close even if Executing is still true.
                e.Cancel = true;
                XtraMessageBox.Show(this, "操作进行中, 请先等待完成或取消操作。", "Garlavex EtherCAT Master 安装",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _allowClose = true;
        }

        private void windowsUIView1_NavigationBarsShowing(object sender, NavigationBarsCancelEventArgs e)
        {
            // Always suppresses the view's own navigation bars, so users cannot jump between pages
            // outside the wizard buttons.
            e.Cancel = true;
        }

        private void windowsUIView1_NavigatedTo(object sender, NavigationEventArgs e)
        {
            // Each page the view navigates to receives the shared view model as its parameter.
            // UpdateDocumentActions then asks for the buttons again through QueryDocumentActions,
            // so they match the new page.
            e.Parameter = wizardViewModel;
            windowsUIView1.UpdateDocumentActions();
        }

        private void windowsUIView1_QueryDocumentActions(object sender, QueryDocumentActionsEventArgs e)
        {
            try
            {
                if (!(wizardViewModel is WizardViewModel wvm)) return;
                bool executing = wvm.State.Executing;
                bool finished = wvm.ExecutionFinished;   // 终态: 成功/失败/取消用户退出。
                // This flag is read once per query and captured by the lambdas below. It stays
                // correct because every navigation rebuilds the actions.
                bool onConfirmPage = wvm.CurrentIndex == wvm.ConfirmPageIndex;

                // 既不在执行中也未结束时才显示「上一步」。
                if (!executing && !finished)
                {
                    e.DocumentActions.Add(new DocumentAction(
                        document => wvm.CanPrev(),
                        document => wvm.Prev())
                    { Caption = "上一步", Image = imageList1.Images[0] /*backward_32x32.png*/ });
                }

                // Example: after a successful install on the Verify page, finished and showFinish
                // are both true and this is not the Finish page, so "下一步" appears. On the Finish
                // page, or after a failed install, a cancelled run or any uninstall, "完成" appears
                // instead.
                if (finished)
                {
                    // 安装成功且尚未到 Finish 页: 显示「下一步」; 否则显示「完成」。
                    bool showFinish = wvm.State.Succeeded && !wvm.State.Cancelled && wvm.State.Action == SetupAction.Install;
                    bool onFinishPage = wvm.CurrentIndex == wvm.FinishPageIndex;
                    if (showFinish && !onFinishPage)
                    {
                        e.DocumentActions.Add(new DocumentAction(
                            document => wvm.CanNext(),
                            document => wvm.Next())
                        { Caption = "下一步", Image = imageList1.Images[1] /*forward_32x32.png*/ });
                    }
                    else
                    {
                        e.DocumentActions.Add(new DocumentAction(
                            document => true,   // 终态页允许用户随时点「完成」关向导。
                            document =>
                            {
                                // 需要重启时, 离开前再次提示。
                                if (wvm.State.NeedsReboot && wvm.State.Succeeded && !wvm.State.Cancelled)
                                    PromptReboot(wvm.State);
                                // PromptReboot is modal, so the close request happens only after
                                // the user dismisses the reboot warning.
                                wvm.RequestClose();
                            })
                        { Caption = "完成", Image = GetConfirmImage() });
                    }
                }
                else
                {
                    if (!executing)
                    {
                        // On the Confirm page the button reads "确认" and is gated by CanConfirm and
                        // Confirm. On other pages it is "下一步", gated by CanNext and Next. During
                        // execution no forward button is added at all.
                        e.DocumentActions.Add(new DocumentAction(
                            document => onConfirmPage ? wvm.CanConfirm() : wvm.CanNext(),
                            document =>
                            {
                                if (onConfirmPage) wvm.Confirm(); else wvm.Next();
                            })
                        { Caption = onConfirmPage ? "确认" : "下一步", Image = onConfirmPage ? GetConfirmImage() : imageList1.Images[1] /*forward_32x32.png*/ });
                    }

                    // 「取消」按钮: 执行中也要显示。
                    e.DocumentActions.Add(new DocumentAction(
                        document => wvm.CanClose(),
                        document => wvm.Close(false))
                    { Caption = "取消", Image = imageList1.Images[2] /*cancel_32x32.png*/ });
                }
            }
            catch (Exception ex)
            {
                // 永不外泄: 任何异常都只记日志, 绝不让它传出去退出程序。
                InstallerLogger.Error("Nav", "QueryDocumentActions 异常 (不退出)", ex);
            }
        }

        /// <summary>
        /// 安全地按 resource-id 取图, 缺失时静默回 null (DocumentAction.Image 允许为 null)。
        /// </summary>
        /// <returns>DevExpress 图库里的绿对勾, 或 null。</returns>
        private static Image GetConfirmImage()
        {
            // A missing resource or any other exception yields null, and the "完成"/"确认" button is
            // then drawn without an image.
            try { return DevExpress.Images.ImageResourceCache.Default.GetImage("grayscaleimages/actions/apply_32x32.png"); }
            catch { return null; }
        }

        /// <summary>标准 Dispose: 释放 designer 登记到 <see cref="components"/> 容器的所有控件。</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer 同款 InitializeComponent。
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            documentManager1 = new DevExpress.XtraBars.Docking2010.DocumentManager(components);
            windowsUIView1 = new DevExpress.XtraBars.Docking2010.Views.WindowsUI.WindowsUIView(components);
            pageGroup = new DevExpress.XtraBars.Docking2010.Views.WindowsUI.PageGroup(components);
            closeFlyout = new DevExpress.XtraBars.Docking2010.Views.WindowsUI.Flyout(components);
            imageList1 = new DevExpress.Utils.ImageCollection(components);
            ((System.ComponentModel.ISupportInitialize)documentManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)windowsUIView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pageGroup).BeginInit();
            ((System.ComponentModel.ISupportInitialize)closeFlyout).BeginInit();
            ((System.ComponentModel.ISupportInitialize)imageList1).BeginInit();
            SuspendLayout();
            // 
            // documentManager1
            // 
            documentManager1.ContainerControl = this;
            documentManager1.View = windowsUIView1;
            documentManager1.ViewCollection.AddRange(new DevExpress.XtraBars.Docking2010.Views.BaseView[] { windowsUIView1 });
            // 
            // windowsUIView1
            // 
            windowsUIView1.AddTileWhenCreatingDocument = DevExpress.Utils.DefaultBoolean.False;
            windowsUIView1.AllowCaptionDragMove = DevExpress.Utils.DefaultBoolean.True;
            windowsUIView1.Caption = "Garlavex EtherCAT Master 安装向导";
            windowsUIView1.UseTransitionAnimation = DevExpress.Utils.DefaultBoolean.False;
            windowsUIView1.ContentContainers.AddRange(new DevExpress.XtraBars.Docking2010.Views.WindowsUI.IContentContainer[] { pageGroup, closeFlyout });
            windowsUIView1.UseSplashScreen = DevExpress.Utils.DefaultBoolean.False;
            windowsUIView1.NavigationBarsShowing += windowsUIView1_NavigationBarsShowing;
            windowsUIView1.QueryDocumentActions += windowsUIView1_QueryDocumentActions;
            windowsUIView1.NavigatedTo += windowsUIView1_NavigatedTo;
            // 
            // pageGroup
            // 
            pageGroup.ButtonInterval = 30;
            pageGroup.Name = "pageGroup";
            pageGroup.Properties.ShowPageHeaders = DevExpress.Utils.DefaultBoolean.False;
            // 
            // closeFlyout
            // 
            closeFlyout.Document = null;
            closeFlyout.Name = "closeFlyout";
            // 
            // imageList1
            // 
            imageList1.ImageSize = new Size(32, 32);
            imageList1.InsertGalleryImage("backward_32x32.png", "grayscaleimages/navigation/backward_32x32.png", DevExpress.Images.ImageResourceCache.Default.GetImage("grayscaleimages/navigation/backward_32x32.png"), 0);
            imageList1.Images.SetKeyName(0, "backward_32x32.png");
            imageList1.InsertGalleryImage("forward_32x32.png", "grayscaleimages/navigation/forward_32x32.png", DevExpress.Images.ImageResourceCache.Default.GetImage("grayscaleimages/navigation/forward_32x32.png"), 1);
            imageList1.Images.SetKeyName(1, "forward_32x32.png");
            imageList1.InsertGalleryImage("cancel_32x32.png", "grayscaleimages/actions/cancel_32x32.png", DevExpress.Images.ImageResourceCache.Default.GetImage("grayscaleimages/actions/cancel_32x32.png"), 2);
            imageList1.Images.SetKeyName(2, "cancel_32x32.png");
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(760, 500);
            FormBorderStyle = FormBorderStyle.None;
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Garlavex EtherCAT Master 安装";
            ((System.ComponentModel.ISupportInitialize)documentManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)windowsUIView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)pageGroup).EndInit();
            ((System.ComponentModel.ISupportInitialize)closeFlyout).EndInit();
            ((System.ComponentModel.ISupportInitialize)imageList1).EndInit();
            ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraBars.Docking2010.DocumentManager documentManager1;
        private DevExpress.XtraBars.Docking2010.Views.WindowsUI.WindowsUIView windowsUIView1;
        private DevExpress.XtraBars.Docking2010.Views.WindowsUI.PageGroup pageGroup;
        private DevExpress.XtraBars.Docking2010.Views.WindowsUI.Flyout closeFlyout;
        /// <summary>
        /// Holds three images added in InitializeComponent at indexes 0 = backward, 1 = forward and
        /// 2 = cancel. QueryDocumentActions reads them by these indexes, so the insertion order
        /// must stay the same.
        /// </summary>
        private DevExpress.Utils.ImageCollection imageList1;
    }
}
