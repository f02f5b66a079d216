/*
 * Pairs an event id and name with a listener and passes each received command on to that listener.
 * Its hash depends on the name and the listener's runtime type, not on the id.
 */
using System;

namespace Nordenex.Modules
{
	/// <summary>
	/// Describes an event that holds reference to its listener
	/// </summary>
	public class BXEvent : IBXMessageReceiver
	{
		public BXEvent()
		{
		}

		public BXEvent(int id, string eventName, IBXMessageReceiver listener)
			: this()
		{
			Id = id;
			EventName = eventName;
			Handler = listener;
		}

		private int _id;
		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		private string _eventName;
		public string EventName
		{
			get { return _eventName; }
			set { _eventName = value; }
		}

		private IBXMessageReceiver _handler;
		public IBXMessageReceiver Handler
		{
			get { return _handler; }
			set { _handler = value; }
		}

		#region IBXMessageReceiver Members

		public override int GetHashCode()
		{
			string name = EventName;
			string hNmae = Handler != null ? Handler.GetType().FullName : null;

			// Null name or listener hash as an empty string.
			if (name == null)
				name = String.Empty;
			if (hNmae == null)
				hNmae = String.Empty;

			int hash1 = name.GetHashCode();
			int hash2 = hNmae.GetHashCode();

			// Shift-and-add equals hash1 * 33, then XOR mixes in the type hash; hash1 = 2 gives 66
			// ^ hash2.
			int retval = ((hash1 << 5) + hash1) ^ hash2;
			return retval;
		}

		public void ReceiveMessage(BXCommand command)
		{
			// Handler must be set before any command arrives.
			Handler.ReceiveMessage(command);
		}

		#endregion
	}
}
