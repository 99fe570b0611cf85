/*
 * Gzip-compresses a stream into a byte array, and decompresses a gzip stream into a memory stream
 * rewound to its start.
 */
namespace VALRITO.Libraries.Common.Generic
{
    using System.IO;
    using System.IO.Compression;

    public static class Streams
    {
        public static byte[] Compress(Stream stream)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    stream.CopyTo(gzip);
                }

                // The gzip stream is already closed here, so its final block and footer are in the
                // output.
                return output.ToArray();
            }
        }

        public static Stream Decompress(Stream stream)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            {
                gzip.CopyTo(output);
            }

            output.Position = 0;
            return output;
        }
    }
}
