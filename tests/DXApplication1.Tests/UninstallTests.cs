using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;

namespace DXApplication1.Tests;

[Collection("HKLM")]
public class UninstallTests
{
    private static string NewTempDir(string file)
    {
        string dir = Path.Combine(Path.GetTempPath(), "dxa1-un-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), "x");
        return dir;
    }

    /// <summary>
    /// Runs the uninstall while another bind operation holds the bind-op mutex: DriverManager.Uninstall
    /// then leaves the driver for after a reboot without touching it. That is the one way past the
    /// driver step here, where asking the service manager throws and stops the uninstall there.
    /// </summary>
    private static async Task<bool> RunWhileBindOpHeld(UninstallService uninstall)
    {
        using (new MutexHeldElsewhere(@"Global\" + CmdTokens.EthBase + ".BindOp"))
            return await uninstall.RunAsync();
    }

    // The folder is located through the uninstall entry, but no delete is allowed here. Given as the
    // path, it has no drive letter: admission reads it as relative and degrades. Not given, admission
    // admits it, and the clean-up guard refuses it (no Windows volume root): the fallback notice.
    // The delete branch itself is not reachable on this machine.
    [Theory]
    [InlineData(true, "操作根已按机器记录换成")]
    [InlineData(false, "目录不安全或含用户配置单元")]
    public async Task RunAsync_ClearsProductValuesButSealAndRtRole_AndKeepsAFolderItMayNotDelete(bool givePath, string reason)
    {
        string dir = NewTempDir("Garlavex.Core.dll");
        bool cachedFresh = !File.Exists(UninstallService.CachedInstallerCopyPath);
        bool retainedFresh = !File.Exists(UninstallService.RetainedInstallerCopyPath);
        using (var entry = Registry.LocalMachine.CreateSubKey(InstallRootAdmission.UninstallEntryRegistryPath))
            entry.SetValue(CmdTokens.ArpLocationName, dir);
        using (var product = Registry.LocalMachine.CreateSubKey(CmdTokens.SoftwareProductKey))
        {
            product.SetValue("BoundAdapterGuid", "{0}");
            product.SetValue("GarlavexRtGraceSeal", 7L, RegistryValueKind.QWord);
            product.SetValue("RtReservedCores", 1, RegistryValueKind.DWord);
            product.CreateSubKey("GraceSeal")!.Dispose();
            product.CreateSubKey("TestCertImports")!.Dispose();
        }
        try
        {
            var uninstall = new UninstallService(givePath ? dir : null, null, CancellationToken.None);

            Assert.True(await RunWhileBindOpHeld(uninstall));
            Assert.True(uninstall.NeedsReboot);
            using (var product = Registry.LocalMachine.OpenSubKey(CmdTokens.SoftwareProductKey)!)
            {
                Assert.Equal(new[] { "GarlavexRtGraceSeal", "RtReservedCores" }, product.GetValueNames().OrderBy(n => n));
                Assert.Equal(new[] { "GraceSeal" }, product.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(InstallRootAdmission.UninstallEntryRegistryPath));
            Assert.True(uninstall.ScopeDegraded);
            Assert.True(File.Exists(Path.Combine(dir, "Garlavex.Core.dll")));
            Assert.StartsWith("卸载完成。必须重启电脑后才能收尾。 已跳过「递归删除安装目录」", uninstall.ResultSummary);
            Assert.Contains(reason, uninstall.ResultSummary);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Garlavex", false);
            Registry.LocalMachine.DeleteSubKeyTree(InstallRootAdmission.UninstallEntryRegistryPath, false);
            ResumeMarkerService.Instance.Clear();
            if (cachedFresh) File.Delete(UninstallService.CachedInstallerCopyPath);
            if (retainedFresh) File.Delete(UninstallService.RetainedInstallerCopyPath);
            Directory.Delete(dir, true);
        }
    }
}
