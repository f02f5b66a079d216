namespace Nordenex.Components
{
	using System;
	using System.Text;
	using System.Web;
	using Nordenex.DataTypes;
	using Nordenex.UI;

	/// <summary>
	/// One server control tag found in a parsed page: its prefix, name, id and attributes, the
	/// markup it was read from, and the control created for it.
	/// </summary>
	public class BXComponentProxy : IBXChangeable
	{
		private string id;
		private string tagPrefix;
		private string tagName;
		private string innerHtml;
		internal string innerContent;
		private BXParamsBag<string> attributes = new BXParamsBag<string>();
		private BXComponent instance;
		private IncludeComponent include;
		private bool isDirty;

		public BXComponentProxy()
		{
		}

		public BXComponentProxy(string tagPrefix, string tagName, string id)
		{
			this.tagPrefix = tagPrefix;
			this.tagName = tagName;
			this.id = id;
		}

		public string Id
		{
			get { return id; }
			set { id = value; }
		}

		public string TagPrefix
		{
			get { return tagPrefix; }
			set { tagPrefix = value; }
		}

		public string TagName
		{
			get { return tagName; }
			set { tagName = value; }
		}

		/// <summary>
		/// Markup of the tag as it stands in the page; Save replaces it with Render().
		/// </summary>
		public string InnerHtml
		{
			get { return innerHtml; }
			set { innerHtml = value; }
		}

		/// <summary>
		/// Tag attributes except ID and runat.
		/// </summary>
		public BXParamsBag<string> Attributes
		{
			get { return attributes; }
		}

		public BXComponent Instance
		{
			get { return instance; }
			set { instance = value; }
		}

		public IncludeComponent Include
		{
			get { return include; }
			set { include = value; }
		}

		public bool IsDirty
		{
			get { return isDirty; }
			set { isDirty = value; }
		}

		/// <summary>
		/// Writes the tag back from the current id and attributes; the content between the
		/// opening and closing tag is kept as it was read.
		/// </summary>
		public string Render()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append('<');
			if (!string.IsNullOrEmpty(tagPrefix))
				sb.Append(tagPrefix).Append(':');
			sb.Append(tagName);

			if (!string.IsNullOrEmpty(id))
				sb.Append(" ID=\"").Append(HttpUtility.HtmlAttributeEncode(id)).Append('"');
			sb.Append(" runat=\"server\"");

			foreach (System.Collections.Generic.KeyValuePair<string, string> attr in attributes)
				sb.Append(' ').Append(attr.Key).Append("=\"").Append(HttpUtility.HtmlAttributeEncode(attr.Value ?? string.Empty)).Append('"');

			if (innerContent == null)
				sb.Append(" />");
			else
			{
				sb.Append('>').Append(innerContent).Append("</");
				if (!string.IsNullOrEmpty(tagPrefix))
					sb.Append(tagPrefix).Append(':');
				sb.Append(tagName).Append('>');
			}

			return sb.ToString();
		}
	}
}
