/*
 * Renders a component through a template control loaded into a placeholder, and can cache the
 * rendered HTML, template path and result bag in a file cache keyed by a hash of the parameters.
 * The constructor adds the placeholder and hooks parameter changes. OnInit merges parent and
 * definition parameters and decides whether caching applies. IsCached, when called, fills the
 * template path, HTML and results from the cache, and IncludeComponentTemplate loads a live
 * template. OnPreRender then swaps in a cached-template control and any epilogue, and Render
 * writes the output, capturing and storing it when caching applies. The nested BXPaging class and
 * PreparePaging read and write named paging parameters and results.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Caching;
using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.UI.Hermitage;
using Nordenex.Services.Text;
using Nordenex;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// Classic component class
	/// </summary>
	public class BXComponent : BXControl
	{
		/// <summary>
		/// Key for the per-request component bag in HttpContext.Items; a private object instance
		/// cannot collide with any string key.
		/// </summary>
		private static readonly object NordenexPageComponentsKey = new object();

		internal static readonly object CurrentComponentKey = new object();
		/// <summary>
		/// IncludeComponentTemplate publishes this component's parameter and result bags in
		/// Context.Items under this key and ResultsKey.
		/// </summary>
		internal static readonly object ParametersKey = new object();
		internal static readonly object ResultsKey = new object();

		/// <summary>
		/// Nearest BXComponent ancestor, found lazily by the Component property, or set directly by
		/// Process and by LoadComponentTemplate for template controls.
		/// </summary>
		private BXComponent parentComponent;
		/// <summary>
		/// Holds the current template control and any epilogue; AddedControl keeps it after other
		/// child controls.
		/// </summary>
		private PlaceHolder container;
		private string description;
		private BXComponentGroup group;
		/// <summary>
		/// Rendered HTML, either captured by Render or restored from a cache entry through
		/// SetCacheOutput.
		/// </summary>
		private string htmlOutput;
		private string icon;
		private string iconValue;
		/// <summary>
		/// Set by IsCached; true means a cache entry was found and its data loaded for this
		/// request.
		/// </summary>
		internal bool isCached;
		/// <summary>
		/// True once a template was included with a non-empty component page; such renders are
		/// never cached and skip the epilogue.
		/// </summary>
		private bool isComplex;
		private string name;
		private string note;
		internal BXOverrideMode overrideMode;
		private BXComponentTemplate template;
		private BXPaging paging;
		/// <summary>
		/// App-relative template path, from template lookup or from a cache entry.
		/// </summary>
		internal string templatePath;
		private string title;
		private bool isPreLoaded;
		private bool isComponentDefinitionDirty;
		private Uri designerUrl;
		private BXFileCache cache;
		private BXComponent rootComponent;
		private IncludeComponent includeComponent;
		private EventHandler ei;
		/// <summary>
		/// baseCacheKey hashes the defined parameters; cacheKey is that value plus any extra parts
		/// added by PrepareCacheKey.
		/// </summary>
		private string baseCacheKey;
		private string cacheKey;
		private BXTagCachingScope tagCachingScope;
		private Control epilogue;
		private HtmlTextWriter currentWriter;
		/// <summary>
		/// Decided in OnInit from CacheMode and CacheDuration; AbortCache clears it for the rest of
		/// the request.
		/// </summary>
		private bool shouldBeCached;
		protected BXComponentPopupMenuInfo popupMenuInfo;
		/// <summary>
		/// Set by SetParameterValue so a change does not mark the definition dirty.
		/// </summary>
		private bool disableParameterChangeHandling;
		private bool isTemplatePreLoaded;
		private BXComponentTemplate parameterSourceTemplate;

		/// <summary>
		/// Starts true and is cleared by IncludeComponentTemplate, so including a live template on
		/// a request that found a cache entry stops IsRenderedFromCache from using the cached HTML.
		/// </summary>
		private bool cacheOutput = true;

		private BXComponentParameters parameters = new BXComponentParameters();
		private BXParametersDefinition parametersDefinition = new BXParametersDefinition();
		private BXComponentResults results = new BXComponentResults();
		private int sortIndex = DefaultSortIndex;
		/// <summary>
		/// Memo for RequiresCacheReset; null until first computed.
		/// </summary>
		private bool? requiresCacheReset;

		/// <summary>
		/// default constructor
		/// </summary>
		public BXComponent()
		{
			container = new PlaceHolder();
			// AddedControl recognises the container by this ID, so it must not change.
			container.ID = "BX_COMPONENT_CONTAINER";
			Controls.Add(container);

			InitDefaultParams();
			// The handler is registered per instance when it is constructed, so each component can
			// add its own public panel menu sections.
			BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.CreateMenu", CreateMenuInternal);

			parameters.ParameterChanged += parameters_ParameterChanged;
		}

		#region protected BXFileCache FileCache { get; }

		protected BXFileCache FileCache
		{
			// Created on first use from the runtime type, so a derived class gets a cache tied to
			// its own type.
			get { return cache ?? (cache = new BXFileCache(GetType())); }
		}

		#endregion

		#region public string Name { get; set;}
		/// <summary>
		/// Component  name
		/// </summary>
		public string Name
		{
			get 
			{
				// Derived from the virtual path only while no name is set; with no path it stays
				// null and the check repeats on each read.
				if (name == null && AppRelativeVirtualPath != null)
				{
					name = BXComponentManager.GetName(AppRelativeVirtualPath);
				}
				return name;
			}
			set 
			{
				name = value;
			}
		}
		#endregion

		#region public string Title { get; set; }
		/// <summary>
		/// Component title
		/// </summary>
		public string Title
		{
			get { return title; }
			set { title = value; }
		}
		#endregion

		#region public string Description { get; set; } 
		/// <summary>
		/// Component description
		/// </summary>
		public string Description
		{
			get { return description; }
			set { description = value; }
		}
		#endregion

		#region public string Note { get; set; }

		public string Note
		{
			get { return note; }
			set { note = value; }
		}
		#endregion
		#region public string Icon { get; set; } 
		/// <summary>
		/// Component icon path
		/// </summary>
		public string Icon
		{
			get
			{
				// Resolved on first read; setting Icon goes through IconValue, which clears icon
				// so the next read recomputes it.
				if (icon == null)
				{
					CalculateIcon();
				}
				return icon;
			}
			set { IconValue = value; }
		}

		internal string IconValue
		{
			get
			{
				return iconValue;
			}
			set
			{
				iconValue = value;
				icon = null;
			}
		}
		#endregion
		#region public int SortIndex { get; set; }
		internal static int DefaultSortIndex
		{
			get
			{
				// Initial SortIndex for every new component.
				return 100; 
			}
		}
		/// <summary>
		/// Order index between component in component list
		/// </summary>
		public int SortIndex
		{
			get { return sortIndex; }
			set { sortIndex = value; }

		}
		#endregion

		#region Public members
		public string Template
		{
			get 
			{ 
				// A missing "Template" parameter means ".default"; a present but empty value is
				// returned as it is.
				if (!Parameters.ContainsKey("Template"))
				{
					return ".default";
				}
				return Parameters["Template"];
			}
		}

		/// <summary>
		/// Component group
		/// </summary>
		public BXComponentGroup Group
		{
			get { return group; }
			set { group = value; }
		}

		/// <summary>
		/// Parent ( outer ) component
		/// </summary>
		public BXComponent Component
		{
			get
			{
				// Walks up the control tree and stores the first BXComponent found; when there is
				// none, the walk repeats on each read.
				if (parentComponent == null)
				{
					for (Control control = this.Parent; control != null; control = control.Parent)
					{
						BXComponent component = control as BXComponent;
						if (component != null)
						{
							parentComponent = component;
							return parentComponent;
						}
					}
				}
				return parentComponent;
			}
		}

		/// <returns>Returns root component</returns>
		public BXComponent GetRootComponent()
		{
			// Follows Component upward to the topmost enclosing component and stores it. A
			// component with no enclosing component gets null, not itself: for page > A > B > C, C
			// returns A and A returns null.
			if (rootComponent != null)
            {
                return rootComponent;
            }
            rootComponent = Component;
            if (rootComponent != null)
            {
                // Lookup the root component up the logical component hierarchy chain
                while (rootComponent.Component != null)
                {
                    rootComponent = rootComponent.Component;
                }
            }
			return rootComponent;
		}


		internal IncludeComponent IncludeComponent
		{
			get { return includeComponent; }
			set { includeComponent = value; }
		}

		/// <summary>
		/// Designer site id
		/// </summary>
		public string DesignerSite
		{
			get
			{
				// An explicit "@site" parameter wins; otherwise the current site is used, and the
				// default site when there is no current one.
				if (!Parameters.ContainsKey("@site"))
				{
					return (BXSite.Current ?? BXSite.DefaultSite).Id;
				}
				return Parameters["@site"];
			}
		}

		/// <summary>
		/// Designer language id
		/// </summary>
		public string DesignerLang
		{
			get
			{
				// An explicit "@lang" wins; otherwise the current site's language, or the default
				// locale when there is no current site.
				if (!Parameters.ContainsKey("@lang"))
				{
					if (BXSite.Current == null)
					{
						return BXLoc.DefaultLocale;
					}
					return BXSite.Current.LanguageId;
				}
				return Parameters["@lang"];
			}
		}

		/// <summary>
		/// Designer URL
		/// </summary>
		public Uri DesignerUrl
		{
			get
			{
				// Returns the value stored by SetDesignUrl or by an earlier parse. Uri.TryCreate
				// sets designerUrl to null on failure, so the fallback CurrentUrl is never stored
				// and "@url" is parsed again on each read.
				if (designerUrl != null)
					return designerUrl;

				string param;

				if (Parameters.TryGetValue("@url", out param)
					&& !string.IsNullOrEmpty(param)
					&& Uri.TryCreate(param, UriKind.Absolute, out designerUrl))
				{
					return designerUrl;
				}

				return BXSefUrlManager.CurrentUrl;
			}
		}

		/// <summary>
		/// Component parameters 
		/// </summary>
		public BXComponentParameters Parameters
		{
			get { return parameters; }
		}
		

		/// <summary>
		/// Deprecated
		/// </summary>
		[Obsolete("use ComponentCache")]
		public BXComponentResults Results
		{
			get { return results; }
		}

		public BXComponentResults ComponentCache
		{
			get { return results; }
		}
		/// <summary>
		/// Collection of parameters defined in component definition file.
		/// </summary>
		public BXParametersDefinition ParamsDefinition
		{
			get { return parametersDefinition; }
		}

		/// <summary>
		/// Cache duration 
		/// </summary>
		public int CacheDuration
		{
			get
			{
				int result;
				string value;
				// A missing or non-numeric value gives 0, and 0 turns caching off in OnInit.
				if (!Parameters.TryGetValue("CacheDuration", out value) || !int.TryParse(value, out result))
					return 0;
				return result;
			}
			// Negative values are clamped, so setting -5 stores "0".
			set { Parameters["CacheDuration"] = Math.Max(0, value).ToString(); }
		}

		public BXCacheMode CacheMode
		{
			get
			{
				try
				{
					// Parsed without regard to case, so "custom" matches Custom; any value that
					// fails to parse falls through to None.
					return (BXCacheMode)Enum.Parse(typeof(BXCacheMode), Parameters.Get("CacheMode", BXCacheMode.None.ToString()), true);
				}
				catch
				{
				}
				return BXCacheMode.None;
			}
			set { Parameters["CacheMode"] = value.ToString(); }
		}

		public bool EnableSef
		{
			get { return Parameters.Get("EnableSef", false); }
		}

		/// <summary>
		/// Current template folder 
		/// </summary>
		public string TemplateFolder
		{
			get
			{
				if (!string.IsNullOrEmpty(templatePath))
					return templatePath.Substring(0, templatePath.LastIndexOf('/') + 1);
				return string.Empty;
			}
		}

		/// <summary>
		/// Current template path
		/// </summary>
		public string TemplatePath
		{
			get { return templatePath; }
		}

		public bool IsComponentDesignMode
		{
			get { return Parameters.GetBool("@designMode"); }
		}

		/// <summary>
		/// Application virtual root path
		/// </summary>
		public string Root
		{
			get { return BXPath.VirtualRootPath; }
		}

		/// <summary>
		/// Component root path
		/// </summary>
		public string ComponentRoot
		{
			get
			{
				// Converts the directory of this control's source file into an absolute virtual
				// path.
				return BXPath.ToVirtualAbsolutePath(AppRelativeTemplateSourceDirectory);
			}
		}

		/// <summary>
		/// Component Template 
		/// </summary>
		public BXComponentTemplate ComponentTemplate
		{
			get { return template; }
		}

		/// <summary>
		/// Component paging settings object
		/// </summary>
		public BXPaging Paging
		{
			get
			{
				if (paging == null)
				{
					paging = new BXPaging(this);
				}
				return paging;
			}
		}

		internal static BXParamsBag<BXComponent> Components
		{
			get
			{
				// Needs a current HttpContext; the bag lives for one request and is created on
				// first access.
				if (!HttpContext.Current.Items.Contains(NordenexPageComponentsKey))
				{
					HttpContext.Current.Items.Add(NordenexPageComponentsKey, new BXParamsBag<BXComponent>());
				}
				return (BXParamsBag<BXComponent>)HttpContext.Current.Items[NordenexPageComponentsKey];
			}
		}

		/// <summary>
		/// This event is triggered when component template is loaded and properly intialized with parameteres
		/// 
		/// Usefull when inherited constructor is called after IncludeComponentTemplate 
		/// 
		/// and you want to handle component method after constructor is called 
		/// </summary>
		public event EventHandler TemplateIncluded
		{
			// The synchronized accessors lock on this instance; the handlers run at the end of
			// IncludeComponentTemplate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { ei += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { ei -= value; } 
		}
		#endregion

		#region Caching methods
		/// <summary>
		/// Get cache key string
		/// </summary>
		protected string BaseCacheKey
		{
			get
			{
				// Reused until a parameter change clears baseCacheKey through
				// parameters_ParameterChanged.
				if (baseCacheKey != null)
				{
					return baseCacheKey;
				}
				StringBuilder keyString = new StringBuilder();

				// Only keys in the parameter definition count, lowercased with their current
				// values; for keys Template and CacheDuration with ".default" and "3600" the
				// string is "template-.default-cacheduration-3600-".
				foreach (string param in ParamsDefinition.Keys)
				{
					keyString.AppendFormat("{0}-{1}-",
						param.ToLowerInvariant(),
						Parameters[param]);
				}
				// The string is reduced to its 32-bit hash in hex, and cacheKey is reset to the
				// same value, dropping any extra parts from PrepareCacheKey.
				cacheKey = baseCacheKey = MakeLongIntKey(keyString.ToString().GetHashCode());
				keyString.Length = 0;
				return baseCacheKey;
			}
		}

		protected string CacheKey
		{
			// Without PrepareCacheKey the key is the base key.
			get { return cacheKey ?? (cacheKey = BaseCacheKey); }
		}

		private string MakeLongIntKey(int i)
		{
			// Uppercase hex of the 32-bit value; negatives print in two's complement, so -1 gives
			// "FFFFFFFF".
			return i.ToString("X");
		}


		/// <summary>
		/// Null gives 0; a non-enumerable value gives its own hash; an enumerable gives the XOR of
		/// its elements' hashes, recursively. Element order does not affect the result, equal pairs
		/// cancel ({1, 1} gives 0), and a string, being enumerable, is combined from its
		/// characters.
		/// </summary>
		protected int GetParameterHash(object parameter)
		{
			if (parameter == null)
				return 0;

			IEnumerable enumerable = parameter as IEnumerable;
			if (enumerable == null)
				return parameter.GetHashCode();

			int hash = 0;
			foreach (object item in enumerable)
			{
				hash ^= GetParameterHash(item);
			}
			return hash;
		}

		protected void PrepareCacheKey(object[] parameters)
		{
			// No extra values means the key is the base key alone.
			if (parameters == null || parameters.Length == 0)
			{
				cacheKey = BaseCacheKey;
				return;
			}

			StringBuilder keyString = new StringBuilder();
			for (int i = 0; i < parameters.Length; i++)
			{
				// Null entries add nothing but still use up a position, so [null, 5] appends
				// "-ex2-5" and [5] appends "-ex1-5".
				if (parameters[i] != null)
				{
					keyString
						.Append("-ex").Append((i+1).ToString())
						.Append('-')
						.Append(MakeLongIntKey(GetParameterHash(parameters[i])));
				}
			}
			// The extra parts follow the base key.
			cacheKey = keyString.Insert(0, BaseCacheKey).ToString();
		}
		#endregion

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// Skipped when Process runs the component outside the page tree. The order matters:
			// parent values are copied first, the definition is preloaded next so ParamsDefinition
			// is filled, then defaults fill only the keys still missing.
			if (Parent != null)
			{
				// Keyed by name and ID; a second component with the same pair replaces the first
				// in the bag.
				Components[Name + "_" + ID] = this;
				FillParametersFromParent();
				EnsureComponentDefinitionPreloaded();
				FillParametersFromDefinition();
			}

			// Custom mode with duration 60 caches; None mode caches only while the
			// "ComponentsAutoCache" option is on (true when unset); any other mode, or a duration
			// of 0, does not.
			shouldBeCached =
				(CacheMode == BXCacheMode.Custom || (CacheMode == BXCacheMode.None && BXOptionManager.GetOption("main", "ComponentsAutoCache", true)))
				&& CacheDuration > 0;

			// Registered in OnInit, so components run through Process also receive these commands.
			BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.PopulateMenu", PopulatePublicPanelMenuInternal);
			BXHitEvent.Register("Nordenex.Main.BXPublicPanel.RefreshComponentCache", RefreshComponentCache);
		}

		protected virtual string GetCacheOutput()
		{
			// Overridable pair: CacheComponent stores what GetCacheOutput returns and IsCached
			// hands stored HTML back to SetCacheOutput.
			return htmlOutput;
		}

		protected virtual void SetCacheOutput(string output)
		{
			htmlOutput = output;
		}

		private void CacheComponent()
		{
			// Nothing is stored in design mode, for complex renders, when the output already came
			// from the cache, or when caching does not apply.
			if (IsComponentDesignMode || isComplex || isCached || !shouldBeCached)
				return;

			List<object> data = new List<object>();

			// IsCached reads entries 0 to 2 by position, so this order must be kept.
			data.Add(TemplatePath);
			data.Add(GetCacheOutput());
			data.Add(ComponentCache);
			data.Add(String.Empty);
			data.Add(String.Empty);

			// Absolute expiry of CacheDuration seconds with no sliding window, tied to the tag
			// caching scope if one was begun.
			FileCache.Insert(CacheKey, data, null, DateTime.Now.AddSeconds(this.CacheDuration), TimeSpan.Zero, CacheItemPriority.Normal, null, tagCachingScope);
		}

		protected BXTagCachingScope TagCachingScope
		{
			get { return tagCachingScope; }
			set { tagCachingScope = value; }
		}

		protected BXTagCachingScope BeginTagCaching()
		{
			return BeginTagCaching(false);
		}

		protected BXTagCachingScope BeginTagCaching(bool forced)
		{
			// With tag caching off and not forced, one unopened scope is created and reused so
			// later calls return the same object.
			if (!IsTagCachingEnabled && !forced)
			{
				if (tagCachingScope == null)
				{
					tagCachingScope = new BXTagCachingScope(GetTagCachingScopeKey());
					tagCachingScope.SiteId = DesignerSite;
					tagCachingScope.StateChanged += tagCachingScope_StateChanged;
				}
				return tagCachingScope;
			}

			// An existing scope is reopened instead of replaced, keeping its StateChanged
			// subscription.
			if (tagCachingScope != null)
			{
				tagCachingScope.Open();
				return tagCachingScope;
			}

			tagCachingScope = BXTagCachingScope.Open(GetTagCachingScopeKey());
			tagCachingScope.SiteId = DesignerSite;
			tagCachingScope.StateChanged += tagCachingScope_StateChanged;
			return tagCachingScope;
		}

		void tagCachingScope_StateChanged(object sender, EventArgs e)
		{
			// Once the scope is no longer open, its key and site are refreshed so they reflect the
			// current CacheKey and DesignerSite.
			if (tagCachingScope == null || tagCachingScope.IsOpened)
				return;

			tagCachingScope.Key = GetTagCachingScopeKey();
			tagCachingScope.SiteId = DesignerSite;
		}

		protected void CompleteTagCaching()
		{
			if (tagCachingScope != null)
				tagCachingScope.Close();
		}

		protected string GetTagCachingScopeKey()
		{
			// Derived from CacheKey, so it changes once PrepareCacheKey adds extra parts.
			return FileCache.GetTagCachingScopeKey(CacheKey);
		}

		private string GetTemplatePath(string componentPage, string siteTemplate)
		{
			BXComponent rootComponent = Component;
			string path = BXComponentManager.GetTemplatePath(Name, Template, componentPage, siteTemplate, rootComponent);
			// A missing named template falls back to ".default"; the comparison ignores case, so
			// ".DEFAULT" is not looked up twice.
			if (String.IsNullOrEmpty(path) && !String.Equals(Template, ".default", StringComparison.OrdinalIgnoreCase))
			{
				path = BXComponentManager.GetTemplatePath(Name, ".default", componentPage, siteTemplate, rootComponent);
			}
			return path;
		}

		private Control LoadComponentTemplate(string path)
		{
			// An empty path yields null, which IncludeComponentTemplate never reaches because it
			// returns first.
			if (String.IsNullOrEmpty(path))
				return null;

			Control templateControl = LoadControl(path);
			// The template takes the component's ID.
			templateControl.ID = this.ID;

			BXComponentTemplate bxTemplateControl = templateControl as BXComponentTemplate;
			if (bxTemplateControl != null)
			{
				// The template receives the same parameter and result bag instances, so values
				// either side writes are seen by the other, and its definition is preloaded into
				// this component's definition.
				bxTemplateControl.parentComponent = this;
				bxTemplateControl.results = ComponentCache;
				bxTemplateControl.parameters = Parameters;
				bxTemplateControl.PreLoadTemplateDefinition(parametersDefinition);
			}
			return templateControl;
		}

		private void IncludeComponentTemplate(string componentPage, string siteTemplate)
		{
			// A non-empty component page marks the render complex, which rules out caching and the
			// epilogue.
			isComplex = !(String.IsNullOrEmpty(componentPage));
			cacheOutput = false;

			Context.Items[ParametersKey] = Parameters;
			Context.Items[ResultsKey] = ComponentCache;

			// After a cache hit the stored template path is kept instead of looked up again.
			if (!isCached)
			{
				templatePath = GetTemplatePath(componentPage, siteTemplate);
			}

			// With no template found, nothing is included and the event is not raised.
			if (String.IsNullOrEmpty(templatePath))
				return;

			Control templateControl = LoadComponentTemplate(templatePath);
			template = templateControl as BXComponentTemplate;
			// Defaults are filled once, after the first template preload, so parameters defined by
			// the template also get their default values.
			if (!isTemplatePreLoaded)
			{
				isTemplatePreLoaded = true;
				FillParametersFromDefinition();
			}

			// Clearing first means a second call replaces the template rather than adding to it.
			container.Controls.Clear();
			container.Controls.Add(templateControl);

			if (ei != null)
				ei(this, EventArgs.Empty);

		}

		private void FillParametersFromParent()
		{
            // With no enclosing component, or mode None, nothing is copied.
            if (Component == null || overrideMode == BXOverrideMode.None)
                return;

            foreach (KeyValuePair<string, string> item in Component.Parameters)
            {
                // Default copies only keys this component lacks. All overwrites every key
                // with the parent's value.
                if (
                    (overrideMode == BXOverrideMode.Default && !Parameters.ContainsKey(item.Key)) || 
                    overrideMode == BXOverrideMode.All)
                {
                    Parameters[item.Key] = item.Value;
                }
            }
		}

		private void FillParametersFromDefinition()
		{
			// Only missing keys get the definition's default; values already set are kept.
			foreach (KeyValuePair<string, BXParam> item in ParamsDefinition)
			{
				if (!parameters.ContainsKey(item.Key))
				{
					parameters.Add(item.Key, item.Value.DefaultValue);
				}
			}
		}

		private void RefreshComponentCache(BXCommand command)
		{
			// Handler for the public panel's refresh-cache command registered in OnInit.
			ClearCache();
		}

		private void CreateMenuInternal(BXCommand command)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			BXCommandResult sectionResult = null;
			BXPublicPanelMenuSectionList sectionList = null;
			// "SectionList" is cast directly, so a result of any other type throws;
			// "HermitageInfo" uses as, so other types are ignored.
			if (command.CommandResultDictionary.TryGetValue("SectionList", out sectionResult) && sectionResult != null)
			{
				sectionList = (BXPublicPanelMenuSectionList)sectionResult.Result;
				if (sectionList != null)
					CreatePublicPanelMenu(sectionList);
			}

			BXCommandResult hermitageInfoResult = null;
			BXHermitagePublicPanelInfo hermitageInfo = null;
			if (command.CommandResultDictionary.TryGetValue("HermitageInfo", out hermitageInfoResult) && hermitageInfoResult != null)
			{
				hermitageInfo = hermitageInfoResult.Result as BXHermitagePublicPanelInfo;
				if (hermitageInfo != null)
					CreateHermitagePublicPanelMenu(hermitageInfo);
			}
		}

		private void PopulatePublicPanelMenuInternal(BXCommand command)
		{
			string showModeKey = "ShowMode";

			object showModeResult;
			if (command.Parameters.TryGetValue(showModeKey, out showModeResult))
			{
				BXShowMode showMode = (BXShowMode) showModeResult;
			}

			BXCommandResult sectionListResult;
			BXPublicPanelMenuSectionList sectionList;
			// Same dispatch as CreateMenuInternal, but to the populate hooks.
			if (command.CommandResultDictionary.TryGetValue("SectionList", out sectionListResult) && sectionListResult != null)
			{
				sectionList = (BXPublicPanelMenuSectionList) sectionListResult.Result;
				if (sectionList != null)
					PopulatePublicPanelMenu(sectionList);
			}

			BXCommandResult hermitageInfoResult = null;
			if (command.CommandResultDictionary.TryGetValue("HermitageInfo", out hermitageInfoResult) && hermitageInfoResult != null)
			{
				BXHermitagePublicPanelInfo hermitageInfo = hermitageInfoResult.Result as BXHermitagePublicPanelInfo;
				if (hermitageInfo != null)
					PopulateHermitagePublicPanelMenu(hermitageInfo);
			}
		}

		private void parameters_ParameterChanged(object sender, BXComponentParameterChangedEventArgs e)
		{
			// Any change drops the stored base key so the next BaseCacheKey read hashes the new
			// values.
			if (baseCacheKey != null)
				baseCacheKey = null;

			// The dirty flag is skipped while SetParameterValue suppresses it, but the base key is
			// dropped either way.
			if (disableParameterChangeHandling || isComponentDefinitionDirty)
				return;

			isComponentDefinitionDirty = true;
		}

		/// <summary>
		/// Init default params
		/// </summary>
		internal void InitDefaultParams()
		{
			// Every component starts with the Template parameter definition and localized stub
			// texts.
			ParamsDefinition.Add(BXParametersDefinition.Template);
			Title = BXLoc.GetModuleMessage("main", "Component.TitleStub");
			Description = BXLoc.GetModuleMessage("main", "Component.DescriptionStub");
			Note = BXLoc.GetModuleMessage("main", "Component.NoteStub");
		}

		/// <summary>
		/// Set Icon
		/// </summary>
		private void CalculateIcon()
		{
			// Starts with the stock icon, which stays when IconValue is empty.
			icon = BXPath.ToVirtualAbsolutePath("~/nordenex/images/component.gif");

			if (String.IsNullOrEmpty(iconValue))
				return;

			if (!string.IsNullOrEmpty(Name))
			{
				try
				{
					// A file with that name in the component's folder is tried first; a lookup
					// that throws falls through to the path rules below.
					string path = BXPath.Combine(BXComponentManager.GetFolder(Name), iconValue);

					if (BXSecureIO.FileExists(path))
					{
						icon = BXPath.ToVirtualAbsolutePath(path);
						return;
					}
				}
				catch
				{
				}
			}

			// Otherwise "~" paths are app-relative; anything else, such as "images/icon.gif", is
			// taken relative to this control's source directory.
			if (iconValue == "~" || iconValue.StartsWith("~/") || iconValue.StartsWith(@"~\"))
			{
				icon = BXPath.ToVirtualAbsolutePath(iconValue);
			}
			else
			{
				icon = BXPath.ToVirtualAbsolutePath(BXPath.Combine(AppRelativeTemplateSourceDirectory, iconValue));
			}
		}

		internal void EnsureComponentDefinitionPreloaded()
		{
			// Runs the hook at most once per instance; ForcePreLoadComponentDefinition sets the
			// same flag.
			if (isPreLoaded)
				return;

			PreLoadComponentDefinition();
			isPreLoaded = true;
		}

		protected BXPagingHelper ResolvePagingHelper(int totalCount, BXPagingParams pagingParams)
		{
			return ResolvePagingHelper(Parameters.GetString("PagingMode"), totalCount, pagingParams.RecordsPerPage, Parameters);
		}

		protected BXPagingHelper ResolvePagingHelper(string name, int totalCount, int recordsPerPage, BXParamsBag<string> specialOptions)
		{
			// Matches "inverse" ignoring case; null or any other value gives direct paging.
			switch ((name ?? string.Empty).ToLowerInvariant())
			{
			case "inverse":
				return new BXInversePagingHelper(totalCount, recordsPerPage, specialOptions.GetInt("PagingMinRecordsInverse"));

			default:
				return new BXDirectPagingHelper(totalCount, recordsPerPage);
			}
		}

		[Obsolete("Use PreparePaging with PagingParams")]
		protected BXQueryParams PreparePaging(GetTotalCountMethod count,
			BXParamsBag<object> request, string pageKey, bool showAll,
			string defaultPageTemplate, string pageTemplate, string showAllTemplate)
		{
			// The showAll argument is not used; paging settings come from PreparePagingParams.
			return PreparePaging(
				PreparePagingParams(), count, request, pageKey, defaultPageTemplate,
				pageTemplate, showAllTemplate);
		}

		protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count,
			BXParamsBag<object> request, string pageKey,
			string defaultPageTemplate, string pageTemplate, string showAllTemplate, out bool isLegalPage)
		{
			BXQueryParams queryParams = null;
			isLegalPage = true;

			// With paging off, a positive row count gives the first page of that size, and a count
			// of 0 or less gives null.
			if (!Parameters.GetBool("PagingAllow"))
			{
				if (pagingParams.RecordsPerPage <= 0)
					return null;

				// Paging is on through options with a positive row count, starting at row 0.
				queryParams = new BXQueryParams(new BXPagingOptions(0, pagingParams.RecordsPerPage));
				return queryParams;
			}


			// The count delegate runs only when paging is allowed; the helper is chosen as in
			// ResolvePagingHelper.
			int totalCount = count();
        	BXPagingHelper pagingHelper;
            switch ((Parameters.GetString("PagingMode") ?? string.Empty).ToLowerInvariant())
            {
                case "inverse":
                    pagingHelper = new BXInversePagingHelper(
                        totalCount,
                        pagingParams.RecordsPerPage,
                        Parameters.GetInt("PagingMinRecordsInverse"));
                    break;
                default:
                    pagingHelper = new BXDirectPagingHelper(totalCount, pagingParams.RecordsPerPage);
                    break;
            }

    		int pageIndex;
            if (pagingParams.Page != null)
    		{
				// The requested page is mapped by the helper and then clamped to 1..Count. For
				// Count 5, a mapped value of 9 becomes 5 and isLegalPage turns false. For Count 0,
				// Min gives 0 and Max lifts it to 1.
				int requestedPage = pagingHelper.GetPageIndex(pagingParams.Page.Value);

    			pageIndex = Math.Max(Math.Min(requestedPage, pagingHelper.Count), 1);

				if (pageIndex != requestedPage)
					isLegalPage = false;
    		}
            else
            {
                pageIndex = pagingHelper.DefaultPageIndex;
            }

			// Show-all needs both the PagingAllowAll option and a show-all request; it leaves
			// queryParams null, so no row limit is applied.
			bool isShowAll = Parameters.GetBool("PagingAllowAll") && pagingParams.ShowAll;
			if (!isShowAll)
			{
				queryParams = new BXQueryParams(
					pagingHelper.GetPagingOptions(pageIndex));
			}

			// A copy is used so the caller's request bag stays unchanged.
			BXParamsBag<object> pagingRequest = new BXParamsBag<object>();
			if (request != null)
			{
				foreach (KeyValuePair<string, object> pair in request)
				{
					pagingRequest.Add(pair.Key, pair.Value);
				}
			}
			// The page key gets the literal "{0}" instead of a number, so the page URL template
			// carries that text where the page number goes.
			pagingRequest[pageKey] = "{0}";

			ComponentCache["PagingPageUrlTemplate"] = ResolveTemplateUrl(pageTemplate, pagingRequest, pageKey);
			// The default and show-all URLs use the original request; the page key is passed to
			// MakeLink as an exception name.
			ComponentCache["PagingDefaultPageUrl"] = ResolveTemplateUrl(defaultPageTemplate, request, pageKey);
			ComponentCache["PagingShowAllUrl"] = ResolveTemplateUrl(showAllTemplate, request, pageKey);

			// PagingAllow is already true here, so the pager shows when there is more than one
			// page or PagingShowOne is set.
			ComponentCache["PagingShow"] = Parameters.GetBool("PagingAllow") && (pagingHelper.Count > 1 || Parameters.GetBool("PagingShowOne"));
			ComponentCache["PagingShowAll"] = isShowAll;
			ComponentCache["PagingTotalRecordCount"] = totalCount;
			ComponentCache["PagingPageIndex"] = pageIndex;

			ComponentCache["PagingHelper"] = pagingHelper;

			return queryParams;
		}

		protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count,
			BXParamsBag<object> request, string pageKey,
			string defaultPageTemplate, string pageTemplate, string showAllTemplate)
		{
			bool isLegalPage;
			// Overload for callers that do not need isLegalPage.
			return PreparePaging(
				pagingParams, count, request, pageKey, defaultPageTemplate,
				pageTemplate, showAllTemplate, out isLegalPage);
		}

		protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count,
			BXParamsBag<object> request, out bool isLegalPage)
		{
			// The current file path is the first-page URL unless PagingIndexTemplate is non-empty.
			string indexUrl = Request.FilePath;
			if (Parameters.Get("PagingIndexTemplate", string.Empty).Length > 0)
			{
				indexUrl = Parameters.Get("PagingIndexTemplate");
			}

			// Uses the "pageid" key and the default templates "?page=#pageid#" and "?showall=y"
			// when the parameters give none.
			return PreparePaging(
				pagingParams, count, request, "pageid", indexUrl,
				Parameters.Get("PagingPageTemplate", "?page=#pageid#"),
				Parameters.Get("PagingShowAllTemplate", "?showall=y"),
				out isLegalPage);
		}

		protected BXPagingParams PreparePagingParams(string page, bool showAll)
		{
			BXPagingParams result;

			result.AllowPaging = Parameters.GetBool("PagingAllow");

			result.RecordsPerPage = Parameters.GetInt("PagingRecordsPerPage");

			int pageId;
			// A null or non-numeric page gives a null Page, and PreparePaging then uses the
			// helper's default page.
			result.Page = int.TryParse(page, out pageId) ? (int?)pageId : null;

			result.ShowAll = showAll;

			return result;
		}

		protected BXPagingParams PreparePagingParams()
		{
			// Show-all is requested only when paging is allowed and PagingShowAll equals "y",
			// ignoring case.
			return PreparePagingParams(
				Parameters.GetString("PagingPageID"),
				Parameters.GetBool("PagingAllow")
				&& string.Equals(Parameters.GetString("PagingShowAll", "n"), "y", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Empty hook, run once through EnsureComponentDefinitionPreloaded or each time through
		/// ForcePreLoadComponentDefinition.
		/// </summary>
		protected virtual void PreLoadComponentDefinition()
		{
		}

		/// <summary>
		/// Empty hook run by ForceLoadComponentDefinition.
		/// </summary>
		protected virtual void LoadComponentDefinition()
		{
		}

		protected void IncludeComponentTemplate()
		{
			// An empty component page means a simple, cacheable render.
			IncludeComponentTemplate(string.Empty);
		}

		protected void IncludeComponentTemplate(string componentPage)
		{
			IncludeComponentTemplate(componentPage, BXSite.CurrentTemplate);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// A cached render needs a stored template path and no live template; the stored HTML
			// is wrapped in a cached-template control.
			if (IsRenderedFromCache)
			{
				if (String.IsNullOrEmpty(templatePath))
					throw new InvalidOperationException("Could not include BXComponentCachedTemplate - template path is not defined!");
				if (template != null)
					throw new InvalidOperationException("Could not include BXComponentCachedTemplate - another template is already included!");
				template = new BXComponentCachedTemplate(htmlOutput, templatePath);
				template.ID = this.ID;
				container.Controls.Clear();
				container.Controls.Add(template);
			}

			if (IsRenderedFromCache)
			{
				// On a cache hit the epilogue is loaded only if the cached results flag it and its
				// file still exists.
				if (ComponentCache.GetBool("_BX_COMPONENT_TEMPLATE_REQUIRES_EPILOGUE_", false))
				{
					string epiloguePath = ComponentCache.GetString("_BX_COMPONENT_TEMPLATE_EPILOGUE_PATH_", string.Empty);
					if (!string.IsNullOrEmpty(epiloguePath) && File.Exists(MapPath(epiloguePath)))
					{
						epilogue = LoadComponentTemplate(epiloguePath);
						container.Controls.Add(epilogue);
					}
				}
			}
			else if (template != null && template.RequiresEpilogue)
			{
				// The flag goes into the result bag before Render, so CacheComponent stores it
				// with the entry. For a template at ".../.default/template.ascx" the epilogue is
				// looked up at ".../.default/epilogue.ascx".
				ComponentCache["_BX_COMPONENT_TEMPLATE_REQUIRES_EPILOGUE_"] = true;
				string epiloguePath = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.GetDirectory(template.AppRelativeVirtualPath)), "epilogue.ascx");
				if (File.Exists(MapPath(epiloguePath)))
				{
					epilogue = LoadComponentTemplate(epiloguePath);
					container.Controls.Add(epilogue);
					ComponentCache["_BX_COMPONENT_TEMPLATE_EPILOGUE_PATH_"] = epiloguePath;
				}
			}
		}

		public bool IsRenderedFromCache
		{
			// Needs a cache hit, no live template included this request, and a known template
			// path.
			get { return isCached && cacheOutput && !String.IsNullOrEmpty(templatePath); }
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The epilogue is taken out of the container so rendering the container does not
			// output it; RenderEpilogue writes it after the main output.
			if (epilogue != null)
			{
				container.Controls.Remove(epilogue);
			}

			// Cached output is written directly and never stored again.
			if (IsRenderedFromCache)
			{
				container.RenderControl(writer);
				RenderEpilogue(writer);
				return;
			}

			currentWriter = writer;
			StringBuilder cacheOutputBuilder = new StringBuilder();
			bool renderCompleted = false;
			try
			{
				// When caching applies, output goes to a buffer that is copied to the real writer
				// in the finally block.
				if (shouldBeCached)
				{
					currentWriter = new HtmlTextWriter(new StringWriter(cacheOutputBuilder));
				}
				// With no template path, the child controls render through the base control.
				if (String.IsNullOrEmpty(TemplatePath))
				{
					base.Render(currentWriter);
				}
				else
				{
					container.RenderControl(currentWriter);
				}
				renderCompleted = true;
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			finally
			{
				// This runs even if rendering failed, so partial output captured up to that point
				// is written, but it is cached only when rendering completed.
				if (shouldBeCached)
				{
					writer.Write(htmlOutput = cacheOutputBuilder.ToString());
				}
				// The epilogue goes straight to the real writer, so it is not part of the captured
				// HTML.
				RenderEpilogue(writer);
				if (renderCompleted)
					CacheComponent();
				currentWriter = null;
			}
		}

		protected HtmlTextWriter CurrentWriter
		{
			// Set only during Render; when caching applies it is the buffer writer, not the page
			// writer.
			get { return currentWriter; }
		}

		protected virtual void RenderEpilogue(HtmlTextWriter writer)
		{
			// Complex renders never write an epilogue.
			if (isComplex)
				return;

			if (!isCached)
			{
				// On a live render the loaded epilogue control is used, and the template's own
				// RenderEpilogue only when none was loaded.
				if (template != null && template.RequiresEpilogue)
				{
					if (epilogue != null)
					{
						epilogue.RenderControl(writer);
					}
					else
					{
						template.RenderEpilogue(writer);
					}
				}
				return;
			}
			
			if(!ComponentCache.GetBool("_BX_COMPONENT_TEMPLATE_REQUIRES_EPILOGUE_", false))
				return;

			if (epilogue != null)
			{
				epilogue.RenderControl(writer);
				return;
			}

			// On a cached render with no loaded epilogue, the template is loaded briefly, added to
			// the container for its epilogue, then removed and disposed.
			string path = GetTemplatePath(String.Empty, BXSite.CurrentTemplate);
			if (!String.IsNullOrEmpty(path))
			{
				using (Control childControl = LoadComponentTemplate(path))
				{
					BXComponentTemplate bxTemplateControl = childControl as BXComponentTemplate;
					if (bxTemplateControl != null)
					{
						container.Controls.Add(bxTemplateControl);
						bxTemplateControl.RenderEpilogue(writer);
						container.Controls.Remove(bxTemplateControl);
					}
				}
			}
		}

        protected override void AddedControl(Control control, int index)
        {
            // The container's own first add goes straight to the base class.
            if (control is PlaceHolder && control.ID == "BX_COMPONENT_CONTAINER" && control.Parent == null)
            {
                base.AddedControl(control, index);
            }
            else
            {
                // For other controls the container is moved back to the end: with [container],
                // adding x gives [x, container] and the base call gets x's new index 0.
                if (index != 0)
                {
                    Controls.Remove(container);
                    Controls.AddAt(index, container);
                    base.AddedControl(control, index - 1);
                }
            }
        }

		public void ForcePreLoadComponentDefinition()
		{
			ForcePreLoadComponentDefinition(false);
		}

		public void ForcePreLoadComponentDefinition(bool resetParameters)
		{
			// Runs the hook whether or not it already ran; resetting clears every parameter and
			// refills the definition defaults.
			isPreLoaded = true;
			PreLoadComponentDefinition();
			if (resetParameters)
				ResetParameters();
		}

		public void ForceLoadComponentDefinition()
		{
			// Rebuilds the Template choices from the templates found for this component and site
			// template. A titled ".default" gets the localized default word in parentheses; an
			// untitled template shows its key, or the localized default word for ".default".
			LoadComponentDefinition();
			List<BXParamValue> list = new List<BXParamValue>();
			BXParamsBag<BXComponentTemplate> templates = BXComponentManager.GetTemplates(BXComponentManager.GetName(AppRelativeVirtualPath), BXSite.CurrentTemplate);
			foreach (string key in templates.Keys)
			{
				string title;
				if (!String.IsNullOrEmpty(templates[key].Title))
				{
					title = templates[key].Title;
					if (String.Equals(key, ".default", StringComparison.Ordinal))
					{
						title = title + " (" + GetMessage("Kernel.Default").ToLower() + ")";
					}
				}
				else
				{
					title = !String.Equals(key, ".default", StringComparison.Ordinal) ? key : GetMessage("Kernel.Default");
				}
				list.Add(new BXParamValue(title, key));
			}
			// Relies on the "Template" definition added by InitDefaultParams.
			ParamsDefinition["Template"].Values = list;
			ParamsDefinition["Template"].Type = BXParamType.SingleSelection;
			ParamsDefinition["Template"].RefreshOnDirty = true;
			if (isComponentDefinitionDirty)
				isComponentDefinitionDirty = false;
		}

		internal BXComponentTemplate Process(BXComponent parent)
		{
			// Runs the lifecycle by hand for a component outside the page tree; with Parent null,
			// OnInit skips the parameter merging, and the template is returned, or null when none
			// was included.
			if (Parent != null)
				throw new InvalidOperationException("Process method can't be called when the component resides in page's DOM.");

			parentComponent = parent;

			OnInit(EventArgs.Empty);
			OnLoad(EventArgs.Empty);
			OnPreRender(EventArgs.Empty);

			return template;
		}

		public string MakeLink(string root, string template)
		{
			// Fills the link from this component's result bag.
			return MakeLink(root, template, ComponentCache);
		}

		public static string MakeLink(string root, string template, BXParamsBag<object> parameters)
		{
			return BXComponentManager.MakeLink(root, template, parameters);
		}

		public static string MakeLink(string root, string template, object parameter)
		{
			return BXComponentManager.MakeLink(root, template, parameter);
		}

		public static string MakeLink(string template, object parameter)
		{
			return BXComponentManager.MakeLink(template, parameter);
		}

		public string MakeLink(string template)
		{
			return this.MakeLink(template, ComponentCache);
		}

		public string MakeLink(string template, BXParamsBag<object> parameters)
		{
			return BXComponentManager.MakeLink(template, parameters);
		}

		public string CombineLink(string root, string template)
		{
			// Combines root and template with no variables, unlike MakeLink(root, template), which
			// uses the result bag.
			return BXComponentManager.MakeLink(root, template);
		}

		public string Map(BXParamsBag<string> mappingRule, string defaultCode)
		{
			return BXComponentManager.Map(string.Empty, mappingRule, defaultCode);
		}

		public string Map(string rootFolder, BXParamsBag<string> mappingRule, string defaultCode)
		{
			return BXComponentManager.Map(rootFolder, mappingRule, defaultCode);
		}

		public void MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule)
		{
			MapVariable(rootFolder, mappingUrlRule, ComponentCache);
		}

		public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode)
		{
			return MapVariable(rootFolder, mappingUrlRule, variables, defaultCode, null);
		}

		public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode, string currentUri)
		{
			return BXComponentManager.MapVariable(rootFolder, mappingUrlRule, variables, defaultCode, currentUri);
		}

		public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables)
		{
			return BXComponentManager.MapVariable(rootFolder, mappingUrlRule, variables, null);
		}
	
		public void MapVariable(string rootFolder, string sefUrl, BXParamsBag<object> variables)
		{
			// The two-string MakeLink call resolves to the instance overload, so the result bag
			// fills the link before variables are mapped.
			BXComponentManager.MapVariable(MakeLink(rootFolder, sefUrl), variables);
		}

		public void MapVariable(string sefuTemplate, BXParamsBag<object> variables)
		{
			BXComponentManager.MapVariable(sefuTemplate, variables);
		}

		public void MapVariable(string sefuTemplate)
		{
			MapVariable(sefuTemplate, ComponentCache);
		}
		
		public void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables)
		{
			MapVariable(mappingRule, variables, (string)null);
		}

		public void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables, string currentUri)
		{
			BXComponentManager.MapVariable(mappingRule, variables, currentUri);
		}

		public void MapVariable(BXParamsBag<string> mappingRule)
		{
			MapVariable(mappingRule, ComponentCache);
		}

		public virtual void ClearCache()
		{
			// Removes the entry under the current key; RefreshComponentCache calls this.
			FileCache.Remove(cacheKey);
			baseCacheKey = cacheKey;
		}

		public static void ClearCacheByTags(IEnumerable<string> tags)
		{
			// Drops every file cache entry registered under the given tags.
			BXTagCachingManager.UnregisterFileCacheTags(tags, null);
		}

		protected bool ShouldBeCached
		{
			get { return shouldBeCached; }
		}

		protected bool IsCachingEnabled
		{
			get { return isCached; }
		}

		protected bool IsTagCachingEnabled
		{
			get { return BXTagCachingManager.IsTagCachingEnabled(); }
		}

		public virtual bool IsCached(params object[] parameters)
		{
			// Design mode, or caching not applying, always reports a miss.
			if (IsComponentDesignMode || !shouldBeCached)
				return isCached = false;

			// Extra parts are added only while the key is still the base key, so the values from
			// the first call stay in effect: IsCached(7) gives base key plus "-ex1-7" until
			// parameters change.
			if (CacheKey.Equals(BaseCacheKey))
			{
				PrepareCacheKey(parameters);
			}

			// A matching reset action removes the entry before lookup, so this request renders
			// live and stores a fresh entry.
			if (RequiresCacheReset())
			{
				FileCache.Remove(CacheKey);
			}

			List<object> data = FileCache.Get(CacheKey) as List<object>;

			if (data == null)
			{
				isCached = false;
			}
			else
			{
				// Stored entries are read by position; an empty path or HTML keeps the current
				// value, and the cached result bag replaces the live one for templates loaded
				// later.
				isCached = true;
				if (!String.IsNullOrEmpty((string)data[0]))
					templatePath = (string)data[0];
				if (!String.IsNullOrEmpty((string)data[1]))
					SetCacheOutput((string)data[1]);
				if (data[2] is BXComponentResults)
					results = (BXComponentResults)data[2];
			}
			return isCached;
		}

		public void AbortCache()
		{
			// Stops this render from being stored, and later IsCached calls report a miss.
			shouldBeCached = false;
		}

		public virtual bool ProcessCommand(string commandName, BXParamsBag<object> commandParameters, List<string> commandErrors)
		{
			// Default accepts every command and reports no errors.
			return true;
		}

		internal void SetDesignMode(bool turnOn)
		{
			// Turning design mode off when it was never set adds no key; otherwise stores "True"
			// or "False".
			if (!turnOn && !Parameters.ContainsKey("@designMode"))
				return;
			Parameters["@designMode"] = turnOn.ToString();
		}

		internal void SetDesignSite(string value)
		{
			Parameters["@site"] = value;
		}

		internal void SetDesignLang(string value)
		{
			Parameters["@lang"] = value;
		}

		internal void SetDesignUrl(Uri url)
		{
			// Null removes both the parameter and the stored Uri.
			if (url == null)
			{
				Parameters.Remove("@url");
				designerUrl = null;
				return;
			}

			designerUrl = url;

			Parameters["@url"] = url.AbsoluteUri;
		}

		public virtual void ProcessMessage(BXCommand cmd, bool executionContext, string executionVirtualPath)
		{
		}

		public virtual BXComponentPopupMenuInfo PopupMenuInfo
		{
			get
			{
				// Only the full result is stored; the reduced result for users without product
				// settings rights is rebuilt on each read.
				if (popupMenuInfo != null)
				{
					return popupMenuInfo;
				}

				BXComponentPopupMenuStandardOperation operations = BXComponentPopupMenuStandardOperation.None;

				// Parameter editing is offered only for a top-level component and reads Parent, so
				// the component must be in the page tree.
				if (Component == null &&
					BXPrincipal.Current.IsCanOperate("FileManage") 
					&& BXSecureIO.CheckView(Parent.TemplateControl.AppRelativeVirtualPath))
				{
					operations |= BXComponentPopupMenuStandardOperation.EditParameters;
				}

				bool isCanOperateProductSettings = BXPrincipal.Current.IsCanOperate("ProductSettingsManage");

				if (!isCanOperateProductSettings)
					return new BXComponentPopupMenuInfo(operations);

				// Refresh is offered only for a simple render that came from the cache and whose
				// entry still exists.
				if (!isComplex && isCached && FileCache.Exists(CacheKey))
				{
					operations |= BXComponentPopupMenuStandardOperation.RefreshCache;
				}

				// Template editing is offered only for templates under the shared templates
				// folder.
				if (!string.IsNullOrEmpty(TemplatePath) && TemplatePath.StartsWith("~/nordenex/templates/"))
				{
					operations |= BXComponentPopupMenuStandardOperation.EditTemplate;
				}

				if (Component == null)
				{
					operations |= BXComponentPopupMenuStandardOperation.CopyTemplate;
				}

				return popupMenuInfo = new BXComponentPopupMenuInfo(operations);
			}
		}

		/// <summary>
		/// Empty hooks called from CreateMenuInternal and PopulatePublicPanelMenuInternal.
		/// </summary>
		public virtual void CreatePublicPanelMenu(BXPublicPanelMenuSectionList sectionList)
		{
		}

		public virtual void CreateHermitagePublicPanelMenu(BXHermitagePublicPanelInfo info)
		{
		}

		public virtual void PopulatePublicPanelMenu(BXPublicPanelMenuSectionList sectionList)
		{
		}

		public virtual void PopulateHermitagePublicPanelMenu(BXHermitagePublicPanelInfo info)
		{
		}

		public void EnsureComponentDefinition()
		{
			EnsureComponentDefinition(false);
		}

		public void EnsureComponentDefinition(bool loadTemplate)
		{
			// Reloads only after a parameter change marked the definition dirty;
			// ForceLoadComponentDefinition clears the flag.
			if (!isComponentDefinitionDirty)
				return;

			ForceLoadComponentDefinition();
			if (loadTemplate)
			{
				ForceLoadTemplateDefinition();
			}
		}

		public void ResetParameters()
		{
			// Clears every value, including design keys such as "@site", before the defaults are
			// restored.
			parameters.Clear();
			FillParametersFromDefinition();
		}

		public bool IsComponentDefinitionDirty
		{
			get { return isComponentDefinitionDirty; }
		}

		public void SetParameterValue(string key, string value, bool setComponentDefinitionDirty)
		{
			// The base cache key is still dropped; only the dirty flag is suppressed.
			if (!setComponentDefinitionDirty)
				disableParameterChangeHandling = true;
			Parameters[key] = value;
			if (!setComponentDefinitionDirty)
				disableParameterChangeHandling = false;
		}

		public void ForcePreLoadTemplateDefinition()
		{
			// Marks the template as preloaded, so IncludeComponentTemplate does not fill defaults
			// again.
			isTemplatePreLoaded = true;
			BXComponentTemplate template = GetParameterSourceTemplate();
			if (template != null)
			{
				template.PreLoadTemplateDefinition(ParamsDefinition);
			}
		}

		public void ForceLoadTemplateDefinition()
		{
			BXComponentTemplate template = GetParameterSourceTemplate();
			if (template != null)
			{
				template.LoadTemplateDefinition(ParamsDefinition);
			}
		}

		private BXComponentTemplate GetParameterSourceTemplate()
		{
			// The included template is preferred; otherwise one is loaded by name with the
			// ".default" fallback and given this component's bags.
			if (parameterSourceTemplate != null)
				return parameterSourceTemplate;

			parameterSourceTemplate = template;
			if (parameterSourceTemplate == null)
			{
				try
				{
					string path = BXComponentManager.GetTemplatePath(Name, Template, DefaultTemplatePage, BXSite.CurrentTemplate, Component);
					if (string.IsNullOrEmpty(path) && !string.Equals(Template, ".default", StringComparison.OrdinalIgnoreCase))
					{
						path = BXComponentManager.GetTemplatePath(Name, ".default", DefaultTemplatePage, BXSite.CurrentTemplate, Component);
					}
					// Any failure, including an empty path or a control that is not a component
					// template, yields null; null is not stored, so the next call tries again.
					parameterSourceTemplate = (BXComponentTemplate) LoadControl(path);
					parameterSourceTemplate.parameters = Parameters;
					parameterSourceTemplate.results = ComponentCache;
				}
				catch
				{
				}
			}
			return parameterSourceTemplate;
		}

		protected virtual string DefaultTemplatePage
		{
			// Template page name used when a template is loaded only for its parameter definition.
			get { return "template"; }
		}

		private string ResolveTemplateUrlDelegate(string template, Converter<string, string> valueResolver, params string[] exceptions)
		{
			string result = parameters != null ? BXSefUrlUtility.MakeLinkDelegate(template, valueResolver, exceptions) : template;

			// A null result becomes an empty string, and a "~/" result is resolved against the
			// application root.
			if (result == null)
				result = string.Empty;

			string resultWithLink = result;
			if (resultWithLink.StartsWith("~/"))
				resultWithLink = ResolveUrl(resultWithLink);

			return resultWithLink;
		}

		private string ResolveTemplateUrl(string template, BXParamsBag<object> parameters, params string[] exceptions)
		{
			// With null parameters the template is used unchanged; a "~/" result is resolved
			// against the application root.
			string result = parameters != null ? BXSefUrlUtility.MakeLink(template, parameters, exceptions) : template;

			if (result == null)
				result = string.Empty;

			string resultWithLink = result;
			if (resultWithLink.StartsWith("~/"))
				resultWithLink = ResolveUrl(resultWithLink);

			return resultWithLink;
		}

		public string ResolveTemplateUrlDelegate(string template, Converter<string, string> valueResolver)
		{
			return ResolveTemplateUrlDelegate(template, valueResolver, null);
		}

		public string ResolveTemplateUrl(string template, BXParamsBag<object> parameters)
		{
			return ResolveTemplateUrl(template, parameters, null);
		}

		public void RedirectTemplateUrl(string template, BXParamsBag<object> parameters)
		{
			string result = ResolveTemplateUrl(template, parameters) ?? string.Empty;

			// A query-only result keeps the current URL's path and replaces its whole query, so
			// "?page=2" keeps the path and sets the query to "page=2".
			if (result.StartsWith("?"))
			{
				UriBuilder fullUriBuilder = new UriBuilder(BXSefUrlManager.CurrentUrl);
				fullUriBuilder.Query = result.Substring(1);

				result = fullUriBuilder.Uri.ToString();
			}

			Response.Redirect(result);
		}

		internal static string GetCacheResetUrl()
		{
			return GetCacheResetUrl(null);
		}

		internal static string GetCacheResetUrl(string componentID)
		{
			// A null or empty ID resets every component; the action text matches what
			// RequiresCacheReset compares.
			return BXPublicPage.BuildActionUrl("resetCompCache:" + (!string.IsNullOrEmpty(componentID) ? componentID : "all"));
		}

		internal virtual bool RequiresCacheReset()
		{
			if (requiresCacheReset != null)
				return requiresCacheReset.Value;

			BXPublicPage page = Page as BXPublicPage;

			// True only on a BXPublicPage that allows cache control and whose action names this
			// component's ID or "all"; computed once per instance.
			requiresCacheReset = page != null
				&& page.IsCacheControlAllowed
				&& (string.Equals(page.CurrentAction, "resetCompCache:" + ID, StringComparison.Ordinal)
					|| string.Equals(page.CurrentAction, "resetCompCache:all", StringComparison.Ordinal));

			return requiresCacheReset.Value;
		}

		protected struct BXPagingParams
		{
			public int? Page;
			public bool ShowAll;
			public int RecordsPerPage;
			public bool AllowPaging;

			public override int GetHashCode()
			{
				// AllowPaging is left out of the hash; Page 3, ShowAll false, 20 rows hashes
				// "3+False+20", and a null Page hashes "+False+20".
				return string.Concat(Page, "+", ShowAll, "+", RecordsPerPage).GetHashCode();
			}
		}

		/// <summary>
		/// Reads and writes paging settings as string parameters of the owning component; Show
		/// reads the result bag filled by PreparePaging.
		/// </summary>
		public sealed class BXPaging
		{
			private BXComponent component;

			public BXPaging(BXComponent component)
			{
				if (component == null)
				{
					throw new ArgumentNullException("component");
				}
				this.component = component;
			}

			/// <summary>
			/// Allows / Disallows paging
			/// </summary>
			public bool Allow
			{
				get { return component.Parameters.GetBool("PagingAllow"); }
				set { component.Parameters["PagingAllow"] = value.ToString();}
			}

			public bool Show
			{
				get { return component.ComponentCache.GetBool("PagingShow"); }
			}

			public string Position
			{
				// Lowercased and null-safe, so an unset position reads as an empty string.
				get { return (component.Parameters.GetString("PagingPosition") ?? "").ToLowerInvariant(); }
				set { component.Parameters["PagingPosition"] = value; }
			}

			public string Mode
			{
				get { return (component.Parameters.GetString("PagingMode") ?? "").ToLowerInvariant(); }
				set { component.Parameters["PagingMode"] = value; }
			}

			public string Template
			{
				get { return component.Parameters.GetString("PagingTemplate"); }
				set { component.Parameters["PagingTemplate"] = value; }
			}

			/// <summary>
			/// Show pager when there is only one page
			/// </summary>
			public bool ShowWhenOnePage
			{
				get { return component.Parameters.GetBool("PagingShowOne"); }
				set { component.Parameters["PagingShowOne"] = value.ToString(); }
			}

			public bool AllowShowAll
			{
				get { return component.Parameters.GetBool("PagingAllowAll"); }
				set { component.Parameters["PagingAllowAll"] = value.ToString(); }
			}

			public int RecordsPerPage
			{
				get { return component.Parameters.GetInt("PagingRecordsPerPage"); }
				set { component.Parameters["PagingRecordsPerPage"] = value.ToString(); }
			}

			public string Title
			{
				get { return component.Parameters.GetString("PagingTitle"); }
				set { component.Parameters["PagingTitle"] = value; }
			}

			public int MaxPagesInPager
			{
				get { return component.Parameters.GetInt("PagingMaxPages"); }
				set { component.Parameters["PagingMaxPages"] = value.ToString(); }
			}

			public int MinRecordsInverse
			{
				get { return component.Parameters.GetInt("PagingMinRecordsInverse"); }
				set { component.Parameters["PagingMinRecordsInverse"] = value.ToString(); }
			}

			public bool IsTopPosition
			{
				// Any position other than "bottom", including an unset one, counts as top;
				// IsBottomPosition works the same way for "top", so an unset position counts as
				// both.
				get { return Show && Position != "bottom"; }
			}

			public bool IsBottomPosition
			{
				get { return Show && Position != "top"; }
			}

		}

		/// <summary>
		/// Called at most once per PreparePaging, and only when paging is allowed.
		/// </summary>
		public delegate int GetTotalCountMethod();
	}
}
