/*
 * Holds an indexer's identifier, HTML message, state and optional progress; outside code can only
 * read them, while code in the same assembly sets the internal fields directly.
 */
using System;

namespace Nordenex.Search
{
	public class BXSearchIndexerStatus
	{
		internal string id;
		public string Id { get { return id; } }

		internal string htmlMessage;
		public string HtmlMessage { get { return htmlMessage; } }

		internal BXSearchIndexerState state;
		public BXSearchIndexerState State { get { return state; } }
		
		internal double? progress;
		public double? Progress { get { return progress; } }
		
		internal BXSearchIndexerStatus(string id)
		{
			this.id = id;
		}
		
		/// <summary>
		/// Copies every field into a separate instance.
		/// </summary>
		internal BXSearchIndexerStatus(BXSearchIndexerStatus original)
		{
			this.id = original.id;
			this.htmlMessage = original.htmlMessage;
			this.state = original.state;
			this.progress = original.progress;
		}
	}
}
