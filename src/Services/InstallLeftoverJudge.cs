/*
 * Decides whether a path is too dangerous to delete during leftover cleanup, and answers true for
 * anything it cannot positively clear. IsUnsafeCleanupTarget normalizes the input with NormPath.
 * It then rejects empty or rootless paths, drive roots, the Windows and system directories and
 * everything beneath them, and the Users root or current profile and everything beneath them. The
 * two candidate helpers gather those directories from several environment sources and swallow
 * failures, so a missing source only leaves a gap instead of aborting the check.
 */
using System;
using System.IO;

namespace DXApplication1.Services
{
    public static class InstallLeftoverJudge
    {
        public const string ProductDisplayName = "Garlavex EtherCAT Master";

        /// <summary>
        /// Example: "D:\" normalizes to "D:", whose root is also "D:", so the drive-root test
        /// returns true; "C:/Windows/Temp/" becomes "C:\Windows\Temp" and matches the Windows
        /// prefix.
        /// </summary>
        public static bool IsUnsafeCleanupTarget(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            string p = NormPath(path);
            if (p.Length == 0) return true;

            string root = "";
            try
            {
                root = Path.GetPathRoot(p) ?? "";
            }
            catch
            {
                // An exception while reading the root counts as unsafe, and so does the empty root
                // of a relative path below.
                return true;
            }
            if (string.IsNullOrEmpty(root)) return true;

            // drive root (C:\ / D:\ ...)
            string rootTrim = root.TrimEnd('\\');
            string pTrim = p.TrimEnd('\\');
            if (rootTrim.Length > 0 && string.Equals(pTrim, rootTrim, StringComparison.OrdinalIgnoreCase))
                return true;

            // Windows directory and system directory
            foreach (string w in WindowsDirCandidates())
            {
                if (string.IsNullOrEmpty(w)) continue;
                string wt = w.TrimEnd('\\');
                if (wt.Length == 0) continue;
                if (string.Equals(pTrim, wt, StringComparison.OrdinalIgnoreCase)) return true;
                // The appended backslash keeps siblings such as C:\WindowsApps from matching
                // C:\Windows.
                if (p.StartsWith(wt + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Users profile roots
            foreach (string u in UserProfileDirCandidates())
            {
                if (string.IsNullOrEmpty(u)) continue;
                string ut = u.TrimEnd('\\');
                if (ut.Length == 0) continue;
                if (string.Equals(pTrim, ut, StringComparison.OrdinalIgnoreCase)) return true;
                if (p.StartsWith(ut + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        private static string[] WindowsDirCandidates()
        {
            string winByFolder = "";
            string winByEnv = "";
            string sysDir = "";
            try { winByFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { }
            try { winByEnv = Environment.GetEnvironmentVariable("SystemRoot") ?? ""; } catch { }
            try { sysDir = Environment.SystemDirectory ?? ""; } catch { }
            return new[] { winByFolder, winByEnv, sysDir };
        }

        private static string[] UserProfileDirCandidates()
        {
            // At most three entries are filled, and the array is cut to the count actually set, so
            // skipped sources leave no null entries for the caller.
            var list = new string[3];
            int n = 0;
            try
            {
                string sd = Environment.GetEnvironmentVariable("SystemDrive") ?? "";
                if (!string.IsNullOrEmpty(sd))
                    list[n++] = sd + @"\Users";
            }
            catch { }

            try
            {
                string winRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
                if (!string.IsNullOrEmpty(winRoot))
                    list[n++] = winRoot + "Users";
            }
            catch { }

            try
            {
                string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(prof))
                    list[n++] = prof;
            }
            catch { }

            var trimmed = new string[n];
            Array.Copy(list, trimmed, n);
            return trimmed;
        }

        private static string NormPath(string path)
        {
            if (path is null) return "";
            string p = path.Trim();
            p = p.Replace('/', '\\');
            // Strips repeated NT and extended-length prefixes, so \\?\C:\Program Files\X\ reduces
            // to C:\Program Files\X after the trailing trim.
            while (p.StartsWith(@"\??\", StringComparison.Ordinal))
                p = p.Substring(4);
            while (p.StartsWith(@"\\?\", StringComparison.Ordinal))
                p = p.Substring(4);
            p = p.TrimEnd(' ', '.', '\\');
            return p;
        }
    }
}
