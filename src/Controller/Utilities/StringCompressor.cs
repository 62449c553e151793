/*
 * Converts a string to Base64 text holding a 4-byte uncompressed length followed by
 * GZip-compressed UTF-8 bytes, and back again. Decompress relies on that prefix to size its output
 * buffer.
 */
#define CODE_ANALYSIS

using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace talnenia.Controller.Utilities
{
    internal static class StringCompressor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Compress(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            byte[] input = Encoding.UTF8.GetBytes(s);

            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps ms usable after zip is disposed. Disposing writes the final
            // GZip block and footer, so ms is read only after this block ends.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(input, 0, input.Length);
            }

            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            byte[] gzipBuffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, gzipBuffer, 4, compressed.Length);
            // The prefix is the UTF-8 byte count in machine byte order; "abc" gives 3, stored as
            // 03 00 00 00 on little-endian systems.
            Buffer.BlockCopy(BitConverter.GetBytes(input.Length), 0, gzipBuffer, 0, 4);

            return Convert.ToBase64String(gzipBuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static string Decompress(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            byte[] gzipBuffer = Convert.FromBase64String(s);

            using (MemoryStream ms = new MemoryStream())
            {
                // The length comes from the first 4 bytes, and the rest is GZip data.
                int msgLength = BitConverter.ToInt32(gzipBuffer, 0);
                ms.Write(gzipBuffer, 4, gzipBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    // Read may return fewer bytes than asked for, so it loops until the buffer is
                    // full or the stream ends.
                    while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
