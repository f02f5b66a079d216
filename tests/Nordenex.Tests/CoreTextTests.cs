/*
 * Tests the core's string helpers, text encoders, JavaScript and JSON builders, XML readers and
 * the two serializers by calling them directly and comparing exact output. The serializer tests
 * pin the stored text layout as well as round trips, since that text is what gets kept. One test
 * needs a started site. It builds an InstalledSite with the communication module and runs a lambda
 * inside the site's application domain through Host.Run, returning only strings. The file cache
 * test passes a serialization result through XmlSerializer, as disk storage does, before reading
 * it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Services.Xml;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's text, JSON, XML and serializer services.
	/// </summary>
	public class CoreTextTests
	{
		[Fact]
		public void TextEncodersEncodeForTheirTarget()
		{
			BXTextEncoder html = BXTextEncoder.HtmlTextEncoder;
			Assert.Equal("&lt;a&amp;b&gt;", html.Encode("<a&b>"));
			Assert.Equal("", html.Encode(null));
			// Plain text keeps its line breaks as <br />, while the text itself is escaped.
			Assert.Equal("a<br />&lt;b&gt;", html.Encode("a" + Environment.NewLine + "<b>", BXTextType.Text));
			Assert.Equal("a" + Environment.NewLine + "<b>", html.Decode("a<br />&lt;b&gt;", BXTextType.Text));
			// HTML text is already markup and goes out as it is.
			Assert.Equal("<b>x</b>", html.Encode("<b>x</b>", BXTextType.Html));

			Assert.NotSame(BXTextEncoder.HtmlTextEncoder, BXTextEncoder.DefaultEncoder);
			Assert.Equal("&lt;i&gt;", BXTextEncoder.DefaultEncoder.Encode("<i>"));
			// Unlike the HTML encoder, the XML encoder escapes text even when it is typed as HTML.
			Assert.Equal("&lt;i&gt;", BXTextEncoder.XmlTextEncoder.Encode("<i>", BXTextType.Html));
			Assert.Equal("<i>", BXTextEncoder.EmptyTextEncoder.Encode("<i>", BXTextType.Text));
			// Encoding null gives an empty string with the HTML encoder, but the empty encoder
			// hands null back unchanged.
			Assert.Null(BXTextEncoder.EmptyTextEncoder.Decode(null));
		}

		/// <summary>
		/// Every case variant is replaced, and an empty replacement deletes; each "a" of "aaaa"
		/// turns into "bcd"; an empty pattern, a pattern that is absent and an empty original all
		/// leave the input as it is.
		/// </summary>
		[Theory]
		[InlineData("Hello hello HELLO", "hello", "bye", "bye bye bye")]
		[InlineData("aXbxc", "x", "", "abc")]
		[InlineData("aaaa", "a", "bcd", "bcdbcdbcdbcd")]
		[InlineData("abc", "x", "y", "abc")]
		[InlineData("abc", "", "y", "abc")]
		[InlineData("", "a", "b", "")]
		public void ReplaceIgnoreCaseKeepsTheRest(string original, string pattern, string replacement, string expected)
		{
			Assert.Equal(expected, BXStringUtility.ReplaceIgnoreCase(original, pattern, replacement));
		}

		[Fact]
		public void CsvListsRoundTrip()
		{
			// The items hold a quote, a separator, an empty string and padding spaces, and all of
			// them survive the round trip exactly.
			var items = new List<string> { "a", "it's", "x;y", "", " b " };
			string csv = BXStringUtility.ListToCsv(items);
			Assert.Equal(items, BXStringUtility.CsvToList(csv));
			// Null items leave nothing behind.
			Assert.Equal("1;2", BXStringUtility.ListToCsv(new[] { 1, 2 }));
			Assert.Equal(BXStringUtility.ListToCsv(new[] { "a" }), BXStringUtility.ListToCsv(new[] { null, "a", null }));
			// A quoted field may hold the separator, a doubled quote stands for one quote, and a
			// trailing separator yields a final empty item.
			Assert.Equal(new[] { "a", "b;c", "it's", "" }, BXStringUtility.CsvToList("a;'b;c';'it''s';"));
			Assert.Empty(BXStringUtility.CsvToList(""));
			Assert.Throws<ArgumentNullException>(() => BXStringUtility.CsvToList(null));
		}

		[Fact]
		public void StringListsRoundTripThroughUrlEncoding()
		{
			// Each item is URL-encoded, so commas inside items don't split them: three items give
			// three comma-separated parts, empty item included.
			string encoded = BXStringUtility.EncodeStringList(new[] { "a,b", "c d", "" });
			Assert.Equal(3, encoded.Split(',').Length);
			var back = new List<string>();
			BXStringUtility.DecodeStringList(encoded, back);
			Assert.Equal(new[] { "a,b", "c d", "" }, back);
			// Decoding into a one-element array is expected to throw InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => BXStringUtility.DecodeStringList("a", new string[1]));
		}

		[Fact]
		public void HtmlToTextDropsScriptsAndMarksBold()
		{
			string nl = Environment.NewLine;
			// The p tag opens with two line breaks, b becomes brackets, br gives one line break
			// and the entity is decoded; script and style contents go, including the b tag inside
			// the script.
			string text = BXStringUtility.HtmlToText("<p>Hi <b>there</b><br/>x &amp; y</p><script>alert('<b>')</script><style>p{}</style>");
			Assert.Equal(nl + nl + "Hi [there]" + nl + "x & y", text);
			Assert.Equal("", BXStringUtility.HtmlToText(null));
			Assert.Equal("a b c", BXStringUtility.CompactWhitespace("a \t\r\n b   c"));
			Assert.Equal("a b", BXStringUtility.StripOffServerTags("a<%= x %>b"));
			// A script tag that is never closed takes the rest of the string with it.
			Assert.Equal("x", BXStringUtility.StripOffScriptTag("x<script>never closed"));
			Assert.Equal("a&lt;b<br/>c", BXStringUtility.HtmlEncodeEx("a<b\r\nc"));
		}

		/// <summary>
		/// The apostrophe is written as &amp;apos;, and text that is already encoded is encoded
		/// again ("&amp;lt;" to "&amp;amp;lt;"), so decoding restores it exactly.
		/// </summary>
		[Theory]
		[InlineData("a<b>&\"'", "a&lt;b&gt;&amp;&quot;&apos;")]
		[InlineData("&lt;", "&amp;lt;")]
		public void XmlEncodeAndDecodeAreInverse(string plain, string encoded)
		{
			Assert.Equal(encoded, BXStringUtility.XmlEncode(plain));
			Assert.Equal(plain, BXStringUtility.XmlDecode(encoded));
		}

		/// <summary>
		/// "*" matches any run of characters, and the regex is not anchored at the end, so
		/// "page.aspxx" matches; the dot is literal; "?" needs exactly one character; plus signs
		/// and parentheses match literally.
		/// </summary>
		[Theory]
		[InlineData("*.aspx", "/a/page.aspxx", true)]
		[InlineData("*.aspx", "/a/pageXaspx", false)]
		[InlineData("file?.txt", "file1.txt", true)]
		[InlineData("file?.txt", "file.txt", false)]
		[InlineData("a+b(1)", "a+b(1)", true)]
		public void WildcardMasksBecomeRegexes(string mask, string input, bool matches)
		{
			Assert.Equal(matches, System.Text.RegularExpressions.Regex.IsMatch(input, BXStringUtility.WildcardMaskToRegex(mask)));
		}

		[Fact]
		public void SmallStringRules()
		{
			Assert.Equal(new[] { "name", "value" }, BXStringUtility.StringToParam(BXStringUtility.ParamToString("name", "value")));
			// With three parts, the name is the first part and the value comes back empty.
			Assert.Equal(new[] { "a", "" }, BXStringUtility.StringToParam("a;b;c"));
			// Empty entries are dropped on the way, so three items come back as two.
			Assert.Equal(new[] { "a", "b" }, BXStringUtility.StringToList(BXStringUtility.ListToString(new[] { "a", "", "b" })));
			int start = 0, length = 4;
			// Start and length are narrowed to leave out surrounding spaces: " ab " from 0 with
			// length 4 gives start 1, length 2.
			BXStringUtility.TrimIndex(" ab ", ref start, ref length);
			Assert.Equal(1, start);
			Assert.Equal(2, length);
			Assert.Equal("ababab", BXStringUtility.Clone("ab", 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXStringUtility.Clone("ab", -1));
			// Square brackets, percent signs and underscores each get a leading backslash.
			Assert.Equal(@"a\[b\]\%\_", BXStringUtility.WildcardEncode("a[b]%_"));
			// With the flag set, empty and null parts are skipped, so no doubled separators
			// appear.
			Assert.Equal("a, b", BXStringUtility.Join(", ", new[] { "a", "", null, "b" }, true));
			// CharToBool accepts "y" but not the word "true", which ToBool accepts.
			Assert.True(BXStringUtility.ToBool("true") && BXStringUtility.CharToBool("y") && !BXStringUtility.CharToBool("true"));
			// Asked for 16, the generated string is 32 characters long.
			Assert.Equal(32, BXStringUtility.GenerateUniqueString(16).Length);
		}

		/// <summary>
		/// Slashes and dots of the path become underscores, and a leading underscore keeps the name
		/// from starting with a digit ("1a" gives "_1a_x"); an empty path gives "_page".
		/// </summary>
		[Theory]
		[InlineData("/ru/1.aspx", "x", "_ru_1_aspx_x")]
		[InlineData("1a", "x", "_1a_x")]
		[InlineData("", "page", "_page")]
		public void NewPagesGetAValidClassName(string path, string page, string className)
		{
			Assert.Equal(className, BXDefaultFiles.BuildDefaultClassName(path, page));
			// The generated code-behind declares the class as partial and derives it from
			// BXPublicPage.
			Assert.Contains("public partial class " + className + " : BXPublicPage", BXDefaultFiles.BuildAspxCs(className));
		}

		[Fact]
		public void JsonIsBuiltFromNestedValues()
		{
			var nested = new OrderedDictionary { { "k", false } };
			var source = new OrderedDictionary
			{
				{ "s", "it's </script>" },
				{ "n", null },
				{ "i", 5 },
				{ "b", true },
				{ "e", DayOfWeek.Monday },
				{ "a", new object[] { 1, "x", new[] { 2 } } },
				{ "d", nested },
				{ "c", new Literal { ID = "lit" } },
			};
			// Quotes are single and the apostrophe is escaped; the enum goes out as its number
			// (Monday is 1); nested arrays and dictionaries nest; a control becomes a
			// getElementById call on its ID.
			Assert.Equal(
				@"{'s':'it\'s \x3C/script\x3E', 'n':null, 'i':5, 'b':true, 'e':1, 'a':[1, 'x', [2]], 'd':{'k':false}, 'c':document.getElementById('lit')}",
				BXJSUtility.BuildJSON(source));
			// Null input still gives an empty object or array.
			Assert.Equal("{}", BXJSUtility.BuildJSON(null));
			Assert.Equal("[]", BXJSUtility.BuildJSArray(null));
		}

		/// <summary>
		/// Less-than and greater-than signs go out as hex escapes so that "&lt;/script&gt;" cannot
		/// close a script block; line and paragraph separators are written as unicode escapes.
		/// </summary>
		[Theory]
		[InlineData("plain", "plain")]
		[InlineData("\t\n\r", @"\t\n\r")]
		[InlineData("a\"b'c\\", @"a\""b\'c\\")]
		[InlineData("</script>", @"\x3C/script\x3E")]
		[InlineData("x\u2028y\u2029", @"x\u2028y\u2029")]
		public void JsStringsAreEscaped(string raw, string escaped)
		{
			Assert.Equal(escaped, BXJSUtility.Encode(raw));
		}

		[Fact]
		public void JsStatementsEndWithASemicolon()
		{
			// A semicolon is added only when missing, and an empty statement stays empty.
			Assert.Equal("a();", BXJSUtility.EnsureEndWithSemiColon("a()"));
			Assert.Equal("a;", BXJSUtility.EnsureEndWithSemiColon("a;"));
			Assert.Equal("", BXJSUtility.EnsureEndWithSemiColon(""));
			Assert.Null(BXJSUtility.Encode(null));
		}

		[Fact]
		public void XmlElementTreeIsReadByPath()
		{
			// The document mixes plain, numeric, boolean and decimal elements, repeated items with
			// attributes, a prefixed element and attribute, and an empty element.
			const string xml = "<?xml version='1.0'?><Root xmlns:x='urn:x'><Name>Shop</Name><Count>12</Count><Flag>true</Flag>"
				+ "<Price>1.5</Price><Items><Item id='1' x:on='true'>A</Item><Item id='2'>B</Item></Items><x:Ext>e</x:Ext><Empty/></Root>";
			var root = new BXXmlElement(XmlReader.Create(new StringReader(xml)));

			Assert.Equal("Root", root.XmlName);
			Assert.Equal("Shop", root.GetElementValueAsString("Name", null));
			// Names match case-sensitively unless asked otherwise.
			Assert.Equal("none", root.GetElementValueAsString("name", "none"));
			string s;
			Assert.True(root.TryGetElementValueAsString("name", true, out s));
			Assert.Equal("Shop", s);
			// A value that doesn't parse gives the default back: "Shop" as Int32 yields -1.
			Assert.Equal(12, root.GetElementValueAsInt32("Count", 0));
			Assert.Equal(-1, root.GetElementValueAsInt32("Name", -1));
			Assert.True(root.GetElementValueAsBoolean("Flag", false));
			Assert.Equal(1.5, root.GetElementValueAsDouble("Price", NumberStyles.Float, CultureInfo.InvariantCulture, 0));
			// A path collects every matching element, in document order.
			Assert.Equal(new[] { "A", "B" }, root.GetElementValuesAsStrings("Items/Item"));
			Assert.Equal("e", root.GetElementValueAsString("x:Ext", null));
			// A present empty element gives an empty string, not the default; a missing path gives
			// null.
			Assert.Equal("", root.GetElementValueAsString("Empty", null));
			Assert.Null(root.GetFirstElement("Items/Missing"));

			BXXmlElement item = root.GetFirstElement("Items/Item");
			Assert.Equal(1, item.GetAttributeAsInt32("id", 0));
			Assert.True(item.GetAttributeAsBoolean("x:on", false));
			// The second item has no prefixed attribute, so the default false is returned.
			Assert.False(root.GetElements("Items/Item")[1].GetAttributeAsBoolean("x:on", false));
			// An empty path is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => root.GetElementValueAsString("", null));
		}

		[Fact]
		public void XmlHelperReadsAttributesAndElementsWithDefaults()
		{
			var reader = XmlReader.Create(new StringReader("<a n='7' f='True' d='2.5' bad='x'><v>3</v></a>"));
			reader.MoveToContent();
			Assert.Equal(7, BXXmlHelper.ReadXmlAttributeInt32(reader, "n", 0));
			// An attribute that doesn't parse returns the given default rather than throwing.
			Assert.Equal(-1, BXXmlHelper.ReadXmlAttributeInt32(reader, "bad", -1));
			Assert.True(BXXmlHelper.ReadXmlAttributeBoolean(reader, "f", false));
			Assert.Equal(2.5m, BXXmlHelper.ReadXmlAttributeDecimal(reader, "d", NumberStyles.Number, NumberFormatInfo.InvariantInfo, 0));
			Assert.Equal("dflt", BXXmlHelper.ReadXmlAttributeString(reader, "missing", "dflt"));
			// The reader stays on the element, so the content is read next.
			Assert.Equal(XmlNodeType.Element, reader.NodeType);
			// Stepping into the element puts the reader on the child v, whose content is read as
			// 3.
			reader.ReadStartElement("a");
			Assert.Equal(3, BXXmlHelper.ReadXmlElementInt32(reader, 0));
			// An empty attribute name is refused even after the reader has moved on.
			Assert.Throws<ArgumentException>(() => BXXmlHelper.ReadXmlAttributeString(reader, "", null));
		}

		[Fact]
		public void SerializerRoundTripsStoredParameters()
		{
			var guid = new SqlGuid(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"));
			// The bag mixes strings with quotes and backslashes, a long beyond the Int32 range, a
			// date, null, an array, a generic list, a Hashtable and a SqlGuid, so each value tag
			// is exercised.
			var bag = new BXParamsBag<object>
			{
				{ "s", "say \"hi\" \\ ok" },
				{ "i", 42 },
				{ "l", 5000000000L },
				{ "b", true },
				{ "f", 2.5 },
				{ "t", new DateTime(2010, 5, 1, 13, 45, 10) },
				{ "n", null },
				{ "a", new[] { 1, 2 } },
				{ "list", new List<string> { "x", "y" } },
				{ "d", new Hashtable { { "k", "v" } } },
				{ "g", guid },
			};

			// The result is cast to the bag type, so the container type itself survives the round
			// trip.
			var back = (BXParamsBag<object>)BXSerializer.Deserialize(BXSerializer.Serialize(bag));

			Assert.Equal(bag.Count, back.Count);
			Assert.Equal("say \"hi\" \\ ok", back["s"]);
			Assert.Equal(42, back["i"]);
			Assert.Equal(5000000000L, back["l"]);
			Assert.Equal(true, back["b"]);
			Assert.Equal(2.5, back["f"]);
			Assert.Equal(new DateTime(2010, 5, 1, 13, 45, 10), back["t"]);
			Assert.Null(back["n"]);
			Assert.Equal(new[] { 1, 2 }, back["a"]);
			Assert.Equal(new List<string> { "x", "y" }, back["list"]);
			Assert.Equal("v", ((IDictionary)back["d"])["k"]);
			Assert.Equal(guid, back["g"]);
		}

		[Fact]
		public void SerializerTextFormatStaysStable()
		{
			// The text is what the database holds, so its layout must not drift.
			Assert.Equal("a:i:2:{i:1;i:2;};", BXSerializer.Serialize(new[] { 1, 2 }));
			// The bag is written like an array but tagged "p", with each key written as a string
			// before its value.
			Assert.Equal("p:i:1:{s:\"a\";i:1;};", BXSerializer.Serialize(new BXParamsBag<int> { { "a", 1 } }));
			// Line breaks are folded on write; the older length-prefixed form expands them on read.
			Assert.Equal("s:\"a\nb\";", BXSerializer.Serialize("a\r\nb"));
			Assert.Equal("a\r\nb", BXSerializer.Deserialize("s:3:\"a\nb\";"));
			// Passing false keeps the CR LF pair: after the three-character s:" opening, the next
			// four characters are the original string.
			Assert.Equal("a\r\nb", BXSerializer.Serialize("a\r\nb", false).Substring(3, 4));
			// A container met twice is written once, which also breaks reference cycles.
			var list = new List<int> { 1 };
			var twice = (object[])BXSerializer.Deserialize(BXSerializer.Serialize(new object[] { list, list }));
			Assert.Equal(new List<int> { 1 }, twice[0]);
			// The second slot refers to the list already written and comes back null instead of a
			// second copy.
			Assert.Null(twice[1]);
			// Unknown types are stored as null.
			Assert.Equal("n;", BXSerializer.Serialize(new Uri("http://x/")));
		}

		[Fact]
		public void SerializerReadsBackArraysAndListsOfLongTags()
		{
			// Element tags longer than one letter ("i64", "sqlGuid") come back whole.
			var guid = new SqlGuid(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"));
			// Values above the Int32 range come back as longs in an array of longs.
			Assert.Equal(new[] { 1L, 5000000000L }, BXSerializer.Deserialize(BXSerializer.Serialize(new[] { 1L, 5000000000L })));
			Assert.Equal(new[] { guid }, BXSerializer.Deserialize(BXSerializer.Serialize(new[] { guid })));
			Assert.Equal(new List<long> { 7L }, BXSerializer.Deserialize(BXSerializer.Serialize(new List<long> { 7L })));
		}

		[Fact]
		public void RatingDependencyIsReadBackAsTheTypeItIsWrittenUnder()
		{
			using (CoreTextSite site = new CoreTextSite())
			{
				// The lambda runs in the site's domain and returns only strings: the dependency's
				// type name, the XML it wrote and the XML written again after the factory read it
				// back.
				string[] read = site.Host.Run(() =>
				{
					var text = new StringWriter();
					using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
						new Nordenex.CommunicationUtility.Rating.BXRatingVotingDependency("BLOGPOST").WriteXml(writer);
					using (XmlReader reader = XmlReader.Create(new StringReader(text.ToString())))
					{
						reader.MoveToContent();
						// The factory picks the concrete type from the XML, which the test expects
						// to be the voting dependency that wrote it.
						var dependency = Nordenex.Services.Rating.BXRatingComponentDependency.Create(reader);
						var again = new StringWriter();
						using (XmlWriter writer = XmlWriter.Create(again, new XmlWriterSettings { OmitXmlDeclaration = true }))
							dependency.WriteXml(writer);
						return new[] { dependency.GetType().Name, text.ToString(), again.ToString() };
					}
				});
				Assert.Equal("BXRatingVotingDependency", read[0]);
				Assert.Contains("ratedItemTypeName=\"BLOGPOST\"", read[2]);
				// Identical text on both writes shows the read-back object holds the same state.
				Assert.Equal(read[1], read[2]);
			}
		}

		/// <summary>A started site with the communication module, whose rating factory makes the dependency.</summary>
		private sealed class CoreTextSite : InstalledSite
		{
			public CoreTextSite() : base(typeof(Nordenex.CommunicationUtility.BXCommunicationUtilityModule)) { }
		}

		[Fact]
		public void FileCacheSerializerSurvivesTheDiskFormat()
		{
			// BXFileCache serializes values into a SerializationResult, keeps it as XML on disk,
			// re-maps the types after reading and deserializes with a fresh serializer.
			var result = new BXASerializer.SerializationResult(new BXASerializer());
			// Each Serialize call adds one value, and Deserialize later returns them in the same
			// order as an object array.
			result.Serialize(new List<string> { "a", "b" });
			result.Serialize(new Dictionary<string, int> { { "k", 1 } });
			result.Serialize(new[] { 3, 4 });
			result.Serialize("plain");
			result.Serialize(new ArrayList { "x", 1 });

			var xml = new XmlSerializer(typeof(BXASerializer.SerializationResult));
			var text = new StringWriter();
			xml.Serialize(text, result);
			var read = (BXASerializer.SerializationResult)xml.Deserialize(new StringReader(text.ToString()));
			// The type mapping has to be re-synchronized after the XML read, and it must succeed
			// before the values are deserialized.
			Assert.True(read.Meta.ReSyncMapper());

			// A new serializer instance reads the values, so nothing comes from the instance that
			// wrote them.
			object[] back = new BXASerializer().Deserialize(read);
			Assert.Equal(new List<string> { "a", "b" }, back[0]);
			Assert.Equal(1, ((Dictionary<string, int>)back[1])["k"]);
			Assert.Equal(new[] { 3, 4 }, back[2]);
			Assert.Equal("plain", back[3]);
			Assert.Equal(new ArrayList { "x", 1 }, back[4]);
		}
	}
}
