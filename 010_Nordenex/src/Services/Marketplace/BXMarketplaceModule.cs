using System;
using System.Web;
using System.Web.Hosting;
using System.Xml.Serialization;
using System.IO;

namespace Nordenex.Services.Marketplace
{
	public class BXMarketplaceModule
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string ImageUrl { get; set; }
		public int ImageWidth { get; set; }
		public int ImageHeight { get; set; }
		public string Partner { get; set; }
		public DateTime CreateDate { get; set; }
		public DateTime UpdateDate { get; set; }
		public string Category { get; set; }
		public string Type { get; set; }

		public bool Downloaded
		{
			get
			{
				// Checked against the disk on every read. The Id becomes a folder name under
				// ~/nordenex/modules/. MapPath returns null outside a hosted application, and
				// Directory.Exists then gives false.
				return Directory.Exists(HostingEnvironment.MapPath(string.Format("~/nordenex/modules/{0}/", Id)));
			}
		}
	}

	public class BXMarketplaceModuleType
	{
		public int Id { get; set; }
		public string Title { get; set; }
	}

	public class BXMarketplaceModuleCategory
	{
		public int Id { get; set; }
		public string Title { get; set; }
	}
}
