/*
 * Tests that extracting the payload puts the driver files (.inf, .sys, .cat) in the machine-wide
 * driver staging folder and everything else under a fresh temporary root. It also checks that the
 * root then passes the product-directory fingerprint check and that the recorded longest entry
 * name matches what was actually unpacked. Clean-up removes only the folders this run created, so
 * staging or self-extract folders that already existed are left in place.
 */
using DXApplication1.Services;
using Xunit;

namespace DXApplication1.Tests;

[Collection("HKLM")]
public class InstallEngineTests
{
    /// <summary>
    /// Each call gives a new, unique folder, so runs never share an install root.
    /// </summary>
    private static string TempRoot() => Path.Combine(Path.GetTempPath(), "dxa1-ie-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ExtractPayload_PutsTheDriverPackageInStaging_TheRestUnderTheRoot()
    {
        string root = TempRoot();
        string staging = DriverManager.DriverStagingDir;
        // The staging and self-extract folders belong to the machine, so the test records whether
        // each existed first and deletes it afterwards only if it did not.
        bool stagingFresh = !Directory.Exists(staging);
        string selfExtract = InstallEngine.SelfExtractBaseDir();
        bool selfExtractFresh = !Directory.Exists(selfExtract);
        string[] driverExts = { ".inf", ".sys", ".cat" };
        try
        {
            // ExtractPayload returns the path of the driver's .sys file, which must sit in staging
            // rather than under the root.
            string sys = new InstallEngine(root, 1, false, null, CancellationToken.None, true).ExtractPayload();

            Assert.Equal(Path.Combine(staging, CmdTokens.SysName), sys);
            Assert.True(File.Exists(sys));
            Assert.True(File.Exists(Path.Combine(staging, CmdTokens.InfName)));
            string[] staged = Directory.GetFiles(staging);
            string[] rest = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            // Staging may hold only driver files, and the root may hold none.
            Assert.All(staged, f => Assert.Contains(Path.GetExtension(f), driverExts));
            Assert.All(rest, f => Assert.DoesNotContain(Path.GetExtension(f), driverExts));
            Assert.Equal(FingerprintState.Match, InstallRootAdmission.IsProductDirectory(root));
            // The path budget's longest entry is the longest name that the payload unpacked.
            int longest = staged.Select(Path.GetFileName).Concat(rest.Select(f => f.Substring(root.Length + 1))).Max(n => n.Length);
            // Staged files count by file name alone, and the rest by their path relative to the
            // root: Substring(root.Length + 1) drops the root and its separator, so root\x\y.dll
            // counts as x\y.dll, 7 characters.
            Assert.Equal(longest, InstallEngine.LongestPayloadEntryName);
            // The payload archive must not be left behind in the self-extract folder.
            Assert.False(File.Exists(Path.Combine(selfExtract, "Payload.zip")));
        }
        finally
        {
            if (stagingFresh && Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            if (selfExtractFresh && Directory.Exists(selfExtract)) Directory.Delete(selfExtract, true);
        }
    }
}
