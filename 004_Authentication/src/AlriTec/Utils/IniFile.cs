/*
 * Wraps one INI file path and reads and writes its entries through the Win32 profile-string
 * functions in kernel32. Deleting goes through Write with null arguments, which the Win32 call
 * treats as removing a key or a whole section.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace AlriTec.Utils
{
    public sealed class IniFile
    {
        public IniFile(string filePath)
        {
            _filePath = filePath;
        }

        public void Write(string section, string key, string val, string encodingName = "utf-32")
        {
            IniFile.WritePrivateProfileString(section, key, val, _filePath);
        }

        public string Read(string section, string key, string encodingName = "utf-32", int size = 1024)
        {
            // GetPrivateProfileString fills this builder with at most 255 characters, the same
            // count passed as its size; if the key or section is absent it copies in the default
            // string from the table.
            StringBuilder stringBuilder = new StringBuilder(255);
            IniFile.GetPrivateProfileString(section, key, Localization.StringTable.B(), stringBuilder, 255, _filePath);
            return stringBuilder.ToString();
        }

        public void DeleteKey(string section, string key)
        {
            // A null value makes WritePrivateProfileString remove the key from the section.
            Write(section, key, null, "Utf-8");
        }

        public void DeleteSection(string section)
        {
            // A null key removes the whole section with all its keys.
            Write(section, null, null, "Utf-8");
        }

        /// <summary>
        /// CharSet.None marshals strings as ANSI, so the call binds to the ANSI export of the
        /// function.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.None, ExactSpelling = false)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.None, ExactSpelling = false)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private string _filePath;
    }
}
