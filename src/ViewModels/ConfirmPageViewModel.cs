/*
 * Confirm page model: Next is allowed once State and its Env exist, and going back stays allowed.
 */
using DXApplication1.Models;


namespace DXApplication1.ViewModels
{
    // 确认页: 安装/更新会话二次确认 — 列出路径 / RtMasters / 会发生什么, 用户二次确认后才真动手.
    internal class ConfirmPageViewModel : IWizardPageViewModel
    {
        public InstallState State { get; set; }
        public bool IsComplete => State != null && State.Env != null;
        public bool CanReturn => true;
    }
}
