/*
 * Pairs a group of files with a check code. FileList starts as an empty list.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CalreZa.Models
{
    public class TempFileInfo
    {
        public List<System.IO.FileInfo> FileList { get; set; } = new List<System.IO.FileInfo>();
        public string FileCheckCode { get; set; } = null!;
    }
}
