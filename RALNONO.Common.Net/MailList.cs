using System;
using System.Collections.Generic;

namespace RALNONO.Common.Net
{
	/// <summary>
	/// MailListItem のコレクション。
	/// </summary>
	public class MailList : List<MailListItem>
	{
		/// <summary>
		/// MailList クラスのインスタンスを生成します。
		/// </summary>
		public MailList()
		{
		}

		/// <summary>
		/// MailListItem.Numberプロパティによる並び替えを行います。
		/// </summary>
		public void SortByNumber ()
		{
			// Uses MailListItem.CompareTo, ascending by Number. List.Sort is unstable, so items
			// with equal numbers may swap.
			this.Sort ();
		}
	}
}
