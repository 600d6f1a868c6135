/*
 * Downloads a set of files through an IFileProvider on thread-pool workers, reads a leading
 * compression byte from each stream, unpacks the rest and writes it under DownloadDirectory named
 * by the item's Id. SetItems fills a stack of pending URLs, and Start pops them into an in-flight
 * list of at most three. Each worker moves its URL to the downloaded list, raises progress and
 * advances the state machine in CheckAndChangeState, which raises DownloadFinished on reaching
 * Finished or Stopped. GetFile may be called at any time: it waits for a URL, moves it to the top
 * of the stack, or fetches it on the calling thread.
 */
using RALNONO.Ge.ClickOnce.Core.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RALNONO.Ge.ClickOnce.Interface;
using System.Threading;

namespace RALNONO.Ge.ClickOnce.Core
{
    public class AsyncClickOnceDownloader : IDownloader, IDisposable
    {
        /// <summary>
        /// SetItems sums the sizes of items marked Updated into bytesTotal. bytesCompleted starts
        /// with the sizes of those already downloaded and grows by item.Size as each worker
        /// finishes.
        /// </summary>
        private long bytesTotal;
        private long bytesCompleted;
        /// <summary>
        /// Raised on the worker thread after each saved file, with Percentage and the current
        /// state.
        /// </summary>
        public event ProgressChangedEventHandler DownloadProgressChenged;
        /// <summary>
        /// Raised by CheckAndChangeState while it still holds stateLock, carrying error and the
        /// final state.
        /// </summary>
        public event AsyncFinishedEventHandler DownloadFinished;
        /// <summary>
        /// SetItems pushes in reverse so that pops follow list order. A failed URL is pushed back
        /// on top for retry, and GetFile pushes a wanted URL on top so that it is fetched next.
        /// </summary>
        private Stack<String> downloadFiles = new Stack<String>();
        /// <summary>
        /// URLs whose file is on disk: those SetItems found already downloaded and those a worker
        /// has saved.
        /// </summary>
        private List<string> downloadedFiles = new List<string>();
        /// <summary>
        /// InternalStart admits a new URL only while this list holds two or fewer, so at most three
        /// fetches run at once.
        /// </summary>
        private List<string> downloadingFiles = new List<String>();
        /// <summary>
        /// Guards the three URL collections. CheckAndChangeState takes it while holding stateLock,
        /// so code that holds listLock must not then take stateLock.
        /// </summary>
        private object listLock = new object();
        private string downloadDirectory = String.Empty;
        /// <summary>
        /// Shared by all workers. A successful fetch resets it to zero and each failure increments
        /// it, so it passes 2 only after three failures with no successful fetch between them.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Set when errorCount passes 2. Start clears it, and once it is set CheckAndChangeState
        /// moves Downloading to Stopping.
        /// </summary>
        private Exception error;
        private DownloaderState state;
        private object stateLock = new object();
        private IFileProvider fileProvider;

        public AsyncClickOnceDownloader(IFileProvider fileProvider)
        {
            this.fileProvider = fileProvider;
        }

        public string DownloadDirectory
        {
            get { return downloadDirectory; }
            // A null value is stored as an empty string.
            set { downloadDirectory = value ?? String.Empty; }
        }

        public bool ErrorOccurred => !(error == null);

        public Exception Error => error;

        public DownloaderState State => state;

        public IFileProvider FileProvider
        {
            get { return fileProvider; }
            set { fileProvider = value; }
        }
        /// <summary>
        /// Holds every item given to SetItems, keyed by its lowercase, unescaped absolute URI.
        /// GetFile and the workers look items up by that exact string.
        /// </summary>
        private Dictionary<string, DownloadItem> fileMap = new Dictionary<string, DownloadItem>();

        public Stream GetFile(string url)
        {
            // An unknown URL gives Stream.Null. A known URL whose file is still missing at the end
            // gives null.
            if (!fileMap.ContainsKey(url))
                return Stream.Null;

            string path = this.InternalGetFilePath(url, false);
            // An empty result, for instance because the saved file's length differs from
            // item.Size, is retried with force. That drops the URL from downloadedFiles so that it
            // is fetched again.
            if (String.IsNullOrEmpty(path))
            {
                path = this.InternalGetFilePath(url, true);
            }
            if (File.Exists(path))
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            else
                return null;
        }

