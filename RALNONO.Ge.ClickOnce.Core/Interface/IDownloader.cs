using System;
using System.Collections;
using System.IO;

namespace RALNONO.Ge.ClickOnce.Interface
{
    /// <summary>
    /// <para>
    /// ClickOnceのファイルを取得するダウンローダーのインターフェイスです
    /// </para>
    /// </summary>
    public interface IDownloader : IDisposable
    {
        /// <summary>
        /// ダウンロードしたファイルの格納先ディレクトリ
        /// </summary>
        string DownloadDirectory { get; set; }

        /// <summary>
        /// エラー発生フラグ
        /// </summary>
        bool ErrorOccurred { get; }

        /// <summary>
        /// 発生した例外オブジェクト
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// ダウンローダーの状態
        /// </summary>
        DownloaderState State { get; }

        /// <summary>
        /// ファイル取得インターフェイス
        /// </summary>
        IFileProvider FileProvider { get; set; }

        /// <summary>
        /// ダウンロード対象のリストを設定する
        /// </summary>
        void SetItems(IList items);

        /// <summary>
        /// ダウンロードを開始する
        /// </summary>
        void Start();

        /// <summary>
        /// ダウンロードを停止する
        /// </summary>
        void Stop();

        /// <summary>
        /// ダウンロード情報を保存する
        /// </summary>
        void SaveInfo();

        /// <summary>
        /// 指定したURLのファイルを展開したストリームを取得する
        /// </summary>
        Stream GetFile(string url);
    }
}
