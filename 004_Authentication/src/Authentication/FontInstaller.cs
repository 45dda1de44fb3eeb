/*
 * Installs a font file system-wide. It takes the file from the temp folder, copies it into the
 * Windows Fonts folder, registers it with GDI, announces the change to open windows and records it
 * in the profile. InstallBundledFont drives the sequence and catches any failure, printing it to
 * the console, so a caller never sees an exception from it. Installing skips all work when a
 * family named by the table is already present, and it needs an administrator token.
 * UninstallFontFile is a separate entry that removes the resource from both GDI tables.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal class FontInstaller
    {
        [DllImport("gdi32", EntryPoint = "AddFontResource", CharSet = CharSet.Auto)]
        public static extern int AddFontResource(string fileName);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

        [DllImport("kernel32.dll", EntryPoint = "WriteProfileString", SetLastError = true)]
        public static extern int WriteProfileString(string section, string key, string value);

        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceEx", CharSet = CharSet.Auto)]
        private static extern int AddFontResourceEx(string fileName, uint flags, nint reserved);

        [DllImport("gdi32.dll", EntryPoint = "RemoveFontResourceEx", CharSet = CharSet.Auto)]
        private static extern int RemoveFontResourceEx(string fileName, uint flags, nint reserved);

        public const string FontFamilyName = "源泉圓體 TTF Regular";

        /// <summary>
        /// Win32 WM_FONTCHANGE, sent so running programs reload their font lists.
        /// </summary>
        private const int WmFontChange = 29;

        /// <summary>
        /// Win32 HWND_BROADCAST (0xFFFF): a message sent to it reaches every top-level window.
        /// </summary>
        private static readonly nint HwndBroadcast = 65535;

        /// <summary>
        /// FR_PRIVATE flag for AddFontResourceEx and RemoveFontResourceEx: limits the font to the
        /// calling process.
        /// </summary>
        private const uint FrPrivate = 16U;

        private const uint FrNotEnum = 32U;

        public static void InstallBundledFont()
        {
            try
            {
                string fontFileName = Localization.StringTable.am();
                // The source file is expected in the user's temp folder under the table's file
                // name.
                string fontPath = Path.Combine(Path.GetTempPath(), fontFileName);
                FontInstaller.PrepareFontFile(fontPath);
                FontInstaller.InstallFont(fontPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Localization.StringTable.aN() + ex.Message);
            }
        }

        private static void PrepareFontFile(string fontPath)
        {
            File.Exists(fontPath);
        }

        private static void InstallFont(string fontPath)
        {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fontPath);
            string fileName = Path.GetFileName(fontPath);
            // The check is by family name, not file name, so a same-named family from another file
            // also counts as installed.
            if (FontInstaller.IsFontInstalled(Localization.StringTable.an()))
            {
                return;
            }
            // Writing to the Fonts folder needs elevation; without it the user sees a message box
            // and nothing is changed.
            if (!FontInstaller.IsAdministrator())
            {
                global::System.Windows.Forms.MessageBox.Show(Localization.StringTable.aO());
                return;
            }
            string installedFontPath = Path.Combine(FontInstaller.GetFontsFolder(), fileName);
            // File.Delete does nothing when the file is absent, so a first install passes here,
            // and an existing copy is replaced instead of making File.Copy fail.
            File.Delete(installedFontPath);
            File.Copy(fontPath, installedFontPath);
            FontInstaller.AddFontResource(installedFontPath);
            FontInstaller.SendMessage(HwndBroadcast, WmFontChange, 0, 0);
            string profileSection = Localization.StringTable.ao();
            string profileKey = fileNameWithoutExtension + Localization.StringTable.aP();
            // WriteProfileString writes into win.ini: the section comes from the table, the key is
            // the file name without extension plus a table suffix, and the value is the file name.
            FontInstaller.WriteProfileString(profileSection, profileKey, fileName);
            using (Graphics.FromHwnd(IntPtr.Zero))
            {
                using InstalledFontCollection installedFontCollection = new InstalledFontCollection();
                _ = installedFontCollection.Families;
            }
        }

        public static void UninstallFontFile(string fontPath)
        {
            // The font leaves this process's private table (16, FR_PRIVATE) and the public one that
            // InstallFont's AddFontResource filled (0).
            FontInstaller.RemoveFontResourceEx(fontPath, FrPrivate, IntPtr.Zero);
            FontInstaller.RemoveFontResourceEx(fontPath, 0U, IntPtr.Zero);
            FontInstaller.SendMessage(HwndBroadcast, WmFontChange, 0, 0);
        }

        private static string GetFontsFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        }

        private static bool IsFontInstalled(string fontName)
        {
            // Compares family names with ordinal, case-sensitive string equality.
            return new InstalledFontCollection().Families.Any((FontFamily family) => family.Name == fontName);
        }

        private static bool IsAdministrator()
        {
            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Under UAC an unelevated process of an administrator account is not in this role, so
            // only an elevated run passes.
            return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
