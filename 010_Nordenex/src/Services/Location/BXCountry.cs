/*
 * Loads countries from XML configuration files: root.cfg holds the country list and each
 * <lang>.cfg file holds localized names. Both are kept in the application memory cache with
 * sliding expirations, 10 minutes for the list and 5 for each language table. GetAll parses each
 * <country> element through ReadXml and keeps only entries that have an alpha-2 code. Both
 * GetByCode overloads scan that cached array. GetLocalizedName builds each language's table under
 * a lock object created for that language alone, so a reload for one language does not block
 * others.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using Nordenex;
using Nordenex.UI;
using System.Web.Hosting;
using System.Xml.Serialization;
using Nordenex.Services;

namespace Nordenex.Services.Location
{
	/// <summary>
	/// Represents a generic country view  
	/// </summary>
	public class BXCountry : IXmlSerializable
	{
		/// <summary>
		/// Guards only the lookup and creation of entries in localeSyncs, not the file loading.
		/// </summary>
		static object localeSync = new object();
		/// <summary>
		/// Maps an upper-case language code to its own lock object. It is created on first use and
		/// entries are never removed.
		/// </summary>
		static Dictionary<string, object> localeSyncs = null;
		/// <summary>
		/// Ends with a slash so that file names such as root.cfg or de.cfg can be appended
		/// directly.
		/// </summary>
		static readonly string cfgPath = "~/nordenex/modules/main/config/location/countries/";

		/// <summary>
		/// Serializes every GetAll call, cache hits included, so root.cfg is parsed by one thread
		/// at a time.
		/// </summary>
		static object itemSync = new object();
		static readonly string itemCacheKey = "_BX_COUNTRY_ARY_";

		/// <summary>
		/// Stays 0 when the numCode attribute is missing or not numeric.
		/// </summary>
		int iso3166NumCode;
		string iso3166Name = string.Empty;
		string iso3166AlphaCode = string.Empty;
		string nativeName = string.Empty;

		#region -- Construct --
		/// <summary>
		/// Creates a new empty instance
		/// </summary>
		public BXCountry() { }

		/// <summary>
		/// Creates a new instance from the supplied xml configuration reader
		/// </summary>
		/// <param name="reader">The xml reader to read from</param>
		public BXCountry(XmlReader reader)
		{
			if (reader != null)
				ReadXml(reader);
		}
		#endregion

		#region -- Properties --
		/// <summary>
		/// Gets the 3 alphabet ISO 3166 name, always upper case.
		/// </summary>
		public string Iso3166Name
		{
			get { return this.iso3166Name; }
			// Null or empty becomes empty, anything else is upper-cased, so "de" becomes "DE".
			// ReadXml writes the field directly and does not go through this setter.
			internal set { this.iso3166Name = value != null && value.Length > 0 ? value.ToUpperInvariant() : string.Empty; }
		}

		/// <summary>
		/// Gets the 2 alphabet ISO 3166 name, always upper case.
		/// </summary>
		public string Iso3166AlphaCode
		{
			get { return this.iso3166AlphaCode; }
			internal set { this.iso3166AlphaCode = value != null && value.Length > 0 ? value.ToUpperInvariant() : string.Empty; }
		}

		/// <summary>
		/// Gets the native name
		/// </summary>
		public string NativeName
		{
			get { return this.nativeName; }
			internal set { this.nativeName = value ?? string.Empty; }
		}

		/// <summary>
		/// Gets the not padded ISO 3166 numeric code.
		/// </summary>
		public int Iso3166NumericCode
		{
			get { return this.iso3166NumCode; }
			internal set { this.iso3166NumCode = value; }
		}
		#endregion

		#region -- Localization --
		static string GetLocaleKey(string langAlpha2Code)
		{
			// For example, "de" gives the key "_BX_COUNTRY_LOCALE_DE_", one cache entry per
			// language.
			return "_BX_COUNTRY_LOCALE_" + langAlpha2Code.ToUpperInvariant() + "_";
		}

		/// <summary>
		/// Gets the localized name
		/// </summary>
		/// <param name="langAlpha2Code">The language alpha 2 code</param>
		/// <returns>The localized name or empty string</returns>
		public string GetLocalizedName(string langAlpha2Code)
		{
			// Anything other than two letters returns empty without touching the cache or disk.
			// "en" passes; "e1" and "eng" do not.
			if (string.IsNullOrEmpty(langAlpha2Code) || langAlpha2Code.Length != 2 || !(char.IsLetter(langAlpha2Code[0]) && char.IsLetter(langAlpha2Code[1])))
				return string.Empty;

			langAlpha2Code = langAlpha2Code.ToUpperInvariant();

			object sync = null;
			lock (localeSync)
			{
				if (localeSyncs == null)
					localeSyncs = new Dictionary<string, object>();
				// The first request for a language stores a new lock object. Later requests for
				// the same code reuse it.
				if (!localeSyncs.TryGetValue(langAlpha2Code, out sync) || sync == null)
					localeSyncs[langAlpha2Code] = sync = new object();
			}

			if (sync == null)
				throw new InvalidOperationException(string.Format("Could not find sync for '{0}'", langAlpha2Code));

			Dictionary<string, string> localeDict = null;
			// Two threads asking for "DE" queue here, so one cache miss leads to one parse, while
			// "FR" requests use a different lock.
			lock (sync)
			{
				string localeDictKey = GetLocaleKey(langAlpha2Code);
				object cached = BXCacheManager.MemoryCache.Application.Get(localeDictKey);
				if (cached != null)
					localeDict = (Dictionary<string, string>)cached;
				else
				{
					localeDict = new Dictionary<string, string>();

					// The file name is lower-cased, so "DE" maps to countries/de.cfg. When the
					// file is absent, the empty dictionary is still cached, so the disk is not
					// checked again until the entry expires.
					FileInfo configFile = new FileInfo(System.Web.Hosting.HostingEnvironment.MapPath(cfgPath + langAlpha2Code.ToLowerInvariant() + ".cfg"));
					if (configFile.Exists)
					{
						using (StreamReader reader = configFile.OpenText())
						{
							XmlReaderSettings xSets = new XmlReaderSettings();
							xSets.ConformanceLevel = ConformanceLevel.Document;
							xSets.IgnoreWhitespace = true;
							xSets.IgnoreComments = true;
							xSets.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
							xSets.CloseInput = false;
							using (XmlReader xr = XmlReader.Create(reader, xSets))
							{
								while (xr.Read())
								{
									// Returns to the element before ReadString, which reads the
									// element's text. If a code appears twice, the later value
									// overwrites the earlier one.
									if (xr.NodeType == XmlNodeType.Element && string.Equals(xr.Name, "country", StringComparison.Ordinal) && xr.MoveToAttribute("code"))
									{
										string code = xr.Value;
										xr.MoveToElement();
										localeDict[code] = xr.ReadString();
									}
								}
							}
						}
					}
					// The low priority lets the cache drop the table at any time. The next call
					// then rebuilds it under the same per-language lock.
					BXCacheManager.MemoryCache.Application.Insert(localeDictKey, localeDict, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(5), System.Web.Caching.CacheItemPriority.Low, null);
				}
			}

			string name;
			// Looks up this instance's alpha-2 code with the dictionary's default case-sensitive
			// comparer. A missing entry returns empty.
			if (!localeDict.TryGetValue(iso3166AlphaCode, out name) || name == null)
				return string.Empty;

			return name;
		}
		#endregion

		#region -- Static --
		/// <summary>
		/// Gets all countries
		/// </summary>
		/// <returns>The countries array</returns>
		public static BXCountry[] GetAll()
		{
			object cached = null;
			lock (itemSync)
			{
				// Checking the cache inside the lock means only one thread parses root.cfg after a
				// miss.
				cached = BXCacheManager.MemoryCache.Application.Get(itemCacheKey);
				if (cached != null)
					return (BXCountry[])cached;

				BXCountry[] countries = null;
				FileInfo configFile = new FileInfo(System.Web.Hosting.HostingEnvironment.MapPath(cfgPath + "root.cfg"));
				// A missing root.cfg caches an empty array for 10 minutes, so lookups return null
				// until the entry expires after the file appears.
				if (!configFile.Exists)
				{
					countries = new BXCountry[0];
					BXCacheManager.MemoryCache.Application.Insert(itemCacheKey, countries, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(10), System.Web.Caching.CacheItemPriority.Low, null);

					return countries;
				}

				List<BXCountry> countryList = new List<BXCountry>();
				using (StreamReader reader = configFile.OpenText())
				{
					XmlReaderSettings xSets = new XmlReaderSettings();
					xSets.ConformanceLevel = ConformanceLevel.Document;
					xSets.IgnoreWhitespace = true;
					xSets.IgnoreComments = true;
					xSets.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
					xSets.CloseInput = false;
					using (XmlReader xr = XmlReader.Create(reader, xSets))
					{
						while (xr.Read())
						{
							// The constructor reads only the attributes and leaves the reader on
							// the element, so the next Read continues from there.
							if (xr.NodeType == XmlNodeType.Element && string.Equals(xr.Name, "country", StringComparison.Ordinal))
							{
								var c = new BXCountry(xr);
								// Elements without a code attribute are dropped.
								if (!string.IsNullOrEmpty(c.Iso3166AlphaCode))
									countryList.Add(c);
							}
						}
					}
				}

				countries = countryList.ToArray();
				// Every caller receives this same array and the same instances, so changes made
				// through the internal setters are shared.
				BXCacheManager.MemoryCache.Application.Insert(itemCacheKey, countries, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(10), System.Web.Caching.CacheItemPriority.Low, null);

				return countries;
			}
		}

		/// <summary>
		/// Gets the russian federation
		/// </summary>
		public static BXCountry Russia
		{
			// Resolved through the cached list on each call, so it returns null when root.cfg has
			// no "RU" entry.
			get { return GetByCode("RU"); }
		}

		/// <summary>
		/// Gets the country by 2 alphabet ISO 3166 name
		/// </summary>
		/// <param name="iso3166ApphaCode">The country 2 char code</param>
		/// <returns>The country instance or null if not found</returns>
		public static BXCountry GetByCode(string iso3166ApphaCode)
		{
			if (string.IsNullOrEmpty(iso3166ApphaCode))
				return null;

			// Only the input is upper-cased; the stored code is compared as is, ordinally.
			iso3166ApphaCode = iso3166ApphaCode.ToUpperInvariant();
			BXCountry[] countries = GetAll();
			for (int i = 0; i < countries.Length; i++)
			{
				if (string.Equals(countries[i].iso3166AlphaCode, iso3166ApphaCode, StringComparison.Ordinal))
					return countries[i];
			}

			return null;
		}

		/// <summary>
		/// Gets the country by not padded ISO 3166 numeric code
		/// </summary>
		/// <param name="iso3166NumericCode">The country's not padded numeric code</param>
		/// <returns>The country instance or null if not found</returns>
		public static BXCountry GetByCode(int iso3166NumericCode)
		{
			// Zero and negative values return null. Countries whose numCode was missing or not
			// numeric hold 0, so they cannot be found by this overload.
			if (iso3166NumericCode <= 0)
				return null;

			BXCountry[] countries = GetAll();
			// A linear scan in file order; with duplicate codes, the first match wins.
			for (int i = 0; i < countries.Length; i++)
			{
				if (countries[i].Iso3166NumericCode == iso3166NumericCode)
					return countries[i];
			}

			return null;
		}
		#endregion

		#region -- XML --

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// On any node other than a <country> element, the instance is left unchanged.
			if (reader.NodeType != XmlNodeType.Element || !string.Equals(reader.Name, "country", StringComparison.Ordinal))
				return;

			// Clears the text fields. The numeric code is not reset, so it keeps its previous
			// value when numCode is absent.
			this.iso3166Name = this.iso3166AlphaCode = this.nativeName = string.Empty;

			if (reader.MoveToAttribute("code"))
			{
				this.iso3166AlphaCode = reader.Value;
				// Going back to the element after each attribute lets the next MoveToAttribute and
				// the caller's Read start from the element.
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("name"))
			{
				this.iso3166Name = reader.Value;
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("native"))
			{
				this.nativeName = reader.Value;
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("numCode"))
			{
				// For example, "276" gives 276; "abc" makes TryParse store 0.
				int.TryParse(reader.Value, out this.iso3166NumCode);
				reader.MoveToElement();
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			// Instances can be read from XML, but any write throws.
			throw new NotSupportedException();
        }
		#endregion
	}
}
