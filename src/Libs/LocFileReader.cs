/*
 * Decompresses a localization file and scans its records for the strings of one type and string
 * number, returning them keyed by ID. The four public loaders differ only in the type (0 or 6) and
 * string number (0 or 1) they pass to LoadStrings. LoadStrings reads the buffer that
 * DecompressLocCached shares; that buffer is held only weakly, so repeated loads of the same file
 * reuse it until it is collected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Quavilia.Libs
{
    internal static class LocFileReader
    {
        public static Dictionary<int, string> LoadItemNames(string locPath)
            => LoadStrings(locPath, 0u, 0);

        public static Dictionary<int, string> LoadItemDescriptions(string locPath)
            => LoadStrings(locPath, 0u, 1);

        public static Dictionary<int, string> LoadCharacterNames(string locPath)
            => LoadStrings(locPath, 6u, 0);

        public static Dictionary<int, string> LoadCharacterTitles(string locPath)
            => LoadStrings(locPath, 6u, 1);

        private static Dictionary<int, string> LoadStrings(string locPath, uint wantedStrType, byte wantedStringNo)
        {
            var result = new Dictionary<int, string>(60000);
            byte[] data = DecompressLocCached(locPath);
            int pos = 0;
            // Each record has a 16-byte header (length, type, key, subcategory, group, string
            // number), then nameLen UTF-16 characters, then 4 more bytes; nameLen 5 gives a
            // 30-byte record.
            while (pos + 20 <= data.Length)
            {
                uint nameLen = BitConverter.ToUInt32(data, pos);
                int entrySize = 20 + (int)nameLen * 2;
                // A size below 20 (which a huge nameLen can produce through int overflow) or one
                // running past the buffer ends the scan and keeps what was read so far.
                if (entrySize < 20 || pos + entrySize > data.Length) break;
                uint strType = BitConverter.ToUInt32(data, pos + 4);
                int key = BitConverter.ToInt32(data, pos + 8);
                short subcat = BitConverter.ToInt16(data, pos + 12);
                sbyte group = (sbyte)data[pos + 14];
                byte which = data[pos + 15];
                // Only records with subcategory and group zero are taken; a later record with the
                // same key overwrites an earlier one.
                if (strType == wantedStrType
                    && subcat == 0 && group == 0 && which == wantedStringNo && nameLen > 0)
                {
                    string raw = Encoding.Unicode.GetString(data, pos + 16, (int)nameLen * 2);
                    int len = raw.Length;
                    while (len > 0 && raw[len - 1] == '\0') len--;
                    if (len > 0)
                    {
                        string value = (len == raw.Length) ? raw : raw.Substring(0, len);
                        result[key] = value;
                    }
                }
                pos += entrySize;
            }
            return result;
        }

        private static readonly object _bufGate = new object();
        private static string _bufPath;
        private static System.WeakReference<byte[]> _bufRef;

        private static byte[] DecompressLocCached(string path)
        {
            // The lock serializes the cached-path check and the decompression; the path comparison
            // ignores case. Callers share the returned array, so they must only read it.
            lock (_bufGate)
            {
                if (string.Equals(_bufPath, path, StringComparison.OrdinalIgnoreCase)
                    && _bufRef != null
                    && _bufRef.TryGetTarget(out var cached))
                    return cached;

                var fresh = DecompressLoc(path);
                _bufPath = path;
                _bufRef  = new System.WeakReference<byte[]>(fresh);
                return fresh;
            }
        }

        private static byte[] DecompressLoc(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var br = new BinaryReader(fs))
            {
                uint rawSize = br.ReadUInt32();
                long payloadLen = fs.Length - 4;
                // The file needs a 4-byte size header plus at least 6 payload bytes. The 2 leading
                // and 4 trailing payload bytes are stripped below because DeflateStream reads only
                // raw deflate data; for a 1000-byte file, 990 bytes are inflated.
                if (payloadLen < 6) throw new InvalidDataException("loc file too short.");
                byte[] payload = br.ReadBytes((int)payloadLen);
                int deflateOffset = 2;
                int deflateLength = payload.Length - 2 - 4;
                if (deflateLength <= 0) throw new InvalidDataException("loc payload missing.");
                using (var zipStream = new MemoryStream(payload, deflateOffset, deflateLength, writable: false))
                using (var deflate = new DeflateStream(zipStream, CompressionMode.Decompress))
                using (var output = new MemoryStream((int)rawSize))
                {
                    deflate.CopyTo(output);
                    // The inflated length must equal the header size exactly, or the file is
                    // rejected.
                    if (output.Length != rawSize)
                        throw new InvalidDataException(string.Format(
                            "loc decompressed to {0} bytes, header said {1}.", output.Length, rawSize));
                    return output.ToArray();
                }
            }
        }
    }
}
