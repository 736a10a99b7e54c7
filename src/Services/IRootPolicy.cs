/*
 * Per-setup-action policy for install roots: whether a command-line path is accepted, whether a
 * product fingerprint is required, how each RootIssue is tolerated, and the code used on
 * rejection.
 */
using System;

namespace DXApplication1.Services
{
    internal enum RootTolerance { Admit, Degrade, Reject }

    internal interface IRootPolicy
    {
        DXApplication1.Models.SetupAction Action
        {
            get;
        }

        bool AcceptsCommandLinePath
        {
            get;
        }

        bool RequiresProductFingerprint
        {
            get;
        }

        RootTolerance Tolerate(RootIssue issue);

        int RejectCode
        {
            get;
        }
    }
}
