// Stand-in for SevenZip.LzmaAlone from the 7-Zip LZMA SDK, which no package serves: it decodes the
// .lzma ("LzmaAlone") format, 5 property bytes, the 8-byte little-endian uncompressed size (all
// ones when unknown) and the compressed data, handing the decoding on to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public static class LzmaAlone
    {
        public static void Decode(Stream inStream, Stream outStream)
        {
            var properties = new byte[5];
            var size = new byte[8];
            if (inStream.Read(properties, 0, 5) != 5 || inStream.Read(size, 0, 8) != 8)
            {
                throw new InvalidDataException("The LZMA header is too short.");
            }

            var outSize = BitConverter.ToInt64(size, 0);
            using (var decoder = new LzmaStream(properties, inStream, -1, outSize))
            {
                decoder.CopyTo(outStream);
            }
        }
    }
}
