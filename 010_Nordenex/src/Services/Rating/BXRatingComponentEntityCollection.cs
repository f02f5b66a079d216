namespace Nordenex.Services.Rating
{
	using Nordenex.Services.Rating;

	/// <summary>
	/// Класс, который описывает типизированную коллекцию компонентов и методы для работы с ней.
	/// </summary>
	internal class BXRatingComponentEntityCollection : Nordenex.DataLayer.BXEntityCollection<BXRatingComponentEntity, BXRatingComponentEntityCollection, BXRatingComponentEntity.Scheme>
	{
		/// <summary>
		/// Конструктор по умолчанию для типизированной коллекции компонентов рейтинга.
		/// </summary>
		public BXRatingComponentEntityCollection()
			: base()
		{
		}
	}
}
