/*
 * Turns a string into Base64 text of its GZip-compressed UTF-8 bytes, with the uncompressed byte
 * count in front, and turns that text back into the string. Decompress relies on the four-byte
 * length header that Compress writes, so it only reads text made by Compress. An empty or null
 * input gives an empty string in both directions.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;


namespace talnenia.Controller
{
    internal static class StringCompressor
    {
        public static string Compress(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "";
            }

            byte[] buffer = Encoding.UTF8.GetBytes(text);

            var stream = new MemoryStream();
            // leaveOpen is true so that disposing the GZip stream flushes its final block while
            // the MemoryStream below stays open to be read back.
            using (var gstream = new GZipStream(stream, CompressionMode.Compress, true))
            {
                gstream.Write(buffer, 0, buffer.Length);
            }

            stream.Position = 0;
            byte[] compressedData = new byte[stream.Length];
            stream.Read(compressedData, 0, compressedData.Length);

            var gzipBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, gzipBuffer, 4, compressedData.Length);
            // The first four bytes hold the UTF-8 byte length in the machine's byte order; for
            // "abc" that is 3, written as 03 00 00 00 on a little-endian machine.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzipBuffer, 0, 4);
            return Convert.ToBase64String(gzipBuffer);
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static string Decompress(string compressedText)
        {
            if (String.IsNullOrEmpty(compressedText))
            {
                return "";
            }
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    // Read may return fewer bytes than requested, so this loops until msgLength
                    // bytes are filled or the stream ends.
                    while (offset < buffer.Length && (read = gzip.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
