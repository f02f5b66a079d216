/*
 * Activates the site's client registration with the update server. It loads the server manifest
 * for the "activate" action and turns manifest errors, or a newer server-side update system, into
 * exceptions. Only when the manifest marks the client as reserved does it post the owner, contact
 * and optional user details to the manifest's activation path. Any /DATA/ERROR nodes in the XML
 * reply also become an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using SiteUpdater;

namespace SiteUpdater
{
class BXUpdaterActivate
{
	internal static void Activate(BXSiteUpdater updater, string ownerName, string ownerPhone, string ownerEMail, string siteUrl, string contactPerson, string contactPhone, string contactEMail, string contactInfo, bool generateUser, string userName, string userLastName, string userLogin, string userPassword, string lang)
	{
		BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(updater);

		serverManifest.Load
			(
				"activate"
				, updater.Config.Language
				, updater.GetDownloadedModulesVersions()
				, updater.GetDownloadedLanguagesVersions()
				, updater.GetDownloadedUpdaterVersion()
			);

		// Assigned before the error checks, so the updater keeps this manifest even when one of
		// the exceptions below is thrown.
		updater.ServerManifest = serverManifest;

		if(serverManifest.Errors != null && serverManifest.Errors.Count > 0)
		{
			StringBuilder errors = new StringBuilder();

			foreach(BXUpdaterServerManifestError error in serverManifest.Errors)
			{
				// Errors are joined into one message; for example, code 1 with text "x" and code 2
				// with text "y" give "[1] x. [2] y. ".
				errors.AppendFormat("[{0}] {1}. ", error.errorCode, error.errorMessage);
			}

			throw new Exception(errors.ToString());
		}
		else if(serverManifest.IsServerUpdateSystemVersionNewer())
		{
			throw new Exception("You should update the Update System");
		}
		// The branches above always throw, so this runs only on a clean manifest; a client that is
		// not reserved makes the method return without any request.
		if(serverManifest.Client.reserved)
		{
			string url = serverManifest.ActivatePath;

			Dictionary<string, string> data = new Dictionary<string, string>();
			data.Add("key", updater.Config.KeyMD5);
			data.Add("ownerName", ownerName);
			data.Add("ownerPhone", ownerPhone);
			data.Add("ownerEMail", ownerEMail);
			data.Add("siteUrl", siteUrl);
			data.Add("contactPerson", contactPerson);
			data.Add("contactPhone", contactPhone);
			data.Add("contactEMail", contactEMail);
			data.Add("contactInfo", contactInfo);

			// The flag is sent as "Y" or "N", and the user fields are added whether or not it is
			// set.
			data.Add("generateUser", generateUser ? "Y" : "N");
			data.Add("userName", userName);
			data.Add("userLastName", userLastName);
			data.Add("userLogin", userLogin);
			data.Add("userPassword", userPassword);

			data.Add("lang", lang);

			HttpWebResponse response = updater.Requester.Request
				(url, lang, data);

			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// DTDs are skipped and no resolver is set, so parsing the reply fetches no external
			// resources.
			readerSettings.DtdProcessing = DtdProcessing.Ignore;
			readerSettings.XmlResolver = null;

			XPathDocument resultDoc = new XPathDocument(XmlReader.Create(response.GetResponseStream(), readerSettings));

			if(resultDoc != null)
			{
				StringBuilder errors = new StringBuilder();

				XPathNavigator nav = resultDoc.CreateNavigator();
				XPathNodeIterator errorNodes = nav.Select("/DATA/ERROR");

				while(errorNodes.MoveNext())
				{
					// The error code comes from the TYPE attribute and the text from the node's
					// value, in the same format as the manifest errors.
					errors.AppendFormat("[{0}] {1}. ", errorNodes.Current.GetAttribute("TYPE", ""), errorNodes.Current.Value);
				}

				if(errors.Length > 0)
				{
					throw new Exception(errors.ToString());
				}
			}
		}
	}
}
}
