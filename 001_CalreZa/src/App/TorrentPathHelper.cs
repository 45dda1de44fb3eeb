/*
 * Turns a torrent file entry into a path, preferring the UTF-8 full path, then the plain full
 * path, then the bare file name, then fixed fallback text. It then builds a URL from that path
 * with each segment escaped separately.
 */
using System;
using System.Linq;
using BencodeNET.Torrents;
using Localization;

namespace App
{
    internal static class TorrentPathHelper
    {
        public static string GetFullPath(MultiFileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                return StringTable.LocalizedText18();
            }

            string fullPath = fileInfo.FullPathUtf8 ?? fileInfo.FullPath;
            if (string.IsNullOrEmpty(fullPath))
            {
                return fileInfo.FileName ?? StringTable.LocalizedText18();
            }

            return fullPath;
        }

        public static string BuildUrlPath(string baseUrl, MultiFileInfo fileInfo)
        {
            string relativePath = GetFullPath(fileInfo).Replace('\\', '/').TrimStart('/');
            if (string.IsNullOrEmpty(relativePath))
            {
                return baseUrl.TrimEnd('/');
            }

            // Example: "dir\a b.bin" becomes the segments dir and a b.bin, which are escaped to
            // dir and a%20b.bin. Empty segments from doubled slashes are dropped.
            string escapedPath = string.Join(StringTable.LocalizedText54(), relativePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
            return baseUrl.TrimEnd('/') + StringTable.LocalizedText54() + escapedPath;
        }
    }
}
