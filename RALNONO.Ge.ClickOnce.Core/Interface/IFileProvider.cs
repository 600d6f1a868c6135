using System.IO;

namespace RALNONO.Ge.ClickOnce.Interface
{
    /// <summary>
    /// <para>
    /// ファイル取得インターフェイスです。返すストリームの先頭1バイトは圧縮種別（<see cref="CompressType"/>）です
    /// </para>
    /// </summary>
    public interface IFileProvider
    {
        /// <summary>
        /// 指定したパスのファイルを取得する。
        /// </summary>
        Stream GetFileByStream(string url);

        /// <summary>
        /// 認証が必要か判断する。
        /// </summary>
        bool NeedAuthenticate();
    }
}
