/*
 * Three-way result of a presence check, including an undeterminable outcome.
 */
namespace DXApplication1.Services
{
    public enum PresenceVerdict
    {
        None,

        Any,

        Undeterminable,
    }
}