        /// <summary>
        /// Integer percent of bytes done, truncated. For example, 250 of 1000 gives 25. It is 0
        /// when nothing was counted.
        /// </summary>
        private int Percentage
        {
            get
            {
                if (bytesTotal == 0) return 0;

                return (int)(bytesCompleted * 100 / bytesTotal);
            }
        }
        /// <summary>
        /// Returns the saved path only when the file exists and its length equals item.Size, and an
        /// empty string otherwise. While workers run it waits for them, and otherwise it fetches
        /// the file itself.
        /// </summary>
        private string InternalGetFilePath(string url, bool force)
        {
            if (force)
            {
                lock (listLock)
                {
                    if (downloadedFiles.Contains(url))
                        downloadedFiles.Remove(url);
                }
            }
            DownloadItem item = null;
            if (state == DownloaderState.Downloading)
            {
                // Polls every 100 ms. It exits when the URL is downloaded or when the state leaves
                // Downloading, for example after Stop or an error.
                while (state == DownloaderState.Downloading)
                {
                    lock (listLock)
                    {
                        if (downloadedFiles.Contains(url))
                        {
                            item = fileMap[url];
                            break;
                        }
                        else if (downloadingFiles.Contains(url))
                        {
                            
                        }
                        else if (downloadFiles.Count <= 0 || string.Compare(downloadFiles.Peek(), url, true) != 0)
                        {
                            downloadFiles.Push(url);
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            else
            {
                // No workers are running, so only the downloaded list is consulted.
                lock (listLock)
                {
                    if (downloadedFiles.Contains(url))
                        item = fileMap[url];
                }
            }

            if (item != null)
            {
                string path = this.downloadDirectory + "\\" + item.Id;
                if (File.Exists(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    // A length mismatch falls through to the empty result, which makes GetFile
                    // retry with force.
                    if (item.Size == fileInfo.Length)
                        return path;
                }
            }
            else
            {
                // Fetches and extracts on the calling thread. ExtractAndSaveFile also starts an
                // InternalStart, which may pick up other pending URLs.
                this.ExtractAndSaveFile(url);

                lock (listLock)
                {
                    if (downloadedFiles.Contains(url))
                        item = fileMap[url];
                }
                if (item != null)
                {
                    string path = this.downloadDirectory + "\\" + item.Id;
                    if (File.Exists(path))
                    {
                        FileInfo fileInfo = new FileInfo(path);
                        if (item.Size == fileInfo.Length)
                            return path;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only a DownloadItems list is read. Any other list, or null, skips straight to the state
        /// check.
        /// </summary>
        public void SetItems(IList items)
        {
            if (items != null && items is DownloadItems)
            {
                DownloadItems files = items as DownloadItems;
                Uri target = new Uri(files.ManifestUri);
                // Walks backwards so that the stack pops items in their original order.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    DownloadItem item = files[i];
                    // The target path is resolved against the manifest URI, then unescaped and
                    // lower-cased. For example, Bin/A%20B.dll next to the manifest becomes the
                    // manifest's folder URI followed by bin/a b.dll.
                    string uri = Uri.UnescapeDataString(new Uri(target, item.TargetPath).AbsoluteUri).ToLower();
                    // Items not marked Updated are mapped but neither queued nor counted in the
                    // byte totals.
                    if (item.Updated)
                    {
                        if (item.Downloaded)
                        {
                            downloadedFiles.Add(uri);
                            this.bytesCompleted += item.Size;
                        }
                        else
                        {
                            downloadFiles.Push(uri);
                        }
                        this.bytesTotal += item.Size;
                    }
                    // Dictionary.Add throws on a duplicate key, so two items resolving to the same
                    // URI, or a second SetItems call with the same items, raise ArgumentException.
                    fileMap.Add(uri, item);
                }
            }
            // From Waiting this moves to Prepared when anything is pending, or to Error when
            // nothing is.
            CheckAndChangeState();
        }


        public void Start()
        {
            // A newly created folder is marked hidden and not content-indexed. An existing folder
            // keeps its attributes.
            if (!Directory.Exists(downloadDirectory))
            {
                Directory.CreateDirectory(downloadDirectory);
                File.SetAttributes(downloadDirectory, FileAttributes.NotContentIndexed | FileAttributes.Hidden);
            }

            error = null;

            // Starts one worker. Each worker starts the next through InternalStart once it has its
            // stream.
            InternalStart();
        }

        /// <summary>
        /// Waits until fewer than three fetches are in flight, claims the next pending URL not
        /// already downloaded or in flight, and hands it to ExtractAndSaveFile on the thread pool.
        /// It returns without starting anything when the stack runs dry or the state is Stopping.
        /// </summary>
        private void InternalStart()
        {
            string url = null;
            while (true)
            {
                // Checked only at the top of each wait, outside any lock.
                if (state == DownloaderState.Stopping)
                    return;
                lock (listLock)
                {
                    if (downloadingFiles.Count <= 2)
                    {
                        do
                        {
                            if (downloadFiles.Count == 0)
                            {
                                return;
                            }
                            url = downloadFiles.Pop();
                        } while (downloadedFiles.Contains(url) || downloadingFiles.Contains(url));
                        if (url == null)
                            return;

                        downloadingFiles.Add(url);
                        break;
                    }
                }
                // Three fetches are running, so the loop waits and tries again.
                Thread.Sleep(100);
            }
            // With a URL now in flight, this moves Prepared to Downloading.
            this.CheckAndChangeState();
            Action<string> action = new Action<string>(this.ExtractAndSaveFile);
            // BeginInvoke queues the work on the thread pool and returns at once.
            action.BeginInvoke(url, null, null);
        }

        /// <summary>
        /// Works out the next state from the current state and the list counts. It applies it by
        /// the same table as ChangeState and raises DownloadFinished when the result is Finished or
        /// Stopped.
        /// </summary>
        private void CheckAndChangeState()
        {
            bool finished = false;
            // Despite its name, this holds the target state computed below.
            DownloaderState beforeState;
            lock (stateLock)
            {
                beforeState = state;
                switch (state)
                {
                    case DownloaderState.Waiting:
                        lock (listLock)
                        {
                            if (downloadFiles.Count > 0)
                                beforeState = DownloaderState.Prepared;
                            else
                                beforeState = DownloaderState.Error;
                        }
                        break;
                    case DownloaderState.Prepared:
                        lock (listLock)
                        {
                            if (downloadingFiles.Count > 0)
                                beforeState = DownloaderState.Downloading;
                            else
                                beforeState = DownloaderState.Prepared;
                        }
                        break;
                    case DownloaderState.Downloading:
                        lock (listLock)
                        {
                            // Empty lists win over a stored error, so a run whose last file
                            // succeeds after an error ends as Finished, not Stopping.
                            if (downloadingFiles.Count == 0 && downloadFiles.Count == 0)
                                beforeState = DownloaderState.Finished;
                            else if (error != null)
                                beforeState = DownloaderState.Stopping;
                            else
                                beforeState = DownloaderState.Downloading;
                        }
                        break;
                    case DownloaderState.Stopping:
                        lock (listLock)
                        {
                            if (downloadingFiles.Count == 0)
                                beforeState = DownloaderState.Stopped;
                            else
                                beforeState = DownloaderState.Stopping;
                        }
                        break;
                }
                if (state != beforeState)
                {
                    // Error is allowed only from Waiting, and Stopping only from Downloading.
                    // Finished needs Downloading or Waiting, and Stopped needs Stopping. Prepared
                    // is refused from Downloading or Stopping, and Downloading from Stopping.
                    // Refused moves throw, except Error, which is simply ignored.
                    switch (beforeState)
                    {
                        case DownloaderState.Error:
                            if (state == DownloaderState.Waiting)
                                state = beforeState;
                            break;
                        case DownloaderState.Prepared:
                            if (state == DownloaderState.Downloading || state == DownloaderState.Stopping)
                                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_001);
                            else
                                state = beforeState;
                            break;
                        case DownloaderState.Downloading:
                            if (state == DownloaderState.Stopping)
                                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_002);
                            else
                                state = beforeState;
                            break;
                        case DownloaderState.Stopping:
                            if (state == DownloaderState.Downloading)
                                state = beforeState;
                            else
                                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_003);
                            break;
                        case DownloaderState.Finished:
                            if (state == DownloaderState.Downloading || state == DownloaderState.Waiting)
                                state = beforeState;
                            else
                                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_004);
                            break;
                        case DownloaderState.Stopped:
                            if (state == DownloaderState.Stopping)
                                state = beforeState;
                            else
                                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_005);
                            break;
                    }
                    // Only the two end states raise the event. Any other change returns at once.
                    if (state == DownloaderState.Finished || state == DownloaderState.Stopped)
                    {
                        finished = true;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                // Handlers run with stateLock held, so other threads that need a state change wait
                // until the handlers return.
                if (finished)
                    this.OnDownloadFinished(new AsyncFinishedEventArgs(error, state));
            }
        }

        /// <summary>
        /// Fetches one URL, starts the next InternalStart, decodes the stream into the item's file
        /// and records success. Any failure puts the URL back on the stack. After a third failure
        /// with no successful fetch between, the worker stores the error and waits for the run to
        /// stop.
        /// </summary>
        private void ExtractAndSaveFile(string url)
        {
            Stream stream = null;
            Action action = new Action(InternalStart);
            try
            {
                stream = fileProvider.GetFileByStream(url);
                // Any successful fetch clears the shared failure count.
                errorCount = 0;
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.ToString());
                lock (listLock)
                {
                    errorCount++;
                    if (downloadingFiles.Contains(url)) downloadingFiles.Remove(url);
                    // Pushed on top, so a retry normally picks this URL up again first.
                    downloadFiles.Push(url);
                }
                if (errorCount > 2)
                {
                    error = exception;
                    // Holds this worker until the downloader reaches Stopped; the loop moves
                    // Downloading to Stopping, then to Stopped once no file is in flight. A
                    // downloader that is not running, as in a GetFile after Finished, is not held.
                    while (state == DownloaderState.Downloading || state == DownloaderState.Stopping)
                    {
                        CheckAndChangeState();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    // Below the limit, a new InternalStart retries, normally with this same URL.
                    action.BeginInvoke(null, null);
                }
                return;
            }
            // Starts the next fetch before this file is extracted, so downloads overlap with
            // extraction.
            action.BeginInvoke(null, null);

            DownloadItem item = null;
            try
            {
                using (Stream src = stream)
                {
                    item = this.fileMap[url];
                    string path = this.downloadDirectory + @"\" + item.Id;
                    // The first byte names the compression. An empty stream has no such byte and
                    // is treated as an error.
                    int t = stream.ReadByte();
                    if (t == -1)
                        throw new ApplicationException(Resources.AsyncClickOnceDownloader_cs_006);
                    CompressType compressType = (CompressType)t;
                    // FileMode.Create overwrites any earlier copy of the file.
                    using (Stream dest = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        switch (compressType)
                        {
                            case CompressType.Gzip:
                                // Compressed data is copied fully into memory before extraction,
                                // so memory use grows with the file's size.
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    ExtractUtil.Transfer(stream, memoryStream);
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    ExtractUtil.ExtractGzip(memoryStream, dest);
                                }
                                break;
                            case CompressType.LZMA:
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    ExtractUtil.Transfer(stream, memoryStream);
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    ExtractUtil.ExtractLzma(memoryStream, dest);
                                }
                                break;
                            case CompressType.Zip:
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    ExtractUtil.Transfer(stream, memoryStream);
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    // The zip extractor also receives the URL.
                                    ExtractUtil.ExtractZip(memoryStream, dest, url);
                                }
                                break;
                            case CompressType.None:
                                // Uncompressed data is copied straight from the provider stream to
                                // the file.
                                ExtractUtil.Transfer(stream, dest);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // Same requeue as a fetch failure, but without another InternalStart, since one
                // was already started above.
                lock (listLock)
                {
                    errorCount++;
                    if (downloadingFiles.Contains(url)) downloadingFiles.Remove(url);
                    downloadFiles.Push(url);
                }
                if (errorCount > 2)
                {
                    error = ex;
                    while (state == DownloaderState.Downloading || state == DownloaderState.Stopping)
                    {
                        CheckAndChangeState();
                        Thread.Sleep(100);
                    }
                }
                return;
            }

            // Moves the URL from in flight to downloaded, without adding a duplicate, and counts
            // its bytes.
            lock (listLock)
            {
                if (downloadingFiles.Contains(url))
                    downloadingFiles.Remove(url);
                if (!downloadedFiles.Contains(url))
                    downloadedFiles.Add(url);
                this.bytesCompleted += item.Size;
            }

            this.OnDownloadProgressChenged(new ProgressChangedEventArgs(this.Percentage, this.state));
            // After the last in-flight file, this may move Downloading to Finished and raise
            // DownloadFinished.
            CheckAndChangeState();
        }

        protected virtual void OnDownloadProgressChenged(ProgressChangedEventArgs e)
        {
            if (this.DownloadProgressChenged != null)
            {
                DownloadProgressChenged(this, e);
            }
        }

        protected virtual void OnDownloadFinished(AsyncFinishedEventArgs e)
        {
            if (this.DownloadFinished != null)
            {
                DownloadFinished(this, e);
            }
        }

        /// <summary>
        /// Only a running downloader can be stopped, and any other state is left alone. Workers
        /// already in flight finish, InternalStart starts none, and the last one to finish moves
        /// the state to Stopped.
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                if (state == DownloaderState.Downloading)
                {
                    // ChangeState takes stateLock again, which works because a Monitor lock can be
                    // re-entered by the same thread.
                    this.ChangeState(DownloaderState.Stopping);
                }
            }
        }

        /// <summary>
        /// Applies one requested state by the transition table used in CheckAndChangeState. It
        /// raises no event.
        /// </summary>
        private void ChangeState(DownloaderState state)
        {
            lock (stateLock)
            {
                switch (state)
                {
                    case DownloaderState.Error:
                        if (this.state == DownloaderState.Waiting)
                            this.state = state;
                        break;
                    case DownloaderState.Prepared:
                        if (this.state == DownloaderState.Downloading || this.state == DownloaderState.Stopping)
                            throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_007);
                        this.state = state;
                        break;
                    case DownloaderState.Downloading:
                        if (this.state == DownloaderState.Stopping)
                            throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_008);
                        this.state = state;
                        break;
                    case DownloaderState.Stopping:
                        if (this.state == DownloaderState.Downloading)
                            this.state = state;
                        else
                            throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_009);
                        break;
                    case DownloaderState.Finished:
                        if (this.state == DownloaderState.Downloading || this.state == DownloaderState.Waiting)
                            this.state = state;
                        else
                            throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_010);
                        break;
                    case DownloaderState.Stopped:
                        if (this.state == DownloaderState.Stopping)
                            this.state = state;
                        else
                            throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_011);
                        break;
                }
            }
        }

        /// <summary>
        /// Allowed only after Finished or Stopped. Only the downloaded items are saved, each marked
        /// Downloaded.
        /// </summary>
        public void SaveInfo()
        {
            if (this.state != DownloaderState.Finished && this.state != DownloaderState.Stopped)
            {
                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_012);
            }

            if (downloadedFiles.Count > 0)
            {
                DownloadItems items = new DownloadItems();
                foreach (string url in downloadedFiles)
                {
                    if (fileMap.ContainsKey(url))
                    {
                        var item = fileMap[url];
                        item.Downloaded = true;
                        items.Add(item);
                    }
                }
                items.SaveInfo(downloadDirectory);
            }
            else
            {
                // With nothing downloaded, the whole folder is removed, and failures to delete it
                // are ignored.
                if (Directory.Exists(downloadDirectory))
                {
                    try
                    {
                        Directory.Delete(downloadDirectory, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Failures from Stop and Clear are swallowed. If the run is still Stopping, Clear throws
        /// and the lists are kept, but the provider is disposed regardless.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Stop();
                this.Clear();
            }
            catch { }

            if (fileProvider != null && fileProvider is IDisposable)
            {
                ((IDisposable)fileProvider).Dispose();
            }
        }

        /// <summary>
        /// Allowed only after Finished or Stopped. It empties the URL collections and the item map.
        /// bytesTotal, bytesCompleted, errorCount and error keep their values.
        /// </summary>
        public void Clear()
        {
            if (this.state != DownloaderState.Finished && this.state != DownloaderState.Stopped)
            {
                throw new InvalidOperationException(Resources.AsyncClickOnceDownloader_cs_013);
            }
            if (downloadFiles.Count > 0)
                downloadFiles.Clear();
            if (downloadedFiles.Count > 0)
                downloadedFiles.Clear();
            if (downloadingFiles.Count > 0)
                downloadingFiles.Clear();
            if (fileMap.Count > 0)
                fileMap.Clear();
        }
    }
}
