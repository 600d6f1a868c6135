using System;

namespace RALNONO.Common.Net
{
	public class MailListItem : IComparable
	{
		private int    number     = 0;
		private int    size       = 0;
		private string numberString = string.Empty;
		private string sizeString   = string.Empty;

		/// <summary>
		/// Both strings must parse as int or int.Parse throws. The originals are kept unchanged for
		/// NumberString and SizeString.
		/// </summary>
		public MailListItem (string numberString, string sizeString)
		{
			// Initialize valuables.
			this.number = int.Parse (numberString);
			this.size   = int.Parse (sizeString);
			this.numberString = numberString;
			this.sizeString   = sizeString;
		}

		/// <summary>
		/// Get original number string.
		/// </summary>
		public string NumberString
		{
			get
			{
				return this.numberString;
			}
		}

		/// <summary>
		/// Get original size string.
		/// </summary>
		public string SizeString
		{
			get
			{
				return this.sizeString;
			}
		}

		/// <summary>
		/// Get number(Parsed by int).
		/// </summary>
		public int Number
		{
			get
			{
				return this.number;
			}
		}

		/// <summary>
		/// Get size(Parsed by int).
		/// </summary>
		public int Size
		{
			get
			{
				return this.size;
			}
			// Changes only the parsed size; SizeString keeps the constructor text.
			set
			{
				this.size = value;
			}
		}

		/// <summary>
		/// Compares between this instance and obj.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(Object obj)
		{
			MailListItem item = obj as MailListItem;
			// The sign gives the order: Number 3 against 7 returns -4, so lower numbers sort
			// first.
			return this.Number - item.Number;
		}
	}
}
