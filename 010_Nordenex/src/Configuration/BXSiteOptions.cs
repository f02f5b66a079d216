/*
 * Reads and writes per-site settings stored through BXOptionManager under the "main" module. These
 * are the menu types used for the site map and a serialized bag of page properties. Menu types
 * come from the site's own option first, then from two menu-name options, and fall back to the
 * shared settings (null site id) when the site yields nothing. The result is split into groups and
 * cached per instance until the setter clears it. Page properties are one serialized dictionary
 * per site, and Init seeds default keywords and description entries in the shared bag.
 */
using Nordenex.DataTypes;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.Services.Text;
using System;
using System.Collections;
using System.Text;
using Nordenex;

namespace Nordenex.Configuration
{
	public sealed class BXSiteOptions
	{
		string siteId;
		/// <summary>
		/// Filled lazily by GetCachedInheretedSiteMapMenuTypes, with null meaning not yet computed.
		/// The setter clears it for a site instance, and for the shared instance it drops every
		/// site's cache instead.
		/// </summary>
		internal string[][] cachedSiteMapMenuTypes = null;

		internal BXSiteOptions(string siteId)
		{
			this.siteId = siteId;
		}

		/// <summary>
		/// Splits the inherited string on ';' into groups, then each group on ',' into trimmed
		/// names; for example "top, left; bottom" gives [["top","left"],["bottom"]]. The arrays
		/// returned are the cached ones, so changing them changes what later callers get.
		/// </summary>
		internal string[][] GetCachedInheretedSiteMapMenuTypes()
		{
			// The field is read once into a local, so the null check and the return use the same
			// reference.
			string[][] mtypes = this.cachedSiteMapMenuTypes;
			if (mtypes != null)
				return mtypes;

			string[] types = this.GetInheretedSiteMapMenuTypes().Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
			this.cachedSiteMapMenuTypes = mtypes =
				Array.ConvertAll<string, string[]>(types, delegate(string x) { return x.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries); });
			//Trim all the menu types:
			foreach (string[] y in mtypes)
				for (int i = 0; i < y.Length; i++)
					y[i] = y[i].Trim();
			return mtypes;
		}

		/// <summary>
		/// The explicit "SiteMapMenuTypes" option wins when present. Otherwise the two menu-name
		/// options are combined; for the shared settings (null site) they are looked up with "top"
		/// and "left" as defaults, while a site passes null, so only the shared level can produce
		/// "top,left" without stored values.
		/// </summary>
		private string ResolveMenuTypes()
		{
			string menuTypes = BXOptionManager.GetOptionString("main", "SiteMapMenuTypes", null, this.siteId);
			// A stored blank value counts as set: it yields "" and blocks the menu-name options
			// below.
			if (menuTypes != null)
				return BXStringUtility.IsNullOrTrimEmpty(menuTypes) ? "" : menuTypes;

			string topMenu  = BXOptionManager.GetOptionString("main", "top_level_menu_name",  this.siteId != null ? null : "top",  this.siteId);
			string leftMenu = BXOptionManager.GetOptionString("main", "other_level_menu_name",this.siteId != null ? null : "left", this.siteId);

			// If only one name is present it is returned alone; if both are present they are
			// joined with ',' into a single group.
			if (BXStringUtility.IsNullOrTrimEmpty(topMenu))
				return BXStringUtility.IsNullOrTrimEmpty(leftMenu) ? "" : leftMenu;
			if (BXStringUtility.IsNullOrTrimEmpty(leftMenu))
				return topMenu;
			return topMenu + "," + leftMenu;
		}

		/// <summary>
		/// Falls back to the shared settings only when this site resolves to ""; the shared
		/// instance has a null siteId, so it never falls back to itself.
		/// </summary>
		public string GetInheretedSiteMapMenuTypes()
		{
			string types = this.ResolveMenuTypes();

			if (types.Length == 0 && this.siteId != null)
				types = BXConfigurationUtility.Options.Site[null].ResolveMenuTypes();

			return types;
		}

		/// <summary>
		/// The setter normalizes before storing: items split on ',' or ';' are trimmed and empty
		/// ones dropped, then joined with ',' inside a group and "; " between groups. For example "
		/// top ,, left ;; bottom " is stored as "top,left; bottom". The getter returns only this
		/// level's own value, without the shared fallback.
		/// </summary>
		public string SiteMapMenuTypes
		{
			set
			{
				if (!BXStringUtility.IsNullOrTrimEmpty(value))
				{
					char[] separators = new char[] {',',';'};

					int valueLength = value.Length;
					StringBuilder types = new StringBuilder(valueLength); //allocate enough memory for output string

					int valueIndex = 0, typesIndex;
					// Starts as ';' but is only written once output exists, so the first item gets
					// no prefix.
					char separator = ';'; //first go always

					while (true)
					{
						//0. Find next separator
						int separatorIndex = value.IndexOfAny(separators, valueIndex);
						// The item runs from valueIndex to the next separator, or to the end when
						// none remains.
						int length = (separatorIndex < 0 ? valueLength : separatorIndex) - valueIndex;

						//1. Trim current item
						BXStringUtility.TrimIndex(value, ref valueIndex, ref length);

						if (length != 0)
						{
							//2. If not last => add separator
							if (types.Length != 0)
							{
								types.Append(separator);
								// A group break is written as "; ".
								if (separator == ';') types.Append(' ');
							}

							//3. Process item
							types.Append(value, valueIndex, length);

							//4. Prepare for the next cycle iteration
							separator = ',';
						}

						// When no separator was found this becomes 0, but the check below ends the
						// loop first.
						valueIndex = separatorIndex + 1;

						//Remain is empty or we already met ;
						if (separatorIndex < 0 || valueIndex >= valueLength)
							break;

						// A ';' makes the next non-empty item start a new group. A ',' leaves the
						// pending separator alone, so a ';' seen before empty items is kept.
						if (value[separatorIndex] == ';')
							separator = ';';
					}

					value = types.ToString();
				}
				else
				{
					value = "";
				}

				// Blank input stores "", which ResolveMenuTypes treats as explicitly set.
				BXOptionManager.SetOptionString("main", "SiteMapMenuTypes", value, this.siteId);

				// The shared value feeds every site's inherited result, so all site caches are
				// dropped, not just this one.
				if (this.siteId != null)
					this.cachedSiteMapMenuTypes = null;
				else
					BXConfigurationUtility.Options.Site.DropOptionsCaches();
			}
			get
			{
				return this.ResolveMenuTypes();
			}
		}

