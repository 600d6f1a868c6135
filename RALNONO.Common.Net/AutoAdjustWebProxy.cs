/*
 * Installs a wrapper around WebRequest.DefaultWebProxy that sends a host direct when the default
 * proxy would proxy it but bypasses its alias. AutoAdjust decides whether the wrapper is needed.
 * GetProxy and IsBypassed then look the lower-case host up in the host dictionary, rewrite the URI
 * to the alias and ask the wrapped proxy about that.
 */
namespace RALNONO.Common.Net
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    public class AutoAdjustWebProxy : IWebProxy
    {
        private Dictionary<string, string> hostDictionary;
        private IWebProxy original;

        /// <summary>
        /// Wraps the default proxy at most once per call. It stops at the first host that is
        /// proxied while its alias is not, and does nothing when no host fits.
        /// </summary>
        public static void AutoAdjust(Dictionary<string, string> hosts)
        {
            IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
            foreach (string host in hosts.Keys)
            {
                Uri uri = new Uri(string.Format("http://{0}/", host));
                Uri proxyUri = defaultWebProxy.GetProxy(uri);
                if (uri.AbsoluteUri != proxyUri.AbsoluteUri)
                {
                    Uri aliasUri = new Uri(string.Format("http://{0}/", hosts[host]));
                    Uri aliasProxyUri = defaultWebProxy.GetProxy(aliasUri);
                    if (aliasUri.AbsoluteUri == aliasProxyUri.AbsoluteUri)
                    {
                        WebRequest.DefaultWebProxy = new AutoAdjustWebProxy(WebRequest.DefaultWebProxy, hosts);
                        break;
                    }
                }
            }
        }

        public AutoAdjustWebProxy(IWebProxy original, Dictionary<string, string> hosts)
        {
            if ((original == null) || (hosts == null))
            {
                throw new ArgumentNullException();
            }
            // Nesting is refused, so the wrapper cannot wrap another instance of itself.
            if (original is AutoAdjustWebProxy)
            {
                throw new ArgumentException();
            }
            this.original = original;
            this.hostDictionary = hosts;
        }

        public ICredentials Credentials
        {
            get
            {
                return this.original.Credentials;
            }
            set
            {
                this.original.Credentials = value;
            }
        }

        public Uri GetProxy(Uri destination)
        {
            Uri uri = this.original.GetProxy(destination);
            // Uri equality: when the wrapped proxy already goes direct, no alias lookup is needed.
            if (uri == destination)
            {
                return uri;
            }
            if (this.IsBypassed(destination))
            {
                return destination;
            }
            return uri;
        }

        public bool IsBypassed(Uri host)
        {
            bool bypassed = this.original.IsBypassed(host);
            if (!bypassed)
            {
                string key = host.Host.ToLower();
                if (this.hostDictionary.ContainsKey(key))
                {
                    Uri uri = new Uri(host.AbsoluteUri.ToLower().Replace(key, this.hostDictionary[key]));
                    if (this.original.IsBypassed(uri))
                    {
                        return true;
                    }
                }
            }
            return bypassed;
        }
    }
}
