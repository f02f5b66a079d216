using System;
using System.IO;
using System.Net;
using System.Xml;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Loads syndication feeds from the web.
	/// </summary>
	public static class BXSyndicationWebHelper
	{
		/// <summary>
		/// Downloads the document at url and reads it as an RSS 2.0 feed.
		/// </summary>
		/// <param name="url">Absolute url of the feed.</param>
		/// <param name="timeout">Time-out of the request in milliseconds.</param>
		/// <returns>The feed read; it has no channels when the document is not an RSS 2.0 feed.</returns>
		public static BXRss20Feed GetRss20Feed(string url, int timeout)
		{
			if (String.IsNullOrEmpty(url))
				throw new ArgumentNullException("url");

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = timeout;
			request.ReadWriteTimeout = timeout;
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			using (WebResponse response = request.GetResponse())
			using (Stream stream = response.GetResponseStream())
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.IgnoreComments = true;
				settings.IgnoreWhitespace = true;
				settings.DtdProcessing = DtdProcessing.Ignore;
				settings.XmlResolver = null;

				using (XmlReader reader = XmlReader.Create(stream, settings))
				{
					BXRss20Feed feed = BXRss20Feed.Create();
					feed.ReadFromXml(reader);
					return feed;
				}
			}
		}
	}
}
