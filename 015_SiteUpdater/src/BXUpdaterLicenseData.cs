/*
 * Fetches license data for the site in two round trips. First it loads a server manifest of kind
 * "licensedata", which must come back without errors and without the client flagged as reserved.
 * Then it sends an HTTP request to the license-data path that manifest supplies. The XML reply is
 * checked for error elements, and an embedded base64 license file, if present, is decoded and
 * handed to the helper.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Net;

namespace SiteUpdater
{
    class BXUpdaterLicenseData
    {
	    public static void Request(BXSiteUpdater updater, String lang) 
        {
            // The manifest is loaded in the configured language, while the later license request
            // sends the lang argument instead.
            BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(updater);
            //Загружаем инфу с сервера
            serverManifest.Load(
                "licensedata",
                updater.Config.Language,
                updater.GetDownloadedModulesVersions(),
                updater.GetDownloadedLanguagesVersions(),
                updater.GetDownloadedUpdaterVersion()
                );
            //На сервере произошла какая-то ошибка
            if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
            {
                // Errors are joined as "[code] message. " pairs, so two server errors end up in
                // one exception message holding both.
                StringBuilder sb = new StringBuilder();
                foreach (BXUpdaterServerManifestError serverManifestError in serverManifest.Errors)
                    sb.AppendFormat("[{0}] {1}. ", serverManifestError.errorCode, serverManifestError.errorMessage);
                throw new Exception(sb.ToString());
            }
            if (serverManifest.Client.reserved)
            {
                throw new Exception("Лицензионный ключ необходимо активировать");
            }

            XPathDocument xpDocument;
            string serverUrl = serverManifest.GetLicenseDataPath;

            Dictionary<string, string> webHeaderCollection = new Dictionary<string, string>();
            webHeaderCollection.Add("key", updater.Config.KeyMD5);
            webHeaderCollection.Add("lang", lang);

            HttpWebResponse webResponse = updater.Requester.Request(
                serverUrl,
                lang,
                webHeaderCollection
                );
            xpDocument = new XPathDocument(webResponse.GetResponseStream());
            if (xpDocument != null)
            {
                StringBuilder sb = new StringBuilder();
                XPathNavigator xpNavigator = xpDocument.CreateNavigator();
                // Any /DATA/ERROR element aborts the call, with its TYPE attribute used in place
                // of an error code.
                XPathNodeIterator xpNodeIterator = xpNavigator.Select("/DATA/ERROR");
                while (xpNodeIterator.MoveNext())
                    sb.AppendFormat("[{0}] {1}. ", xpNodeIterator.Current.GetAttribute("TYPE", ""), xpNodeIterator.Current.Value);
                if (sb.Length > 0)
                    throw new Exception(sb.ToString());

                XPathNavigator xpElement = xpNavigator.SelectSingleNode("/DATA/LICENSE_FILE");
                if (xpElement != null)
                {
                    // A bad base64 value or a failure inside the helper is swallowed, so the call
                    // still returns normally without a license file.
                    try
                    {
                        BXUpdaterHelper.ReportLicenseFile(Convert.FromBase64String(xpElement.Value));
                    }
                    catch { }
                }
            }
        }
    }
}
