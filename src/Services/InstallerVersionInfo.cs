/*
 * Reads an assembly's version text, preferring the informational version over the assembly
 * version, and returns empty when neither is present.
 */
using System.Reflection;

namespace DXApplication1.Services;

internal static class InstallerVersionInfo
{
    public static string Read(Assembly asm)
    {
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Drops the metadata after "+", for example "1.2.3+abc" becomes "1.2.3"; a "+" at
            // index 0 is left in place.
            int plus = info.IndexOf('+');
            if (plus > 0) info = info.Substring(0, plus);
            if (!string.IsNullOrWhiteSpace(info)) return info;
        }

        Version? v = asm.GetName().Version;
        if (v != null) return v.ToString();

        return string.Empty;
    }
}
