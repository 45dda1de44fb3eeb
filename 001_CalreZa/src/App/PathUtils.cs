using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CalreZa.Utility;
using Microsoft.Win32.SafeHandles;

namespace App;

/// <summary>
/// Drive and folder facts for verification and the settings page report: whether a path lies on
/// a solid-state drive, how many files to hash at once there, and short descriptions.
/// </summary>
internal static class PathUtils
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const int PropertyStandardQuery = 0;
    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public int Version;
        public int Size;
        [MarshalAs(UnmanagedType.U1)]
        public bool IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input, int inputSize,
        out DeviceSeekPenaltyDescriptor output, int outputSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// A local drive whose device reports no seek penalty. Anything that cannot be asked (no
    /// drive letter, not Windows, access refused) counts as not solid-state.
    /// </summary>
    internal static bool IsSolidStateDrive(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (!OperatingSystem.IsWindows() || root == null || root.Length < 2 || root[1] != ':')
                return false;

            using SafeFileHandle volume = CreateFile(@"\\.\" + root.Substring(0, 2), 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (volume.IsInvalid)
                return false;

            var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
            return DeviceIoControl(volume, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                       out DeviceSeekPenaltyDescriptor result, Marshal.SizeOf<DeviceSeekPenaltyDescriptor>(), out _, IntPtr.Zero)
                   && !result.IncursSeekPenalty;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Files hashed at once: one per core up to eight on a solid-state drive, one otherwise.</summary>
    internal static int GetMaxDegreeOfParallelism(string path)
    {
        return IsSolidStateDrive(path) ? Math.Clamp(Environment.ProcessorCount, 1, 8) : 1;
    }

    /// <summary>For example "C:\ Fixed NTFS SSD"; the root alone when the drive cannot be read.</summary>
    internal static string GetDriveDescription(string path)
    {
        string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
        string kind = IsSolidStateDrive(path) ? "SSD" : "HDD";
        try
        {
            var drive = new DriveInfo(root);
            return drive.IsReady ? $"{drive.Name} {drive.DriveType} {drive.DriveFormat} {kind}" : $"{drive.Name} {drive.DriveType}";
        }
        catch
        {
            return root;
        }
    }

    /// <summary>The drive description with its free and total space in GB.</summary>
    internal static string DescribeRoot(string path)
    {
        string description = GetDriveDescription(path);
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? path);
            if (drive.IsReady)
                return $"{description} {Utilities.ConvertToGB(drive.AvailableFreeSpace):F2}/{Utilities.ConvertToGB(drive.TotalSize):F2} GB";
        }
        catch
        {
        }

        return description;
    }

    /// <summary>
    /// One line per top-level entry of the folder: a sub-folder with the number of entries directly
    /// in it, a file with its size. Nothing is walked deeper, as this runs on the UI thread.
    /// </summary>
    internal static string DescribeContents(string path)
    {
        var builder = new StringBuilder();
        var folder = new DirectoryInfo(path);
        foreach (DirectoryInfo directory in folder.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            int count = 0;
            try
            {
                count = directory.EnumerateFileSystemInfos().Count();
            }
            catch
            {
            }

            builder.AppendLine($"{directory.Name}{Path.DirectorySeparatorChar} {count}");
        }

        foreach (FileInfo file in folder.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            builder.AppendLine($"{file.Name} {Utilities.ConvertToGB(file.Length):F2} GB");
        }

        return builder.ToString().TrimEnd();
    }
}
