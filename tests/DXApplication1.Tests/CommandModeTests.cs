using System.Diagnostics;
using DXApplication1.Services;
using Microsoft.Win32;
using Xunit;

namespace DXApplication1.Tests;

/// <summary>The command mode as a user runs it: the program with switches, exit code and console text out.</summary>
public class CommandModeTests
{
    /// <summary>
    /// Runs the program under Mono on a copy of the test registry. The exit status of a Linux
    /// process keeps only the low 8 bits of the code.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        // Each run gets its own copy of the registry, so what one run writes cannot leak into the
        // shared test registry or into other runs.
        string registry = Path.Combine(Path.GetTempPath(), "dxa1-run-" + Guid.NewGuid().ToString("N"));
        CopyTree(TestRegistry.Root, registry);
        try
        {
            string exe = typeof(ExitCodes).Assembly.Location;
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using Process process = Process.Start(start);
            // Output is read to the end before waiting. Waiting first can deadlock once the child
            // fills the pipe buffer.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        finally
        {
            // The copy is removed even when the run throws.
            Directory.Delete(registry, true);
        }
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>
    /// For example, 1603 &amp; 0xFF gives 67, the status the process actually reports.
    /// </summary>
    private static int Low8(int code) => code & 0xFF;

    [Fact]
    public void Install_StopsAtThePlatformCheck_With1603()
    {
        var (code, output) = Run("--install", "--silent");
        Assert.Equal(Low8(ExitCodes.ActionFailed), code);
        Assert.Contains("安装未完成", output);
        Assert.Contains("Windows 10 1903", output);
    }

    [Fact]
    public void Uninstall_WithNothingInstalled_IsANoop()
    {
        var (code, output) = Run("--uninstall");
        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains("本机没有安装过本产品", output);
    }

    private const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";

    /// <summary>A stashed ReservedCpuSets that --restore-rt writes back into the (empty) live kernel key.</summary>
    private static void SeedRtStash()
    {
        using (RegistryKey stash = Registry.LocalMachine.CreateSubKey(CmdTokens.RealtimeProfileKey))
            stash.SetValue("ReservedCpuSets", new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 }, RegistryValueKind.Binary);
        Registry.LocalMachine.CreateSubKey(KernelKey).Close();
    }

    private static void CleanRtStash()
    {
        Registry.LocalMachine.DeleteSubKeyTree(CmdTokens.RealtimeProfileKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(KernelKey, false);
    }

    [Fact]
    public void RestoreRt_WritesTheStashBack_AndAsksForAReboot()
    {
        SeedRtStash();
        try
        {
            var (code, output) = Run("--restore-rt");
            Assert.Equal(Low8(ExitCodes.RebootRequired), code);
            Assert.Contains("已回填: ReservedCpuSets 已写回", output);
            // Only values held in the stash are written back. RtReservedCores has none, so it
            // stays listed as missing.
            Assert.Contains("仍缺 (必需): RtReservedCores", output);
        }
        finally
        {
            CleanRtStash();
        }
    }

    [Fact]
    public void ARun_WhileAnotherHoldsTheRunMutex_Ends1618_AndTouchesNothing()
    {
        SeedRtStash();
        try
        {
            // This run is in-process, not under Mono, so the full exit code is compared without
            // Low8.
            using (new MutexHeldElsewhere(Program.RunMutexName))
                Assert.Equal(ExitCodes.AlreadyRunning, CommandMode.Run(CommandLineOptions.Parse(new[] { "setup.exe", "--restore-rt" })));
            using RegistryKey kernel = Registry.LocalMachine.OpenSubKey(KernelKey);
            // The kernel key is still empty, so the refused run wrote nothing back.
            Assert.Empty(kernel.GetValueNames());
        }
        finally
        {
            CleanRtStash();
        }
    }

    [Theory]
    [InlineData("--repair", "安装器已取消覆盖更新")]
    [InlineData("--install --path", "--path 缺值")]
    [InlineData("--install --rt-masters 9", "--rt-masters 越界: 9")]
    [InlineData("--silent", "没有指定动作")]
    [InlineData("--install --path relative", "不接受相对路径")]
    public void UnusableArguments_End1639(string args, string told)
    {
        // Each case string splits on spaces, one argument per word.
        var (code, output) = Run(args.Split(' '));
        Assert.Equal(Low8(ExitCodes.InvalidCommandLine), code);
        Assert.Contains(told, output);
    }
}
