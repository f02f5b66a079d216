namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents a delegate used to process a tag that was not used directly by parser core, but was referenced by some other event.</para>
	/// <para>This delegate is called for <see cref="BXHtmlSanitizerStrippedTag" />, <c>HtmlSanitizerMissingStartTag</c>, <c>HtmlSanitizerNoEndTag</c> and <see cref="BXHtmlSanitizerCommentTag" />.</para>
	/// </summary>
	///
	/// <param name="args">Arguments for tag processing.</param>
	public delegate void BXHtmlSanitizerTagProcess(BXHtmlSanitizerTagProcessArgs args);
}
