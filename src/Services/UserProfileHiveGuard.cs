/*
 * Decides whether a path names a user registry hive file, or a directory tree holds one, so that
 * such a folder can be refused. IsUserHiveFile reduces a path to a bare file name by stripping
 * device-namespace and other prefixes. It then checks the name against both prefix lists, ignoring
 * case. TreeContainsUserHive walks a folder with an explicit stack. It returns true, with the path
 * responsible, on a match or whenever something cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DXApplication1.Services
{
    /// <summary>安装/卸载前的用户配置单元文件守卫。</summary>
    public static class UserProfileHiveGuard
    {
        public static readonly string[] UserHiveFilePrefixes = { "ntuser.dat", "usrclass.dat" };

        /// <summary>
        /// Tilde forms cover 8.3-style short names of the same files.
        /// </summary>
        public static readonly string[] UserHiveShortNamePrefixes = { "ntuser~", "usrcla~" };

        /// <summary>
        /// Null or empty input counts as no hive, but a name that cannot be extracted counts as
        /// one.
        /// </summary>
        public static bool IsUserHiveFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string name = HiveFileName(path);
            if (name.Length == 0) return true;
            foreach (string pfx in UserHiveFilePrefixes)
                if (name.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string pfx in UserHiveShortNamePrefixes)
                if (name.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string HiveFileName(string path)
        {
            try
            {
                string p = (path ?? "").Trim();

                for (;;)
                {
                    while (p.StartsWith("\\\\?\\", StringComparison.Ordinal) ||
                           p.StartsWith("\\??\\", StringComparison.Ordinal))
                        p = p.Substring(4);

                    p = p.TrimStart('!');

                    if (!p.StartsWith("*", StringComparison.Ordinal)) break;
                    int i = 1;
                    while (i < p.Length && p[i] >= '0' && p[i] <= '9') i++;
                    // A lone * with no digits after it stops the stripping and stays in the name.
                    if (i == 1) break;
                    p = p.Substring(i);
                }
                p = p.TrimEnd(' ', '.');

                return Path.GetFileName(p) ?? "";
            }
            catch
            {
                // Any parsing error gives an empty name, which IsUserHiveFile treats as a hive.
                return "";
            }
        }

        public static bool TreeContainsUserHive(string directory, out string foundPath)
        {
            foundPath = "";
            // An empty argument is refused and leaves foundPath empty.
            if (string.IsNullOrEmpty(directory))
                return true;

            bool exists;
            // If existence cannot even be checked, refuse rather than assume the folder is absent.
            // Directory.Exists would read such a failure as "absent", so the attributes are read.
            try { exists = (File.GetAttributes(directory) & FileAttributes.Directory) != 0; }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { exists = false; }
            catch { foundPath = directory; return true; }
            // A folder that does not exist cannot hold a hive, so it passes.
            if (!exists)
                return false;

            var stack = new Stack<string>();
            stack.Push(directory);
            while (stack.Count > 0)
            {
                string cur = stack.Pop();
                string[] files, dirs;
                try
                {
                    files = Directory.GetFiles(cur);
                    dirs  = Directory.GetDirectories(cur);
                }
                catch
                {
                    foundPath = cur;
                    return true;
                }

                // Stops at the first hive file; which one is found first depends on listing and
                // stack order.
                foreach (var f in files)
                    if (IsUserHiveFile(f)) { foundPath = f; return true; }

                foreach (var d in dirs)
                    stack.Push(d);
            }

            return false;
        }
    }
}
