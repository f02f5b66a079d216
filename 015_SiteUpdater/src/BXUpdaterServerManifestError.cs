namespace SiteUpdater
{
	/// <summary>
	/// Ошибка, возвращенная сервером обновлений (элемент /DATA/ERROR).
	/// </summary>
	public class BXUpdaterServerManifestError
	{
		/// <summary>
		/// Код ошибки (атрибут TYPE).
		/// </summary>
		public string errorCode;

		/// <summary>
		/// Текст ошибки.
		/// </summary>
		public string errorMessage;
	}
}
