/*
 * Signals that the user cancelled the proxy credential dialog, with a message from resources.
 */
namespace RALNONO.Common.Net
{
    using System;

    public class CancelProxyAuthenticateException : ApplicationException
    {
        public CancelProxyAuthenticateException()
            : base(RALNONO.Common.Net.Properties.Resources.CancelProxyAuthenticate)
        {
        }
    }
}
