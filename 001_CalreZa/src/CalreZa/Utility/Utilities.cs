using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalreZa.Utility
{
    /// <summary>
    /// Folder check, the AES-256 encryption of the settings file, enum display attributes and
    /// size conversions.
    /// </summary>
    public static class Utilities
    {
        public enum KnownFolder
        {
            Downloads
        }

        /// <summary>
        /// True when the folder exists, creating it first when create is true.
        /// </summary>
        public static bool CheckedFolder(string path, bool create)
        {
            if (Directory.Exists(path))
                return true;
            if (!create)
                return false;
            Directory.CreateDirectory(path);
            return true;
        }

        /// <summary>
        /// AES-256 of the UTF-8 text, as Base64. With hashKeys the key is the SHA-256 of key and the
        /// IV the first 16 bytes of the SHA-256 of iv; otherwise their UTF-8 bytes are used as given.
        /// </summary>
        public static string EncryptAES256(string text, string key, string iv, bool hashKeys, CipherMode mode)
        {
            using Aes aes = CreateAes(key, iv, hashKeys, mode);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        public static string DecryptAES256(string base64, string key, string iv, bool hashKeys, CipherMode mode)
        {
            using Aes aes = CreateAes(key, iv, hashKeys, mode);
            byte[] cipher = Convert.FromBase64String(base64.Trim());
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
        }

        private static Aes CreateAes(string key, string iv, bool hashKeys, CipherMode mode)
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = mode;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = hashKeys ? SHA256.HashData(Encoding.UTF8.GetBytes(key)) : Encoding.UTF8.GetBytes(key);
            aes.IV = hashKeys ? SHA256.HashData(Encoding.UTF8.GetBytes(iv))[..16] : Encoding.UTF8.GetBytes(iv);
            return aes;
        }

        public static DisplayAttribute GetEnumDisplayAttribute(System.Enum value)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>()
                ?? new DisplayAttribute { Name = value.ToString(), Description = value.ToString() };
        }

        public static double ConvertToGB(long bytes)
        {
            return bytes / 1024d / 1024d / 1024d;
        }

        public static float ConvertToMB(double bytes)
        {
            return (float)(bytes / 1024d / 1024d);
        }
    }

    /// <summary>
    /// Paths of the shell's known folders.
    /// </summary>
    public static class KnownFolders
    {
        private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out string path);

        public static string GetPath(Utilities.KnownFolder folder)
        {
            Guid id = DownloadsId;
            try
            {
                if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out string path) == 0)
                    return path;
            }
            catch (Exception)
            {
            }

            // Off Windows, or when the shell cannot answer: the Downloads folder of the profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
