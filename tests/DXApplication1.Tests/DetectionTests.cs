using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;

namespace DXApplication1.Tests;

/// <summary>
/// Tests in this collection share HKLM keys, so they run one at a time.
/// </summary>
[Collection("HKLM")]
public class DetectionTests
{
    private const string ProtocolKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E975-E325-11CE-BFC1-08002BE10318}\0007";
    private const string ServicingRebootPendingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";

    private static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dxa1-det-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void CleanRegistry()
    {
        // Every key any test here may create. Passing false lets a key that was never created go
        // without an error.
        foreach (string key in new[] { CmdTokens.EthServiceKey, ProtocolKey, InstallRootAdmission.UninstallEntryRegistryPath, CmdTokens.SoftwareProductKey, ServicingRebootPendingKey })
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
    }

    [Fact]
    public void Capture_OnThisMachine_ReportsUnsupportedPlatform_DecidesTheDriverStatus_AndSeesAPendingReboot()
    {
        // Servicing waits for a reboot: Windows marks that with a RebootPending subkey.
        Registry.LocalMachine.CreateSubKey(ServicingRebootPendingKey)!.Dispose();
        EnvironmentSnapshot snap;
        // Cleanup runs before the assertions, so the pending-reboot marker is gone even when
        // Capture throws.
        try { snap = EnvironmentChecker.Capture(); }
        finally { CleanRegistry(); }

        Assert.False(snap.OperatingSystemSupported);
        Assert.StartsWith("需要原生 x64 Windows 10 1903", snap.PlatformError);
        Assert.Contains(snap.PlatformError, snap.Warnings);
        Assert.Equal(DriverInstallStatus.NotInstalled, snap.DriverStatus);
        Assert.Equal(PresenceVerdict.None, snap.Presence);
        // The service manager cannot be asked here: that is a failed query, not a stopped service.
        Assert.False(snap.DriverServiceCheckReliable);
        Assert.Equal("查询失败", snap.DriverServiceStatus);
        Assert.Equal(GateVerdict.Reject, snap.RebootPendingVerdict);
    }

    [Theory]
    [InlineData("seal", PresenceVerdict.None)]
    [InlineData("value", PresenceVerdict.Any)]
    [InlineData("service", PresenceVerdict.Any)]
    [InlineData("entry", PresenceVerdict.Any)]
    [InlineData("file", PresenceVerdict.Any)]
    [InlineData("unreadable", PresenceVerdict.Undeterminable)]
    public void Presence_IsAnyOnATrace_NoneWhenEveryProbeAnswers_UndeterminableWhenOneCannot(string trace, PresenceVerdict expected)
    {
        string dir = NewTempDir();
        try
        {
            // The product key is created only for "seal" and "value". Both set the values that
            // survive uninstall, so the "seal" case shows those alone still give None.
            using (var product = trace is "seal" or "value" ? Registry.LocalMachine.CreateSubKey(CmdTokens.SoftwareProductKey) : null)
            {
                // The trial-seal family and the machine-role RT values stay after uninstall: they are no trace.
                product?.SetValue("GarlavexRtGraceSeal", 1L, RegistryValueKind.QWord);
                product?.SetValue("RtReservedCores", 1, RegistryValueKind.DWord);
                // This value is the trace that turns the verdict to Any.
                if (trace == "value") product.SetValue("BoundAdapterGuid", "{0}");
            }
            if (trace == "service") Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey)!.Dispose();
            if (trace == "entry") Registry.LocalMachine.CreateSubKey(InstallRootAdmission.UninstallEntryRegistryPath)!.Dispose();
            if (trace == "file") File.WriteAllText(Path.Combine(dir, "Garlavex.Core.dll"), "x");
            // A name too long for the file system: the fingerprint probe cannot answer.
            string root = trace == "unreadable" ? Path.Combine(dir, new string('x', 300)) : dir;

            // Every other case uses a readable empty directory, so the file probe answers and only
            // the planted trace decides.
            Assert.Equal(expected, ProductPresence.Detect(root).Verdict);
        }
        finally
        {
            CleanRegistry();
            Directory.Delete(dir, true);
        }
    }

    // "Installed" needs the sys file: with System32 unknown here, it is found through an ImagePath
    // naming a temp file (\??\ form), which the service key may hold on Windows too.
    [Theory]
    [InlineData(true, false, DriverInstallStatus.PartiallyInstalled)]
    [InlineData(true, true, DriverInstallStatus.Installed)]
    public void DriverStatus_FollowsServiceKeyProtocolAndSys(bool serviceKey, bool protocolAndSys, DriverInstallStatus expected)
    {
        string dir = NewTempDir();
        try
        {
            string sys = Path.Combine(dir, CmdTokens.SysName);
            if (serviceKey)
                using (var key = Registry.LocalMachine.CreateSubKey(CmdTokens.EthServiceKey))
                {
                    key.SetValue("Start", 3);
                    key.SetValue("ImagePath", @"\??\" + sys);
                }
            if (protocolAndSys)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(ProtocolKey)) key.SetValue("ComponentId", CmdTokens.EthServiceWord);
                // The first case has the service key alone, without protocol instance or sys file,
                // and must give PartiallyInstalled.
                File.WriteAllText(sys, "x");
            }

            Assert.Equal(expected, DriverDetectionService.Detect().Status);
        }
        finally
        {
            CleanRegistry();
            Directory.Delete(dir, true);
        }
    }
}
