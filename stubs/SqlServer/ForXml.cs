// Stand-in for SQL Server (not the real product): FOR XML rendering and the xml type's nodes(), value(), exist(), query().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SqlServerStandIn
{
	static class XmlSupport
	{
		/// <summary>Marks a node taken by nodes(): its relative paths start at the element itself.</summary>
		public const char NodeMark = '\u0001';

		#region xml methods
		static XPathNavigator Context(string xml)
		{
			bool node = xml.Length > 0 && xml[0] == NodeMark;
			if (node) xml = xml.Substring(1);
			var doc = new XmlDocument();
			try
			{
				if (node) doc.LoadXml(xml);
				else
				{
					// an xml value may be a fragment with several roots or text
					var root = doc.CreateElement("__root");
					var frag = doc.CreateDocumentFragment();
					frag.InnerXml = xml;
					root.AppendChild(frag);
					doc.AppendChild(root);
				}
			}
			catch (XmlException ex)
			{
				throw new SqlServerException(9400, "XML parsing: " + ex.Message);
			}
			var nav = doc.DocumentElement.CreateNavigator();
			return nav;
		}

		static string Path(string path)
		{
			// absolute paths of a fragment start below the artificial root
			path = path.Trim();
			if (path.StartsWith("(")) return "(" + Path(path.Substring(1));
			if (path.StartsWith("//")) return path;
			if (path.StartsWith("/")) return "/__root" + path;
			return path;
		}

		static object Select(string xml, string path, bool fromNode)
		{
			var nav = Context(xml);
			string p = path.Trim();
			bool node = xml.Length > 0 && xml[0] == NodeMark;
			if (node && p.StartsWith("/")) p = p.TrimStart('(');
			// Paths are evaluated as XPath 1.0 by XPathNavigator, not as XQuery, so XQuery-only
			// forms such as FLWOR expressions or sql:variable() are rejected with error 2389 here,
			// while SQL Server accepts them.
			try { return nav.Evaluate(node ? p : Path(p)); }
			catch (XPathException ex) { throw new SqlServerException(2389, "XQuery: " + ex.Message); }
		}

		public static List<string> Nodes(string xml, string path)
		{
			var list = new List<string>();
			if (xml == null) return list;
			var r = Select(xml, path, false) as XPathNodeIterator;
			if (r == null) return list;
			// Each node is kept only as its own serialized text, so a later value() or query() on
			// it reparses it alone and steps such as .. or ancestor find nothing; in SQL Server a
			// nodes() row still sees its ancestors.
			foreach (XPathNavigator n in r) list.Add(NodeMark + n.OuterXml);
			return list;
		}

		public static object Value(string xml, string path, string type)
		{
			var r = Select(xml, path, true);
			object v;
			var it = r as XPathNodeIterator;
			// When several nodes match, the first is used; SQL Server's value() requires a path
			// that is statically a singleton, such as one ending in [1], and raises an error
			// otherwise.
			if (it != null) { if (!it.MoveNext()) return null; v = it.Current.Value; }
			else if (r is bool) v = (bool)r ? "1" : "0";
			else if (r is double) v = Types.FormatDouble((double)r);
			else v = Convert.ToString(r, CultureInfo.InvariantCulture);
			return Functions.Cast(v, type, "nvarchar(-1)", -1);
		}

		public static bool Exist(string xml, string path)
		{
			var r = Select(xml, path, true);
			var it = r as XPathNodeIterator;
			if (it != null) return it.MoveNext();
			return r is bool ? (bool)r : r != null;
		}

		public static string Query(string xml, string path)
		{
			var r = Select(xml, path, true);
			var it = r as XPathNodeIterator;
			if (it == null) return Convert.ToString(r, CultureInfo.InvariantCulture);
			var sb = new StringBuilder();
			foreach (XPathNavigator n in it) sb.Append(n.OuterXml);
			return sb.ToString();
		}
		#endregion

		#region FOR XML
		sealed class Col { public string Name; public string Type; public string Level; }

		/// <summary>Renders rows by the spec that the translator wrote (mode, element, root, options, columns).</summary>
		public static string Render(string spec, List<object[]> rows)
		{
			if (rows.Count == 0) return null;
			var parts = spec.Split('\u0001');
			string mode = parts[0], element = parts[1], root = parts[2];
			bool elements = parts[3] == "E";
			var cols = new List<Col>();
			for (int i = 4; i < parts.Length; i++)
			{
				var c = parts[i].Split('\u0002');
				cols.Add(new Col { Name = c[0], Type = c[1], Level = c[2] });
			}
			var sb = new StringBuilder();
			if (mode == "PATH") foreach (var r in rows) RenderPath(sb, element, cols, r);
			else if (mode == "RAW") foreach (var r in rows) RenderElement(sb, element, cols, r, elements, Enumerable.Range(0, cols.Count).ToList(), null);
			else RenderAuto(sb, cols, rows, elements);
			if (!string.IsNullOrEmpty(root)) return "<" + root + ">" + sb + "</" + root + ">";
			return sb.ToString();
		}

		static bool IsNull(object v) { return v == null || v is DBNull; }

		static string Format(object v, string type)
		{
			var ci = CultureInfo.InvariantCulture;
			switch (type)
			{
				case "d": { var d = Types.ParseDate(v); return d.ToString(d.Millisecond != 0 ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss", ci); }
				case "D": return Types.ParseDate(v).ToString("yyyy-MM-dd", ci);
				case "b": return Convert.ToDouble(v, ci) != 0 ? "1" : "0";
				case "f": return Types.FormatDouble(Convert.ToDouble(v, ci));
				case "y": return v is byte[] ? Convert.ToBase64String((byte[])v) : Types.ToText(v);
			}
			if (type.StartsWith("m"))
			{
				int scale = int.Parse(type.Substring(1), ci);
				return Math.Round(Convert.ToDecimal(v is string ? decimal.Parse((string)v, NumberStyles.Float, ci) : Convert.ToDecimal(v, ci)), scale, MidpointRounding.AwayFromZero).ToString("F" + scale, ci);
			}
			return Types.ToText(v);
		}

		public static string Escape(string s, bool attr)
		{
			var sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': if (attr) sb.Append("&quot;"); else sb.Append(c); break;
					case '\r': sb.Append("&#x0D;"); break;
					case '\n': if (attr) sb.Append("&#x0A;"); else sb.Append(c); break;
					case '\t': if (attr) sb.Append("&#x09;"); else sb.Append(c); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		static string Raw(object v) { string s = Types.ToText(v); return s.Length > 0 && s[0] == NodeMark ? s.Substring(1) : s; }

		static string Content(object v, string type) { return type == "x" ? Raw(v) : Escape(Format(v, type), false); }

		sealed class Open { public string Name; public bool TagOpen; }

		static void RenderPath(StringBuilder sb, string element, List<Col> cols, object[] row)
		{
			var stack = new List<Open>();
			if (!string.IsNullOrEmpty(element)) { sb.Append('<').Append(element); stack.Add(new Open { Name = element, TagOpen = true }); }
			int baseDepth = stack.Count;
			for (int i = 0; i < cols.Count; i++)
			{
				object v = row[i];
				if (IsNull(v)) continue;
				var c = cols[i];
				string name = c.Name;
				if (name.Length == 0 || name == "*" || name == "text()" || name == "node()")
				{
					CloseTo(sb, stack, baseDepth);
					CloseTag(sb, stack);
					sb.Append(Content(v, c.Type));
					continue;
				}
				if (name == "data()")
				{
					CloseTo(sb, stack, baseDepth); CloseTag(sb, stack);
					sb.Append(Escape(Format(v, c.Type), false));
					continue;
				}
				var segs = name.Split('/');
				int n = segs.Length;
				string last = segs[n - 1];
				int parents = n - 1;
				// keep the open elements shared with this path
				int keep = 0;
				while (keep < parents && baseDepth + keep < stack.Count && stack[baseDepth + keep].Name == segs[keep]) keep++;
				if (last.StartsWith("@") && keep == parents && baseDepth + keep < stack.Count)
				{
					// an attribute must go on an element whose start tag is still open
				}
				CloseTo(sb, stack, baseDepth + keep);
				for (int k = keep; k < parents; k++)
				{
					CloseTag(sb, stack);
					sb.Append('<').Append(segs[k]);
					stack.Add(new Open { Name = segs[k], TagOpen = true });
				}
				if (last.StartsWith("@"))
				{
					var top = stack.Count > 0 ? stack[stack.Count - 1] : null;
					if (top == null || !top.TagOpen)
						throw new SqlServerException(6852, "Attribute-centric column '" + name + "' must not come after a non-attribute-centric sibling in XML hierarchy in FOR XML PATH.");
					sb.Append(' ').Append(last.Substring(1)).Append("=\"").Append(Escape(c.Type == "x" ? Raw(v) : Format(v, c.Type), true)).Append('"');
				}
				else
				{
					CloseTag(sb, stack);
					sb.Append('<').Append(last).Append('>').Append(Content(v, c.Type)).Append("</").Append(last).Append('>');
				}
			}
			CloseTo(sb, stack, 0);
		}

		static void CloseTag(StringBuilder sb, List<Open> stack)
		{
			if (stack.Count > 0 && stack[stack.Count - 1].TagOpen) { sb.Append('>'); stack[stack.Count - 1].TagOpen = false; }
		}

		static void CloseTo(StringBuilder sb, List<Open> stack, int depth)
		{
			while (stack.Count > depth)
			{
				var o = stack[stack.Count - 1];
				if (o.TagOpen) sb.Append("/>"); else sb.Append("</").Append(o.Name).Append('>');
				stack.RemoveAt(stack.Count - 1);
			}
		}

		/// <summary>One element with the given columns as attributes (or child elements), xml columns as content; inner is rendered inside.</summary>
		static void RenderElement(StringBuilder sb, string name, List<Col> cols, object[] row, bool elements, List<int> idx, string inner)
		{
			sb.Append('<').Append(name);
			var content = new StringBuilder();
			foreach (int i in idx)
			{
				object v = row[i];
				if (IsNull(v)) continue;
				var c = cols[i];
				if (c.Type == "x")
				{
					if (c.Name.Length == 0) content.Append(Raw(v));
					else content.Append('<').Append(c.Name).Append('>').Append(Raw(v)).Append("</").Append(c.Name).Append('>');
				}
				else if (elements || c.Name.Length == 0)
				{
					if (c.Name.Length == 0) content.Append(Escape(Format(v, c.Type), false));
					else content.Append('<').Append(c.Name).Append('>').Append(Escape(Format(v, c.Type), false)).Append("</").Append(c.Name).Append('>');
				}
				else sb.Append(' ').Append(c.Name).Append("=\"").Append(Escape(Format(v, c.Type), true)).Append('"');
			}
			if (inner != null) content.Append(inner);
			if (content.Length == 0) sb.Append("/>");
			else sb.Append('>').Append(content).Append("</").Append(name).Append('>');
		}

		static void RenderAuto(StringBuilder sb, List<Col> cols, List<object[]> rows, bool elements)
		{
			var levels = cols.Select(c => c.Level).Distinct().ToList();
			var idx = levels.Select(l => Enumerable.Range(0, cols.Count).Where(i => cols[i].Level == l).ToList()).ToList();
			// group consecutive rows by the values of each level, nesting level k+1 inside level k
			RenderAutoLevel(sb, cols, rows, 0, rows.Count, 0, levels, idx, elements);
		}

		static void RenderAutoLevel(StringBuilder sb, List<Col> cols, List<object[]> rows, int from, int to, int level, List<string> levels, List<List<int>> idx, bool elements)
		{
			int i = from;
			while (i < to)
			{
				int j = i + 1;
				while (j < to && SameKey(rows[i], rows[j], idx[level])) j++;
				bool allNull = idx[level].All(k => IsNull(rows[i][k]));
				if (!(allNull && level > 0))
				{
					string inner = null;
					if (level + 1 < levels.Count)
					{
						var isb = new StringBuilder();
						RenderAutoLevel(isb, cols, rows, i, j, level + 1, levels, idx, elements);
						inner = isb.ToString();
					}
					RenderElement(sb, levels[level], cols, rows[i], elements, idx[level], inner);
				}
				i = j;
			}
		}

		static bool SameKey(object[] a, object[] b, List<int> idx)
		{
			foreach (int k in idx)
			{
				object x = a[k], y = b[k];
				if (IsNull(x) != IsNull(y)) return false;
				if (!IsNull(x) && !Equals(x, y) && !(x is byte[])) return false;
			}
			return true;
		}
		#endregion
	}
}
