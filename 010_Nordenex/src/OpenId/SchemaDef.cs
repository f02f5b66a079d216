/*
 * Pairs an alias with a schema Uri. The string constructor parses the text with new Uri, which
 * throws on malformed or relative input. ToString returns the AbsoluteUri.
 */
using System;

namespace Nordenex.OpenId
{
	public class SchemaDef
	{
		string alias;
		Uri infoSchema;

		public SchemaDef(string alias, string uri)
		{
			this.alias = alias;
			infoSchema = new Uri(uri);
		}

		public SchemaDef(string alias, Uri uri)
		{
			this.alias = alias;
			this.infoSchema = uri;
		}

		public string Alias
		{
			get { return alias; }
		}

		public Uri Uri
		{
			get { return infoSchema; }
		}

		public override string ToString()
		{
			return Uri.AbsoluteUri;
		}
	}
}
