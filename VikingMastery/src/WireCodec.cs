/*
 * Turns objects into compact transport text and back, and saves them to disk. Encode writes JSON,
 * gzips it and returns base64; Decode reverses these steps. Size limits are checked before base64
 * decoding and again while the data inflates. Atomic writes plain JSON through a temporary file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using VikingMastery.Core;
namespace VikingMastery
{
    internal static class WireCodec
    {
        /// <summary>
        /// Shared by all three methods. TypeNameHandling.None keeps the JSON from choosing which
        /// .NET type to build, and MaxDepth caps nesting at 32.
        /// </summary>
        internal static readonly JsonSerializerSettings Json = new() { TypeNameHandling = TypeNameHandling.None, MaxDepth = 32 };
        internal static string Encode(object value)
        {
            byte[] raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Json));
            // The check is on uncompressed bytes, the same measure Decode's inflation check uses.
            if (raw.Length > WireLimits.MaxInflated) throw new InvalidDataException("Progress record exceeds transport limit.");
            using var memory = new MemoryStream();
            // leaveOpen is true and the inner block ends first, so gzip flushes its last block
            // before ToArray reads memory.
            using (var gzip = new GZipStream(memory, CompressionMode.Compress, true)) gzip.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(memory.ToArray());
        }
        internal static T Decode<T>(string encoded)
        {
            if (encoded == null || encoded.Length > WireLimits.MaxEncoded) throw new InvalidDataException("Oversized message.");
            using var input = new MemoryStream(Convert.FromBase64String(encoded));
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream(); var buffer = new byte[8192]; int count;
            // The running total is checked before each 8192-byte chunk is written, so output stops
            // short of MaxInflated however well the input compresses.
            while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > WireLimits.MaxInflated) throw new InvalidDataException("Inflated message exceeds limit."); output.Write(buffer, 0, count); }
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(output.ToArray()), Json);
        }
        internal static void Atomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)); var temporary = path + ".tmp"; File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Json), Encoding.UTF8);
            // File.Replace keeps the previous file as path.bak; the first save has no target, so
            // the file is moved instead.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
        }
    }
}
