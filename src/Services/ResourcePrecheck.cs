/*
 * Abstraction that reads a volume's space information and locates the self-extract directory.
 */
namespace DXApplication1.Services
{
    internal interface IResourceProbe
    {
        VolumeSpace ProbeVolume(string volume);

        string TryGetSelfExtractDirectory();
    }

    internal enum VolumeSpaceState { Ready, NotReady, Unreadable }

}
