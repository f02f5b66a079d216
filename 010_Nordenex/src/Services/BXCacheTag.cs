/*
 * Records a cache tag against a file or directory path and a site, so that the cache at that path
 * can later be checked for or deleted on disk. Each new instance takes the current site and the
 * current UTC time. Saving stores a hash of the path with the row. The nested scheme maps the
 * fields to the b_FileCacheTag table and joins the site.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Nordenex.DataLayer;
using SiteUpdater;

namespace Nordenex.Services
{
	public class BXFileCacheTag : BXEntity<BXFileCacheTag, BXFileCacheTagCollection, BXFileCacheTag.Scheme>
	{
		public override string ModuleId { get { return "Main"; } }

		public override string EntityId
		{
			get { return "CacheTag"; }
		}

		/// <summary>
		/// Runs before the base validation, so the saved row carries the hash of the current Path.
		/// The hash is recomputed on every save, so a changed Path keeps it in step.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			SetValue("PathHash", Path.GetHashCode());
			return base.VerifyEntry();
		}


		/// <summary>
		/// When there is no current site, SiteId stays unset and its getter returns an empty
		/// string.
		/// </summary>
		public BXFileCacheTag()
		{
			if (BXSite.Current != null)
				SiteId = BXSite.Current.Id;

			CreatedUtc = DateTime.UtcNow;
		}

		public BXFileCacheTag(string path, string tag)
			: this()
		{
			Path = path;
			Tag = tag;
		}

		public string SiteId
		{
			get { return GetValueOrDefault("SiteId", string.Empty); }
			set { SetValue("SiteId", value); }
		}

		public BXSite Site
		{
			get { return GetJoinedEntity<BXSite, BXSiteCollection, BXSite.Scheme>("Site", "Site", "SiteId"); }
		}

		public string Path
		{
			get { return GetValueOrDefault("Path", string.Empty); }
			set { SetValue("Path", value); }
		}

		/// <summary>
		/// Computed from Path on each read rather than read back from the stored column.
		/// </summary>
		public int PathHash { get { return Path.GetHashCode(); } }

		public string Tag
		{
			get { return GetValueOrDefault("Tag", string.Empty); }
			set { SetValue("Tag", value); }
		}

		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			set { SetValue("CreatedUtc", value); }
		}

		/// <summary>
		/// An app-relative path such as "~/cache/x" is mapped to a physical path. Any other value
		/// is returned unchanged, and an empty Path yields an empty string, for which IsCacheExists
		/// returns false.
		/// </summary>
		private string GetPhysicalPath()
		{
			string fileName = Path;
			if (string.IsNullOrEmpty(fileName))
				return string.Empty;

			if (VirtualPathUtility.IsAppRelative(fileName))
				fileName = HostingEnvironment.MapPath(fileName);

			return fileName;
		}

		public bool IsCacheExists()
		{
			string fileName = GetPhysicalPath();
			return Directory.Exists(fileName) || File.Exists(fileName);
		}

		/// <summary>
		/// Deletes whatever exists at the path, either a file or a whole directory tree. It returns
		/// true also when nothing exists there, and false when any delete throws.
		/// </summary>
		public bool RemoveCache()
		{
			string fileName = GetPhysicalPath();

			try
			{ 
				if (File.Exists(fileName)) 
					File.Delete(fileName);
				if (Directory.Exists(fileName))
					Directory.Delete(fileName, true);
				return true;
			}
			catch
			{ 
				return false;
			}

		}


		#region Field description

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_FileCacheTag", "CacheTag");

				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false, string.Empty));
				AddField("Path", new BXTableField("Path", SqlDbType.NVarChar, 512, false, string.Empty));
				AddField("PathHash", new BXTableField("PathHash", SqlDbType.Int, false, 0));
				AddField("Tag", new BXTableField("Tag", SqlDbType.NVarChar, 128, false, string.Empty));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				// Joins the site whose ID column equals SiteId, under the alias CTS.
				AddField("Site", new BXSchemeField("Site", typeof(BXSite),
					new BXSchemeField.BXAssignField(SelectField("SiteId"), "ID", "CTS", false)));
			}

			/// <summary>Не NULL, Идентификатор сайта</summary>
			public BXSchemeFieldBase SiteId { get { return this.GetField("SiteId"); } }

			/// <summary>Связанный сайт</summary>
			public BXSite.Scheme Site { get { return ((BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme); } }

			/// <summary>Не NULL, Путь</summary>
			public BXSchemeFieldBase Path { get { return this.GetField("Path"); } }

			public BXSchemeFieldBase PathHash { get { return this.GetField("PathHash"); } }

			/// <summary>Не NULL, Значение тэга</summary>
			public BXSchemeFieldBase Tag { get { return this.GetField("Tag"); } }

			/// <summary>Не NULL, Время создания</summary>
			public BXSchemeFieldBase CreatedUtc { get { return this.GetField("CreatedUtc"); } }
		}
		#endregion
	}

	/// <summary>
	/// Collection type the entity base classes use for lists of cache tags.
	/// </summary>
	public class BXFileCacheTagCollection : BXEntityCollection<BXFileCacheTag, BXFileCacheTagCollection, BXFileCacheTag.Scheme>
	{
	}

}
