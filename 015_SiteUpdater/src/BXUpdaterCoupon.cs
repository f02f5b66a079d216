/*
 * Activates a coupon in two round trips to the update server. It first loads the server manifest
 * with the "coupon" action and the downloaded module, language and updater versions, and throws if
 * the manifest lists errors. It then sends the key's MD5, the code and the language to the
 * manifest's coupon path, throws any ERROR entries of the reply, and hands a base64 license file,
 * if present, to the license manager.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SiteUpdater
{
	/// <summary>
	/// Activates a coupon for the site license on the update server; any error it reports is
	/// raised as an exception. A license file sent back is handed to the license manager.
	/// </summary>
	class BXUpdaterCoupon
	{
		internal static void Activate(BXSiteUpdater updater, string code, string lang)
		{
			BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(updater);
			serverManifest.Load(
				"coupon",
				updater.Config.Language,
				updater.GetDownloadedModulesVersions(),
				updater.GetDownloadedLanguagesVersions(),
				updater.GetDownloadedUpdaterVersion());

			// The manifest is stored before its errors are checked, so the updater keeps it even
			// when Activate throws.
			updater.ServerManifest = serverManifest;

			if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
			{
				StringBuilder errors = new StringBuilder();
				foreach (BXUpdaterServerManifestError error in serverManifest.Errors)
					errors.AppendFormat("[{0}] {1}. ", error.errorCode, error.errorMessage);
				throw new Exception(errors.ToString());
			}

			Dictionary<string, string> data = new Dictionary<string, string>();
			data.Add("key", updater.Config.KeyMD5);
			data.Add("coupon", code);
			data.Add("lang", lang);

			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// DTDs are skipped and no resolver is set, so the reply cannot pull in external
			// entities.
			readerSettings.DtdProcessing = DtdProcessing.Ignore;
			readerSettings.XmlResolver = null;

			XPathNavigator nav;
			using (HttpWebResponse response = updater.Requester.Request(serverManifest.CouponPath, lang, data))
			using (XmlReader reader = XmlReader.Create(response.GetResponseStream(), readerSettings))
			{
				nav = new XPathDocument(reader).CreateNavigator();
			}

			StringBuilder responseErrors = new StringBuilder();
			XPathNodeIterator errorNodes = nav.Select("/DATA/ERROR");
			// Each entry adds "[TYPE] text. ", so two errors read "[A] x. [B] y. ".
			while (errorNodes.MoveNext())
				responseErrors.AppendFormat("[{0}] {1}. ", errorNodes.Current.GetAttribute("TYPE", ""), errorNodes.Current.Value);
			if (responseErrors.Length > 0)
				throw new Exception(responseErrors.ToString());

			XPathNavigator licenseFile = nav.SelectSingleNode("/DATA/LICENSE_FILE");
			if (licenseFile != null)
			{
				try
				{
					// A bad base64 value or a license manager failure is swallowed, and Activate
					// still returns normally.
					BXUpdaterHelper.ReportLicenseFile(Convert.FromBase64String(licenseFile.Value));
				}
				catch
				{
				}
			}
		}
	}
}
