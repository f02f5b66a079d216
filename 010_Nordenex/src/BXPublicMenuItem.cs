/*
 * Models one entry of a public menu: a title, a sort value, a display condition, a name/value
 * parameter and a list of links, where the first link doubles as the primary Link. IsSelected asks
 * DoesCorrespondToCurrent whether any link matches any URL in BXPublicMenu.CurrentUrls through
 * UrlIsSelected, and falls back to asking the children recursively. IsAccessible evaluates the
 * condition against HttpContext.Current, by path prefix, user roles, time window or request
 * parameter. Children and Parent are assigned only by code inside the assembly; Clone yields a
 * detached copy that may cache IsSelected. ReadXml and WriteXml round-trip the item through a
 * menuItem element.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Services.Xml;

namespace Nordenex
{
	#region BXPublicMenuItem

	public class BXPublicMenuItem : IXmlSerializable
	{
		#region Construction

		public BXPublicMenuItem()
		{
			// The list starts empty, so Link reads as "" until a link is set; the hierarchy stays
			// null until assembly code assigns it.
			this.links = new List<string>();
			this.children = null;
			this.parent = null;
		}

		#endregion

		#region Basic properties

		private string title;

		private int sort;

		private ConditionType conditionType;
		private string condition;
		private string paramName;
		private string paramValue;
		private List<string> links;

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// The getter maps an empty list or a null first entry to "". The setter overwrites
		/// links[0], or appends when the list is empty, and never touches the other links.
		/// </summary>
		public string Link
		{
			get
			{
				if (links.Count == 0)
				{
					return "";
				}
				return links[0] ?? "";
			}
			set
			{
				if (links.Count != 0)
				{
					links[0] = value;
				}
				else
				{
					links.Add(value);
				}
			}
		}

		/// <summary>
		/// Stores the Link string in currentLink so InternalLinkRepresentation can detect a change
		/// later. Absolute URIs are returned unchanged. Other links are converted to app-relative
		/// form and are trimmed only when they contain no '?', so a query string keeps its
		/// surrounding text as is.
		/// </summary>
		private string BuildInternalLinkRepresentation()
		{
			currentLinkRepresentation = currentLink = Link;
			if (BXUri.GetUriType(currentLinkRepresentation) == BXUriType.Absolute)
			{
				return currentLinkRepresentation;
			}
			currentLinkRepresentation = BXUri.ToAppRelativeUri(currentLinkRepresentation);
			if (!currentLinkRepresentation.Contains("?"))
			{
				currentLinkRepresentation = currentLinkRepresentation.Trim();
			}
			return currentLinkRepresentation;
		}

		/// <summary>
		/// The comparison is by reference, not by text: assigning a new string object rebuilds the
		/// value even when the text is equal, while an unchanged Link reuses the cached
		/// representation.
		/// </summary>
		internal string InternalLinkRepresentation
		{
			get
			{
				if (!Object.ReferenceEquals(currentLink, Link))
				{
					return BuildInternalLinkRepresentation();
				}
				return currentLinkRepresentation;
			}
		}

		public int Sort
		{
			get { return sort; }
			set { sort = value; }
		}

		public ConditionType ConditionType
		{
			get { return conditionType; }
			set { conditionType = value; }
		}

		public string Condition
		{
			get { return condition; }
			set { condition = value; }
		}

		public string ParamName
		{
			get { return paramName; }
			set { paramName = value; }
		}

		public string ParamValue
		{
			get { return paramValue; }
			set { paramValue = value; }
		}

		public List<string> Links
		{
			get { return links; }
			set { links = value; }
		}

		#endregion

		#region Hierarchy properties

		private BXPublicMenuItemCollection children;
		private BXPublicMenuItem parent;

		public BXPublicMenuItemCollection Children
		{
			get { return children; }
			internal set { children = value; }
		}

		public BXPublicMenuItem Parent
		{
			get { return parent; }
			internal set { parent = value; }
		}

		#endregion

		#region Access properties

		/// <summary>
		/// Set only through Clone(bool); it defaults to false, so a newly constructed item
		/// recomputes IsSelected on every read.
		/// </summary>
		private bool allowCaching;

		/// <summary>
		/// An item is selected when its own links match a current URL or when any child is
		/// selected, checked depth first and stopping at the first selected child. With caching on,
		/// the first result is stored in isSelected, and this class never clears it.
		/// </summary>
		public bool IsSelected
		{
			get
			{
				if (allowCaching && isSelected.HasValue)
				{
					return isSelected.Value;
				}
				bool result = DoesCorrespondToCurrent();
				if (!result && children != null)
				{
					foreach (var item in children)
					{
						if (item.IsSelected)
						{
							result = true;
							break;
						}
					}
				}
				if (allowCaching)
				{
					isSelected = result;
				}
				return result;
			}
		}

		/// <summary>
		/// None always grants access. Every other case returns true only when its test passes and
		/// otherwise breaks out to the final false, so an unlisted ConditionType also denies
		/// access.
		/// </summary>
		public bool IsAccessible
		{
			get
			{
				HttpContext context = HttpContext.Current;
				string requestPath = BXUri.ToRelativeUri(context.Request.AppRelativeCurrentExecutionFilePath);
				switch(ConditionType)
				{
					case ConditionType.None: return true;

					// This is a plain string prefix test on the relative paths, so a condition of
					// "/docs" also admits "/docs2/page".
					case ConditionType.FileOrFolder:
						if (requestPath.StartsWith(BXUri.ToRelativeUri(Condition)))
						{
							return true;
						}
						break;

					case ConditionType.Group:
						// An empty group condition admits everyone. Otherwise access needs at
						// least one of the user's roles to appear in the parsed list, matched
						// exactly by List.Contains.
						if (String.IsNullOrEmpty(Condition))
						{
							return true;
						}
						List<string> conditionList = new List<string>(BXStringUtility.StringToList(Condition));
						string[] principalRoles = (context.User as BXPrincipal).GetAllRoles();
						foreach (string principalRole in principalRoles)
						{
							if (conditionList.Contains(principalRole))
							{
								return true;
							}
						}
						break;

					case ConditionType.Time:
						DateTime timeFrom = DateTime.MinValue;
						DateTime timeTo = DateTime.MaxValue;
						// The parsed interval supplies [from, to], which overwrite the
						// MinValue/MaxValue defaults. Both ends are inclusive and are compared
						// with local DateTime.Now.
						var timeInterval = BXStringUtility.StringToTimeInterval(Condition);
						timeFrom = timeInterval[0];
						timeTo = timeInterval[1];
						if (DateTime.Now >= timeFrom && DateTime.Now <= timeTo)
						{
							return true;
						}
						break;

					case ConditionType.Url:
						if (context != null && context.Request != null)
						{
							// With one part, the parameter only has to exist in any collection
							// searched by the request indexer. With two parts, the query-string
							// value must equal the second part ignoring case, so parts
							// ["mode","edit"] accept ?mode=EDIT.
							string[] param = BXStringUtility.StringToParam(Condition);
							if (param.Length == 1 && context.Request[param[0]] != null) // parameter just exists
							{
								return true;
							}
							if (param.Length == 2 && context.Request.QueryString[param[0]] != null && context.Request.QueryString[param[0]].Equals(param[1], StringComparison.InvariantCultureIgnoreCase)) // parameter equals to value
							{
								return true;
							}
						}
						break;
				}
				return false;
			}
		}

		#endregion

		#region Clone

		/// <summary>
		/// Per-item caches: isSelected serves IsSelected when caching is on, and currentLink with
		/// currentLinkRepresentation serve InternalLinkRepresentation.
		/// </summary>
		bool? isSelected;
		string currentLink;
		string currentLinkRepresentation;

		/// <summary>
		/// Returns the absolute form built by BXUri. If constructing the BXUri throws, it returns
		/// the raw Link instead.
		/// </summary>
		public string Href
		{
			get
			{
				string link = Link;
				try
				{
					BXUri uri = new BXUri(link);
					return uri.AbsoluteUri;
				}
				catch
				{
					return link;
				}
			}
		}

		/// <summary>
		/// Copies the data and the link caches into a new links list, so later edits to either
		/// item's links stay separate. isSelected is not copied, so the clone computes selection
		/// afresh. Its children and parent are null, which makes it a detached root.
		/// </summary>
		internal BXPublicMenuItem Clone(bool allowCaching)
		{
			return new BXPublicMenuItem
			{
				title = this.title,
				sort = this.sort,
				conditionType = this.conditionType,
				condition = this.condition,
				paramName = this.paramName,
				paramValue = this.paramValue,
				links = new List<string>(this.links),
				currentLink = this.currentLink,
				currentLinkRepresentation = this.currentLinkRepresentation,
				children = null,
				parent = null,
				allowCaching = allowCaching
			};
		}

		/// <summary>
		/// Keeps this item's own caching setting.
		/// </summary>
		public BXPublicMenuItem Clone()
		{
			return Clone(this.allowCaching);
		}

		#endregion

		#region Helpers

		/// <summary>
		/// A link can be selected only if it is non-absolute and converts without throwing; its
		/// path must equal virtualPath or be a path prefix of it. Then, if the link has no '?',
		/// ends in '?' or carries an empty query, it is selected. Otherwise every link parameter
		/// must be present in query with all of its values. Example: link "/catalog/?id=5" is
		/// selected for query id=5&amp;page=2, but not for page=2 alone.
		/// </summary>
		public static bool UrlIsSelected(string virtualPath, NameValueCollection query, string link)
		{
			string relativePath = null;
			try
			{
				if (BXUri.GetUriType(link) != BXUriType.Absolute)
				{
					relativePath = Nordenex.IO.BXPath.ToVirtualRelativePath(BXUri.GetPath(BXUri.ToRelativeUri(link)));
				}
			}
			catch
			{
				// do nothing
			}
			if (relativePath == null || (!Nordenex.IO.BXPath.EqualsWithSlashAndDefault(virtualPath, relativePath) && !Nordenex.IO.BXPath.StartsWithPath(virtualPath, relativePath)))
			{
				return false;
			}
			// Position of '?' in the link; everything after it is parsed as the link's required
			// query.
			int lastQuestionIndex = link.IndexOf('?');
			if (lastQuestionIndex < 0 || lastQuestionIndex == link.Length - 1)
			{
				return true;
			}
			NameValueCollection linkQuery = HttpUtility.ParseQueryString(link.Substring(lastQuestionIndex + 1));
			if (linkQuery.Count == 0)
			{
				return true;
			}

			// The link requires parameters at this point, so an absent or empty request query
			// cannot satisfy it.
			if (query == null || query.Count == 0)
			{
				return false;
			}

			bool queryBad = false;
			// A missing key or a missing value sets queryBad. The flag is never reset, so any
			// single mismatch makes the result false.
			for (int i = linkQuery.Count - 1; i >= 0; i--)
			{
				string[] urlParameterValues = query.GetValues(linkQuery.GetKey(i));
				if (urlParameterValues == null)
				{
					queryBad = true;
					break;
				}
				string[] checkParameterValues = linkQuery.GetValues(i);
				if (checkParameterValues != null)
				{
					for (int j = checkParameterValues.Length - 1; j >= 0; j--)
					{
						int checkParameterIndex = Array.IndexOf(urlParameterValues, checkParameterValues[j]);
						if (checkParameterIndex < 0)
						{
							queryBad = true;
							break;
						}
					}
				}
			}
			if (!queryBad)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Null links are skipped; an empty Links list yields false.
		/// </summary>
		public bool DoesCorrespondTo(string virtualPath, NameValueCollection query)
		{
			foreach (string link in Links)
			{
				if (link != null && UrlIsSelected(virtualPath, query, link))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tries every URL in the static BXPublicMenu.CurrentUrls and returns true on the first
		/// match.
		/// </summary>
		public bool DoesCorrespondToCurrent()
		{
			foreach (BXPublicMenuCurrentUrlInfo curUrlInfo in BXPublicMenu.CurrentUrls)
			{
				if (DoesCorrespondTo(curUrlInfo.VirtualPath, curUrlInfo.Query))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The same element name is used by ReadXml to recognise an item and by WriteXml to emit
		/// one.
		/// </summary>
		internal static string GetXmlTagName()
		{
			return "menuItem";
		}

		#endregion

		#region XML

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// When the reader is not on a menuItem element, the method returns and leaves the item
		/// untouched. Otherwise it first resets every scalar field and empties links, so values
		/// missing from the XML never survive from earlier state. Children and Parent are not read
		/// here.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			if (reader.MoveToContent() != XmlNodeType.Element || !String.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
			{
				return;
			}
			this.title = this.condition = this.paramName = this.paramValue = String.Empty;
			this.conditionType = ConditionType.None;
			this.sort = 0;
			if (this.links == null)
			{
				this.links = new List<string>();
			}
			if (this.links.Count > 0)
			{
				this.links.Clear();
			}
			
			// ReadSubtree confines reading to this element, and ReadStartElement steps past its
			// start tag. Each following node is then checked by name, and unknown elements are
			// ignored.
			using (XmlReader subReader = reader.ReadSubtree())
			{
				subReader.MoveToContent();
				subReader.ReadStartElement();
				do
				{
					if (subReader.NodeType == XmlNodeType.Element)
					{
						if (String.Equals(subReader.Name, "title", StringComparison.Ordinal))
						{
							this.title = BXXmlHelper.ReadXmlElementString(subReader, String.Empty);
						}
						else
						if (String.Equals(subReader.Name, "sort", StringComparison.Ordinal))
						{
							this.sort = BXXmlHelper.ReadXmlElementInt32(subReader, 0);
						}
						else
						if (String.Equals(subReader.Name, "condition", StringComparison.Ordinal))
						{
							// Enum.Parse is case-sensitive, and an unknown name leaves
							// conditionType at None. MoveToElement returns the reader from the
							// attribute to the element so the next lookup and Read continue
							// correctly.
							if (subReader.MoveToAttribute("type"))
							{
								try
								{
									this.conditionType = (ConditionType)Enum.Parse(typeof(ConditionType), subReader.Value);
								}
								catch
								{
									//bad elements of xml, do nothing
								}
								subReader.MoveToElement();
							}
							if (subReader.MoveToAttribute("value"))
							{
								this.condition = subReader.Value;
								subReader.MoveToElement();
							}
						}
						else
						if (String.Equals(subReader.Name, "param", StringComparison.Ordinal))
						{
							if (subReader.MoveToAttribute("name"))
							{
								this.paramName = subReader.Value;
								subReader.MoveToElement();
							}
							if (subReader.MoveToAttribute("value"))
							{
								this.paramValue = subReader.Value;
								subReader.MoveToElement();
							}
						}
						else
						if (String.Equals(subReader.Name, "links", StringComparison.Ordinal))
						{
							// Only "link" children are collected, appended to links in document
							// order; other elements inside links are skipped.
							using (XmlReader subReader2 = subReader.ReadSubtree())
							{
								subReader2.MoveToContent();
								subReader2.ReadStartElement();
								do
								{
									if (subReader2.NodeType == XmlNodeType.Element && String.Equals(subReader2.Name, "link", StringComparison.Ordinal))
									{
										this.links.Add(BXXmlHelper.ReadXmlElementString(subReader2, String.Empty));
									}
								} while (subReader2.Read());
							}
						}
					}
				} while (subReader.Read());
			}
		}

		/// <summary>
		/// Writes title, sort, condition (the type as its enum name) and param, with null strings
		/// written as empty ones. Null or empty links are skipped, so a list holding only empty
		/// entries produces an empty links element, which reads back as an empty list.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			writer.WriteStartElement(GetXmlTagName());
			writer.WriteStartElement("title");
			writer.WriteValue(this.title ?? String.Empty);
			writer.WriteEndElement();
			writer.WriteStartElement("sort");
			writer.WriteValue(this.sort);
			writer.WriteEndElement();
			writer.WriteStartElement("condition");
			writer.WriteAttributeString("type", this.conditionType.ToString("G"));
			writer.WriteAttributeString("value", this.condition ?? String.Empty);
			writer.WriteEndElement();
			writer.WriteStartElement("param");
			writer.WriteAttributeString("name", this.paramName ?? String.Empty);
			writer.WriteAttributeString("value", this.paramValue ?? String.Empty);
			writer.WriteEndElement();
			if (this.links != null && this.links.Count > 0)
			{
				writer.WriteStartElement("links");
				foreach (string link in this.links)
				{
					if (!String.IsNullOrEmpty(link))
					{
						writer.WriteStartElement("link");
						writer.WriteValue(link);
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		#endregion
	}

	#endregion
}
