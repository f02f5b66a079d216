/*
 * Watches one path through a CacheDependency and reports whether it changed since creation or the
 * last Reload.
 */
namespace Nordenex.IO
{
	using System;
	using System.IO;
	using System.Web.Caching;
	
	public class BXPathWatcher : IDisposable
	{
		private CacheDependency dep;
		private string path;
		public BXPathWatcher (string path)
		{
			this.path = path;
			this.dep = new CacheDependency(path);
		}
		
		public string Path 
		{
			get { return path; }
		}
		
		public bool HasChanged {
			// After Dispose the dependency is null, so this reports true.
			get { return dep == null ? true : dep.HasChanged; }
		}

		public void Dispose()
		{
			DisposeDependency();
			GC.SuppressFinalize(this);
		}

		private void DisposeDependency()
		{
			if(this.dep != null)
			{
				dep.Dispose();
				dep = null;
			}
		}

		public void Reload()
		{
			DisposeDependency();
			// The old dependency is released first, and monitoring restarts from now.
			this.dep = new CacheDependency(path);
		}
	}
}
