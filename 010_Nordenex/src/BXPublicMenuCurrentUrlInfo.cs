/*
 * Holds a URL's virtual path and parsed query-string values together as one internal value.
 */
using System.Collections.Specialized;

namespace Nordenex
{
	internal struct BXPublicMenuCurrentUrlInfo
	{
		public string VirtualPath;
		public NameValueCollection Query;
	}
}
