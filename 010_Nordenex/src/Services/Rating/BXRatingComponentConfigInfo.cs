namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Компонент рейтинга.
	/// </summary>
	public abstract class BXRatingComponentConfigInfo
	{
		/// <summary>
		/// Тег для который будет записан в конфигурацию компонента.
		/// </summary>
		public abstract string XmlTagName
		{ get; }

		/// <summary>
		/// Создает экземпляр компонента рейтинга.
		/// </summary>
		/// <returns>Новый экземпляр компонента рейтинга.</returns>
		public abstract BXRatingComponentConfig Create();
	}
}
