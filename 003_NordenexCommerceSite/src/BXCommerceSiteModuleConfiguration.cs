using Nordenex.Configuration;

namespace Nordenex.CommerceSite
{
	/// <summary>
	/// Содержит конфигурацию модуля коммерческого сайта.
	/// </summary>
	public static class BXCommerceSiteModuleConfiguration
	{
		/// <summary>
		/// Compile-time copy of Id, needed because the event listener attributes on BXSaleModule
		/// require a constant argument, which a static readonly field cannot supply.
		/// </summary>
		internal const string ConstantId = "Nordenex.CommerceSite";

		/// <summary>
		/// Возвращает имя модуля коммерческого сайта.
		/// </summary>
		public static string Name
		{
			get
			{
				return BXSaleModule.GetMessage("Module.Name");
			}
		}

		/// <summary>
		/// Возвращает описание модуля коммерческого сайта.
		/// </summary>
		public static string Description
		{
			get
			{
				return BXSaleModule.GetMessage("Module.Description");
			}
		}

		/// <summary>
		/// Возвращает идентификатор пакета модуля коммерческого сайта.
		/// </summary>
		public static readonly string Id = ConstantId;

		/// <summary>
		/// Возвращает путь к каталогу модуля "Коммерческий сайт".
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);

		/// <summary>
		/// Event names are matched case-insensitively in BXSaleModule.ReceiveMessage, so only their
		/// spelling, not their casing, must agree with the raising module.
		/// </summary>
		internal const string PopulatePublicPanelMenuEventName = "Nordenex.Modules.BXPublicPanel.PopulateMenu";
		internal const string CreateIBlockSectionEventName = "Nordenex.iblock.IBlockSection.OnAfterCreate";
		internal const string UpdateIBlockSectionEventName = "Nordenex.iblock.IBlockSection.OnAfterUpdate";
		internal const string DeleteIBlockSectionEventName = "Nordenex.iblock.IBlockSection.OnAfterDelete";

	}
}
