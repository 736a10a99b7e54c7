/*
 * Three outcome enums, each with a value for a result that could not be determined.
 */
namespace DXApplication1.Services
{
    internal enum FingerprintState
    {
        Match,
        Mismatch,
        Undeterminable,
    }

    public enum DriverInstallStatus
    {
        NotInstalled,
        Installed,
        PartiallyInstalled,
        Unknown,
    }

    public enum GateVerdict
    {
        Pass,
        Reject,
        Unknown,
    }
}
