/*
 * Read-only view of the final InstallState for the finish page: it is always complete and blocks
 * going back, and each property falls back to a default when State is null.
 */
using DXApplication1.Models;

namespace DXApplication1.ViewModels
{
    internal class FinishPageViewModel : IWizardPageViewModel
    {
        public InstallState State { get; set; }
        public bool IsComplete => true;
        public bool CanReturn => false;

        public bool Succeeded => State?.Succeeded == true;
        public bool Cancelled => State?.Cancelled == true;
        public string ResultMessage => State?.ResultMessage ?? string.Empty;

        public SetupAction Action => State?.Action ?? SetupAction.Install;
        public string InstallPath => State?.InstallPath ?? string.Empty;
        /// <summary>
        /// With no State, RtMasters reports 1, the same default as OptionsPageViewModel.
        /// </summary>
        public int RtMasters => State?.RtMasters ?? 1;
        public bool RunRtOptimize => State?.RunRtOptimize ?? false;
    }
}
