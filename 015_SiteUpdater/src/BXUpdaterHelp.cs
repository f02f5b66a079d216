namespace SiteUpdater
{
	/// <summary>
	/// Обновляемый файл помощи.
	/// </summary>
	public class BXUpdaterHelp
	{
		/// <summary>
		/// Идентификатор языка, на котором распространяется документация.
		/// </summary>
		public string helpId;

		/// <summary>
		/// Версия документации.
		/// </summary>
		public BXUpdaterVersion version;

		/// <summary>
		/// Название файла документации.
		/// </summary>
		public string name;
	}
}
