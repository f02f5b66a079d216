/*
 * Describes XML namespaces as a URI and name pair whose getters return an empty string in place of
 * null, along with a plain collection type for lists of them.
 */
using System;
using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	public class BXXmlNamespace
	{
		private string _uri;
		private string _name;

		public BXXmlNamespace()
		{
		}

		public BXXmlNamespace(string uri, string name)
		{
			this.Uri = uri;
			this.Name = name;
		}

		public string Uri
		{
			get { return _uri ?? string.Empty; }
			set { _uri = value; }
		}

		public string Name
		{
			get { return _name ?? string.Empty; }
			set { _name = value; }
		}
	}

	public class BXXmlNamespaceCollection : Collection<BXXmlNamespace>
	{
	}
}
