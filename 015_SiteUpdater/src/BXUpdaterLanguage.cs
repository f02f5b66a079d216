namespace SiteUpdater
{
	/// <summary>
	/// Обновляемый языковой файл.
	/// </summary>
	public class BXUpdaterLanguage
	{
		/// <summary>
		/// Идентификатор языка.
		/// </summary>
		public string languageId;

		/// <summary>
		/// Версия файла.
		/// </summary>
		public BXUpdaterVersion version;

		/// <summary>
		/// Название файла.
		/// </summary>
		public string name;
	}
}
