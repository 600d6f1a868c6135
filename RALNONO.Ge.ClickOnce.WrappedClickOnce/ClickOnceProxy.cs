/*
 * Wraps another IWebProxy and passes proxy lookup, bypass checks and credential reads through to
 * it, while credentials can be replaced only through SetCredentials.
 */
using System;
using System.Net;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    public class ClickOnceProxy : IWebProxy
    {
        private IWebProxy original;

        public ClickOnceProxy(IWebProxy original)
        {
            this.original = original;
        }

        public void SetCredentials(ICredentials credentials)
        {
            original.Credentials = credentials;
        }

        public ICredentials Credentials
        {
            get
            {
                return original.Credentials;
            }
            // Assignments are discarded, so code that sets Credentials on this proxy leaves the
            // wrapped proxy's credentials as they were.
            set
            {
            }
        }

        public Uri GetProxy(Uri destination)
        {
            return original.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return original.IsBypassed(host);
        }
    }
}
