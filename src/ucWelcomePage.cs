/*
 * When the page becomes ready, detects whether the product is present on this machine, records the
 * result on the view model, and shows a matching welcome message before refreshing the navigation
 * buttons.
 */
using DXApplication1.Services;
using DXApplication1.Views;

namespace DXApplication1
{
    /// <summary>
    /// Welcome page: what the wizard does, and whether this machine already has the product.
    /// </summary>
    public class ucWelcomePage : TextWizardPage
    {
        private ViewModels.WelcomePageViewModel Vm => this.PageViewModel as ViewModels.WelcomePageViewModel;

        public ucWelcomePage()
        {
            this.Title = "欢迎使用安装向导";
        }

        protected override void OnPageReady()
        {
            var vm = this.Vm;
            // With no view model, Detected is not set and the body stays unchanged.
            if (vm == null) return;
            PresenceVerdict presence = ProductPresence.Detect(null).Verdict;
            // Only the Any verdict counts as detected; Undeterminable leaves Detected false but
            // gets its own message below.
            vm.Detected = presence == PresenceVerdict.Any;
            this.Body = "本向导在这台电脑上安装或卸载 " + InstallLeftoverJudge.ProductDisplayName + " 及其 EtherCAT 主站驱动。"
                + Environment.NewLine + Environment.NewLine
                + (vm.Detected ? "检测到本机已有本产品的安装或残留。"
                    : presence == PresenceVerdict.Undeterminable ? "无法确定本机是否已有本产品的安装或残留。" : "本机尚未安装本产品。")
                + Environment.NewLine + Environment.NewLine + "点「下一步」继续。";
            this.RefreshNavButtons();
        }
    }
}
