using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlriTec.Utils
{
    public class Utils
    {
        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OsVersionInfo versionInfo);

        public static Version GetWindowsVersion()
        {
            // RtlGetVersion reads InfoSize to decide which structure layout it was given. The
            // field must therefore hold the full marshalled size, including the 128 wide
            // characters of the CsdVersion buffer.
            OsVersionInfo osVersionInfo = new()
            {
                // Set the size property of the structure.
                InfoSize = Marshal.SizeOf(typeof(OsVersionInfo))
            };

            // RtlGetVersion reports the real OS version whether or not the application has a
            // compatibility manifest. Its status return is ignored, so if the call fails, the
            // fields keep their zero values.
            RtlGetVersion(ref osVersionInfo);

            return new Version(osVersionInfo.MajorVersion, osVersionInfo.MinorVersion, osVersionInfo.BuildNumber);
        }

        public static bool IsOlderThanWindows10()
        {
            return GetWindowsVersion().Major < 10;
        }

        public static bool IsWindows7OrOlder()
        {
            var version = GetWindowsVersion();
            // Treats 6.1 and every lower version as Windows 7 or older. For example, 6.1 returns
            // true and 6.2 returns false.
            return version.Major < 6 || (version.Major == 6 && version.Minor <= 1);
        }

        /// <summary>
        /// Turns the Windows version into a display name. Versions that are not listed fall back to
        /// a text that includes the full version number.
        /// </summary>
        public static string GetVersionDescription()
        {
            Version version = GetWindowsVersion();
            string versionDescription;

            switch (version.Major)
            {
                case 10:
                    // Windows 11 still reports major version 10, so build 22000 and later is the
                    // only thing that tells it apart here.
                    if (version.Build >= 22000)
                        versionDescription = "Windows 11";
                    else
                        versionDescription = "Windows 10";
                    break;
                case 6:
                    switch (version.Minor)
                    {
                        case 3:
                            versionDescription = "Windows 8.1";
                            break;
                        case 2:
                            versionDescription = "Windows 8";
                            break;
                        case 1:
                            versionDescription = "Windows 7";
                            break;
                        case 0:
                            versionDescription = "Windows Vista";
                            break;
                        default:
                            versionDescription = $"非常舊版的 Windows 系統；版本：{version}";
                            break;
                    }
                    break;
                case 5:
                    switch (version.Minor)
                    {
                        case 1:
                            versionDescription = "Windows XP";
                            break;
                        default:
                            versionDescription = $"非常舊版的 Windows 系統；版本：{version}";
                            break;
                    }
                    break;
                default:
                    versionDescription = $"非常舊版的 Windows 系統；版本：{version}";
                    break;
            }

            return versionDescription;
        }

        /// <summary>
        /// 十六进制字符串转换为byte[]
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            // Reads the text two characters at a time, so "0AFF" becomes { 0x0A, 0xFF }. An odd
            // length makes the last Substring call throw, because it asks for two characters where
            // only one is left. A non-hex pair makes Convert.ToByte throw.
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        ///  仿c#sprintf函数方法
        /// </summary>
        public static string sprintf(string input, params object[] inpVars)
        {
            int j = 0;
            // Each printf-style token that ends in r, d, f or s becomes the next numbered
            // placeholder, so "%d of %5.2f" becomes "{0} of {1}". Everything between the % and the
            // letter is dropped, so width and precision are lost. Literal braces already in the
            // input still reach string.Format and are parsed there as placeholders.
            input = Regex.Replace(input, "%[^%rdfs ]*?[rdfs]", m => "{" + j++ + "}");
            return string.Format(input, inpVars);
        }

        /// <summary>
        /// 包含作業系統資訊。 RtlGetVersion 函式會使用這個結構。
        /// 呼叫端可以選擇性地將此結構強制轉型為 OSVERSIONINFOEX 或 OSVERSIONINFO 結構。 若要這樣做，呼叫端必須透過 dwOSVersionInfoSize 中的資訊，參考成員來辨別包含的結構版本
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            /// <summary>
            /// 結構的大小 (以位元組為單位)，由呼叫端初始化
            /// </summary>
            public int InfoSize;

            /// <summary>
            /// 主要版本號碼
            /// </summary>
            public int MajorVersion;

            /// <summary>
            /// 次要 (下) 版本號碼
            /// </summary>
            public int MinorVersion;

            /// <summary>
            /// 屬於此次要 (下) 版本的作業系統修訂次數號碼
            /// </summary>
            public int BuildNumber;

            /// <summary>
            /// 作業系統平台識別碼
            /// </summary>
            public int PlatformId;

            /// <summary>
            /// 套用至作業系統的修補程式說明
            /// 此字串會包含目前已安裝的最新 Service Pack。
            /// 字串中的最後兩個字元有 NULL 終止字元； (Windows 2000 之前的版本是 NULL 終止字元)。 
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;

            /// <summary>
            /// Service Pack 主要版本編號；如果未安裝 Service Pack，則為 0
            /// </summary>
            public ushort ServicePackMajor;

            /// <summary>
            /// Service Pack 次要版本編號
            /// </summary>
            public ushort ServicePackMinor;

            /// <summary>
            /// 用來描述作業系統可用性的所有位元；
            /// 如果系統包含多個處理器群組，則為 0x0400，否則為 0。
            /// 如果系統不包含多個處理器群組，或系統已重新啟動至單一處理器群組模式，此值會是 0。
            /// </summary>
            public ushort SuiteMask;

            /// <summary>
            /// 產品類型；如果是工作站、0x00000001、VER_NT_DOMAIN_CONTROLLER、0x00000002，則為 VER_NT_WORKSTATION 上的網域控制器，或 VER_NT_SERVER、0x00000003，
            /// 而所有其他系統類型都會指出系統的確切版本
            /// </summary>
            public byte ProductType;

            /// <summary>
            /// 保留供將來使用的位元
            /// </summary>
            public byte Reserved;
        }
    }
}
