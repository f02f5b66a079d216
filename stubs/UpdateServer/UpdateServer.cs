// Stand-in for the update server (not the real one): answers on 127.0.0.1 the requests of the site
// updater (015_SiteUpdater) in the form its readers parse, from the update packages in a folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

namespace UpdateServerStandIn
{
	/// <summary>
	/// The updater posts form fields, among them the versions the site has (m_&lt;module&gt;,
	/// l_&lt;language&gt;, suv for the update system), to &lt;updateUrl&gt;/.../net_updater_list.php and
	/// reads the update list: the modules, languages and update system whose version in a package
	/// of the folder is newer than the one reported, and the addresses of the further requests,
	/// relative to the list. "update" answers the bytes of the first package (by file name) that
	/// holds anything newer. Registration, activation and coupons are the licence server's, which
	/// issues no licence here: each is refused with an ERROR. A package is in the updater's own
	/// format: a gzip of entries (5 character stamp length, stamp "size|name|crc", content), whose
	/// "/update_info.xml" entry says what the package holds.
	/// </summary>
	public sealed class UpdateServer : StandIns.HttpStandIn
	{
		private const string ListPage = "net_updater_list.php";
		private const string DescriptionEntry = "/update_info.xml";

		private readonly string packageFolder;
		/// <param name="port">0 takes a free port.</param>
		public UpdateServer(string packageFolder, int port)
			: base(port)
		{
			this.packageFolder = Path.GetFullPath(packageFolder);
		}

		/// <summary>What the updater config's updateUrl is set to (no trailing "/").</summary>
		public string Url
		{
			get { return Root; }
		}

		protected override string Prefix
		{
			get { return Root + "/"; }
		}

		protected override void Answer(HttpListenerContext context)
		{
			NameValueCollection form;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				form = HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8);

			string path = context.Request.Url.AbsolutePath;
			switch (path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant())
			{
				case ListPage:
					if (form["action"] == "register")
						Error(context.Response, "REGISTER", "Registration is refused: no licence is issued here");
					else
						List(context.Response, form);
					break;
				case "update":
					List<Offer> offers = Offers(form);
					if (offers.Count == 0)
						Error(context.Response, "NO_UPDATE", "No package is newer than the site");
					else
						Write(context.Response, "application/octet-stream", File.ReadAllBytes(offers[0].File));
					break;
				case "activate":
					Error(context.Response, "ACTIVATE", "Activation is refused: no licence is issued here");
					break;
				case "coupon":
					Error(context.Response, "COUPON", "The coupon is refused: no licence is issued here");
					break;
				default:
					context.Response.StatusCode = 404;
					break;
			}
		}

