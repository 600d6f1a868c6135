namespace RALNONO.Ge.ClickOnce.Core
{
    using System;
    using System.IO;
    using System.Collections;

    using RALNONO.Ge.ClickOnce.Interface;
    using RALNONO.Ge.ClickOnce.WrappedClickOnce.External;

    /// <summary>
    /// <para>
    /// ファイル取得クラスです
    /// </para>
    /// </summary>
    public class FileDownloader : IDownloader, IDisposable
    {
        /// <summary>
        /// <para>                   
        /// ファイル取得インターフェイス
        /// </para>
        /// </summary>
        private IFileProvider fileProvider;

        /// <summary>
        /// <para>
        /// 発生した例外オブジェクト
        /// </para>
        /// </summary>
        private Exception error;

        /// <summary>
        /// <para>
        /// 簡易更新の状態
        /// </para>
        /// </summary>
        private DownloaderState state;

        private string downloadDirectory = string.Empty;

        /// <summary>
        /// <para>
        /// Initializes a new instance of the FileDownloader class
        /// </para>
        /// </summary>
        /// <param name="fileProvider">ファイル取得インターフェイス</param>
        public FileDownloader(IFileProvider fileProvider)
        {
            this.fileProvider = fileProvider;
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the FileDownloader class
        /// </para>
        /// </summary>
        /// <param name="updateLocation">アップデータURL</param>
        public FileDownloader(Uri updateLocation, Uri deployManifestUri)
        {
            // If either URI is null, no provider is created and GetFile fails until FileProvider
            // is set.
            if (updateLocation != null
            &&  deployManifestUri != null)
            {
                this.fileProvider = new LocalFileProvider(updateLocation, deployManifestUri);
            }
        }

        /// <summary>
        /// <para>
        /// ファイル取得インターフェイスのプロパティを設定または取得します
        /// </para>
        /// </summary>
        public IFileProvider FileProvider
        {
            get { return this.fileProvider; }
            set { this.fileProvider = value; }
        }

        /// <summary>
        /// <para>
        /// ダウンロードディレクトリのプロパティを設定または取得します
        /// </para>
        /// </summary>
        public string DownloadDirectory
        {
            get { return this.downloadDirectory; }
            set { this.downloadDirectory = value; }
        }

        /// <summary>
        /// <para>
        /// エラー発生フラグを取得します
        /// </para>
        /// </summary>
        public bool ErrorOccurred
        {
            get { return this.error != null; }
        }

        /// <summary>
        /// <para>
        /// 例外オブジェクトを取得します
        /// </para>
        /// </summary>
        public Exception Error
        {
            get { return this.error; }
        }

        /// <summary>
        /// <para>
        /// 簡易更新の状態を取得
        /// </para>
        /// </summary>
        public DownloaderState State
        {
            get 
            { 
                return this.state; 
            }
        }

        /// <summary>
        /// <para>
        /// リストをセットする
        /// </para>
        /// </summary>
        /// <param name="list">リスト</param>
        public void SetItems(IList list)
        {
        }

        /// <summary>
        /// <para>
        /// 簡易更新を開始する
        /// </para>
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// <para>
        /// 簡易更新の停止を行う。
        /// </para>
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// <para>
        /// ダウンロード情報の保存する
        /// </para>
        /// </summary>
        public void SaveInfo()
        {
        }

        /// <summary>
        /// <para>
        /// 指定したURLからストリームを取得する
        /// </para>
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>ストリーム</returns>
        public Stream GetFile(string url)
        {
            // The source stream is disposed on return. The data survives only in the MemoryStream.
            using (Stream inStream = this.fileProvider.GetFileByStream(url))
            {
                // 圧縮種別の取得
                byte result = (byte)inStream.ReadByte();
                CompressType compressType = (CompressType)result;

                // 待避用メモリイメージストリーム
                MemoryStream saveStream = new MemoryStream();
                switch (compressType)
                {
                    case CompressType.Gzip:
                        ExtractUtil.ExtractGzip(inStream, saveStream);
                        break;

                    case CompressType.Lzma:
                        ExtractUtil.ExtractLzma(inStream, saveStream);
                        break;

                    case CompressType.Zip:
                        ExtractUtil.ExtractZip(inStream, saveStream, url);
                        break;
                    
                    case CompressType.Uncompress:
                    default:
                        ExtractUtil.Transfer(inStream, saveStream);
                        break;
                }

                // ストリームの位置を先頭にして生成
                saveStream.Position = 0;
                // The caller owns the returned stream and must dispose it. Its position is 0,
                // ready for reading.
                return saveStream;
            }
        }

        /// <summary>
        /// <para>
        /// Dispose
        /// </para>
        /// </summary>
        public void Dispose()
        {
        }
    }
}
