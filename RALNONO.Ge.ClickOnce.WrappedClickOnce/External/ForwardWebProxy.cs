using System;
using System.Net;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce.External
{
    /// <summary>
    /// Sends the requests for one host (the ClickOnce update location) to a forwarder's local
    /// address, and every other request the way the wrapped proxy does.
    /// </summary>
    public class ForwardWebProxy : IWebProxy
    {
        private IWebProxy original;
        private string authority;
        private Uri forwarder;

        public ForwardWebProxy(IWebProxy original, Uri updateLocation, Uri forwarder)
        {
            this.original = original;
            this.authority = updateLocation.Authority;
            this.forwarder = forwarder;
        }

        /// <summary>
        /// The proxy that was the default before this one.
        /// </summary>
        public IWebProxy Original
        {
            get { return original; }
        }

        public ICredentials Credentials
        {
            get { return original == null ? null : original.Credentials; }
            set
            {
                if (original != null)
                {
                    original.Credentials = value;
                }
            }
        }

        public Uri GetProxy(Uri destination)
        {
            if (IsForwarded(destination))
            {
                return forwarder;
            }

            return original == null ? destination : original.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            if (IsForwarded(host))
            {
                return false;
            }

            return original == null || original.IsBypassed(host);
        }

        private bool IsForwarded(Uri destination)
        {
            return string.Equals(destination.Authority, authority, StringComparison.OrdinalIgnoreCase);
        }
    }
}
