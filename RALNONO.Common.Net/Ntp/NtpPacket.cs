/*
 * Builds and reads 48-byte NTP headers for a client clock-offset check. CreateSendPacket fills in
 * a request stamped with the send time. A packet built from the reply records its arrival time,
 * and DifferentTimeSpan combines that time with the timestamps the server returned.
 */
namespace RALNONO.Common.Net.Ntp
{
	using System;

	/// <summary>
	/// NTPパケット（RFC 5905 の 48 バイトのヘッダー）
	/// </summary>
	public class NtpPacket
	{
		#region 定数

		/// <summary>
		/// NTPのタイムスタンプの起点（1900/01/01 UTC）
		/// </summary>
		private static readonly DateTime Ntp0Time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private const int HeaderLength = 48;
		private const int OriginateTimestampOffset = 24;
		private const int ReceiveTimestampOffset = 32;
		private const int TransmitTimestampOffset = 40;

		#endregion

		#region コンストラクタ

		/// <summary>
		/// 受信したデータからパケットを作る。受信した時刻を T4 として記録する。
		/// </summary>
		/// <param name="received">受信データ</param>
		public NtpPacket(byte[] received)
		{
			// The arrival time T4 is taken when the object is built, so a reply should be wrapped
			// as soon as it is received.
			this.destinationTime = DateTime.UtcNow;
			this.packetData = received;
		}

		#endregion

		#region プロパティ

		/// <summary>
		/// 送受信するデータ
		/// </summary>
		public byte[] PacketData
		{
			get { return this.packetData; }
		}

		/// <summary>
		/// サーバーの時刻とローカルの時刻の差（サーバー − ローカル）。
		/// offset = ((T2 - T1) + (T3 - T4)) / 2
		/// </summary>
		public TimeSpan DifferentTimeSpan
		{
			get
			{
				DateTime t1 = ReadTimestamp(this.packetData, OriginateTimestampOffset);
				DateTime t2 = ReadTimestamp(this.packetData, ReceiveTimestampOffset);
				DateTime t3 = ReadTimestamp(this.packetData, TransmitTimestampOffset);
				// Example: T1 10.0 s, T2 10.5 s, T3 10.6 s and T4 10.3 s give (0.5 + 0.3) / 2 =
				// 0.4 s, so the server is 0.4 s ahead. T1 comes from the originate field, where
				// the server echoes the client's transmit time.
				return TimeSpan.FromTicks(((t2 - t1) + (t3 - this.destinationTime)).Ticks / 2);
			}
		}

		#endregion

		#region メソッド

		/// <summary>
		/// 送信用のパケット（LI=0, VN=4, Mode=3 クライアント）を作る。送信時刻 T1 を Transmit Timestamp に入れる。
		/// </summary>
		public static NtpPacket CreateSendPacket()
		{
			byte[] data = new byte[HeaderLength];
			data[0] = 0x23;
			WriteTimestamp(data, TransmitTimestampOffset, DateTime.UtcNow);
			return new NtpPacket(data);
		}

		private static DateTime ReadTimestamp(byte[] data, int offset)
		{
			ulong seconds = 0;
			ulong fraction = 0;
			for (int i = 0; i < 4; i++)
			{
				seconds = (seconds << 8) | data[offset + i];
				fraction = (fraction << 8) | data[offset + 4 + i];
			}

			// Timestamps are big-endian 32-bit seconds followed by a 32-bit fraction. Multiplying
			// the fraction by ticks per second and shifting right 32 converts it to ticks; for
			// example, 0x80000000 gives 5,000,000 ticks, which is 0.5 s.
			return Ntp0Time.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
		}

		private static void WriteTimestamp(byte[] data, int offset, DateTime time)
		{
			long ticks = (time - Ntp0Time).Ticks;
			ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
			// The remainder is less than one second of ticks, so shifting it left 32 bits and
			// dividing gives the 32-bit fraction without overflowing ulong.
			ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
			for (int i = 3; i >= 0; i--)
			{
				// Filling bytes 3 down to 0 while shifting right stores each value most
				// significant byte first.
				data[offset + i] = (byte)seconds;
				data[offset + 4 + i] = (byte)fraction;
				seconds >>= 8;
				fraction >>= 8;
			}
		}

		#endregion

		#region 変数
		private byte[] packetData;
		private DateTime destinationTime;
		#endregion
	}
}