		/// <summary>
		/// Deserializes the "PageProperties" option for the site (or the shared one when siteId is
		/// empty) and writes each entry into props as strings. Keys already present are overwritten
		/// and others are left untouched. Nothing is merged if the stored value does not
		/// deserialize to an IDictionary.
		/// </summary>
		internal static void LoadPageProperties(string siteId, BXParamsBag<string> props)
		{
			if (props == null)
				throw new ArgumentNullException("props");

			//deserialize serialized property bag
			IDictionary data = BXSerializer.Deserialize(BXOptionManager.GetOptionString("main", "PageProperties", string.Empty, string.IsNullOrEmpty(siteId) ? null : siteId))
				as IDictionary;

			//merge with provided collection
			if (data != null)
				foreach (DictionaryEntry pair in data)
					props[pair.Key.ToString()] = pair.Value.ToString();
		}

		/// <summary>
		/// Shared properties load first and site properties overwrite matching keys; for example
		/// shared keywords "a" and site keywords "b" give "b".
		/// </summary>
		public static BXParamsBag<string> GetAllPageProperties(string siteId)
		{
			BXParamsBag<string> all = new BXParamsBag<string>();

			BXSiteOptions.LoadPageProperties(null, all);
			if (!string.IsNullOrEmpty(siteId))
				BXSiteOptions.LoadPageProperties(siteId, all);

			return all;
		}

		public static BXParamsBag<string> GetSharedPageProperties()
		{
			BXParamsBag<string> bag = new BXParamsBag<string>();
			BXSiteOptions.LoadPageProperties(null, bag);
			return bag;
		}

		public static BXParamsBag<string> GetPageProperties(string siteId)
		{
			BXParamsBag<string> bag = new BXParamsBag<string>();
			BXSiteOptions.LoadPageProperties(string.IsNullOrEmpty(siteId) ? null : siteId, bag);
			return bag;
		}

		public BXParamsBag<string> GetAllPageProperties()
		{
			return BXSiteOptions.GetAllPageProperties(this.siteId);
		}

		public BXParamsBag<string> GetPageProperties()
		{
			return BXSiteOptions.GetPageProperties(this.siteId);
		}

		public static void SetPageProperties(BXParamsBag<string> props, string siteId)
		{
			BXOptionManager.SetOption<string>("main", "PageProperties", BXSerializer.Serialize(props), siteId);
		}

		/// <summary>
		/// For a site, a default is added only when neither the shared bag nor the site bag has the
		/// key, so a shared value is not shadowed. The bag is saved back even when nothing was
		/// added. Default texts come from the module messages "PageProperty.keywords" and
		/// "PageProperty.description".
		/// </summary>
		public static void EnsureDefaultPageProperties(string siteId)
		{
			if (!string.IsNullOrEmpty(siteId))
			{
				// ensure default site page properties

				BXParamsBag<string> sharedBag = BXSiteOptions.GetSharedPageProperties();
				BXParamsBag<string> siteBag = BXSiteOptions.GetPageProperties(siteId);

				foreach (string prop in new string[] { "keywords", "description" })
				{
					if (!sharedBag.ContainsKey(prop) && !siteBag.ContainsKey(prop))
						siteBag[prop] = BXMain.GetModuleMessage("PageProperty." + prop);
				}

				BXSiteOptions.SetPageProperties(siteBag, siteId);
			}
			else
			{
				// ensure default page properties

				BXParamsBag<string> sharedBag = BXSiteOptions.GetSharedPageProperties();

				foreach (string prop in new string[] { "keywords", "description" })
				{
					if (!sharedBag.ContainsKey(prop))
						sharedBag[prop] = BXMain.GetModuleMessage("PageProperty." + prop);
				}

				BXSiteOptions.SetPageProperties(sharedBag, null);
			}
		}

		/// <summary>
		/// Seeds only the shared defaults; site defaults are added by calling
		/// EnsureDefaultPageProperties with a site id.
		/// </summary>
		internal static void Init()
		{
			//ensure default page properties & keywords
			BXSiteOptions.EnsureDefaultPageProperties(null);
		}
	}
}
