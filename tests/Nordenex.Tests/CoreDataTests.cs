/*
 * Unit tests for core helper types: BXParamsBag conversion and serialization, BXQueryString
 * parsing and building, BXSegment and BXByteBuffer, week-schedule hour spans, BXPath trimming,
 * combining and comparing, a read-only admin menu collection, BXSecureIO for the administrator,
 * and the session-bound CSRF token. NewContext builds a bare HttpContext for localhost/page.aspx.
 * Tests that need a context set HttpContext.Current and clear it in finally, so later tests start
 * without one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Web;
using System.Web.SessionState;
using System.Xml.Serialization;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's data types, paths, secure IO and CSRF token.
	/// </summary>
	public class CoreDataTests
	{
		/// <summary>
		/// The response writes to TextWriter.Null. An in-process, cookie-based session with a
		/// 20-minute timeout is attached only when sessionId is not null, which is how the CSRF
		/// test makes requests that have no session.
		/// </summary>
		internal static HttpContext NewContext(string query, string sessionId)
		{
			var context = new HttpContext(new HttpRequest("", "http://localhost/page.aspx", query), new HttpResponse(TextWriter.Null));
			if (sessionId != null)
				SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(sessionId,
					new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			return context;
		}

		[Theory]
		[InlineData("y", false, true)]
		[InlineData("True", false, true)]
		[InlineData("N", true, false)]
		[InlineData("1", true, true)]
		public void ParamsBagReadsFlags(string stored, bool defaultValue, bool expected)
		{
			var bag = new BXParamsBag<object> { { "flag", stored } };
			// The key is looked up as "FLAG" against a stored "flag", so lookups ignore case. "N"
			// gives false even with a default of true, and "1" gives true.
			Assert.Equal(expected, bag.GetBool("FLAG", defaultValue));
		}

		[Fact]
		public void ParamsBagConvertsValues()
		{
			var bag = new BXParamsBag<object> { { "Count", "12" }, { "big", "3000000000" }, { "empty", "" }, { "d", 2.5 }, { "n", null } };
			// Keys ignore case and Add overwrites.
			bag.Add("COUNT", "13");
			// Adding "COUNT" replaced "Count" instead of adding a sixth key.
			Assert.Equal(5, bag.Count);
			Assert.Equal(13, bag.GetInt("count"));
			// 3000000000 exceeds the int range, so GetInt falls back to the default while GetLong
			// reads it.
			Assert.Equal(-1, bag.GetInt("big", -1));
			Assert.Equal(3000000000L, bag.GetLong("big"));
			// An empty string does not convert, so the default is returned; TryGetInt below
			// reports false for the same value.
			Assert.Equal(5, bag.Get<int>("empty", 5));
			Assert.Equal(2.5, bag.Get<double>("d"));
			Assert.Equal("def", bag.GetString("n", "def"));
			Assert.Equal("def", bag.GetString("missing", "def"));
			int i;
			Assert.False(bag.TryGetInt("empty", out i));

			var target = new BXParamsBag<object> { { "keep", 1 }, { "count", 0 } };
			// Override copies in all 5 keys of bag, with bag's "count" replacing the target's, and
			// keeps "keep": 6 keys.
			target.Override(bag);
			Assert.Equal(6, target.Count);
			// Assigning a bag to itself leaves its contents unchanged.
			target.Assign(target);
			Assert.Equal(6, target.Count);
			// Assign from another dictionary replaces every existing key.
			target.Assign(new Dictionary<string, object> { { "only", 1 } });
			Assert.Equal(new[] { "only" }, target.Keys);
		}

		[Fact]
		public void ParamsBagRoundTripsAsTextAndXml()
		{
			var bag = new BXParamsBag<object> { { "s", "x" }, { "i", 5 }, { "none", null } };

			var fromText = new BXParamsBag<object>(bag.ToString());
			Assert.Equal(bag, fromText);
			Assert.Equal(bag, BXParamsBag<object>.FromString(bag.ToString()));
			// Text that does not parse as a serialized bag gives an empty bag through the
			// constructor, while FromString on malformed input throws.
			Assert.Empty(new BXParamsBag<object>("not a serialized bag"));
			Assert.Throws<SerializationException>(() => BXParamsBag<object>.FromString("i:x;"));

			var xml = new XmlSerializer(typeof(BXParamsBag<object>));
			var writer = new StringWriter();
			xml.Serialize(writer, bag);
			var fromXml = (BXParamsBag<object>)xml.Deserialize(new StringReader(writer.ToString()));
			Assert.Equal(bag, fromXml);
			// After the XML round trip, "i" still holds an int and is found by "I".
			Assert.IsType<int>(fromXml["I"]);
		}

		[Fact]
		public void QueryStringIsParsedAndBuilt()
		{
			var query = new BXQueryString("?a=1&b=x%20y&A=2&=z&flag&c=p=q");
			// Only 3 names count: "a" (merged with "A"), "b" and "c". The empty-named "=z" and the
			// bare "flag" are dropped.
			Assert.Equal(3, query.Count);
			// A repeated name collects its values; the rest of a pair after the first '=' is the value.
			Assert.Equal("1,2", query["a"]);
			Assert.Equal("x y", query["b"]);
			Assert.Equal("p=q", query["c"]);

			query.Remove("c");
			// The joined "1,2" is encoded with its comma as %2c and the space in b as "+".
			// Lower-casing keeps the check independent of the case of hex digits.
			Assert.Equal("?a=1%2c2&b=x+y", query.ToString().ToLowerInvariant());
			query.SetEncode("b", false);
			// SetEncode(false) writes b's value raw; setting it back to true restores "+".
			Assert.Equal("?a=1%2c2&b=x y", query.ToString().ToLowerInvariant());
			query.SetEncode("b", true);
			Assert.Equal("?a=1%2c2&b=x+y", query.ToString().ToLowerInvariant());
			Assert.Equal("", new BXQueryString(null).ToString());
		}

		[Theory]
		[InlineData("b", "a=1&b=2&c=3", "a=1&c=3")]
		[InlineData("c", "a=1&c=3", "a=1")]
		[InlineData("A", "a=1&c=3", "c=3")]
		[InlineData("a", "a=1", "")]
		[InlineData("x", "a=1", "a=1")]
		public void QueryStringParameterIsRemoved(string name, string query, string expected)
		{
			// Names match without regard to case ("A" removes a=1). Removing the only pair gives
			// "", and an absent name leaves the query as it was.
			Assert.Equal(expected, BXQueryString.RemoveParameter(name, query));
		}

		[Fact]
		public void SegmentsIntersectAndBuffersOnlyGrow()
		{
			// Segments are start and length: 0..5 and 3..7 overlap on 3..5, which has length 2.
			BXSegment both = new BXSegment(0, 5) * new BXSegment(3, 4);
			Assert.Equal(3, both.Start);
			Assert.Equal(2, both.Length);
			// Segments that only touch at 5 do not intersect.
			Assert.Null(new BXSegment(0, 5).Intersect(new BXSegment(5, 3)));

			var buffer = new BXByteBuffer(2);
			buffer.Buffer[1] = 7;
			// Growing keeps the existing bytes and zero-fills the new ones; shrinking below the
			// current capacity throws.
			buffer.Capacity = 4;
			Assert.Equal(new byte[] { 0, 7, 0, 0 }, buffer.Buffer);
			Assert.Throws<InvalidOperationException>(() => buffer.Capacity = 3);
		}

		[Fact]
		public void WeekScheduleSpanJoinsTheLongerSpanItOverlaps()
		{
			var schedule = new BXWeekScheduleHourSpanSequence()
				.Add(new BXWeekScheduleHourSpan(4, 10)).Add(new BXWeekScheduleHourSpan(20, 30)).Add(new BXWeekScheduleHourSpan(2, 6));
			// (2,6) overlaps (4,10) and the two are joined into 2..10, while (20,30) stays
			// separate.
			Assert.Equal(2, schedule.Items.Count);
			Assert.Equal(new[] { 2, 10 }, new[] { schedule.Items[0].FromHourOfWeek, schedule.Items[0].TillHourOfWeek });
		}

		[Theory]
		// Hour 0 is Monday 0:00; 2024-01-07 is a Sunday.
		[InlineData(153, 161, "2024-01-07T00:00:00", "2024-01-08T00:00:00", 480)]
		[InlineData(8, 17, "2024-01-08T17:30:00", "2024-01-08T20:00:00", 0)]
		public void WeekScheduleCountsTheWorkingMinutesOfAPeriod(int from, int till, string start, string finish, int minutes)
		{
			var schedule = new BXWeekScheduleHourSpanSequence().Add(new BXWeekScheduleHourSpan(from, till));
			long ticks = schedule.GetDurationInTicks(DateTime.Parse(start, CultureInfo.InvariantCulture), DateTime.Parse(finish, CultureInfo.InvariantCulture));
			// First case: Sunday 9:00 to 17:00 (hours 153 to 161) inside the Sunday-to-Monday
			// period gives 8 × 60 = 480 minutes. Second case: the period starts after Monday's
			// 8:00 to 17:00 span ends, so it gives 0.
			Assert.Equal(minutes, TimeSpan.FromTicks(ticks).TotalMinutes);
		}

		[Theory]
		[InlineData("a/b /\\", "TrimEnd", "a/b")]
		[InlineData(" /a/b", "TrimStart", "a/b")]
		[InlineData(" /a/b/ ", "Trim", "a/b")]
		[InlineData("//", "Trim", "")]
		[InlineData("a", "Trim", "a")]
		[InlineData(" ~//a/b/ ", "NormalizePathPart", @"~\a\b")]
		[InlineData("a/ /", "NormalizePathPart", "a")]
		public void PathsAreTrimmedAndPrepared(string path, string method, string expected)
		{
			Func<string, string> f;
			switch (method)
			{
				case "TrimEnd": f = BXPath.TrimEnd; break;
				case "TrimStart": f = BXPath.TrimStart; break;
				case "Trim": f = BXPath.Trim; break;
				// Trimming strips slashes, backslashes and spaces from the chosen end, and "//"
				// trims to "". NormalizePathPart also collapses doubled separators and drops
				// segments that are blank.
				default: f = BXPath.NormalizePathPart; break;
			}
			// Prepared paths use the platform's separator (~\a\b on Windows, ~/a/b on Linux).
			Assert.Equal(expected.Replace('\\', Path.DirectorySeparatorChar), f(path));
		}

		[Theory]
		[InlineData("a*b")]
		[InlineData("a\0b")]
		public void PathsWithWildcardsAreRejected(string path)
		{
			// A '*' or a NUL character in a path part is rejected with BXInvalidPathException.
			Assert.Throws<BXInvalidPathException>(() => BXPath.NormalizePathPart(path));
		}

		[Theory]
		[InlineData("~/a/b.aspx", BXPathType.VirtualRelative)]
		[InlineData("~", BXPathType.VirtualRelative)]
		[InlineData("a/b", BXPathType.VirtualRelative)]
		[InlineData("/site/a", BXPathType.VirtualAbsolute)]
		public void PathTypeIsRecognised(string path, BXPathType type)
		{
			// Paths starting with "~", and plain relative paths, are VirtualRelative; a leading
			// "/" makes a path VirtualAbsolute.
			Assert.Equal(type, BXPath.GetPathType(path));
		}

		[Fact]
		public void PathPartsAreCombinedAndCut()
		{
			Assert.Equal("~/a/b.aspx", BXPath.Combine("~/a", "b.aspx"));
			Assert.Equal("~/a/b", BXPath.Combine(" ~/a/ ", "b"));
			// In these cases a base that uses "/" is joined with "/", while the backslash base is
			// joined with the platform's separator.
			Assert.Equal(@"x\y" + Path.DirectorySeparatorChar + "z", BXPath.Combine(@"x\y", "z"));
			Assert.Equal("gz", BXPath.GetExtension("a.tar.gz"));
			Assert.Equal("", BXPath.GetExtension("a"));
			Assert.True(BXPath.IsPage(" x.ASPX "));
			// default.aspx is cut regardless of case, keeping the trailing slash; other pages
			// stay. Empty input throws ArgumentNullException.
			Assert.Equal("/a/", BXPath.CutDefaultPage("/a/default.ASPX"));
			Assert.Equal("/a/page.aspx", BXPath.CutDefaultPage("/a/page.aspx"));
			Assert.Throws<ArgumentNullException>(() => BXPath.CutDefaultPage(""));
		}

		[Theory]
		[InlineData("/a", "/A/", true)]
		[InlineData("/a/", "/a/Default.aspx", true)]
		[InlineData("/a", "/a/Default.aspx", true)]
		[InlineData("", "Default.aspx", true)]
		[InlineData("/a", "/ab", false)]
		[InlineData("/a", "/a/Other.aspx", false)]
		public void PathsEqualUpToSlashAndDefaultPage(string path1, string path2, bool equal)
		{
			// Checked in both argument orders, so the comparison is symmetric. It ignores case, a
			// trailing slash and Default.aspx, but "/ab" and other pages differ.
			Assert.Equal(equal, BXPath.EqualsWithSlashAndDefault(path1, path2));
			Assert.Equal(equal, BXPath.EqualsWithSlashAndDefault(path2, path1));
		}

		[Theory]
		[InlineData("/a/b/c", "/a/b", true)]
		[InlineData("/A/B", "/a/b/", true)]
		[InlineData("/x", "", true)]
		[InlineData("/a/bc", "/a/b", false)]
		[InlineData("/a", "/a/b", false)]
		public void PathPrefixesMatchWholeSegments(string path, string prefix, bool expected)
		{
			// The prefix must end on a segment boundary ("/a/bc" is not under "/a/b"). Case and
			// the prefix's trailing slash are ignored, and an empty prefix matches any path.
			Assert.Equal(expected, BXPath.StartsWithPath(path, prefix));
		}

		[Fact]
		public void AReadOnlyAdminMenuCollectionRefusesClearAndSortAndKeepsItsItems()
		{
			var menu = new BXAdminMenuItemCollection();
			menu.Add(new BXAdminMenuItem("b", "B", "/b", null, null, 20));
			menu.Add(new BXAdminMenuItem("a", "A", "/a", null, null, 10));
			menu.SetReadOnly();
			Assert.Throws<NotSupportedException>(() => menu.Clear());
			Assert.Throws<NotSupportedException>(() => menu.Sort(new BXAdminMenuItemsComparer()));
			Assert.Equal(2, menu.Count);
			// "a" sits at index 1, after "b", so the items kept the order they were added in, not
			// their sort values.
			Assert.Equal(1, menu.IndexOf("a"));
		}

		[Fact]
		public void SecureIoLetsTheAdministratorThrough()
		{
			HttpContext.Current = NewContext("", null);
			try
			{
				HttpContext.Current.User = new BXPrincipal(new BXIdentity(1, "admin", "BXSqlMembershipProvider"));
				// The administrator (user 1) holds every file right without any rule files.
				BXSecureIO.DemandWriteExecutable("~/a.aspx");
				BXSecureIO.DemandUploadExecutable("~/a.aspx");
				BXSecureIO.DemandSecurity("~/");
				Assert.True(((BXPrincipal)HttpContext.Current.User).IsCanOperateFile("~/a.aspx", "ReadExecutable"));
				// Null paths throw ArgumentNullException even for the administrator.
				Assert.Throws<ArgumentNullException>(() => BXSecureIO.DemandRead(null));
				Assert.Throws<ArgumentNullException>(() => BXSecureIO.CheckWrite(null));
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void CsrfTokenBelongsToTheSession()
		{
			try
			{
				HttpContext.Current = NewContext("", "session-one");
				string token = BXCsrfToken.GenerateToken();
				// The token is 64 characters long and stays the same for repeated calls within one
				// session.
				Assert.Equal(64, token.Length);
				Assert.Equal(token, BXCsrfToken.GenerateToken());
				// The check ignores case, so an upper-cased token still passes.
				Assert.True(BXCsrfToken.CheckToken(token.ToUpperInvariant()));
				Assert.False(BXCsrfToken.CheckToken("x"));
				BXCsrfToken.ValidateTokenFromRequest(new NameValueCollection { { BXCsrfToken.TokenKey, token } });
				Assert.Throws<BXCsrfTokenValidationException>(() => BXCsrfToken.ValidateTokenFromRequest(new NameValueCollection()));
				// ValidateToken(null) fails validation, while CheckToken(null) below throws
				// ArgumentNullException instead.
				Assert.Throws<BXCsrfTokenValidationException>(() => BXCsrfToken.ValidateToken(null));
				Assert.Throws<ArgumentNullException>(() => BXCsrfToken.CheckToken(null));
				Assert.Contains("name=\"bxValidationToken\" value=\"" + token + "\"", BXCsrfToken.RenderAsHiddenField());
				Assert.Equal("bxValidationToken=" + token, BXCsrfToken.BuildQueryStringPair());

				// A token from the query string of this request is found there.
				HttpContext.Current = NewContext(BXCsrfToken.BuildQueryStringPair(), "session-one");
				// BuildQueryStringPair gives "bxValidationToken=<token>", so this request's query
				// string carries the same session's token.
				BXCsrfToken.ValidateTokenFromQueryString();
				BXCsrfToken.ValidateTokenFromRequest();

				// Another session does not accept it.
				HttpContext.Current = NewContext("", "session-two");
				// A different session id gets a different token and rejects the first one.
				Assert.NotEqual(token, BXCsrfToken.GenerateToken());
				Assert.False(BXCsrfToken.CheckToken(token));

				// Without a session nothing validates, not even an empty token.
				HttpContext.Current = NewContext("", null);
				// With no session the generated token is "", and "" is never accepted.
				Assert.Equal("", BXCsrfToken.GenerateToken());
				Assert.False(BXCsrfToken.CheckToken(""));
				Assert.False(BXCsrfToken.CheckTokenFromRequest(new NameValueCollection { { BXCsrfToken.TokenKey, "" } }));

				HttpContext.Current = null;
				// With no HttpContext at all, GenerateToken throws InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => BXCsrfToken.GenerateToken());
			}
			finally
			{
				// Cleared again here because an assertion may fail before the line above runs.
				HttpContext.Current = null;
			}
		}
	}
}
