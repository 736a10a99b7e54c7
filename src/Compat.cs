// The newer .NET members the files call, for net48: each behaves as the .NET member of the same
// name, so no calling line changes.
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this type lets the compiler emit init-only setters on a framework that lacks it,
    /// as the init properties in the result classes need.
    /// </summary>
    internal static class IsExternalInit { }
}

namespace System
{
    internal readonly struct Index
    {
        private readonly int _value;

        /// <summary>
        /// A from-end index is stored as its bitwise complement, so it is negative while from-start
        /// values stay non-negative: Index(2, fromEnd: true) stores -3.
        /// </summary>
        public Index(int value, bool fromEnd = false) { _value = fromEnd ? ~value : value; }

        public static implicit operator Index(int value) => new Index(value);

        /// <summary>
        /// With stored -3 and length 10 the offset is 10 - 3 + 1 = 8, the same as length minus 2.
        /// </summary>
        public int GetOffset(int length) => _value < 0 ? length + _value + 1 : _value;
    }

    internal readonly struct Range
    {
        public Range(Index start, Index end) { Start = start; End = end; }

        public Index Start { get; }
        public Index End { get; }
    }
}

namespace DXApplication1
{
    internal static class Compat
    {
        /// <summary>
        /// An extension block adds static members to an existing type, so calls such as
        /// OperatingSystem.IsWindows() compile unchanged.
        /// </summary>
        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(Environment)
        {
            /// <summary>This program's own .exe; under Mono the process image is the runtime.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

            // Converts the high-resolution counter to milliseconds: with a 10 MHz frequency the
            // divisor is 10,000 ticks per millisecond.
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(SHA256)
        {
            // Hashes from the stream's current position to its end; only the hash object is
            // disposed, and the stream stays open.
            public static byte[] HashData(Stream source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(Convert)
        {
            // BitConverter yields AB-CD for {0xAB, 0xCD}; removing the dashes gives uppercase
            // ABCD.
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(Path)
        {
            /// <summary>Windows rules: a drive letter with a separator, or a \\ prefix.</summary>
            public static bool IsPathFullyQualified(string path)
            {
                // A leading pair of separators, as in \\server\share or //x, counts as fully
                // qualified.
                if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])) return true;
                // C:\x and C:/x qualify; C:x is drive-relative and \x is root-relative, so both
                // return false.
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
            }

            public static string TrimEndingDirectorySeparator(string path)
            {
                if (path.Length <= 1 || !IsSeparator(path[path.Length - 1])) return path;
                string trimmed = path.Substring(0, path.Length - 1);
                // A drive root keeps its separator: C:\ stays C:\ while C:\a\ becomes C:\a; empty,
                // one-character and non-separator-ended paths come back as given.
                return trimmed.Length == 2 && trimmed[1] == ':' ? path : trimmed;
            }
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                // An existing destination is deleted before a plain move; with overwrite false, an
                // existing destination makes the move throw as usual.
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }

        private static bool IsSeparator(char c) => c == '\\' || c == '/';
    }
}
