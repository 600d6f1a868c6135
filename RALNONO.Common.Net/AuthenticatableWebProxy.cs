/*
 * Wraps another IWebProxy so that chosen host aliases skip the proxy. On the first proxied host
 * that gets a 407 reply, it asks the user for proxy credentials in a dialog. GetProxy hands the
 * decision to IsBypassed, which asks the wrapped proxy first, then the kept host pairs, and only
 * then probes the proxy with a HEAD request through IsProxyAuthenticationRequired. Entered
 * credentials are set on the wrapped proxy, which the probe itself sends through, so the prompt
 * loop ends once the proxy accepts them. Settings, when set, supplies a saved user name and
 * password and receives the user's choice to keep or forget them.
 */
namespace RALNONO.Common.Net
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    public class AuthenticatableWebProxy : IWebProxy
    {
        /// <summary>
        /// Lower-case host-to-alias pairs whose bypass status differs under the wrapped proxy. It
        /// stays null when no pair qualifies, and that also turns off the alias checks in GetProxy
        /// and IsBypassed.
        /// </summary>
        private Dictionary<string, string> hostDictionary;
        /// <summary>
        /// Lower-case host names already probed without a 407 reply, so later calls for them skip
        /// the probe. Reads and adds lock on the list itself.
        /// </summary>
        private List<string> proxyAuthenticateCheckList;
        /// <summary>
        /// Set once a dialog has been accepted and the proxy stopped asking; from then on no host
        /// is probed again.
        /// </summary>
        private bool proxyAuthenticated;
        private NetworkCredentialSettings settings;
        private IWebProxy original;

        /// <summary>
        /// Keeps only the pairs where exactly one of host and alias is bypassed, since only then
        /// can the alias lookup change a decision. Both sides are lower-cased before Add, so two
        /// keys that differ only in case make Dictionary.Add throw ArgumentException.
        /// </summary>
        public AuthenticatableWebProxy(IWebProxy original, Dictionary<string, string> hosts = null)
        {
            this.original = original;
            if (hosts != null)
            {
                foreach (string host in hosts.Keys)
                {
                    Uri uri = new Uri("http://" + host + "/");
                    Uri aliasUri = new Uri("http://" + hosts[host] + "/");
                    if (this.original.IsBypassed(uri) != this.original.IsBypassed(aliasUri))
                    {
                        if (this.hostDictionary == null)
                        {
                            this.hostDictionary = new Dictionary<string, string>();
                        }
                        this.hostDictionary.Add(host.ToLower(), hosts[host].ToLower());
                    }
                }
            }
        }

        public NetworkCredentialSettings Settings
        {
            get
            {
                return this.settings;
            }
            set
            {
                this.settings = value;
            }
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

        /// <summary>
        /// The wrapped proxy's answer is taken first. With kept pairs, a true IsBypassed returns
        /// the destination itself so the request goes direct. That call can also show the
        /// credential dialog or throw CancelProxyAuthenticateException. Without kept pairs
        /// IsBypassed is not called here.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            Uri uri = this.original.GetProxy(destination);
            if ((this.hostDictionary != null) && this.IsBypassed(destination))
            {
                return destination;
            }
            return uri;
        }

        public bool IsBypassed(Uri host)
        {
            if (this.original.IsBypassed(host))
            {
                return true;
            }
            // A host matches when it equals either side of a kept pair, so both the name and its
            // alias go direct.
            if (this.hostDictionary != null)
            {
                string key = host.Host.ToLower();
                if (this.hostDictionary.ContainsKey(key) || this.hostDictionary.ContainsValue(key))
                {
                    return true;
                }
            }
            // Only until the first accepted dialog: each new host is probed once, and a host
            // already in the check list returns false at once.
            if (!this.proxyAuthenticated)
            {
                string hostName = host.Host.ToLower();
                if (this.proxyAuthenticateCheckList != null)
                {
                    lock (this.proxyAuthenticateCheckList)
                    {
                        if (this.proxyAuthenticateCheckList.Contains(hostName))
                        {
                            return false;
                        }
                    }
                }
                bool firstAttempt = true;
                bool dialogShown = false;
                // The probe uses plain http and the bare host, so the scheme, port and path of the
                // requested Uri play no part.
                Uri targetUrl = new Uri("http://" + host.Host);
                bool canSave = false;
                bool saveSetting = false;
                string userName = string.Empty;
                string password = string.Empty;
                // A failing Load is ignored and leaves every prefill at its empty or false
                // default.
                if (this.settings != null)
                {
                    try
                    {
                        this.settings.Load();
                        canSave = this.settings.CanSave;
                        saveSetting = this.settings.SaveSetting;
                        userName = this.settings.UserName;
                        password = this.settings.Password;
                    }
                    catch
                    {
                    }
                }
                // Each pass probes again with the credentials just set. For example, a wrong
                // password gives a second 407, so the dialog reopens with the failure message and
                // the last entered values.
                while (this.IsProxyAuthenticationRequired(targetUrl))
                {
                    dialogShown = true;
                    using (ProxyAuthenticationDialog dialog = new ProxyAuthenticationDialog())
                    {
                        dialog.CanSave = canSave;
                        dialog.SaveSetting = saveSetting;
                        dialog.UserName = userName;
                        dialog.Password = password;
                        if (!firstAttempt)
                        {
                            dialog.FailureMessage = RALNONO.Common.Net.Properties.Resources.ProxyAuthenticationFailure;
                        }
                        // Any result other than OK aborts with CancelProxyAuthenticateException,
                        // which leaves IsBypassed and GetProxy to reach their caller.
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            throw new CancelProxyAuthenticateException();
                        }
                        // Goes through the Credentials property onto the wrapped proxy, which is
                        // the proxy the next probe sends through.
                        this.Credentials = new NetworkCredential(dialog.UserName, dialog.Password);
                        canSave = dialog.CanSave;
                        saveSetting = dialog.SaveSetting;
                        userName = dialog.UserName;
                        password = dialog.Password;
                        // Saving happens only when the user may save and settings exist. A ticked
                        // SaveSetting writes the file, otherwise any saved file is deleted, and
                        // errors from either are ignored.
                        if (canSave && (this.settings != null))
                        {
                            if (saveSetting)
                            {
                                this.settings.SaveSetting = true;
                                this.settings.UserName = userName;
                                this.settings.Password = password;
                                try
                                {
                                    this.settings.Save();
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                try
                                {
                                    this.settings.Delete();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    firstAttempt = false;
                }
                // After an accepted dialog the check list is dropped, since proxyAuthenticated now
                // skips all probes. A host that needed no dialog is recorded so it is not probed
                // again.
                if (dialogShown)
                {
                    this.proxyAuthenticated = true;
                    this.proxyAuthenticateCheckList = null;
                }
                else
                {
                    if (this.proxyAuthenticateCheckList == null)
                    {
                        this.proxyAuthenticateCheckList = new List<string>();
                    }
                    lock (this.proxyAuthenticateCheckList)
                    {
                        this.proxyAuthenticateCheckList.Add(hostName);
                    }
                }
            }
            // Reaching here means the host goes through the proxy, whether or not a prompt ran.
            return false;
        }

        /// <summary>
        /// Returns true only when the HEAD request fails with a WebException carrying a 407
        /// response. A success, any other status, no response or any other exception counts as not
        /// required. The request goes through the wrapped proxy with its current credentials.
        /// </summary>
        private bool IsProxyAuthenticationRequired(Uri targetUrl)
        {
            HttpWebResponse response = null;
            WebRequest request = WebRequest.Create(targetUrl);
            request.Proxy = this.original;
            request.Method = "HEAD";
            try
            {
                using (response = request.GetResponse() as HttpWebResponse)
                {
                }
            }
            catch (WebException exception)
            {
                // The error response is closed too, so its connection goes back to the pool.
                using (response = exception.Response as HttpWebResponse)
                {
                    if ((response != null) && (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
