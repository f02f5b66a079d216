/*
 * Models a parsed page: a path, its raw markup, tag dependencies and component proxies keyed by
 * control id. BXParser builds the page from a file or from content, and the dirty flag is cleared
 * afterwards. FillProxy resolves each tag against the dependencies first and then against asp:
 * controls found by reflection in the loaded System.Web assembly. The result is a BXComponent, an
 * IncludeComponent wrapper or a plain control. Save swaps re-rendered markup into InnerHtml and
 * writes the file. A page handler below scans component.ascx files and emits a cached script array
 * of component groups and components.
 */
namespace Nordenex.Components
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Web.UI;
	using System.Collections.Generic;
	using System.Web.Compilation;
	using Nordenex.UI;
	using Nordenex.IO;
	using System.Reflection;

	public class BXPageProxy : IBXChangeable
	{
		private List<BXPageDependency> dependencies;
		private Dictionary<string, BXComponentProxy> components;
		private Dictionary<string, System.Web.UI.Control> rawControls;
		private ComponentUnserializationMode unserialMode;

		/// <summary>
		/// Set during construction. It stays null when no loaded assembly matches, and that turns
		/// off the asp: fallback.
		/// </summary>
		private Assembly depSystemWeb;
		/// <summary>
		/// Maps "prefix.TagName" to the control type found by reflection, so each asp: tag is
		/// scanned only once per page proxy. Its keys also decide IsCommonControl.
		/// </summary>
		private Dictionary<string, Type> depRuntimeCache = new Dictionary<string, Type>();

		string path, innerHtml;

		/// <summary>
		/// Every proxy starts with the IncludeComponent dependency registered by
		/// LoadCommonControls.
		/// </summary>
		internal BXPageProxy (string path)
		{
			this.dependencies = new List<BXPageDependency> ();
			this.components = new Dictionary<string, BXComponentProxy> ();
			this.rawControls = new Dictionary<string, Control> ();
			this.path = path;

			LoadCommonControls ();
		}

		internal BXPageProxy ()
			: this (String.Empty)
		{
		}

		public string Path {
			get { return path; }
			set { path = value; }
		}

		public string InnerHtml {
			get { return innerHtml; }
			set { innerHtml = value; }
		}

		#region Common controls lookup

		internal void LoadCommonControls ()
		{
			Assembly[] all = AppDomain.CurrentDomain.GetAssemblies ();
			foreach (Assembly a in all) {
				// The character after "System.Web" must not be a dot or letter. So "System.Web,
				// Version=..." matches, while "System.Web.Extensions" does not. The first match
				// wins.
				if (System.Text.RegularExpressions.Regex.Match (a.FullName, @"System.Web[^.a-zA-Z]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success) {
					depSystemWeb = a;
					break;
				}
			}
			BXPageDependency inner = new BXPageDependency ("IncludeComponent", String.Empty, String.Empty, "Main", "Nordenex.UI");
			Dependencies.Add (inner);
		}

		internal BXPageDependency TryCommonResolve (BXComponentProxy proxy)
		{
			// For example "asp.Button".
			string fullTag = proxy.TagPrefix + "." + proxy.TagName;

			Type t = null;

			if (depRuntimeCache.ContainsKey (fullTag)) {
				t = depRuntimeCache [fullTag];
			}

			// Only the asp prefix is searched by reflection, so other prefixes missing from the
			// dependencies resolve to null.
			if (t == null && depSystemWeb != null && proxy.TagPrefix == "asp") {
				t = FindControlType (proxy, depSystemWeb);
				if (t != null) {
					depRuntimeCache.Add (fullTag, t);
				}
			}

			if (t == null)
				return null;

			BXPageDependency pd = null;

			try {
				// The dependency has an empty source, so FillProxy loads the type by namespace,
				// tag name and assembly full name.
				pd = new BXPageDependency (proxy.TagName, proxy.TagPrefix, String.Empty, depSystemWeb.FullName, t.Namespace);
			} catch {
			}

			return pd;
		}

		internal Type FindControlType (BXComponentProxy proxy, Assembly a)
		{
			Type result = null;

			try {
				// If GetTypes throws, the error is caught and the result stays null. Otherwise the
				// first type whose name equals the tag and that derives from a control is used.
				Type[] types = a.GetTypes ();

				foreach (Type t in types) {
					if (t.Name == proxy.TagName && CheckBaseClassIsWebControl (t)) {
						result = t;
						break;
					}
				}
			} catch {
			}

			return result;
		}

		internal bool CheckBaseClassIsWebControl (Type t)
		{
			bool result = false;
			Type temp = t;

			try {
				// Only ancestors are compared, by simple name ignoring case, so a type counts if
				// any base class is named Control or WebControl in any namespace.
				while (temp.BaseType != null) {
					if (temp.BaseType.Name.Equals ("control", StringComparison.OrdinalIgnoreCase)
					|| temp.BaseType.Name.Equals ("webcontrol", StringComparison.OrdinalIgnoreCase)) {
						result = true;
						break;
					}

					temp = temp.BaseType;
				}
			} catch {
			}

			return result;
		}

		internal bool IsCommonControl (BXComponentProxy proxy)
		{
			return depRuntimeCache.ContainsKey (proxy.TagPrefix + "." + proxy.TagName);
		}

		internal void InjectAttributes (BXComponentProxy proxy, Control inst)
		{
			// Only tags that were resolved through the asp: reflection fallback get attributes
			// copied.
			if (!IsCommonControl (proxy))
				return;

			try {
				Type t = inst.GetType ();
				// Attribute values are strings, so setting a property of any other type throws.
				// That error is caught.
				PropertyInfo[] props = t.GetProperties (BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField | BindingFlags.SetProperty);

				foreach (PropertyInfo prop in props) {
					if (prop.CanWrite) {
						foreach (KeyValuePair<string, string> attr in proxy.Attributes) {
							// For each writable property, the first attribute whose name matches
							// ignoring case is tried. The search stops whether SetValue succeeds
							// or fails.
							if (attr.Key.Equals (prop.Name, StringComparison.OrdinalIgnoreCase)) {
								try {
									prop.SetValue (inst, attr.Value, null);
									break;
								} catch {
									break;
								}
							}
						}
					}
				}
			} catch {
			}
		}

		#endregion


		public List<BXPageDependency> Dependencies
		{
			get { return dependencies; }
		}

		public Dictionary<string, BXComponentProxy> Components
		{
			get { return components; }
		}

		public Dictionary<string, Control> RawControls
		{
			get { return rawControls; }
		}

		public ComponentUnserializationMode CompUnserMode {
			get { return unserialMode; }
			// Assigning Default stores ComponentInstance instead.
			set { unserialMode = value == ComponentUnserializationMode.Default ? ComponentUnserializationMode.ComponentInstance : value; }
		}

		public bool IsDirty
		{
			// A page with no components reports false.
			get {
				foreach (BXComponentProxy proxy in Components.Values)
					if (proxy.IsDirty)
						return true;

				return false;
			}
			set {
				foreach (BXComponentProxy proxy in Components.Values)
					proxy.IsDirty = value;
			}
		}

		/// <summary>
		/// A proxy whose Instance is still null is resolved again on each call. It is returned even
		/// if resolution fails, and null means only that the id is unknown.
		/// </summary>
		public BXComponentProxy ResolveControlId(string id)
		{
			if(Components.ContainsKey(id))
			{
				if(Components[id].Instance != null)
					return Components[id];
				else
				{
					FillProxy(Components[id]);
					return Components[id];
				}
			}
			return null;
		}

		private void FillProxy(BXComponentProxy proxy)
		{
			// Explicit dependencies are tried first, in list order, and the first that can resolve
			// the tag is used.
			BXPageDependency dep = null;

			foreach (BXPageDependency d in Dependencies)
				if (d.CanResolve(proxy.TagName, proxy.TagPrefix)) 
				{
					dep = d;
					break;
				}

			if (dep == null)
				dep = TryCommonResolve(proxy);

			if (dep == null)
				return;			

			Assembly compiled = null;
			Type t = null;

			// A dependency with a source compiles that file and looks up its class ignoring case,
			// without throwing when the class is missing.
			if (!string.IsNullOrEmpty(dep.Src))
			{
                compiled = System.Web.Compilation.BuildManager.GetCompiledAssembly(dep.Src);
                t = compiled.GetType(BXParser.GetClass(dep.Src), false, true);
			}
			else 
			{
                // Builds a name such as "System.Web.UI.WebControls.Button,System.Web, Version=..."
                // for Type.GetType, which returns null when nothing matches.
                StringBuilder type = new StringBuilder();
			    type.Append(dep.Namespace);
			    type.Append(".");
			    type.Append(proxy.TagName);

			    if (!string.IsNullOrEmpty(dep.Assembly)) 
				{
				    type.Append(",");
				    type.Append(dep.Assembly);
			    }

                t = System.Type.GetType(type.ToString());                
            }            

			// Both are cleared first, so a failed resolution leaves the proxy with neither set,
			// and AddComponentProxy then rejects it.
			proxy.Instance = null;
			proxy.Include = null;

			if (t != null) 
			{						
				Control instance = null;

				// An IncludeComponent tag with a ComponentName becomes a BXComponent or an
				// IncludeComponent wrapper, depending on the mode. In any other mode nothing is
				// created.
				if (t == typeof(IncludeComponent) && !string.IsNullOrEmpty(proxy.Attributes["ComponentName"])) 
				{					
					if (CompUnserMode == ComponentUnserializationMode.ComponentInstance) 
					{
						BXComponent comp = null;                       

						string name = proxy.Attributes["ComponentName"];						

						if (!string.IsNullOrEmpty(name)) 
							 comp = BXComponentManager.CreateInstance(name);

						if (comp != null) 
						{												
							// The component gets the proxy id and a copy of every attribute,
							// ComponentName included.
							comp.ID = proxy.Id;

							foreach(string s in proxy.Attributes.Keys) 
							{
								comp.Attributes[s] = proxy.Attributes[s];
							}

							proxy.Instance = comp;
							instance = comp;
						}						
					}
					else 
						if(CompUnserMode == ComponentUnserializationMode.IncludeComponentInstance)
					{
						IncludeComponent inst = new IncludeComponent();

						inst.ComponentName = proxy.Attributes["ComponentName"];
						inst.ID = proxy.Id;

						foreach (string s in proxy.Attributes.Keys) 
						{
							inst.Attributes[s] = proxy.Attributes[s];
						}

						proxy.Include = inst;
						instance = inst;
					}	
				}
				else {
					try {
						// Requires a public parameterless constructor. If there is none,
						// GetConstructor returns null and the resulting exception is caught. A
						// plain control is never stored on the proxy, only in RawControls.
						object obj = t.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);

						instance = obj as Control;						

						if (instance != null) {
							InjectAttributes (proxy, instance);
						}
					} catch {
					}
				}

				// The first control created for an id is kept, and later ones are dropped.
				if (instance != null && !RawControls.ContainsKey (proxy.Id))
					RawControls.Add (proxy.Id, instance);
			}
		}

		public void AddComponentProxy(BXComponentProxy proxy)
		{
			// Proxies with no id, or with an id already registered, are ignored without error.
			if(string.IsNullOrEmpty(proxy.Id))
				return;

			if(Components.ContainsKey(proxy.Id))
				return;

			FillProxy(proxy);

			// Only proxies resolved to a BXComponent or an IncludeComponent wrapper are kept.
			if(proxy.Instance != null || proxy.Include != null)
				Components.Add(proxy.Id, proxy);
		}

		public static BXPageProxy Create(string virtualPath)
		{
			return Create(virtualPath, ComponentUnserializationMode.Default);
		}

		public static BXPageProxy Create(string virtualPath, ComponentUnserializationMode cmode)
		{
			BXPageProxy proxy = BXParser.ParsePage(virtualPath, cmode);
			// A freshly parsed page must not count as changed, so later Save calls rewrite only
			// what was edited afterwards.
			proxy.IsDirty = false;
			return proxy;
		}

		public static BXPageProxy CreateFromContent(string path, string content)
		{
			return CreateFromContent(path, content, ComponentUnserializationMode.Default);
		}

		public static BXPageProxy CreateFromContent(string path, string content, ComponentUnserializationMode cmode)
		{
			BXPageProxy proxy = BXParser.ParseContent(path, content, cmode);
			proxy.IsDirty = false;
			return proxy;
			
		}

		public void Save()
		{
			// Each changed proxy's original markup text is replaced everywhere it occurs in
			// InnerHtml by its new rendering.
			foreach (BXComponentProxy proxy in Components.Values)
				if (proxy.IsDirty)
					InnerHtml = InnerHtml.Replace(proxy.InnerHtml, proxy.Render());

			// .aspx files, in any letter case, are saved through SaveAspx with this proxy, and
			// other files are written as plain text from InnerHtml.
			if (System.IO.Path.GetExtension(path).Equals(".aspx", StringComparison.InvariantCultureIgnoreCase))
				BXSecureIO.SaveAspx(BXPath.ToVirtualRelativePath(path), this, null);
			else
				BXSecureIO.FileWriteAllText(BXPath.ToVirtualRelativePath(path), InnerHtml);
		}
	}
}

