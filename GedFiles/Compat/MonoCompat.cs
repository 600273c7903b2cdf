// Polyfills for the .NET 5–8 APIs that the code uses and that Mono 6.8 lacks (net48 build only).
// Internal to GedFiles, visible to MesMissions and Tests (InternalsVisibleTo).
// C# 14 extension members (LangVersion latest, SDK 10): static members can be added to BCL types, so the
// calling code stays unchanged.
#if NETFRAMEWORK
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace System;

internal static class MonoCompat
{
    extension(Convert)
    {
        /// <summary>.NET 5 <c>Convert.ToHexString</c>: upper-case hex.</summary>
        public static string ToHexString(byte[] octets)
        {
            var sb = new StringBuilder(octets.Length * 2);
            foreach (var b in octets) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    extension(IO.File)
    {
        /// <summary>.NET Core 3 <c>File.Move(source, dest, overwrite)</c>.</summary>
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && IO.File.Exists(destination))
            {
                // same-volume replace, as atomic as Mono allows
                IO.File.Copy(source, destination, true);
                IO.File.Delete(source);
                return;
            }
            IO.File.Move(source, destination);
        }
    }

    extension(char)
    {
        public static bool IsAscii(char c) => c <= '\u007f';
        public static bool IsAsciiLetterOrDigit(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var octets = new byte[count];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(octets);
            return octets;
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }
    }

    extension(long)
    {
        /// <summary>.NET 7 <c>long.TryParse(string, IFormatProvider, out long)</c>.</summary>
        public static bool TryParse(string? s, IFormatProvider? provider, out long result) =>
            long.TryParse(s, NumberStyles.Integer, provider, out result);
    }
}
#endif
