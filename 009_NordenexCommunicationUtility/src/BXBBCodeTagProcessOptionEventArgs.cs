/*
 * Event data carrying a tag's option text, which cannot be changed, and an array of format
 * parameters that a handler may set.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	public class BXBBCodeTagProcessOptionEventArgs : EventArgs
	{
		private object[] formatParameters;

		public object[] FormatParameters
		{
			get { return formatParameters; }
			set { formatParameters = value; }
		}

		private string option;

		public string Option
		{
			get { return option; }
		}

		public BXBBCodeTagProcessOptionEventArgs(string option)
		{
			this.option = option;
		}
	}
}
