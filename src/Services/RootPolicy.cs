/*
 * Defines per-action policies that say whether each kind of root-path problem is admitted,
 * degraded or rejected, along with a struct that carries one such decision. The base policy admits
 * only a path with no issue. Install and Repair keep that rule, while Uninstall tolerates many
 * issues and also requires a product fingerprint.
 */
using DXApplication1.Models;

namespace DXApplication1.Services;

/// <summary>
/// An immutable record of one decision, with every field set once in the constructor.
/// default(RootDecision) leaves Path and Reason null and RejectCode 0.
/// </summary>
internal readonly struct RootDecision
{
    internal RootDecision(RootVerdict verdict, RootIssue issue, RootTolerance tolerance, string path,
                          bool fingerprintHit, bool directoryRemovalAllowed, bool noop,
                          string reason, int rejectCode)
    {
        Verdict = verdict;
        Issue = issue;
        Tolerance = tolerance;
        Path = path;
        FingerprintHit = fingerprintHit;
        DirectoryRemovalAllowed = directoryRemovalAllowed;
        Noop = noop;
        Reason = reason;
        RejectCode = rejectCode;
    }

    public RootVerdict Verdict { get; }

    public RootIssue Issue { get; }

    public RootTolerance Tolerance { get; }

    public string Path { get; }

    public bool FingerprintHit { get; }

    public bool DirectoryRemovalAllowed { get; }

    public bool Noop { get; }

    public string Reason { get; }

    public int RejectCode { get; }
}

internal abstract class RootPolicyBase : IRootPolicy
{
    public abstract SetupAction Action { get; }

    public abstract bool AcceptsCommandLinePath { get; }

    public virtual bool RequiresProductFingerprint => false;

    public virtual int RejectCode => ExitCodes.InvalidCommandLine;

    /// <summary>
    /// The strict default: any issue other than None is rejected.
    /// </summary>
    public virtual RootTolerance Tolerate(RootIssue issue)
    {
        return issue == RootIssue.None ? RootTolerance.Admit : RootTolerance.Reject;
    }
}

internal sealed class InstallRootPolicy : RootPolicyBase
{
    public static readonly InstallRootPolicy Instance = new();

    public override SetupAction Action => SetupAction.Install;

    public override bool AcceptsCommandLinePath => true;
}

internal sealed class UninstallRootPolicy : RootPolicyBase
{
    public static readonly UninstallRootPolicy Instance = new();

    public override SetupAction Action => SetupAction.Uninstall;

    public override bool AcceptsCommandLinePath => true;

    public override bool RequiresProductFingerprint => true;

    public override int RejectCode => ExitCodes.InvalidCommandLine;

    /// <summary>
    /// Admits an existing file and an over-length path, degrades the listed path-form and location
    /// issues, and rejects Empty as well as any issue not listed here.
    /// </summary>
    public override RootTolerance Tolerate(RootIssue issue)
    {
        return issue switch
        {
            RootIssue.None => RootTolerance.Admit,

            RootIssue.Empty => RootTolerance.Reject,

            RootIssue.ExistingFile => RootTolerance.Admit,
            RootIssue.OverLength => RootTolerance.Admit,

            RootIssue.Unc => RootTolerance.Degrade,
            RootIssue.Device => RootTolerance.Degrade,
            RootIssue.Relative => RootTolerance.Degrade,
            RootIssue.Unparsable => RootTolerance.Degrade,
            RootIssue.IllegalChars => RootTolerance.Degrade,
            RootIssue.MissingVolume => RootTolerance.Degrade,
            RootIssue.VolumeRoot => RootTolerance.Degrade,
            RootIssue.SystemDir => RootTolerance.Degrade,
            RootIssue.UserProfileDir => RootTolerance.Degrade,

            _ => RootTolerance.Reject,
        };
    }
}

/// <summary>
/// Used for Repair; it does not accept a path from the command line and keeps the base rule that
/// rejects any issue.
/// </summary>
internal sealed class StrictRootPolicy : RootPolicyBase
{
    public static readonly StrictRootPolicy Instance = new();

    public override SetupAction Action => SetupAction.Repair;

    public override bool AcceptsCommandLinePath => false;
}
