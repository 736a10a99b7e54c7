/*
 * Verify page model: Next depends on Verified, which is set from outside, and going back is
 * blocked. Succeeded, Action and InstallPath mirror State, with defaults when it is null.
 */
using DXApplication1.Models;

namespace DXApplication1.ViewModels
{
    internal class VerifyPageViewModel : IWizardPageViewModel
    {
        public InstallState State { get; set; }
        public bool Verified { get; set; }
        public bool IsComplete => Verified;
        public bool CanReturn => false;

        public bool Succeeded => State?.Succeeded == true;
        public SetupAction Action => State?.Action ?? SetupAction.Install;
        public string InstallPath => State?.InstallPath ?? string.Empty;
    }
}
