using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;

namespace DXApplication1.Tests;

[Collection("HKLM")]
public class InstallEngineTests
{
    private sealed class Recorder : IProgress<InstallProgress>
    {
        public readonly List<int> Percents = new();
        public void Report(InstallProgress value) => Percents.Add(value.PercentComplete);
    }

    private static string TempRoot() => Path.Combine(Path.GetTempPath(), "dxa1-ie-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task RunAsync_OnThisMachine_StopsAtThePlatformCheck_AndChangesNothing()
    {
        string root = TempRoot();
        var progress = new Recorder();
        var engine = new InstallEngine(root, 1, true, progress, CancellationToken.None, true);

        var (success, needsReboot, driverWasRunning) = await engine.RunAsync();

        Assert.Equal((false, false, false), (success, needsReboot, driverWasRunning));
        Assert.StartsWith("安装未完成: 安装前检查(需要原生 x64 Windows 10 1903", engine.ResultSummary);
        Assert.False(Directory.Exists(root));
        Assert.Null(Registry.LocalMachine.OpenSubKey(InstallRootAdmission.UninstallEntryRegistryPath));
        Assert.Equal(progress.Percents.OrderBy(p => p), progress.Percents);
        Assert.Equal(100, progress.Percents.Last());
    }

    [Fact]
    public void ExtractPayload_PutsTheDriverPackageInStaging_TheRestUnderTheRoot()
    {
        string root = TempRoot();
        string staging = DriverManager.DriverStagingDir;
        string selfExtract = InstallEngine.SelfExtractBaseDir();
        bool selfExtractFresh = !Directory.Exists(selfExtract);
        string[] driverExts = { ".inf", ".sys", ".cat" };
        try
        {
            string sys = new InstallEngine(root, 1, false, null, CancellationToken.None, true).ExtractPayload();

            Assert.Equal(Path.Combine(staging, CmdTokens.SysName), sys);
            Assert.True(File.Exists(sys));
            Assert.True(File.Exists(Path.Combine(staging, CmdTokens.InfName)));
            string[] staged = Directory.GetFiles(staging);
            string[] rest = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            Assert.All(staged, f => Assert.Contains(Path.GetExtension(f), driverExts));
            Assert.All(rest, f => Assert.DoesNotContain(Path.GetExtension(f), driverExts));
            Assert.Equal(FingerprintState.Match, InstallRootAdmission.IsProductDirectory(root));
            // The path budget's longest entry is the longest name that the payload unpacked.
            int longest = staged.Select(Path.GetFileName).Concat(rest.Select(f => f.Substring(root.Length + 1))).Max(n => n.Length);
            Assert.Equal(longest, InstallEngine.LongestPayloadEntryName);
            Assert.False(File.Exists(Path.Combine(selfExtract, "Payload.zip")));
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            if (selfExtractFresh && Directory.Exists(selfExtract)) Directory.Delete(selfExtract, true);
        }
    }

    [Fact]
    public void ComputeSha256Hex_GivesTheFileDigest()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "abc");
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", InstallEngine.ComputeSha256Hex(file), ignoreCase: true);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
