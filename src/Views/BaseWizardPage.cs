using DevExpress.XtraBars.Docking2010.Views.WindowsUI;
using DevExpress.XtraEditors;
using DXApplication1.Models;
using DXApplication1.Services;

namespace DXApplication1.Views
{
    /// <summary>
    /// Base of every wizard page. The page receives the wizard view model as its navigation
    /// parameter, takes the page view model at the wizard's current index, and runs
    /// <see cref="OnPageReady"/> on every arrival.
    /// </summary>
    public class BaseWizardPage : XtraUserControl, ISupportNavigation
    {
        protected IWizardViewModel WizardViewModel { get; private set; }

        protected IWizardPageViewModel PageViewModel { get; private set; }

        protected InstallState State => (WizardViewModel as WizardViewModel)?.State;

        protected bool HasWizard => WizardViewModel != null;

        void ISupportNavigation.OnNavigatedTo(INavigationArgs args)
        {
            WizardViewModel = args.Parameter as IWizardViewModel;
            PageViewModel = WizardViewModel?.CurrentPage;
            OnPageReady();
        }

        void ISupportNavigation.OnNavigatedFrom(INavigationArgs args) => OnPageNavigatedFrom();

        protected virtual void OnPageReady()
        {
        }

        protected virtual void OnPageNavigatedFrom()
        {
        }

        /// <summary>Rebuilds the action bar, whose buttons depend on the page's completeness.</summary>
        protected void RefreshNavButtons() => WizardViewModel?.PageCompleted();

        /// <summary>Runs on the UI thread; before the handle exists the call waits for it.</summary>
        protected void RunOnUi(Action action)
        {
            if (!IsHandleCreated)
            {
                EventHandler onCreated = null;
                onCreated = (_, __) => { HandleCreated -= onCreated; BeginInvoke(action); };
                HandleCreated += onCreated;
                return;
            }
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        protected void LogInfo(string message) => InstallerLogger.Info(GetType().Name, message);
    }
}
