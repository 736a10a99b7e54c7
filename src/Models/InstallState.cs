/*
 * Shared setup state. The chosen environment, action, install path, RtMasters and RunRtOptimize
 * are the inputs. Succeeded, Cancelled, ResultMessage, NeedsReboot and DriverWasRunning hold the
 * outcome. ExecutionCts and Executing describe a run still in progress.
 */
using System.Threading;
using DXApplication1.Services;

namespace DXApplication1.Models
{
    public sealed class InstallState
    {
        public EnvironmentSnapshot Env { get; set; }
        public SetupAction Action { get; set; }
        public string InstallPath { get; set; }
        public int RtMasters { get; set; }
        public bool RunRtOptimize { get; set; }

        public bool Succeeded { get; set; }
        public bool Cancelled { get; set; }
        public string ResultMessage { get; set; }
        public bool NeedsReboot { get; set; }
        public bool DriverWasRunning { get; set; }

        public CancellationTokenSource ExecutionCts { get; set; }
        public bool Executing { get; set; }
    }

    /// <summary>
    /// One network adapter shown for binding, with Bound marking whether it is selected.
    /// </summary>
    public sealed class NicBindRow
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mac { get; set; }
        public string LinkStatus { get; set; }
        public string Guid { get; set; }
        public bool Bound { get; set; }
    }
}
