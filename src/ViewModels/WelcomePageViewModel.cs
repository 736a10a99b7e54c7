/*
 * Welcome page model that holds State plus the detection flag and chosen SetupAction set by its
 * caller; it is always complete and blocks going back.
 */
using DXApplication1.Models;

namespace DXApplication1.ViewModels
{
    internal class WelcomePageViewModel : IWizardPageViewModel
    {
        private InstallState _state;

        public InstallState State
        {
            get => _state;
            set
            {
                _state = value;
            }
        }

        public bool Detected { get; set; }
        public SetupAction InstallMode { get; set; }

        public bool IsComplete => true;
        public bool CanReturn => false;
    }
}
