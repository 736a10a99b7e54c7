/*
 * Enums that classify a candidate install root: what is wrong with the path, where it came from,
 * and how confidently it was recognized.
 */
namespace DXApplication1.Services
{
    internal enum RootIssue
    {
        None,
        Empty,
        Unc,
        Device,
        Relative,
        Unparsable,
        IllegalChars,
        MissingVolume,
        VolumeRoot,
        ExistingFile,
        OverLength,
        SystemDir,
        UserProfileDir,
    }

    internal enum RootSource { CommandLine, Caller }

    internal enum RootVerdict { Recognized, RecognizedSuspect, Undeterminable }
}
