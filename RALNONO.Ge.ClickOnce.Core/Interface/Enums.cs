/*
 * Declares the downloader's lifecycle states and the compression kinds that tag a file-provider
 * stream's first byte. None and LZMA are aliases of Uncompress and Lzma.
 */
namespace RALNONO.Ge.ClickOnce.Interface
{
    /// <summary>
    /// ダウンローダーの状態
    /// </summary>
    public enum DownloaderState
    {
        /// <summary>
        /// The explicit zero makes Waiting the default value of an unset state.
        /// </summary>
        Waiting = 0,
        Prepared,
        Downloading,
        Stopping,
        Finished,
        Stopped,
        Error,
    }

    /// <summary>
    /// 圧縮種別。ファイル取得サービスが返すストリームの先頭1バイトの値です
    /// </summary>
    public enum CompressType : byte
    {
        Uncompress = 0,
        None = Uncompress,
        Zip = 1,
        Gzip = 2,
        Lzma = 3,
        LZMA = Lzma,
    }
}
