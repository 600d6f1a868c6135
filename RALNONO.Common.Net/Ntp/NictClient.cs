/*
 * Measures how far the local clock is from an HTTP time service whose page body holds seconds
 * counted from the Ntp0Time epoch. Each request's round trip is timed and half of it is taken as
 * the one-way delay. The server time is then compared with the local time shifted back by that
 * half.
 */
namespace RALNONO.Common.Net.Ntp
{
	using System;
	using System.IO;
	using System.Net;

	public static class NictClient
	{
		private static readonly string[] Urls 
			= new string[]
			{
				"http://ntp-a1.nict.go.jp/cgi-bin/ntp",
				"http://ntp-b1.nict.go.jp/cgi-bin/ntp",
			};

		private static readonly DateTime Ntp0Time 
			= new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);

		public static TimeSpan GetDelay()
		{
			Exception exception = null;
			double second;

			// URLs are tried in order and the first parsable answer wins. If none succeeds, the
			// last exception is rethrown, or ApplicationException if every body was non-numeric.
			foreach (string url in Urls)
			{
				try
				{
					var request = WebRequest.Create(url) as HttpWebRequest;
					request.Timeout = 10000; // タイムアウトを10秒とする。

					var reqTime = DateTime.UtcNow;

					using (var response = request.GetResponse() as HttpWebResponse)
					{
						var rspTime = DateTime.UtcNow - reqTime;

						// 往復遅延から
						// 受信に要した時間の半分と思われるマイナスTimeSpanを算出
						var delay = DateTime.UtcNow.AddMilliseconds(rspTime.TotalMilliseconds / -2);

						using (var stream = response.GetResponseStream())
						using (var sr = new StreamReader(stream))
						{
							var rspString = sr.ReadToEnd().ToLower();

							// Skips the six characters of <body>; length is the length of the
							// body text.
							var begin = rspString.IndexOf("<body>") + 6;
							var length = rspString.LastIndexOf("</body>") - begin;
							rspString = rspString.Substring(begin, length).Trim();

							// A non-numeric body falls through to the next URL without recording
							// an exception.
							// The service writes a dot as the decimal separator in any culture.
							if (double.TryParse(rspString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out second))
							{
								// Server time minus that local estimate, so a positive result
								// means the local clock is behind. Example: a body worth
								// 12:00:05.000 and a 200 ms round trip ending at local
								// 12:00:00.100 give an estimate of 12:00:00.000 and a result of 5
								// s.
								var diff = Ntp0Time.AddMilliseconds
									(second * 1000) // 秒をミリ秒に変換
									- delay;

								return diff;
							}
						}
					}
				}
				catch (Exception exp)
				{
					exception = exp;
				}
			}

			throw exception ?? new ApplicationException();
		}

		/// <summary>
		/// The same measurement against one URL, with no fallback: network and parse errors
		/// propagate to the caller.
		/// </summary>
		public static TimeSpan GetDelay(string url)
		{
			var request = WebRequest.Create(url) as HttpWebRequest;
			request.Timeout = 10000; // タイムアウトを10秒とする。

			var reqTime = DateTime.UtcNow;

			using (var response = request.GetResponse() as HttpWebResponse)
			{
				var rspTime = DateTime.UtcNow - reqTime;

				// 往復遅延から
				// 受信に要した時間の半分と思われるマイナスTimeSpanを算出
				var delay = DateTime.UtcNow.AddMilliseconds(rspTime.TotalMilliseconds / -2);

				using (var stream = response.GetResponseStream())
				using (var sr = new StreamReader(stream))
				{
					var rspString = sr.ReadToEnd().ToLower();

					var begin = rspString.IndexOf("<body>") + 6;
					var length = rspString.LastIndexOf("</body>") - begin;
					rspString = rspString.Substring(begin, length).Trim();

					var second = double.Parse(rspString, System.Globalization.CultureInfo.InvariantCulture);
					var diff = Ntp0Time.AddMilliseconds
						(second * 1000) // 秒をミリ秒に変換
						- delay;

					return diff;
				}
			}
		}
	}
}
