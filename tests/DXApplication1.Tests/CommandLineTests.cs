using DXApplication1.Models;
using DXApplication1.Services;
using Xunit;

namespace DXApplication1.Tests;

public class CommandLineTests
{
    /// <summary>
    /// CommandLineOptions.Parse takes the whole argument vector with the program name first, so the
    /// helper prepends one and the tests pass only switches.
    /// </summary>
    private static CommandLineOptions Parse(params string[] args) =>
        CommandLineOptions.Parse(new[] { "setup.exe" }.Concat(args).ToArray());

    [Fact]
    public void ActionSwitches_LastWins_AndMakeTheRunHeadless()
    {
        // Switches match case-insensitively, unknown ones are ignored, and the last action switch
        // wins.
        var o = Parse("--install", "--UNINSTALL", "--bogus");
        Assert.Equal(SetupAction.Uninstall, o.Action);
        Assert.True(o.Headless);
        Assert.False(Parse().Headless);
        // A token that is not an action switch leaves Action null.
        Assert.Null(Parse("/qn").Action);
    }

    [Fact]
    public void Path_WithoutValue_IsReported_AndSlashTokenIsAValue()
    {
        // A switch right after --path is not taken as its value, so --install still applies and
        // only the missing value is reported.
        var missing = Parse("--path", "--install");
        Assert.True(missing.PathGiven);
        Assert.True(missing.PathValueMissing);
        Assert.Null(missing.PathValue);
        Assert.Equal(SetupAction.Install, missing.Action);

        // A slash token, though, is taken as the path value, not as the /S switch.
        var slash = Parse("--path", "/S");
        Assert.Equal("/S", slash.PathValue);
        Assert.False(slash.Silent);
        Assert.False(Parse("--install").PathGiven);
    }

    [Fact]
    public void RtMasters_ValueIsRangeChecked()
    {
        Assert.Equal(3, Parse("--rt-masters", "3").RtMastersValue);

        // A rejected value leaves RtMastersValue null with an error, and parsing of later switches
        // goes on.
        var negative = Parse("--rt-masters", "-2", "--install");
        Assert.Null(negative.RtMastersValue);
        Assert.Contains("越界", negative.RtMastersError);
        Assert.Equal(SetupAction.Install, negative.Action);

        var missing = Parse("--rt-masters", "--install");
        Assert.True(missing.RtMastersGiven);
        Assert.Contains("缺少", missing.RtMastersError);

        Assert.Contains("不是整数", Parse("--rt-masters", "x").RtMastersError);
    }
}

[Collection("HKLM")]
public class RtMastersResolverTests
{
    [Fact]
    public void Unspecified_TakesLiveValue_ThenStash_ThenDefault()
    {
        using var hklm = Microsoft.Win32.Registry.LocalMachine;
        try
        {
            Assert.Equal(RtMastersResolver.DefaultMasters, RtMastersResolver.ResolveUnspecified());
            using (var stash = hklm.CreateSubKey(CmdTokens.RealtimeProfileKey))
                stash.SetValue("RtMastersDeclared", 3, Microsoft.Win32.RegistryValueKind.DWord);
            Assert.Equal(3, RtMastersResolver.ResolveUnspecified());
            using (var live = hklm.CreateSubKey(CmdTokens.EthParametersKey))
                live.SetValue("RtReservedCores", 9, Microsoft.Win32.RegistryValueKind.DWord);
            Assert.Equal(3, RtMastersResolver.ResolveUnspecified());
            using (var live = hklm.CreateSubKey(CmdTokens.EthParametersKey))
                live.SetValue("RtReservedCores", 2, Microsoft.Win32.RegistryValueKind.DWord);
            Assert.Equal(2, RtMastersResolver.ResolveUnspecified());
        }
        finally
        {
            hklm.DeleteSubKeyTree(CmdTokens.RealtimeProfileKey, false);
            hklm.DeleteSubKeyTree(CmdTokens.EthServiceKey, false);
        }
    }
}
