namespace Nordenex.IO
{
	/// <summary>
	///		<para>
	///		Specifies type of a path.
	///		System uses 3 different path types to identify physical or logical locations of 
	///		system entities like directories, pages, etc.
	///		</para>
	///		<para>
	///		For example, the path to one page is can be published into one of the following formats:
	///		<code>
	///		c:\Inetpub\WWWRoot\MyWebSite\WebPage1.aspx
	///		~/WebPage1.aspx
	///		/MyWebSite/WebPage1.aspx
	///		</code>
	///		</para>
	///		<para>
	///		The 3 path formats are virtual relative, virtual absolute and phisical.
	///		</para>
	///		<para>
	///		If path has virtual relative type it contains the tilda (~) character at the start.
	///		This is a path relative to the web site.
	///		</para>
	///		<para>
	///		If path has virtual absolute type it starts with a directory separator.
	///		This is a path relative to the domain of the web site.
	///		</para>
	///		<para>
	///		Physical path is published by using system file format:
	///		<code>
	///		c:\Inetpub\WWWRoot\MyWebSite\WebPage1.aspx
	///		</code>
	///		</para>
	/// </summary>
	public enum BXPathType
	{
		/// <summary>
		/// Represents a physical path.
		/// </summary>
		/// <remarks>
		/// Physical path is published by using system file format. For example:<br/>
		/// <code>
		/// c:\Inetpub\WWWRoot\MyWebSite\WebPage1.aspx
		/// </code>
		/// </remarks>
		Physical,

		/// <summary>
		/// Represents a path relative to the root of application, that begins with tilda (~) character.
		/// </summary>
		/// <remarks>
		///		The example of this path shown below: <br/>
		///		<code>
		///		~/WebPage1.aspx
		///		</code>
		/// </remarks>
		VirtualRelative,

		/// <summary>
		/// Represents a path relative to the domain of web site, that begins with a directory separator.
		/// </summary>
		/// <remarks>
		///		The example of this path shown below: <br/>
		///		<code>
		///		/MyWebSite/WebPage1.aspx
		///		</code>
		/// </remarks>
		VirtualAbsolute,

		/// <summary>
		/// Represents a path which actual type is unknown. 
		/// </summary>
		Undefined
	}
}
