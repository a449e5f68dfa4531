/*
 * Declares DataItemViewItem's state flags; None is its only member.
 */
using System;

namespace Obvirio.Telvivex.DA
{
	public partial class DataItemViewItem
	{
		[Flags]
		public enum StateFlags : long
		{
			None = 0
		}
	}
}
