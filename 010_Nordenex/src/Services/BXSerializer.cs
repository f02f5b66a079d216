/*
 * Converts object graphs to and from a text format in which each value is a type tag, a colon, a
 * payload and a closing semicolon, such as "i:42;" or "b:1;", with strings quoted and escaped by
 * backslashes. GetTypeStr maps a runtime type to its tag and GetStrType maps a tag back; both
 * recurse through the "a:", "l:" and "p:" prefixes for arrays, lists and BXParamsBag. Containers
 * are written as tag:count:{items}; and read back by DeserializeInternal, which moves one shared
 * position through the string. Values whose type has no tag are written as "n;" and come back as
 * null.
 */
using System;
using System.Data.SqlTypes;
using System.Text;
using System.Collections;
using Nordenex.DataTypes;
namespace Nordenex.Services
{
	public class BXSerializer
	{
		/// <summary>
		/// These are the tag letters that carry an element type. The deserializer uses them to skip
		/// nested prefixes two characters at a time.
		/// </summary>
		private const string Generics = "apl";

		private static readonly Type ParamsBagType = typeof(BXParamsBag<>);
		private static readonly Type ListType = typeof(System.Collections.Generic.List<>);

		/// <summary>
		/// BXParamsBag and List are checked before everything else; since the serializer treats
		/// BXParamsBag as IDictionary, an earlier dictionary test would tag it "d". For example,
		/// List&lt;long[]&gt; becomes "l:a:i64". Both float and double map to "f", so a float reads
		/// back as double.
		/// </summary>
		private static string GetTypeStr(Type t)
		{
			if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(ParamsBagType))
				return "p:" + GetTypeStr(t.GetGenericArguments()[0]);

			if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(ListType))
				return "l:" + GetTypeStr(t.GetGenericArguments()[0]);

			if (t.Equals(typeof(string)))
				return "s";
			else if (t.Equals(typeof(int)))
				return "i";
			else if (t.Equals(typeof(long)))
				return "i64";
			else if (t.Equals(typeof(bool)))
				return "b";
			else if(t.Equals(typeof(double)) || t.Equals(typeof(float)))
				return "f";
			else if(t.Equals(typeof(DateTime)))
				return "t";
            else if (t.Equals(typeof(SqlGuid)))
                return "sqlGuid";
            else if (t.IsArray)
                return "a:" + GetTypeStr(t.GetElementType());
            else if (typeof(IDictionary).IsAssignableFrom(t))
                return "d";