namespace Nordenex.UI
{
	using System;
	using System.IO;
	using System.Text;
	using System.Web;
	using System.Web.UI;
	using System.Web.Hosting;
	using System.Collections.Generic;
	using Nordenex.Components;
	using Nordenex.Services;
	using SiteUpdater;


    /// <summary>
    /// Renders a script that sets window.arASPXCompElements to an array of group and component
    /// descriptors, served from the file cache unless clearCache=Y.
    /// </summary>
    public class BXComponentLoaderHandler : Page {
		#region statics
		/// <summary>
		/// Null or empty input gives an empty string.
		/// </summary>
		private static string JSEncode(string x){ return string.IsNullOrEmpty(x) ? string.Empty : Nordenex.Services.Js.BXJSUtility.JSHEncode(x); }
		#endregion //statics
		#region fields
		private Nordenex.Services.BXFileCache fileCache;
		#endregion //fields
		#region properties
		protected Nordenex.Services.BXFileCache FileCache
		{
			// Created lazily and named after the runtime type, so a subclass gets its own cache
			// area.
			get { return fileCache ?? (fileCache = new Nordenex.Services.BXFileCache(CacheCallerName)); }
		}
		private string cacheCallerName;
		protected string CacheCallerName
		{
			get{ return cacheCallerName ?? (cacheCallerName = this.GetType().Name); }
		}
		private string componentElementsCacheKey;
		protected string ComponentElementsCacheKey
		{
			get{ 
				// The key includes the last update install time, so installing an update makes the
				// next request build under a new key.
				return (componentElementsCacheKey ?? (componentElementsCacheKey = "ASPXCompElements."
						+ BXSiteUpdater.GetConfig().LastUpdateInstall.ToUniversalTime().ToString("yyyyMMddhhmmssfff")));
			}
		}
		protected string LogServiceSource
		{
			get { return "BXComponentLoaderHandler"; }
		}
		protected string EmptyResponse
		{
			get{ 
				return "<script>window.arASPXCompElements=[]</script>";
			}
		}
		private bool? aboutCacheReset = null;
		protected bool AboutCacheReset
		{
			get{ 
				// Any case of "y" counts as true, and a missing or different value is false. It is
				// computed once per request.
				return (aboutCacheReset
						?? (aboutCacheReset = ((Request.QueryString.Get("clearCache") is string cc) && string.Equals(cc.ToUpperInvariant(), "Y", StringComparison.Ordinal)))).Value;
			}
		}
		#endregion //properties
		#region metods
		protected override void Render( HtmlTextWriter writer ){
			string result = string.Empty;
			// A non-empty cached result is written as is. A reset skips the read and rebuilds,
			// overwriting the cached entry.
			if(!AboutCacheReset && !string.IsNullOrEmpty(result = FileCache.Get(ComponentElementsCacheKey) as string)){
				writer.Write(result);
				return;
			}
			string strRoot = string.Empty;
			try{
				// The negative numbers passed to the log tell the failure points apart. Here an
				// empty array is sent.
				strRoot = HostingEnvironment.MapPath(VirtualPathUtility.AppendTrailingSlash("~/nordenex/components/"));
			}catch(Exception e){
				Nordenex.Services.BXLogService.LogAll(new BXLogMessage(e, -1, BXLogMessageType.Error, LogServiceSource));
				writer.Write(EmptyResponse);
				return;
			}
			FileInfo[] fInfoDescriptions = null;
			try{
				DirectoryInfo rootDir = new DirectoryInfo(strRoot);
				fInfoDescriptions = rootDir.GetFiles("component.ascx", SearchOption.AllDirectories);
			}catch(Exception e){
				Nordenex.Services.BXLogService.LogAll(new BXLogMessage(e, -2, BXLogMessageType.Error, LogServiceSource));
				writer.Write(EmptyResponse);
				return;
			}
		
			List<BXComponentInfo> components = new List<BXComponentInfo>(10);
			for( int i=0; i<fInfoDescriptions.Length; i++){
				FileInfo file = fInfoDescriptions[i];
				// The directory path after the root, with backslashes turned into slashes, for
				// example a\b becomes a/b.
				string localPath = file.DirectoryName.Substring(strRoot.Length).Replace('\\', '/');
				try{
					BXComponentInfo component = null;
					try{
						component = BXComponentInfo.Open(localPath, BXComponentInfoMode.OpenOrCreate, this);
					}catch(Exception e){
						BXLogService.LogAll(new BXLogMessage(e, -3, BXLogMessageType.Error, LogServiceSource));
						continue;
					}
					// System components not yet persisted are saved before listing. A failed save
					// skips the component.
					if(!component.IsPersistent && component.IsSystem){
						try{
							component.Save();
						}catch(Exception e){
							BXLogService.LogAll(new BXLogMessage(e, -4, BXLogMessageType.Error, LogServiceSource));
							continue;
						}
					}
					// Components without a group are left out of the output.
					if(component.Group == null)
						continue;
					components.Add(component);
				}catch(Exception e){
					BXLogService.LogAll(new BXLogMessage(e, -1, BXLogMessageType.Error, LogServiceSource));
				}
			}
			// Complex components come first, then ascending SortIndex, then Title.
			components.Sort(delegate(BXComponentInfo x, BXComponentInfo y){
				if(x.IsComplex && !y.IsComplex) return -1;
				if(!x.IsComplex && y.IsComplex) return 1;
				int result = 0;
				return (result=(x.SortIndex - y.SortIndex)) == 0 ? string.Compare(x.Title, y.Title, StringComparison.InvariantCulture) : result;
			});
			List<BXComponentGroupInfo> groups = new List<BXComponentGroupInfo>();
			for(int i=0; i<components.Count; i++){
				// Adds each component's group and all its ancestors, each key once, so parent
				// groups appear even without direct components.
				for(BXComponentGroupInfo group = components[i].Group; group != null; group = group.Parent){
					if(groups.FindIndex(delegate(BXComponentGroupInfo obj){
						return string.Equals(obj.Key, group.Key, StringComparison.Ordinal);
					}) < 0)
					{
						groups.Add(group);
					}
				}
			}
			groups.Sort(delegate(BXComponentGroupInfo x, BXComponentGroupInfo y){
				int result = 0;
				return (result=(x.SortIndex - y.SortIndex)) == 0 ? string.Compare(x.Title, y.Title, StringComparison.InvariantCulture) : result;
			});
			
			StringBuilder Buf_comps = new StringBuilder();
			for(int i=0; i<groups.Count; i++){
				if(Buf_comps.Length > 0) Buf_comps.Append(',');
				BXComponentGroupInfo group = groups[i];
				string name = JSEncode(group.Key);
				Buf_comps
					.Append('{')
					.Append("title:'").Append(Nordenex.Services.Js.BXJSUtility.Encode(group.Title)).Append("'")
					.Append(", name:'").Append(name).Append ("'")
					.Append(", ns:'").Append(name).Append("'")
					.Append(", fullname:'").Append(name).Append("'")
					.Append(", path:'");
				// Ancestor keys are inserted at the same position, so the root ends up first. With
				// parent P1 and grandparent P2, the text goes "P1", then ",P1", then "P2,P1".
				int insertPos = Buf_comps.Length;
				for(BXComponentGroupInfo parent = group.Parent; parent != null; parent = parent.Parent){
					if(parent != group.Parent) Buf_comps.Insert(insertPos, ',');
					Buf_comps.Insert(insertPos, JSEncode(parent.Key));
				}
				Buf_comps
					.Append("'")
					.Append(", isGroup:true, complex:'N', desc:'', icon:'', params:[], thirdlevel:''")
					.Append('}')
					;
			}
			for(int i=0; i<components.Count; i++){
				if(Buf_comps.Length > 0) Buf_comps.Append(',');
				BXComponentInfo component = components[i];
				Buf_comps
					.Append('{')
					.Append("title:'").Append(Nordenex.Services.Js.BXJSUtility.Encode(component.Title)).Append("'")
					.Append(", name:'").Append(JSEncode(component.GetFullyQualifiedName())).Append("'")
					.Append(", ns:'").Append(JSEncode(component.GetNamespaceString(@"."))).Append("'")
					.Append(", fullname:'").Append(JSEncode(component.GetFullyQualifiedName())).Append("'")
					.Append(", desc:'").Append(JSEncode(component.Description)).Append("'")
					.Append(component.IsComplex? ", complex:'Y'" : ", complex:'N'")
					.Append(", path:'");
				int insertPos = Buf_comps.Length;
				for(BXComponentGroupInfo parent = component.Group; parent != null; parent = parent.Parent) {
					// Starts from the component's own group, so its path ends with that group's
					// key.
					if(parent != component.Group) Buf_comps.Insert(insertPos, ',');
					Buf_comps.Insert(insertPos, JSEncode(parent.Key));
				}
				Buf_comps
					.Append("'")
					.Append(", icon:'").Append(JSEncode(component.IconPath)).Append("'")
					.Append(", isGroup:false, params:[], thirdlevel:''")
					.Append('}')
					;
			}
			// The result is kept for a sliding 180 days with no file dependencies, so only a new
			// cache key or clearCache=Y produces a rebuilt list.
			Buf_comps.Insert(0, "<script>window.arASPXCompElements=["      ).AppendLine("]</script>");
			FileCache.Insert(ComponentElementsCacheKey, 
					result = Buf_comps.ToString(), 
					null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromDays(180));
			writer.Write(result);
		}//Render()
		#endregion //methods
	}
}
