/*
 * Carries the outcome of an RT profile restore: the reboot need, restored items, missing items in
 * total and split into required and optional, and whether unreserved RT is allowed.
 */
namespace DXApplication1.Services;

public sealed class RtProfileRestoreResult
{
    public bool NeedsReboot { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so they are non-null unless a caller sets null.
    /// </summary>
    public IReadOnlyList<string> RestoredItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingAll { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingRequired { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingOptional { get; init; } = Array.Empty<string>();
    public bool UnreservedRtAllowed { get; init; }
}
