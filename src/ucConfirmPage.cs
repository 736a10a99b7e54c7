using DXApplication1.Models;
using DXApplication1.Views;

namespace DXApplication1
{
    /// <summary>
    /// Confirm page: the path, the RT master count and RT tuning (install only) and what the chosen
    /// action will do, before the user confirms.
    /// </summary>
    public class ucConfirmPage : TextWizardPage
    {
        private ViewModels.ConfirmPageViewModel Vm => this.PageViewModel as ViewModels.ConfirmPageViewModel;

        public ucConfirmPage()
        {
            this.Title = "确认";
        }

        protected override void OnPageReady()
        {
            var state = this.Vm?.State;
            if (state == null) return;
            bool install = state.Action == SetupAction.Install;
            this.Body = "操作: " + (install ? "安装" : "卸载") + Environment.NewLine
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
    }
}
