namespace Nordenex.CommunicationUtility
{
	using System;

	/// <summary>
	/// <para>A set of flags a tag can have.</para>
	/// </summary>
	[Flags]
	public enum BXHtmlSanitizerTagFlags
	{
		/// <summary>
		/// <para>No flags set, used for bit testing.</para>
		/// </summary>
		None = 0,

		/// <summary>
		/// <para>Tag is allowed. If tag is stripped from the source (e.g. tag is not #Allowed and <see cref="BXHtmlSanitizerStrippedTag" /> was executed), tokenizer passes the tag through as it were allowed. Tag content is stripped.</para>
		/// <para>This means that sanitizer will not test the tag parameters against <see cref="BXHtmlSanitizerTagParameterFlags" />.</para>
		/// </summary>
		Allowed = 0x1,


		/// <summary>
		/// <para>Tag is short.</para>
		/// <para>Tag must be shortened for output when no child tags are found. For example, <tt>&lt;b&gt;&lt;/b&gt;</tt> is transformed to <tt>&lt;b /&gt;</tt>.</para>
		/// <para>This must only be used for empty <see cref="BXHtmlSanitizerTagFlags.Preformatted">preformatted</see> tags.</para>
		/// </summary>
		Short = 0x2,

		/// <summary>
		/// <para>Tag content and tag are ignored. Tokenizer behaves like tag is not allowed and content should be removed.</para>
		/// <para>Implies #Preformatted and not #TagsOnly.</para>
		/// </summary>
		CutWithContent = 0x4,

		/// <summary>
		/// <para>Tag content is ignored. Tokenizer behaves like tag is not allowed, but content should not be removed.</para>
		/// <para>Implies #Preformatted.</para>
		/// </summary>
		TagsOnly = 0x8,

		/// <summary>
		/// <para>Tag content is preformatted.</para>
		/// <para>This prevents tokenizer from executing recognition of other tags inside tag, which would result in a <see cref="BXHtmlSanitizerNoEndTag" /> event being raised for nested tag.</para>
		/// </summary>
		Preformatted = 0x10,

		/// <summary>
		/// <para>Tag is allowed to be empty.</para>
		/// <para>Requires usage <see cref="BXHtmlSanitizerCommentTag" />. This flag allows code elements like <tt>&lt;img /&gt;</tt>.</para>
		/// </summary>
		CanBeEmpty = 0x20,

		/// <summary>
		/// <para>Tag is closed by encountering an open tag.</para>
		/// <para>No close tag is required for this tag.</para>
		/// </summary>
		ClosedByOpenTag = 0x40,

		/// <summary>
		/// <para>Tag is closed by encountering a close tag.</para>
		/// <para>No close tag is required for this tag.</para>
		/// <para>This will not work for tags with implied open or close tags.</para>
		/// </summary>
		ClosedByParent = 0x80,

		/// <summary>
		/// <para>Closing any open tags is allowed when encountering this tag.</para>
		/// </summary>
		Block = 0x100,

		/// <summary>
		/// <para>An open tag of this type closes block tags.</para>
		/// </summary>
		ClosedByBlock = 0x200,

		/// <summary>
		/// <para>Closes any open block tags.</para>
		/// </summary>
		ClosedByOpenBlock = 0x400,
	}
}
