/*
 * Implements IFileProvider from an in-memory map of file names to bytes. GetFileByStream takes the
 * URL's last path segment, looks its bytes up, and returns a stream that starts with the
 * CompressType as one byte, followed by the data in that format. A name not in the map throws
 * KeyNotFoundException, and no authentication is ever required.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Ionic.Zlib;
using RALNONO.Ge.ClickOnce.Interface;
using SharpCompress.Compressors.LZMA;

namespace RALNONO.Tests
{
    /// <summary>
    /// A file provider for the tests: the file named by the URL's last segment, after the compress
    /// type byte, compressed that way. An unknown file throws, as the service does.
    /// </summary>
    internal sealed class TestFileProvider : IFileProvider
    {
        private readonly Dictionary<string, byte[]> files;
        private readonly CompressType type;

        public TestFileProvider(Dictionary<string, byte[]> files, CompressType type)
        {
            this.files = files;
            this.type = type;
        }

        public Stream GetFileByStream(string url)
        {
            var name = new Uri(url).Segments.Last();
            var data = files[name];
            var stream = new MemoryStream();
            stream.WriteByte((byte)type);
            switch (type)
            {
                case CompressType.Zip:
                    // A full zip archive with a single entry named like the file.
                    using (var zip = new ZipFile())
                    using (var archive = new MemoryStream())
                    {
                        zip.AddEntry(name, data);
                        zip.Save(archive);
                        archive.WriteTo(stream);
                    }

                    break;
                case CompressType.Gzip:
                    // leaveOpen is true so the stream stays usable after the GZipStream is
                    // disposed, which writes its final block.
                    using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
                    {
                        gzip.Write(data, 0, data.Length);
                    }

                    break;
                case CompressType.Lzma:
                    var encoder = new LzmaEncoderProperties();
                    using (var compressed = new MemoryStream())
                    {
                        byte[] properties;
                        // The LzmaStream is disposed before ToArray so all compressed output is in
                        // the buffer; the layout after the type byte is the encoder properties,
                        // the length as 8 bytes in the machine's byte order, then the compressed
                        // data.
                        using (var lzma = new LzmaStream(encoder, false, compressed))
                        {
                            lzma.Write(data, 0, data.Length);
                            properties = lzma.Properties;
                        }

                        stream.Write(properties, 0, properties.Length);
                        stream.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
                        var bytes = compressed.ToArray();
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    break;
                default:
                    // Any other type gets the raw bytes after the type byte.
                    stream.Write(data, 0, data.Length);
                    break;
            }

            // Rewound so the caller reads from the type byte.
            stream.Position = 0;
            return stream;
        }

        public bool NeedAuthenticate()
        {
            return false;
        }
    }
}
