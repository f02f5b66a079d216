/*
 * Parses a query string into a string bag, joining repeated names with commas. It writes the bag
 * back with URL-encoded values, except for keys excluded through SetEncode. RemoveParameter strips
 * every name=value pair for one name from a raw string.
 */
namespace Nordenex.DataTypes
{
	using System;
	using System.Web;
	using System.Collections.Generic;

	public class BXQueryString : BXParamsBag<string>
	{
		/// <summary>
		/// Kept sorted with the default string comparer by inserting at the BinarySearch position,
		/// so the lookups in ToString stay valid.
		/// </summary>
		private List<string> keysToNotEncode = new List<string>();

		public BXQueryString(string queryString)
		{
			FillFromString(queryString);
		}

		internal void FillFromString(string s)
		{
			// Leading spaces, tabs and question marks are dropped, and a null string leaves the
			// bag empty.
			if (s != null)
				s = s.TrimStart(new char[] { ' ', '\t', '?' });

			int l = s != null ? s.Length : 0;
			for (int i = 0; i < l; ++i)
			{
				int start = i;
				int delim = -1;

				// Scans to the next '&' and records only the first '='. So "a=b=c" gives name "a"
				// and value "b=c".
				for (; i < l; ++i)
				{
					char ch = s[i];
					if (ch == '=')
					{
						if (delim < 0)
							delim = i;
					}
					else
						if (ch == '&')
						break;
				}

				string name = null;
				string value = null;
				if (delim >= 0)
				{
					name = s.Substring(start, delim - start);
					value = s.Substring(delim + 1, i - delim - 1);
				}
				else
					value = s.Substring(start, i - start);

				// Segments without '=' or with an empty name, such as "=x", are dropped. "a=1&a=2"
				// gives a = "1,2".
				if (!String.IsNullOrEmpty(name))
				{
					if (ContainsKey(HttpUtility.UrlDecode(name)))
						this[HttpUtility.UrlDecode(name)] = this[HttpUtility.UrlDecode(name)] + "," + HttpUtility.UrlDecode(value);
					else
						Add(HttpUtility.UrlDecode(name), HttpUtility.UrlDecode(value));
				}
			}
		}

		public override string ToString()
		{
			if (Count == 0)
				return String.Empty;

			List<string> pairs = new List<string>();

			foreach (KeyValuePair<string, string> kvp in this)
			{
				// Keys are written as they are. An empty bag gives an empty string, not a lone
				// "?".
				pairs.Add(String.Format("{0}={1}", kvp.Key, (keysToNotEncode.BinarySearch(kvp.Key) < 0) ? HttpUtility.UrlEncode(kvp.Value) : kvp.Value));
			}

			return "?" + String.Join("&", pairs.ToArray());
		}

		public void SetEncode(string key, bool value)
		{
			if (key == null)
				return;

			if (value)
			{
				int pos = keysToNotEncode.BinarySearch(key);
				if (pos >= 0)
				{
					keysToNotEncode.RemoveAt(pos);
				}
			}
			else
			{
				int pos = keysToNotEncode.BinarySearch(key);
				if (pos < 0)
				{
					// ~pos is the insertion point that keeps the list sorted.
					keysToNotEncode.Insert(~pos, key);
				}
			}
		}
		
		public static string RemoveParameter(string parameterName, string queryString)
		{
			if(String.IsNullOrEmpty(parameterName))
				throw new ArgumentException("Is not defined!", "parameterName");
			
			if(String.IsNullOrEmpty(queryString))
				throw new ArgumentException("Is not defined!", "queryString");
			
			string querystring = queryString;
			string patern = parameterName + "=";
			int index = -1;

			// Repeats until no "name=" text remains anywhere, ignoring case. For a=1&b=2&a=3 with
			// name a, "a=1&" is removed first, then "a=3", and the trailing '&' is trimmed,
			// leaving b=2.
			while(!String.IsNullOrEmpty(querystring) && (index = querystring.IndexOf(patern, 0, StringComparison.InvariantCultureIgnoreCase)) >= 0)
			{				
				if(querystring.Length > index + patern.Length)
				{
					// выделяем всю строку вида name=value	
					int end = querystring.IndexOf("&", index + patern.Length);
					if(end >= 0) {
						// The removed length includes the '&' that follows the value.
						int length = end - index + 1;
		
						querystring = querystring.Remove(index, length);
					}
					else {
						querystring = querystring.Remove(index);
					}
				}	
				else
				{
					querystring = querystring.Remove(index);
				}
				
				if(!String.IsNullOrEmpty(querystring) && querystring[0] == '&')
				{
					if(querystring.Length > 1)
						querystring = querystring.Substring(1);
					else
						querystring = String.Empty;
				}

				if(!String.IsNullOrEmpty(querystring) && querystring[querystring.Length - 1] == '&')
				{
					if(querystring.Length > 1)
						querystring = querystring.Remove(querystring.Length - 1);
					else
						querystring = String.Empty;
				}
			}

			return querystring;
		}		
	}
}
