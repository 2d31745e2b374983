using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace _dormeNo
{
    /// <summary>
    /// SHA-256 helpers. Every hash is given as 64 lower-case hex digits.
    /// </summary>
    internal static class Hashing
    {
        public static string Sha256String(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        /// <summary>
        /// progress, when given, receives the bytes read so far after each 1 MiB block.
        /// </summary>
        public static string Sha256File(string path, Action<long> progress)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1048576))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[1048576];
                long total = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    total += read;
                    if (progress != null) progress(total);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Sha256Stream(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(stream));
        }

        public static string RandomHex(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Hex(bytes);
        }

        public static bool LooksLikeHash(string text)
        {
            if (text == null || text.Length != 64) return false;
            for (int i = 0; i < text.Length; i++)
            {
                if (Uri.IsHexDigit(text[i])) continue;
                return false;
            }
            return true;
        }

        internal static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
