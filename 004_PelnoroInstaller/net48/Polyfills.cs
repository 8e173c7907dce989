// Compiled only for net48: the .NET (Core) APIs the installer calls that .NET Framework 4.8 lacks,
// written over what 4.8 has. Language features (records, init, ranges) come from PolySharp.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Pelnoro.Installer
{
    /// <summary>What the Windows Forms generator writes on .NET: the same calls on 4.8.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Polyfills
    {
        /// <summary>
        /// Each extension block adds static members to the named type, so shared code can call
        /// Enum.IsDefined(value), Environment.ProcessPath and the others just as it does on .NET.
        /// </summary>
        extension(Enum)
        {
            // The value is boxed and matched against the enum's declared members, so a combination
            // of flag values that no member declares returns false.
            public static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum =>
                Enum.IsDefined(typeof(TEnum), value);
        }

        /// <summary>
        /// Location is the file path of the managed entry assembly; when there is no such assembly
        /// the property is null.
        /// </summary>
        extension(Environment)
        {
            /// <summary>On .NET Framework the entry assembly is the setup executable.</summary>
            public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }

        extension(OperatingSystem)
        {
            // Only Windows NT platforms pass. Missing parts count as zero, so on OS version
            // 10.0.19045.0 a call with (10, 0, 17763) compares against 10.0.17763.0 and returns
            // true.
            public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
                Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Environment.OSVersion.Version >= new Version(major, minor, build, revision);
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using SHA256 sha = SHA256.Create();
                return sha.ComputeHash(source);
            }

            public static byte[] HashData(Stream source)
            {
                using SHA256 sha = SHA256.Create();
                // The hash runs from the stream's current position to its end, which is why a
                // caller that hashes and then restores the same stream sets Position back to 0.
                return sha.ComputeHash(source);
            }
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                // A count of zero returns an empty array, and a negative count fails when the
                // array is allocated.
                byte[] data = new byte[count];
                using RandomNumberGenerator random = RandomNumberGenerator.Create();
                random.GetBytes(data);
                return data;
            }
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes)
            {
                StringBuilder hex = new(bytes.Length * 2);
                foreach (byte value in bytes)
                {
                    // "X2" writes two uppercase digits per byte, so 0x0A becomes "0A", the same
                    // format .NET's ToHexString produces.
                    hex.Append(value.ToString("X2"));
                }

                return hex.ToString();
            }
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                // File.Replace moves the source into the existing destination's place, and the
                // null argument means no backup copy is kept. Otherwise a plain Move runs, and it
                // throws if the destination exists.
                if (overwrite && File.Exists(destFileName))
                {
                    File.Replace(sourceFileName, destFileName, null);
                    return;
                }

                File.Move(sourceFileName, destFileName);
            }
        }

        extension(Path)
        {
            public static string GetRelativePath(string relativeTo, string path)
            {
                // The trailing separator makes Uri treat the base as a folder. For example, C:\App
                // becomes C:\App\, so C:\App\bin\x.dll yields "bin/x.dll" instead of a path that
                // starts from the parent folder.
                string from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                string to = Path.GetFullPath(path);
                Uri relative = new Uri(from).MakeRelativeUri(new Uri(to));
                // Uri escapes characters such as spaces as %20, so the result is unescaped and its
                // slashes turned into backslashes.
                string result = Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
                // When both paths are the same folder, the relative URI is empty, and ".", the
                // .NET result, is returned instead.
                return result.Length == 0 ? "." : result;
            }

            // && binds tighter than ||, so each line is one alternative. "C:\x" and "\\server"
            // pass, while drive-relative "C:x" and rooted "\x" do not.
            public static bool IsPathFullyQualified(string path) =>
                path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' &&
                    (path[2] == '\\' || path[2] == '/')
                || path.StartsWith(@"\\", StringComparison.Ordinal)
                || path.StartsWith("//", StringComparison.Ordinal)
                || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// The search resumes after each match, so inserted text is never searched again. With
        /// OrdinalIgnoreCase, replacing "a" with "b" in "aAa" gives "bbb", and a null newValue
        /// removes every match.
        /// </summary>
        public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
        {
            StringBuilder result = new();
            int start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }

            // This appends the text after the last match; with no match the whole string is
            // copied.
            return result.Append(value, start, value.Length - start).ToString();
        }

        public static bool Contains(this string value, string other, StringComparison comparisonType) =>
            value.IndexOf(other, comparisonType) >= 0;

        public static bool StartsWith(this string value, char character) =>
            value.Length > 0 && value[0] == character;

        /// <summary>
        /// The last part keeps the rest of the string, separators included, so "a=b=c" split on '='
        /// with count 2 gives "a" and "b=c".
        /// </summary>
        public static string[] Split(this string value, char separator, int count) =>
            value.Split(new[] { separator }, count);
    }
}

namespace System.Security.Cryptography
{
    internal static class CryptographicOperations
    {
        /// <summary>
        /// Without inlining and optimisation, the clear cannot be dropped as a dead store when the
        /// buffer is not read afterwards. Byte arrays convert implicitly to Span, so callers pass
        /// them directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void ZeroMemory(Span<byte> buffer) => buffer.Clear();
    }
}
