using System;
using System.IO;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Provides interface for BBCode tag processor when its results need to be written to output.
	/// </summary>
	public interface IBXBBCodeTagWriter
	{
		#region Public members

		/// <summary>
		/// Gets collected processor attributes.
		/// </summary>
		BXMessageProcessorAttributes ProcessorAttributes
		{
			// These are the processor attributes gathered for this tag writer.
			get;
		}

		/// <summary>
		/// Gets output the processed result must be written to.
		/// </summary>
		TextWriter Writer
		{
			get;
		}


		/// <summary>
		/// Transfers raw input to <see cref="Writer" />.
		/// </summary>
		/// <param name="input">String to process.</param>
		/// <param name="start">Index in string at which to start writing.</param>
		/// <param name="length">Number of characters to write to <see cref="Writer" />.</param>
		void Transfer(
			string input,
			int start,
			int length);

		/// <summary>
		/// Sets nested BBCode tag processors to process input into the specified writer.
		/// </summary>
		/// <param name="input">Text input to process.</param>
		/// <param name="start">Beginning of processed segment in <paramref name="input" />.</param>
		/// <param name="length">Length of processed segment in <paramref name="input" />.</param>
		/// <param name="filter">Filter that determines whether a tag is allowed to be processed.</param>
		void Process(
			string input,
			int start,
			int length,
			IBXBBCodeTagFilter filter);
		#endregion
	}
}
