/*
 * Serializable, read-only copy of the Cancelled flag, Error and Group name of a finished ClickOnce
 * file-group download, built either from the ClickOnce args or from the three values directly.
 */
using System;
using System.Deployment.Application;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    [Serializable]
    public class SerializableDownloadFileGroupCompletedEventArgs : EventArgs
    {
        private bool cancelled;
        private Exception error;
        private string group;
        public bool Cancelled { get { return cancelled; } }
        public Exception Error { get { return error; } }
        public string Group { get { return group; } }

        /// <summary>
        /// Leaves Cancelled false and Error and Group null.
        /// </summary>
        public SerializableDownloadFileGroupCompletedEventArgs() { }

        public SerializableDownloadFileGroupCompletedEventArgs(bool canceled, Exception error, string group)
        {
            this.cancelled = canceled;
            this.error = error;
            this.group = group;
        }

        /// <summary>
        /// Copying Group lets a handler tell which of several downloads finished.
        /// </summary>
        public SerializableDownloadFileGroupCompletedEventArgs(DownloadFileGroupCompletedEventArgs e)
        {
            cancelled = e.Cancelled;
            error = e.Error;
            group = e.Group;
        }
    }
}
