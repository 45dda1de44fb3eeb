/*
 * Tells whether the OS is Windows 11 or later, which still reports major version 10 and is told
 * apart by build 22000 or higher. RtlGetVersion is tried first, because it is not subject to the
 * compatibility shims that can make Environment.OSVersion report a lower version.
 * Environment.OSVersion is the fallback, and false is returned if that also throws.
 */
using System;
using System.Runtime.InteropServices;

namespace App
{
    internal static class WindowsVersion
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            public uint Size;
            public uint MajorVersion;
            public uint MinorVersion;
            public uint BuildNumber;
            public uint PlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfo versionInfo);

        public static bool IsWindows11OrNewer()
        {
            if (TryGetVersion(out uint build, out uint major))
            {
                return major > 10 || (major == 10 && build >= 22000);
            }

            try
            {
                Version version = Environment.OSVersion.Version;
                return version.Major > 10 || (version.Major == 10 && version.Build >= 22000);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetVersion(out uint build, out uint major)
        {
            build = (major = 0);
            try
            {
                OsVersionInfo info = new OsVersionInfo
                {
                    Size = (uint)Marshal.SizeOf<OsVersionInfo>()
                };
                // Any nonzero NTSTATUS counts as failure and sends the caller to the fallback.
                if (RtlGetVersion(ref info) != 0)
                {
                    return false;
                }

                major = info.MajorVersion;
                build = info.BuildNumber;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
