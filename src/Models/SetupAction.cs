/*
 * Selects which of the three setup operations runs: install, repair or uninstall.
 */
namespace DXApplication1.Models
{
    public enum SetupAction
    {
        Install,
        Repair,
        Uninstall
    }
}
