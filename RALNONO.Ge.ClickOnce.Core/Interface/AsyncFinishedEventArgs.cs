/*
 * Carries the outcome of an asynchronous download: the exception it ended with, if any, and the
 * downloader's state at that moment.
 */
using System;

namespace RALNONO.Ge.ClickOnce.Interface
{
    public delegate void AsyncFinishedEventHandler(object sender, AsyncFinishedEventArgs e);

    /// <summary>
    /// 非同期ダウンロードの終了を通知するイベントのデータ
    /// </summary>
    public class AsyncFinishedEventArgs : EventArgs
    {
        public AsyncFinishedEventArgs(Exception error, DownloaderState state)
        {
            this.Error = error;
            this.State = state;
        }

        public Exception Error { get; private set; }

        public DownloaderState State { get; private set; }
    }
}
