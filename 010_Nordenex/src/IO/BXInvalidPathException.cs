/*
 * An exception for path strings that fail character validation; BXPath raises it when a path holds
 * invalid characters, and the constructors all pass through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Nordenex.IO
{
	/// <summary>
	/// Exception that is thrown by path manipulation methods.
	/// </summary>
	[Serializable]
	public class BXInvalidPathException : Exception
	{
		#region Constructors

		public BXInvalidPathException()
			: base()
		{
		}

		public BXInvalidPathException(string message)
			: base(message)
		{
		}

		public BXInvalidPathException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Deserialization calls this constructor to rebuild the exception, as the Serializable
		/// attribute requires.
		/// </summary>
		protected BXInvalidPathException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		#endregion
	}
}
