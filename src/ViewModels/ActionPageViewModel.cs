/*
 * Action page model: the page is complete only when ActionValid is set and both State and its Env
 * exist, and going back is always allowed.
 */
using DXApplication1.Models;

namespace DXApplication1.ViewModels
{
    // 安装/更新/重装意图页: 这台设备原来装了什么 + 可选修复模式 (仅已安装时).
    internal class ActionPageViewModel : IWizardPageViewModel
    {
        public InstallState State { get; set; }
        public bool ActionValid { get; set; }   // 选项合法 (修复必须带被修复的版本)

        public bool IsComplete => ActionValid && State != null && State.Env != null;
        public bool CanReturn => true;
    }
}
