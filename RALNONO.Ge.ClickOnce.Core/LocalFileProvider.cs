/*
 * Serves files for the update location from the folder that holds the deployment manifest, each
 * wrapped with a leading compression byte.
 */
using System;
using System.IO;
using RALNONO.Ge.ClickOnce.Interface;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// デプロイマニフェストのあるローカルフォルダからファイルを取得します。
    /// 更新場所の下のURLを、デプロイマニフェストのフォルダの同じパスのファイルに読み替えます。
    /// </summary>
    public class LocalFileProvider : IFileProvider
    {
        private readonly Uri updateLocation;
        private readonly Uri deployManifestUri;

        public LocalFileProvider(Uri updateLocation, Uri deployManifestUri)
        {
            this.updateLocation = updateLocation;
            this.deployManifestUri = deployManifestUri;
        }

        /// <summary>
        /// 指定したURLのファイルを、先頭に圧縮種別（未圧縮）を付けたストリームで返します。
        /// </summary>
        public Stream GetFileByStream(string url)
        {
            var path = Uri.UnescapeDataString(new Uri(this.deployManifestUri, this.updateLocation.MakeRelativeUri(new Uri(url))).LocalPath);
            var stream = new MemoryStream();
            // Readers take this first byte as the compression kind, so the file follows
            // uncompressed.
            stream.WriteByte((byte)CompressType.Uncompress);
            // A missing file throws here instead of yielding an empty stream.
            using (var file = File.OpenRead(path))
            {
                ExtractUtil.Transfer(file, stream);
            }

            // Rewound so that the caller reads the compression byte first.
            stream.Position = 0;
            return stream;
        }

        public bool NeedAuthenticate()
        {
            return false;
        }
    }
}
