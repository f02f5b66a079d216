/*
 * These tests write RSS 2.0 feeds and channels through XmlWriter and read them back through the
 * feed reader. They check that channel and item fields and extensions survive the round trip,
 * which roots are recognised, and how feed dates in several formats turn into UTC. They also check
 * how component parameters parse lists and enums, and how parameter definitions collect and sort
 * their categories. Save leaves out the XML declaration so the output begins at the root element,
 * and Read fails the test if the reader does not accept the XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.Services.Syndication;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's syndication writers and readers, and the component parameters.
	/// </summary>
	public class CoreFeedAndComponentTests
	{
		private static string Save(BXRss20Feed feed)
		{
			var text = new StringWriter();
			// Without the declaration, the StartsWith checks can match the rss root directly.
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
				feed.SaveToXml(writer);
			return text.ToString();
		}

		private static BXRss20Feed Read(string xml)
		{
			BXRss20Feed feed = BXRss20Feed.Create();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
				Assert.True(feed.ReadFromXml(reader));
			return feed;
		}

		[Fact]
		public void Rss20FeedIsWrittenAndReadBack()
		{
			var published = new DateTime(2010, 5, 1, 12, 30, 0, DateTimeKind.Utc);
			BXRss20Feed feed = BXRss20Feed.Create();
			BXRss20Channel channel = feed.CreateChannel();
			// The ampersand makes the writer put the title in CDATA, as the first StartsWith check
			// expects.
			channel.Title = "News & views";
			channel.Link = "http://example.com/";
			channel.Description = "<b>all</b>";
			channel.Language = "en-US";
			channel.Ttl = 60;
			channel.PubDate = published;
			BXAtom10Link self = BXAtom10Link.Create();
			self.Href = "http://example.com/rss";
			self.Rel = BXAtom10LinkRelationType.Self;
			self.Type = "application/rss+xml";
			channel.ElementExtensions.Add(self);
			channel.TextInput = new BXRss20ChannelTextInput { Title = "Search", Description = "Find", Name = "q", Link = "http://example.com/search" };
			channel.SkipDays = new BXRss20ChannelSkipDays();
			// Sunday is added twice, but it is read back only once.
			channel.SkipDays.AddDay(DayOfWeek.Sunday);
			channel.SkipDays.AddDay(DayOfWeek.Sunday);

			BXRss20ChannelItem item = channel.Items.Create();
			item.Title = "First";
			item.Link = "http://example.com/1";
			item.Description = "a < b";
			item.PubDate = published;
			item.Guid = new BXRss20ChannelItemGuid { Guid = "id-1", IsPermaLink = false };
			item.Enclosure = new BXRss20ChannelItemEnclosure { Url = "http://example.com/1.mp3", Length = 10, Type = "audio/mpeg" };
			BXRss20Category category = item.Categories.Create();
			category.Name = "Tech";
			item.ElementExtensions.Add(new BXContentEncoded { Value = "<p>full</p>" });
			// A second item with nothing but a title must still round-trip, in order after the
			// first.
			channel.Items.Create().Title = "Second";

			string xml = Save(feed);
			Assert.StartsWith("<rss version=\"2.0\"><channel><title><![CDATA[News & views]]></title>", xml);
			// The date is written in RFC 822 form with the zone "UT".
			Assert.Contains("<pubDate>Sat, 01 May 2010 12:30:00 UT</pubDate>", xml);
			Assert.Contains("<guid isPermaLink=\"false\">id-1</guid>", xml);

			BXRss20Channel c = Read(xml).Channels.Single();
			Assert.Equal("News & views", c.Title);
			Assert.Equal("<b>all</b>", c.Description);
			Assert.Equal("en-US", c.Language);
			Assert.Equal(60, c.Ttl);
			Assert.Equal(published, c.PubDate);
			Assert.Equal("q", c.TextInput.Name);
			Assert.Equal("http://example.com/search", c.TextInput.Link);
			Assert.Equal(new[] { DayOfWeek.Sunday }, c.SkipDays.Days);
			var link = (BXAtom10Link)c.ElementExtensions.FindFirstByIniversalName(BXAtom10Link.Atom10ElementUniversalName);
			Assert.Equal("http://example.com/rss", link.Href);
			Assert.Equal(BXAtom10LinkRelationType.Self, link.Rel);

			Assert.Equal(new[] { "First", "Second" }, c.Items.Select(i => i.Title));
			BXRss20ChannelItem first = c.Items[0];
			Assert.Equal("a < b", first.Description);
			Assert.Equal(published, first.PubDate);
			Assert.Equal("id-1", first.Guid.Guid);
			Assert.False(first.Guid.IsPermaLink);
			Assert.Equal(10, first.Enclosure.Length);
			Assert.Equal("audio/mpeg", first.Enclosure.Type);
			Assert.Equal("Tech", first.Categories.Single().Name);
			var content = (BXContentEncoded)first.ElementExtensions.FindFirstByIniversalName(BXContentEncoded.ContentElementUniversalName);
			Assert.Equal("<p>full</p>", content.Value);
		}

		[Fact]
		public void ChannelWithoutFeedWritesItsOwnRoot()
		{
			// A channel created without a feed writes its own rss root when it is saved.
			BXRss20Channel channel = BXRss20Channel.Create(null);
			channel.Title = "Alone";
			// The invalid language is left out of the output, so there is no language element.
			channel.Language = "not a language";
			var text = new StringWriter();
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
				channel.SaveToXml(writer, new BXSyndicationElementXmlSavingOptions { UseCData = false });
			string xml = text.ToString();
			Assert.StartsWith("<rss version=\"2.0\"><channel><title>Alone</title>", xml);
			Assert.DoesNotContain("<language>", xml);
			Assert.Equal("Alone", Read(xml).Channels.Single().Title);
		}

		[Theory]
		[InlineData("<rss version='2'><channel><title>t</title></channel></rss>", true, 1)]
		[InlineData("<rss version='2.0'><other/><channel/><channel/></rss>", true, 2)]
		[InlineData("<feed xmlns='http://www.w3.org/2005/Atom'/>", false, 0)]
		public void FeedsAreRecognisedByTheirRoot(string xml, bool read, int channels)
		{
			BXRss20Feed feed = BXRss20Feed.Create();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
				Assert.Equal(read, feed.ReadFromXml(reader));
			Assert.Equal(channels, feed.Channels.Count);
		}

		[Fact]
		public void RepeatedChannelElementsBecomeExtensions()
		{
			// Only the first title fills Title; the second title and the namespaced element both
			// become extensions, which makes two.
			BXRss20Channel c = Read("<rss version='2.0'><channel><title>a</title><title>b</title><x:y xmlns:x='urn:x'>z</x:y></channel></rss>").Channels.Single();
			Assert.Equal("a", c.Title);
			Assert.Equal(2, c.ElementExtensions.Count);
		}

		[Theory]
		[InlineData("Sat, 01 May 2010 12:30:00 GMT", "2010-05-01T12:30:00")]
		[InlineData("1 May 10 12:30 +0200", "2010-05-01T10:30:00")]
		[InlineData("1 May 99 12:30 GMT", "1999-05-01T12:30:00")]
		[InlineData("Sat, 01 May 2010 12:30:00 EST", "2010-05-01T17:30:00")]
		[InlineData("Sat, 01 May 2010 12:30:00 A", "2010-05-01T11:30:00")]
		[InlineData("Sat, 01 May 2010 12:30:00 N", "2010-05-01T13:30:00")]
		[InlineData("2010-05-01T12:30:00Z", "2010-05-01T12:30:00")]
		[InlineData("2010-05-01T12:30:00-01:30", "2010-05-01T14:00:00")]
		[InlineData("31 Feb 2010 12:30:00 GMT", null)]
		[InlineData("yesterday", null)]
		public void FeedDatesAreReadAsUtc(string text, string utc)
		{
			DateTime? value = BXSyndicationXmlHelpler.ConvertToDateTime(text, BXSyndicationDateTimeFormat.All, null);
			Assert.Equal(utc, value.HasValue ? value.Value.ToString("s") : null);
		}

		[Fact]
		public void ComponentParametersReadListsAndEnums()
		{
			// "1;x;3" splits on ";" and drops the non-number x, giving 1 and 3. The quotes keep
			// "b;c" as one item.
			var parameters = new BXComponentParameters { { "ids", "1;x;3" }, { "names", "a;'b;c'" }, { "mode", "custom" }, { "empty", "" } };
			Assert.Equal(new List<int> { 1, 3 }, parameters.GetListInt("ids"));
			Assert.Equal(new List<string> { "a", "b;c" }, parameters.GetListString("names"));
			Assert.Empty(parameters.GetListString("missing"));
			var fallback = new List<string> { "f" };
			// An empty value returns the very fallback instance passed in.
			Assert.Same(fallback, parameters.GetListString("empty", fallback));
			Assert.Null(parameters.GetListInt("missing", null));
			// The key is matched regardless of case, and "custom" parses to Custom. A value that
			// names no member gives the default passed in, and a missing key with no default gives
			// Auto.
			Assert.Equal(BXCacheMode.Custom, parameters.GetEnum("MODE", BXCacheMode.None));
			Assert.Equal(BXCacheMode.None, parameters.GetEnum("names", BXCacheMode.None));
			Assert.Equal(BXCacheMode.Auto, parameters.GetEnum<BXCacheMode>("missing"));
		}

		[Fact]
		public void ParameterDefinitionsCollectTheirCategories()
		{
			// A current HttpContext is set while the parameter classes are built and is cleared in
			// the finally block.
			HttpContext.Current = CoreDataTests.NewContext("", null);
			try
			{
				var main = new BXCategory("Main", "MAIN", 100);
				var extra = new BXCategory("Extra", "EXTRA", 10);
				var definition = new BXParametersDefinition();
				definition.Add("Template", new BXParamText("Template", ".default", main));
				definition["Count"] = new BXParamText("Count", "10", extra);
				// The first category with a code stays; a later one with the same code does not replace it.
				definition.Add(new BXParamsBag<BXParam> { { "Flag", new BXParamYesNo("Flag", true, new BXCategory("Other", "MAIN", 1)) } });
				definition.Add("Free", new BXParamText("Free", "", null));
				definition["Late"] = new BXParamText("Late", "", new BXCategory("Late", "EXTRA", 0));

				// Categories sort by their sort value, so Extra (10) comes before Main (100). Late
				// shares Extra's code and does not add a third entry, and the null category of
				// Free adds none.
				Assert.Equal(new[] { "Extra", "Main" }, definition.SortedCategories.Select(c => c.Title));
				// The lookup matches by code alone, since the probe's title "x" is different.
				Assert.Equal(new[] { "Template", "Flag" }, definition.GetByCategory(new BXCategory("x", "MAIN", 0)).Keys);
				// The lookup by key ignores case; the yes/no default true reads back as "True".
				Assert.Equal("True", definition["flag"].DefaultValue);
				Assert.False(definition["flag"].IsDirty);

				BXParam param = definition["Count"];
				// Setting the value to its default leaves the parameter clean; only a different
				// value makes it dirty.
				param.SelectedValue = "10";
				Assert.False(param.IsDirty);
				param.SelectedValue = "20";
				Assert.True(param.IsDirty);
				Assert.Equal("10", param.DefaultValue);
			}
			finally
			{
				HttpContext.Current = null;
			}
		}
	}
}
