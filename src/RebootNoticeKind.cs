/*
 * Picks which reboot notice applies: driver running, not running, or uninstall.
 */
namespace DXApplication1
{
    public enum RebootNoticeKind
    {
        DriverRunning,
        DriverNotRunning,
        Uninstall,
    }
}
