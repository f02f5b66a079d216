/*
 * Tests whether an assembly can be referenced by the running web application, and reports whether
 * debugging is on for the current request. CheckAssemblyReference copies a probe file named after
 * the assembly into a user control and has the ASP.NET build manager compile it. It caches success
 * or failure per name in a static dictionary under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Compilation;
using System.Web.UI;


namespace Nordenex
{
	public static class BXCompilationHelper
	{
		private struct AssemblyInfo
		{
			private string name;
			private bool isReferenced;
			public AssemblyInfo(string name, bool isReferenced)
			{
				this.name = name ?? string.Empty;
				this.isReferenced = isReferenced;
			}

			#region Properties

			public string Name
			{
				get
				{
					return this.name;
				}
				set
				{
					this.name = value ?? string.Empty;
				}
			}

			public bool IsReferenced
			{
				get
				{
					return this.isReferenced;
				}
				set
				{
					this.isReferenced = value;
				}
			}

			#endregion
		}


		/// <summary>
		/// Created lazily on the first probe; keys compare case-sensitively, so "X" and "x" are
		/// probed separately.
		/// </summary>
		private static Dictionary<string, AssemblyInfo> assemblyInfos = null;
		private static object checkAssemblySync = new object();


		public static bool CheckAssemblyReference(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Is not defined", "name");
			}
			AssemblyInfo assemblyInfo;
			if (assemblyInfos != null && assemblyInfos.TryGetValue(name, out assemblyInfo))
			{
				return assemblyInfo.IsReferenced;
			}

			var fileInfo = new FileInfo(HostingEnvironment.MapPath("~/nordenex/modules/Main/check/assembly/" + name + ".chk"));
			// A missing probe file throws on every call and is never cached.
			if (!fileInfo.Exists)
			{
				throw new NotSupportedException(string.Format("Assembly name '{0}' is not supported in current context", name));
			}

			lock (checkAssemblySync)
			{
				// Rechecked under the lock because another thread may have cached this name while
				// this one waited, and Add below would throw on a duplicate key.
				if (assemblyInfos != null && assemblyInfos.TryGetValue(name, out assemblyInfo))
				{
					return assemblyInfo.IsReferenced;
				}

				string virtualPath = "~/nordenex/modules/Main/check/assembly/" + name + ".ascx";
				var controlFileInfo = new FileInfo(HostingEnvironment.MapPath(virtualPath));
				if (controlFileInfo.Exists)
				{
					// Clearing attributes first lets a read-only leftover copy be deleted.
					controlFileInfo.Attributes = FileAttributes.Normal;
					controlFileInfo.Delete();
				}
				controlFileInfo = fileInfo.CopyTo(HostingEnvironment.MapPath(virtualPath), true);

				bool result = true;
				try
				{
					// Any exception, such as a compile error from a missing reference, counts as
					// not referenced.
					BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(System.Web.UI.UserControl));
				}
				catch {	result = false; }

				// The copy is removed whether or not compilation succeeded, leaving only the .chk
				// probe on disk.
				controlFileInfo.Attributes = FileAttributes.Normal;
				controlFileInfo.Delete();

				(assemblyInfos ?? (assemblyInfos = new Dictionary<string, AssemblyInfo>())).Add(name, new AssemblyInfo(name, result));
				return result;
			}
		}

		public static bool IsDebuggingEnabled
		{
			get
			{
				// Outside a request, debugging is reported as off.
				if (HttpContext.Current == null)
				{
					return false;
				}
				return HttpContext.Current.IsDebuggingEnabled;
			}
		}
	}
}
