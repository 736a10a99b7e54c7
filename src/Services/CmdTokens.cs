/*
 * Holds the Windows tool, registry and file names as compile-time constants, most of them built
 * from EthBase or a shared segment, so one edit renames every use. The constants compose by
 * concatenation: the service key is SYSTEM\CurrentControlSet\Services\ plus the service word, and
 * Parameters and Linkage hang under that key.
 */
namespace DXApplication1.Services;

/// <summary>
/// The Windows tool and registry words the services name, and the product's own names: one name,
/// one value, for every caller.
/// </summary>
public static class CmdTokens
{
    /// <summary>
    /// Changing this renames the service, the driver file names, the device path, and the run and
    /// bind-op mutex names built from it.
    /// </summary>
    public const string EthBase = "GarlavexRTEth";
    /// <summary>
    /// Lower-case form used to match DriverStore package folder names.
    /// </summary>
    public const string EthLowerBase = "garlavexrteth";
    public const string EthServiceWord = EthBase;
    public const string SysName = EthBase + ".sys";
    public const string AltSysName = EthBase + "_alt.sys";
    public const string InfName = EthBase + ".inf";
    /// <summary>
    /// The \\.\ prefix names the object in the Win32 device namespace, which is how the device
    /// probe reaches the driver.
    /// </summary>
    public const string DevicePath = @"\\.\" + EthBase;

    public const string RegServicesSeg = "Services";
    public const string EthLinkageSeg = "Linkage";
    public const string EthServiceKey = @"SYSTEM\CurrentControlSet\" + RegServicesSeg + @"\" + EthServiceWord;
    public const string EthParametersKey = EthServiceKey + @"\Parameters";
    public const string EthLinkageKey = EthServiceKey + @"\" + EthLinkageSeg;
    public const string SoftwareProductKey = @"SOFTWARE\Garlavex\EtherCAT";
    public const string RealtimeProfileKey = @"SOFTWARE\Garlavex\RealtimeProfile";
    public const string NicRegValueName = "NetCfgInstanceId";
    public const string ArpLocationName = "InstallLocation";
    public const string CrashCountWord = "CrashCount";
    public const string BootGuardWord = "BootGuard";
    public const string RebootQueueWord = "RebootQueue";
    public const string DriverStoreWord = "DriverStore";
    public const string TestSigning = "TESTSIGNING";

    public const string Netcfg = "netcfg";
    public const string NetcfgExe = Netcfg + ".exe";
    /// <summary>
    /// These command-word constants serve as labels in log text; the tools themselves are launched
    /// by exe name with separate arguments.
    /// </summary>
    public const string NetcfgL = Netcfg + " -l";
    public const string NetcfgU = Netcfg + " -u";
    public const string NetcfgQ = Netcfg + " -q";
    public const string NcPnp = Netcfg + "/PnP";
    public const string PnpUtil = "pnputil";
    public const string ScStop = "sc stop";
    public const string ScDelete = "sc delete";
}
