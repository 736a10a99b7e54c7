/*
 * A named check that picks which setup actions it covers and inspects an install root.
 */
namespace DXApplication1.Services
{
    public interface IPreflightGate
    {
        string Name
        { get; }

        bool AppliesTo(DXApplication1.Models.SetupAction action);

        PreflightResult Check(string installRoot);
    }

}
