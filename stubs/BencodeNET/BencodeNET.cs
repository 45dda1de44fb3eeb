// Stand-in for the BencodeNET package (the package is not available to this build): only the members CalreZa
// calls. It parses real bencoded torrent files and computes the info hash (SHA-1 of the info
// dictionary exactly as it stands in the file, upper-case hex).
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BencodeNET.Torrents;

namespace BencodeNET.Parsing
{
    public class BencodeParser
    {
        public T Parse<T>(Stream stream) where T : Torrent
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            byte[] data = ms.ToArray();
            int pos = 0;
            // Malformed input raises InvalidDataException in this stub, whereas BencodeNET raises
            // its own InvalidBencodeException types.
            if (Read(data, ref pos) is not Dictionary<string, object> root)
                throw new InvalidDataException("Not a bencoded dictionary.");
            return (T)Torrent.From(root, data);
        }

        // Values: byte[] (string), long, List<object>, Dictionary<string, object>; a dictionary
        // also keeps the byte range of each value under "\0start:key" / "\0end:key".
        private static object Read(byte[] d, ref int p)
        {
            if (p >= d.Length) throw new InvalidDataException("Unexpected end of bencode.");
            switch ((char)d[p])
            {
                case 'i':
                    int e = Array.IndexOf(d, (byte)'e', p);
                    if (e < 0) throw new InvalidDataException("Unterminated integer.");
                    long n = long.Parse(Encoding.ASCII.GetString(d, p + 1, e - p - 1));
                    p = e + 1;
                    return n;
                case 'l':
                    p++;
                    var list = new List<object>();
                    while (p < d.Length && d[p] != 'e') list.Add(Read(d, ref p));
                    // When the data ends before a list's closing 'e', this stub returns the list
                    // as read with no error, while BencodeNET rejects it for the missing end
                    // character; dictionaries below are handled the same way.
                    p++;
                    return list;
                case 'd':
                    p++;
                    var dict = new Dictionary<string, object>();
                    while (p < d.Length && d[p] != 'e')
                    {
                        string key = Encoding.UTF8.GetString((byte[])Read(d, ref p));
                        int start = p;
                        dict[key] = Read(d, ref p);
                        dict["\0start:" + key] = (long)start;
                        dict["\0end:" + key] = (long)p;
                    }
                    p++;
                    return dict;
                default:
                    int colon = Array.IndexOf(d, (byte)':', p);
                    if (colon < 0 || !char.IsDigit((char)d[p])) throw new InvalidDataException("Bad bencode string.");
                    int len = int.Parse(Encoding.ASCII.GetString(d, p, colon - p));
                    byte[] s = d.AsSpan(colon + 1, len).ToArray();
                    p = colon + 1 + len;
                    return s;
            }
        }
    }
}

namespace BencodeNET.Torrents
{
    public class Torrent
    {
        public MultiFileInfoList? Files { get; private set; }
        public long TotalSize { get; private set; }
        public string OriginalInfoHash { get; private set; } = string.Empty;

        internal static Torrent From(Dictionary<string, object> root, byte[] data)
        {
            if (root.GetValueOrDefault("info") is not Dictionary<string, object> info)
                throw new InvalidDataException("Torrent has no info dictionary.");
            int start = (int)(long)root["\0start:info"], end = (int)(long)root["\0end:info"];
            var torrent = new Torrent
            {
                OriginalInfoHash = Convert.ToHexString(SHA1.HashData(data.AsSpan(start, end - start))),
            };
            if (info.GetValueOrDefault("files") is List<object> files)
            {
                torrent.Files = new MultiFileInfoList();
                foreach (Dictionary<string, object> f in files.Cast<Dictionary<string, object>>())
                {
                    torrent.Files.Add(new MultiFileInfo
                    {
                        FileSize = (long)f["length"],
                        Path = Strings(f.GetValueOrDefault("path")),
                        PathUtf8 = Strings(f.GetValueOrDefault("path.utf-8")),
                    });
                }
                torrent.TotalSize = torrent.Files.Sum(f => f.FileSize);
            }
            else
            {
                torrent.TotalSize = info.GetValueOrDefault("length") as long? ?? 0;
            }
            return torrent;
        }

        private static IList<string>? Strings(object? value)
            => (value as List<object>)?.Select(b => Encoding.UTF8.GetString((byte[])b)).ToList();
    }

    public class MultiFileInfoList : List<MultiFileInfo>
    {
    }

    public class MultiFileInfo
    {
        public long FileSize { get; set; }
        public IList<string>? Path { get; set; }
        public IList<string>? PathUtf8 { get; set; }
        public string? FileName => Path?.LastOrDefault();
        public string? FullPath => Path == null ? null : string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), Path);
        public string? FullPathUtf8 => PathUtf8 == null ? null : string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), PathUtf8);
    }
}
