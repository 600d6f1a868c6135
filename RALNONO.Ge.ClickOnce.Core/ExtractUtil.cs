/*
 * Turns a possibly compressed stream into plain bytes written to an output stream. ExtractFile
 * picks a decoder by compression type, and each decoder reads from the input and writes to the
 * output. Transfer is the raw byte copy used for uncompressed data and inside the Gzip path.
 */
namespace RALNONO.Ge.ClickOnce.Core
{
    using System.IO;
    using System.Text;
    using Ionic.Zip;
    using Ionic.Zlib;
    using SevenZip;

    using RALNONO.Ge.ClickOnce.Interface;

    /// <summary>
    /// <para>
    /// ファイル展開ユーティリティクラス
    /// </para>
    /// </summary>
    public static class ExtractUtil
    {
        /// <summary>
        /// <para>
        /// ファイルを展開します
        /// </para>
        /// </summary>
        /// <param name="inStream">展開元ストリーム</param>
        /// <param name="outStream">展開先ストリーム</param>
        /// <param name="url">URL</param>
        /// <param name="compressType">圧縮種別</param>
        public static void ExtractFile(Stream inStream, Stream outStream, string url, CompressType compressType)
        {
            switch (compressType)
            {
                case CompressType.Zip:
                    ExtractZip(inStream, outStream, url);
                    break;

                case CompressType.Gzip: // GZip
                    ExtractGzip(inStream, outStream);
                    break;
            
                case CompressType.Lzma: // LZMA
                    ExtractLzma(inStream, outStream);
                    break;

                case CompressType.Uncompress: // 未圧縮
                    Transfer(inStream, outStream);
                    break;

                // In debug builds an unknown type fails this assertion; in all builds the data is
                // then copied through unchanged.
                default:
                    System.Diagnostics.Debug.Assert(false);
                    Transfer(inStream, outStream);
                    break;
            }
        }

        /// <summary>
        /// <para>
        /// Zip形式のファイルを展開します
        /// </para>
        /// </summary>
        /// <param name="inStream">入力ストリーム</param>
        /// <param name="outStream">出力ストリーム</param>
        /// <param name="url">URL</param>
        public static void ExtractZip(Stream inStream, Stream outStream, string url)
        {
            // 転送
            string fileName = Path.GetFileName(url);

            // Zipを展開する
            using (ZipFile zipFile = ZipFile.Read(inStream))
            {                      
                //　シフトJISでZipを読みだす
                zipFile.AlternateEncoding = Encoding.GetEncoding("shift-jis");

                // Entry names are decoded as Shift-JIS, and only the entry whose name equals the
                // file-name part of url is extracted; for example, a URL ending in /bin/a.dll
                // reads entry a.dll. With no match the indexer gives null and nothing is written.
                ZipEntry firstEntry = zipFile[fileName];

                // 中身があれば読み出す
                if (firstEntry != null)
                {
                    firstEntry.Extract(outStream);
                }
            }
        }

        /// <summary>
        /// <para>
        /// Gzip形式のファイルを展開します
        /// </para>
        /// </summary>
        /// <param name="inStream">入力ストリーム</param>
        /// <param name="outStream">出力ストリーム</param>
        public static void ExtractGzip(Stream inStream, Stream outStream)
        {
            // Gzipを展開する
            using (GZipStream zipStream = new GZipStream(inStream, CompressionMode.Decompress, true))
            {
                // leaveOpen is true in the constructor, so disposing the GZip stream leaves
                // inStream open for the caller.
                Transfer(zipStream, outStream);
                outStream.Flush();
            }
        }

        /// <summary>
        /// <para>
        /// Lzma形式のファイルを展開します
        /// </para>
        /// </summary>
        /// <param name="inStream">入力ストリーム</param>
        /// <param name="outStream">出力ストリーム</param>
        public static void ExtractLzma(Stream inStream, Stream outStream)
        {
            // Decoding is handed over entirely to the 7-Zip LZMA library.
            LzmaAlone.Decode(inStream, outStream);
        }

        /// <summary>
        /// <para>
        /// 入力ストリームから出力ストリームに転送する
        /// </para>
        /// </summary>
        /// <param name="input">入力ストリーム</param>
        /// <param name="output">出力ストリーム</param>
        public static void Transfer(Stream input, Stream output)
        {
            // Copies in 1024-byte chunks until Read returns zero; for example, 2500 input bytes go
            // out as 1024, 1024 and 452. Neither stream is flushed, rewound or closed here.
            byte[] buffer = new byte[1024];
            int size = 0;
            while (true)
            {
                size = input.Read(buffer, 0, 1024);
                if (size <= 0)
                {
                    break;
                }
                else
                {
                    output.Write(buffer, 0, size);
                }
            }
        }
    }
}