		private void List(HttpListenerResponse response, NameValueCollection form)
		{
			SortedDictionary<string, List<string>> modules = new SortedDictionary<string, List<string>>();
			SortedDictionary<string, string> languages = new SortedDictionary<string, string>();
			string updateSystem = null;
			foreach (Offer offer in Offers(form))
			{
				foreach (KeyValuePair<string, List<string>> module in offer.Modules)
				{
					if (!modules.ContainsKey(module.Key))
						modules.Add(module.Key, new List<string>());
					foreach (string version in module.Value)
						if (!modules[module.Key].Contains(version))
							modules[module.Key].Add(version);
				}
				foreach (KeyValuePair<string, string> language in offer.Languages)
					if (!languages.ContainsKey(language.Key) || CompareVersions(language.Value, languages[language.Key]) > 0)
						languages[language.Key] = language.Value;
				if (offer.UpdateSystem != null && (updateSystem == null || CompareVersions(offer.UpdateSystem, updateSystem) > 0))
					updateSystem = offer.UpdateSystem;
			}

			WriteXml(response, w =>
			{
				// Every key counts as reserved and not activated: no licence is issued here.
				w.WriteStartElement("CLIENT");
				w.WriteAttributeString("RESERVED", "Y");
				w.WriteEndElement();
				if (updateSystem != null)
				{
					w.WriteStartElement("UPDATE_SYSTEM");
					w.WriteAttributeString("VERSION", updateSystem);
					w.WriteEndElement();
				}
				w.WriteStartElement("MODULES");
				foreach (KeyValuePair<string, List<string>> module in modules)
				{
					w.WriteStartElement("MODULE");
					w.WriteAttributeString("ID", module.Key);
					foreach (string version in module.Value)
					{
						w.WriteStartElement("VERSION");
						w.WriteAttributeString("ID", version);
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteStartElement("LANGS");
				foreach (KeyValuePair<string, string> language in languages)
				{
					w.WriteStartElement("LANG");
					w.WriteAttributeString("ID", language.Key);
					w.WriteAttributeString("VERSION", language.Value);
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteElementString("UPDATE_URL", "update");
				w.WriteElementString("ACTIVATE_URL", "activate");
				w.WriteElementString("COUPON_URL", "coupon");
			});
		}

		/// <summary>What one package holds that is newer than the versions the request reports.</summary>
		private sealed class Offer
		{
			public string File;
			public Dictionary<string, List<string>> Modules = new Dictionary<string, List<string>>();
			public Dictionary<string, string> Languages = new Dictionary<string, string>();
			public string UpdateSystem;
		}

		/// <summary>
		/// The packages of the folder, by file name, that hold something newer than the request's
		/// versions. Only modules and languages the site reports count; a site that reports no update
		/// system version is older than any.
		/// </summary>
		private List<Offer> Offers(NameValueCollection form)
		{
			List<Offer> offers = new List<Offer>();
			if (!Directory.Exists(packageFolder))
				return offers;

			string[] files = Directory.GetFiles(packageFolder);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				XmlDocument description = ReadDescription(file);
				if (description == null)
					continue;

				Offer offer = new Offer { File = file };
				foreach (XmlElement module in description.SelectNodes("/DATA/MODULES/MODULE"))
				{
					string id = module.GetAttribute("ID").ToLowerInvariant();
					foreach (XmlElement version in module.SelectNodes("VERSION"))
					{
						if (IsNewer(version.GetAttribute("ID"), form["m_" + id]))
						{
							if (!offer.Modules.ContainsKey(id))
								offer.Modules.Add(id, new List<string>());
							offer.Modules[id].Add(version.GetAttribute("ID"));
						}
					}
				}
				foreach (XmlElement language in description.SelectNodes("/DATA/LANGS/LANG"))
				{
					string id = language.GetAttribute("ID").ToLowerInvariant();
					if (IsNewer(language.GetAttribute("VERSION"), form["l_" + id]))
						offer.Languages[id] = language.GetAttribute("VERSION");
				}
				XmlElement updateSystem = description.SelectSingleNode("/DATA/UPDATE_SYSTEM") as XmlElement;
				if (updateSystem != null && IsNewer(updateSystem.GetAttribute("VERSION"), form["suv"] ?? "0"))
					offer.UpdateSystem = updateSystem.GetAttribute("VERSION");

				if (offer.Modules.Count > 0 || offer.Languages.Count > 0 || offer.UpdateSystem != null)
					offers.Add(offer);
			}
			return offers;
		}

		/// <summary>The package's description entry; null for a file that is no gzip.</summary>
		private static XmlDocument ReadDescription(string file)
		{
			byte[] data;
			try
			{
				using (FileStream stream = File.OpenRead(file))
				using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
				using (MemoryStream buffer = new MemoryStream())
				{
					gzip.CopyTo(buffer);
					data = buffer.ToArray();
				}
			}
			catch (Exception e) when (e is InvalidDataException || e is IOException)
			{
				return null;
			}

			int position = 0;
			while (position + 5 <= data.Length)
			{
				int stampLength = int.Parse(Encoding.ASCII.GetString(data, position, 5).Trim(), CultureInfo.InvariantCulture);
				string[] stamp = Encoding.ASCII.GetString(data, position + 5, stampLength).Split('|');
				int size = int.Parse(stamp[0], CultureInfo.InvariantCulture);
				position += 5 + stampLength;
				if (string.Equals(stamp[1], DescriptionEntry, StringComparison.OrdinalIgnoreCase))
				{
					XmlDocument description = new XmlDocument();
					description.XmlResolver = null;
					description.Load(new MemoryStream(data, position, size));
					return description;
				}
				position += size;
			}
			return null;
		}

		private static bool IsNewer(string version, string reported)
		{
			return reported != null && CompareVersions(version, reported) > 0;
		}

		/// <summary>Dotted versions compared part by part as numbers; a missing part is 0.</summary>
		private static int CompareVersions(string a, string b)
		{
			string[] x = a.Trim().Split('.');
			string[] y = b.Trim().Split('.');
			for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
			{
				int p = i < x.Length ? int.Parse(x[i], CultureInfo.InvariantCulture) : 0;
				int q = i < y.Length ? int.Parse(y[i], CultureInfo.InvariantCulture) : 0;
				if (p != q)
					return p.CompareTo(q);
			}
			return 0;
		}

		private static void Error(HttpListenerResponse response, string type, string message)
		{
			WriteXml(response, w =>
			{
				w.WriteStartElement("ERROR");
				w.WriteAttributeString("TYPE", type);
				w.WriteString(message);
				w.WriteEndElement();
			});
		}

		private static void WriteXml(HttpListenerResponse response, Action<XmlWriter> content)
		{
			MemoryStream body = new MemoryStream();
			using (XmlWriter w = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				w.WriteStartElement("DATA");
				content(w);
				w.WriteEndElement();
			}
			Write(response, "text/xml; charset=utf-8", body.ToArray());
		}

		private static void Write(HttpListenerResponse response, string contentType, byte[] body)
		{
			response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}
	}
}
