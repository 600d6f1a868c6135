/*
 * Serializable, read-only copy of the Cancelled flag and Error of an AsyncCompletedEventArgs,
 * filled by its constructors; WrappedApplicationDeployment raises it when an update finishes.
 */
using System;
using System.ComponentModel;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    [Serializable]
    public class SerializableAsyncCompletedEventArgs : EventArgs
    {
        private bool cancelled;
        private Exception error;

        public bool Cancelled { get { return cancelled; } }
        public Exception Error { get { return error; } }

        /// <summary>
        /// Leaves Cancelled false and Error null.
        /// </summary>
        public SerializableAsyncCompletedEventArgs() { }
        public SerializableAsyncCompletedEventArgs(bool cancelled, Exception error)
        {
            this.cancelled = cancelled;
            this.error = error;
        }
        /// <summary>
        /// Copies only Cancelled and Error; UserState is not carried over.
        /// </summary>
        public SerializableAsyncCompletedEventArgs(AsyncCompletedEventArgs e)
        {
            cancelled = e.Cancelled;
            error = e.Error;
        }
    }
}
