/*
 * Returns an IP literal unchanged, otherwise the first DNS address as text. If the lookup fails,
 * the original FormatException is rethrown.
 */
namespace RALNONO.Common.Net.Ftp
{
	using System;
	using System.Net;

	public class ResolveName
	{
		public static string ResolveDomainNameOnly(string s)
		{
			try
			{
				IPAddress.Parse (s);
				return s;
			}
			catch (FormatException e)
			{
				try
				{
					System.Net.IPHostEntry host = Dns.GetHostEntry (s);
					return host.AddressList[0].ToString ();
				}
				catch
				{
					throw e;
				}
			}
		}
	}
}
