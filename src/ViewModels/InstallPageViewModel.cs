/*
 * Install page model whose completion, progress, status text and cancel request are all set from
 * outside; going back is blocked.
 */
using DXApplication1.Models;

namespace DXApplication1.ViewModels
{
    internal class InstallPageViewModel : IWizardPageViewModel
    {
        public InstallState State { get; set; }
        public bool IsComplete { get; set; }
        public int ProgressPercent { get; set; }
        public string StatusText { get; set; }
        public bool CancelRequested { get; set; }
        public bool CanReturn => false;
    }
}
