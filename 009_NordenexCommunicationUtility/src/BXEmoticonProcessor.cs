/*
 * Internal message processor that overrides the shared DoProcess step used by the other
 * BXMessageProcessor subclasses.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	internal class BXEmoticonProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, System.IO.TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
