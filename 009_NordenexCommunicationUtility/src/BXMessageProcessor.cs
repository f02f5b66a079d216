/*
 * Runs text through a chain of processors linked by Next. Process rejects null input, then either
 * lets the subclass's DoProcess handle the slice or, when the processor is disabled, passes it on
 * unchanged. Subclasses call Transfer to hand any slice they don't alter to the next processor, or
 * to write it to the writer if none follows.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.IO;

	public abstract class BXMessageProcessor
	{
		private bool enabled = true;
		private BXMessageProcessor next;

		protected void Transfer(string input, TextWriter writer)
		{
			Transfer(input, 0, input.Length, writer, null);
		}

		/// <summary>
		/// Unlike the five-argument overload, this passes null attributes to the next processor, so
		/// attributes received by the caller are not forwarded.
		/// </summary>
		protected void Transfer(string input, int start, int length, TextWriter writer)
		{
			Transfer(input, start, length, writer, null);
		}

		protected void Transfer(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (next != null)
				next.Process(input, start, length, writer, attributes);
			else
			{
				// The end of the chain writes the slice verbatim; Substring throws if start or
				// length fall outside input.
				writer.Write(input.Substring(start, length));
			}
		}

		protected abstract void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes);

		public BXMessageProcessor Next
		{
			get {return this.next;}
			set {this.next = value;}
		}

		public bool Enabled
		{
			get {return this.enabled;}
			set {this.enabled = value;}
		}

		public void Process(string input, TextWriter writer)
		{
			Process(input, 0, input.Length, writer);
		}

		public void Process(string input, int start, int length, TextWriter writer)
		{
			Process(input, start, length, writer, null);
		}

		public void Process(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			// A disabled processor still forwards its slice, so later processors in the chain keep
			// working.
			if (enabled)
				DoProcess(input, start, length, writer, attributes);
			else
				Transfer(input, start, length, writer, attributes);
		}
	}
}
