namespace RALNONO.Ge.ClickOnce.Interface
{
    /// <summary>
    /// <para>
    /// ClickOnceの配置元への要求を実際の配置元へ転送するフォワーダーのインターフェイスです
    /// </para>
    /// </summary>
    public interface IForwarder
    {
        /// <summary>
        /// 転送先（実際の配置元のデプロイマニフェスト）のURL
        /// </summary>
        string ForwardUrl { get; }

        /// <summary>
        /// 転送するファイルを先に取得するダウンローダー
        /// </summary>
        IDownloader Downloader { get; set; }

        /// <summary>
        /// 転送を開始する
        /// </summary>
        void Start();

        /// <summary>
        /// 転送を停止する
        /// </summary>
        void Stop();
    }
}