			return "o";
		}

		/// <summary>
		/// "sqlGuid" is matched whole before the first-letter switch, because its leading 's' would
		/// otherwise map it to string. A container tag drops its two-character prefix and recurses,
		/// so "a:i" gives int[] and "p:s" gives BXParamsBag&lt;string&gt;.
		/// </summary>
		private static Type GetStrType(string c)
		{
			switch (c)
			{
                case "sqlGuid":
                    return typeof(SqlGuid);
			}
			switch (c[0])
			{
				case 's':
					return typeof(string);
				case 'i':
					return c.StartsWith("i64") ? typeof(long) : typeof(int);
				case 'b':
					return typeof(bool);
				case 'f':
					return typeof(double);
				case 'a':
					return GetStrType(c.Substring(2)).MakeArrayType();
				case 'p':
					return ParamsBagType.MakeGenericType(new Type[] { GetStrType(c.Substring(2)) });
				case 'l':
					return ListType.MakeGenericType(new Type[] { GetStrType(c.Substring(2)) });
				case 'd':
					return typeof(IDictionary);
				case 't':
					return typeof(DateTime);
				default:
					return typeof(object);
			}
		}

		public static string Serialize(object obj)
		{
			return Serialize(obj, true);
		}

		public static string Serialize(object obj, bool xmlSafe)
		{
			// A new hash list is made on each call, so the repeat detection spans only one graph.
			ArrayList objhashes = new ArrayList();
			return SerializeInternal(obj, objhashes, xmlSafe).ToString();
		}

		private static StringBuilder SerializeInternal(object obj, ArrayList hashes, bool xmlSafe)
		{
			StringBuilder sb = new StringBuilder();

			string type = (obj == null) ? "n" : GetTypeStr(obj.GetType());

			// The switch goes by first letter, so "sqlGuid" arrives under 's' and "i64" under 'i'.
			switch (type[0])
			{
				case 'n':
					return sb.Append("n;");
				case 's':
                    if (type == "sqlGuid")
                    {
                        return sb.Append("sqlGuid:" + obj.ToString() + ";");
                    }
					string s = (string)obj;
					if (xmlSafe)
					{
						// "\r\n" is replaced before a lone "\r"; in the other order a CRLF would
						// turn into two line feeds.
						s = s.Replace("\r\n", "\n");
						s = s.Replace("\r", "\n");
					}
					// Backslashes are doubled before quotes are escaped; otherwise the backslash
					// added for a quote would be doubled too. For example, a"b becomes s:"a\"b";.
					return sb.Append("s:\"" + s.Replace(@"\", @"\\").Replace(@"""", @"\""") + "\";");
				case 'b':
					return sb.Append("b:" + (((bool) obj) == true ? "1" : "0") + ";");
				case 'i':
					if (type == "i64")
						return sb.Append("i64:" + obj.ToString() + ";");
					else
						return sb.Append("i:" + obj.ToString()+";");
				case 'f':
					// The invariant culture keeps '.' as the decimal point, which the reader
					// parses first.
					return sb.Append("f:" + Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture) + ";");
				case 't':
					string time = ((DateTime)obj).ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
					return sb.Append("t:\"" + time + "\";");
				case 'a':
					// Each container records its hash code, and a container whose hash code was
					// already recorded is written as "n;". The parent's count stays correct
					// because one token is still written in that slot.
					if (hashes.Contains(obj.GetHashCode()))
						return sb.Append("n;");
					hashes.Add(obj.GetHashCode());
					Array array = (Array)obj;
					// The doubled brace "{{" yields a literal '{', so the int array {1,2,3}
					// becomes "a:i:3:{i:1;i:2;i:3;};".
					sb.AppendFormat(type + ":{0}:{{", array.Length);
					for (int i = 0; i < array.Length; i++)
					{
						sb.Append(SerializeInternal(array.GetValue(i), hashes, xmlSafe));
					}
					sb.Append("};");
					return sb;
				case 'l':
					if (hashes.Contains(obj.GetHashCode()))
						return sb.Append("n;");
					hashes.Add(obj.GetHashCode());
					IList l = ((IList)obj);
					sb.AppendFormat(type + ":{0}:{{", l.Count);
					for (int i = 0; i < l.Count; i++)
					{
						sb.Append(SerializeInternal(l[i], hashes, xmlSafe));
					}
					sb.Append("};");
					return sb;
				case 'd':
					if (hashes.Contains(obj.GetHashCode()))
						return sb.Append("n;");
					hashes.Add(obj.GetHashCode());
					IDictionary d = ((IDictionary)obj);
					// The count is the number of entries, and each entry writes a key and then a
					// value, so the reader takes twice that many tokens.
					sb.Append("d:" + d.Count + ":{");
					foreach (DictionaryEntry e in d)
					{
						sb.Append(SerializeInternal(e.Key, hashes, xmlSafe));
						sb.Append(SerializeInternal(e.Value, hashes, xmlSafe));
					}
					sb.Append("};");
					return sb;
				case 'p':
					if (hashes.Contains(obj.GetHashCode()))
						return sb.Append("n;");
					hashes.Add(obj.GetHashCode());
					IDictionary p = (IDictionary)obj;
					// The tag keeps its element type, as in "p:s:2:{", so the reader can rebuild
					// the same generic bag.
					sb.Append(type + ":" + p.Count + ":{");
					foreach (DictionaryEntry e in p)
					{
						sb.Append(SerializeInternal(e.Key, hashes, xmlSafe));
						sb.Append(SerializeInternal(e.Value, hashes, xmlSafe));
					}
					sb.Append("};");
					return sb;
				default:
					sb.Append("n;");
					return sb;
			}
		}
		public static object Deserialize(string str)
		{
			return Deserialize(str, true);
		}

		public static object Deserialize(string str, bool xmlSafe)
		{
			// The position starts at zero, and every nested call advances it by reference past the
			// token it consumed.
			int pos = 0;
			return DeserializeInternal(str, ref pos, xmlSafe);
		}

		private static object DeserializeInternal(string str, ref int pos, bool xmlSafe)
		{
			if (str == null || str.Length <= pos)
				return null;

			int end, begin, len;
			string val, slen, typeTag;
			switch (str[pos])
			{
				case 'n':
					// "n;" takes two characters.
					pos = pos + 2;
					return null;
				case 'b':
					// In "b:1;" the flag sits two characters past the tag, and the token takes
					// four characters.
					char b = str[pos + 2];
					pos = pos + 4;
					return b == '1';
				case 'i':
					// "i:" plus the digits plus ';' takes 3 plus the digit count, and "i64:" takes
					// 5 plus it; "i:-7;" moves the position by 5.
					bool islong = str.Length > pos+2 && str.Substring(pos, 3) == "i64";
					begin = str.IndexOf(":",pos) + 1;
					end = str.IndexOf(";",begin);
					val = str.Substring(begin, end-begin);
					pos = pos + (islong ? 5 : 3) + val.Length;
					if (islong)
						return Int64.Parse(val);
					else
						return Int32.Parse(val);
				case 'f':
					begin = str.IndexOf(":",pos) + 1;
					end = str.IndexOf(";",begin);
					val = str.Substring(begin, end-begin);
					// The value is parsed with the invariant culture first, and with the current
					// culture only if that fails.
					pos = pos + 3 + val.Length;
					try
					{
						return Double.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
					}
					catch
					{
						return Double.Parse(val);
					}
				case 's':
                    // The GUID text runs from the first colon to the next semicolon, and the
                    // position moves just past that semicolon.
                    if (str.Length > pos + 6 && str.Substring(pos, 7) == "sqlGuid")
                    {
                        begin = str.IndexOf(":", pos) + 1;
                        end = str.IndexOf(";", begin);
                        val = str.Substring(begin, end - begin);
                        pos = end + 1;
                        return SqlGuid.Parse(val);
                    }
					// In the quoted form a backslash makes the next character literal, and the
					// loop stops at the first unescaped quote; adding two skips that quote and the
					// semicolon.
					begin = str.IndexOf(":", pos) + 1;
					if (str[begin] == '"')
					{
						StringBuilder sb = new StringBuilder();
						begin++; // ignoring " as first sym
						for (; str[begin] != '"'; begin++)
						{
							if (str[begin] == '\\')
								begin++;
							sb.Append(str[begin]);
						}
						pos = begin + 2; // "; - skipping
						return sb.ToString();
					}
					// This is the length-prefixed form s:len:"text";. It takes 6 plus the digit
					// count plus len characters, so s:3:"abc"; moves the position by 10. Only this
					// form turns line feeds back into CRLF when xmlSafe is set.
					end = str.IndexOf(":", begin);
					slen = str.Substring(begin, end - begin);
					len = Int32.Parse(slen);
					pos = pos + 6 + slen.Length + len;
					string s = str.Substring(end + 2, len);
					if (xmlSafe)
					{
						s = s.Replace("\n", "\r\n");
					}
					return s;
				case 't':
					// The time lies between the first two quotes; "t:", both quotes and ';' add 5
					// to its length.
					begin = str.IndexOf("\"", pos) + 1;
					end = str.IndexOf("\"", begin);
					string time = str.Substring(begin, end - begin);
					pos = pos + 5 + time.Length;
					return DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
				case 'a':
				case 'l':
					bool isList = str[pos] == 'l';
					begin = pos;
					while (true)
					{
						// Walks over nested generic letters two characters at a time. For example
						// "a:l:i64" stops at 'i', and the tag is taken up to the colon after it.
						if (Generics.IndexOf(str[begin]) == -1)
							break;
						begin = begin + 2;
					}
					// For "a:i:3:{", typeTag is "a:i", the count text is "3", and end + 2 skips
					// the ":{" before the first item.
					begin = str.IndexOf(":", begin);
					typeTag = str.Substring(pos, begin - pos);
					begin = str.IndexOf(":", begin) + 1;
					end = str.IndexOf(":", begin);
					slen = str.Substring(begin, end - begin);
					len = Int32.Parse(slen);
					Array array = null;
					IList lst = null;
					if (isList)
						lst = (IList)Activator.CreateInstance(GetStrType(typeTag));
					else
						array = (Array)Activator.CreateInstance(GetStrType(typeTag), new object[] {len});
					pos = end + 2;
					for (int i = 0; i < len; i++)
					{
						object o = DeserializeInternal(str, ref pos, xmlSafe);
						if (isList)
							lst.Add(o);
						else
							array.SetValue(o, i);
					}
					// This skips the closing '}', then a ';' if one follows.
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;
					return isList ? (object)lst : (object)array;

				case 'd':
					begin = str.IndexOf(":", pos) + 1;
					end = str.IndexOf(":", begin);
					slen = str.Substring(begin, end - begin);
					len = Int32.Parse(slen);
					// Every "d" dictionary comes back as Dictionary<object, object>, whatever type
					// was written. "d:", the digits and ":{" add 4 plus the digit count, and a
					// repeated key keeps its last value.
					IDictionary d = new System.Collections.Generic.Dictionary<object, object>(len);
					pos = pos + 4 + slen.Length;
					for (int i = 0; i < len; i++)
					{
						object key = DeserializeInternal(str, ref pos, xmlSafe);
						object o = DeserializeInternal(str, ref pos, xmlSafe);
						d[key] = o;
					}
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;
					return d;
				case 'p':
					begin = pos;
					while (true)
					{
						if (Generics.IndexOf(str[begin]) == -1)
							break;
						begin = begin + 2;
					}
					begin = str.IndexOf(":", begin);
					typeTag = str.Substring(pos, begin - pos);
					begin = str.IndexOf(":", begin) + 1;
					end = str.IndexOf(":", begin);
					slen = str.Substring(begin, end - begin);
					len = Int32.Parse(slen);
					// The bag type is rebuilt from the full tag, such as "p:s", and the entries
					// are then read as key-value pairs, as with "d".
					IDictionary bag = (IDictionary)Activator.CreateInstance(GetStrType(typeTag));
					pos = end + 2;
					for (int i = 0; i < len; i++)
					{
						object key = DeserializeInternal(str, ref pos, xmlSafe);
						object o = DeserializeInternal(str, ref pos, xmlSafe);
						bag[key] = o;
					}
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;
					return bag;

				// An unrecognised leading character yields an empty string and leaves the position
				// unchanged.
				default:
					return String.Empty;
			}
		}
	}
}
