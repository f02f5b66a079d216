using System;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Constants and settings of the catalog module.
	/// </summary>
	public static class BXCatalogModuleConfiguration
	{
		/// <summary>
		/// Module id: the folder nordenex/modules/catalog/ and the key of its messages.
		/// </summary>
		public static readonly String Id = "catalog";

		/// <summary>
		/// Module name, from the module messages of the current locale.
		/// </summary>
		public static String Name
		{
			get { return BXCatalogModule.GetMessage("Module.Name"); }
		}

		/// <summary>
		/// Module description, from the module messages of the current locale.
		/// </summary>
		public static String Description
		{
			get { return BXCatalogModule.GetMessage("Module.Description"); }
		}
	}
}
