using System;
using System.Web;

using Nordenex;
using Nordenex.Services.Rating;
using Nordenex.Security;

namespace Nordenex.Blog.Rating
{
	/// <summary>
	/// Рейтинг. Компонент рейтинга "BlogPostVotingComponent", обрабатывающий сообщения блога.
	/// </summary>
	public class BXBlogPostVotingComponent : BXRatingComponent<BXBlogPostVotingConfig>
	{
		/// <summary>
		/// Vote totals for the rated item, loaded lazily and dropped when the rated item changes.
		/// </summary>
		private CommunicationUtility.Rating.BXRatingVotingGroupTotalInfo info = null;
		private BXRatingComponentDependency[] dependencies = null;

		/// <summary>
		/// Создает объект <see cref="BXBlogPostVotingComponent"/>, инициализируя "RatingComponentId" по умолчанию (значение "BlogPostVotingComponent").
		/// </summary>
		public BXBlogPostVotingComponent()
			: base("BlogPostVotingComponent")
		{ }

		/// <summary>
		/// Создает объект <see cref="BXBlogPostVotingComponent"/>, устанавливая комонент рейтинга в значение параметра "RatedItem".
		/// </summary>
		/// <param name="ratedItem">Комонент рейтинга (<see cref="BXRatedItem"/>).</param>
		/// <exception cref="BXRatingComponentException">Рейтинг отключен. См. описание исключения.</exception>
		/// <exception cref="BXRatingComponentSecurityException">Недостаточно прав. См. описание исключения.</exception>
		/// <exception cref="BXNotSupportedEntityException">Представленная сущность не поддерживается данным компонентом рейтинга. См. описание исключения.</exception>
		public BXBlogPostVotingComponent(BXRatedItem ratedItem)
			: this()
		{
			RatedItem = ratedItem;
		}

		internal CommunicationUtility.Rating.BXRatingVotingGroupTotalInfo InternalInfo
		{
			get
			{
				// Totals are looked up for the current RatedItem under the "BLOGPOST" group key.
				return info ?? (info = new CommunicationUtility.Rating.BXRatingVotingGroupTotalInfo(RatedItem, "BLOGPOST"));
			}
		}
		
		public BXRatingComponentDependency[] Dependencies
		{
			get
			{
				// Reads the field once into a local so a concurrent reset cannot make this return
				// null; at worst two equal arrays are built.
				BXRatingComponentDependency[] val = dependencies;
				if (val == null)
				{
					BXRatingComponentDependency[] newVal = new BXRatingComponentDependency[]{new CommunicationUtility.Rating.BXRatingVotingDependency("BLOGPOST")};
					val = newVal;
					dependencies = newVal;
				}
				return val;
			}
		}

		/// <summary>
		/// Определяет потомка, который необходимо хранить в этом компоненте.
		/// </summary>
		/// <exception cref="BXRatingComponentException">Рейтинг отключен. См. описание исключения.</exception>
		/// <exception cref="BXRatingComponentSecurityException">Недостаточно прав. См. описание исключения.</exception>
		/// <exception cref="BXNotSupportedEntityException">Представленная сущность не поддерживается данным компонентом рейтинга. См. описание исключения.</exception>
		protected override void HandleRatedItemChange()
		{
			// Forces the totals to be reloaded for the new item on the next GetValue.
			info = null;
		}

		/// <summary>
		/// Устанавливает значение рейтинга.
		/// </summary>
		/// <param name="value">Значение рейтинга.</param>
		/// <exception cref="BXRatingComponentException">Рейтинг отключен. См. описание исключения.</exception>
		/// <exception cref="BXRatingComponentSecurityException">Недостаточно прав. См. описание исключения.</exception>
		/// <exception cref="BXNotSupportedEntityException">Представленная сущность не поддерживается данным компонентом рейтинга. См. описание исключения.</exception>
		protected override void SetValue(double value)
		{
			
		}

		/// <summary>
		/// Получает значение рейтинга.
		/// </summary>
		/// <returns>Значение рейтинга.</returns>
		/// <exception cref="BXRatingComponentException">Рейтинг отключен. См. описание исключения.</exception>
		/// <exception cref="BXRatingComponentSecurityException">Недостаточно прав. См. описание исключения.</exception>
		/// <exception cref="BXNotSupportedEntityException">Представленная сущность не поддерживается данным компонентом рейтинга. См. описание исключения.</exception>
		public override double GetValue()
		{
			// An item without any votes rates 0 rather than failing.
			if (!InternalInfo.Exists)
				return 0;

			// The rating is the vote total scaled by the configured coefficient, e.g. total 12
			// with coefficient 0.5 gives 6.
			return InternalInfo.TotalValue * Config.Coefficient;
		}

		/// <summary>
		/// Определяет последнею дату подсчета рейтинга.
		/// </summary>
		public override DateTime LastCalculatedUtc
		{
			// The value is computed live from vote totals on every read, so it always reports as
			// calculated now.
			get 
			{
				return DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Определяет, был ли произведен расчет рейтинга.
		/// </summary>
		public override bool IsCalculated
		{
			get 
			{
				return true;
			}
		}

		/// <summary>
		/// Производит расчет рейтинга.
		/// </summary>
		/// <param name="force">Следует ли произвести расчет рейтинга принудительно.</param>
		/// <exception cref="BXRatingComponentSecurityException">Недостаточно прав. См. описание исключения.</exception>
		/// <exception cref="BXNotSupportedEntityException">Представленная сущность не поддерживается данным компонентом рейтинга. См. описание исключения.</exception>
		public override void Calculate(bool force)
		{
			
		}

		public override bool TryPutUnderCalculation()
		{
			// Never takes part in deferred calculation, because there is nothing to precompute.
			return false;
		}

		/// <summary>
		/// Получает время в секундах, перед подсчетом значения после которого необходимо считать значение устаревшим.
		/// </summary>
		public override int RefreshInterval 
		{
			get
			{
				// Zero means the value is never treated as stale; the setter rejects any change.
				return 0;
			}
			protected set
			{
				throw new NotSupportedException();
			}
		}

		public override BXRatingComponentDependency[] GetDependencies()
		{
			return Dependencies;
		}

		public override bool IsDependencySetupSupported
		{
			get 
			{
				// Dependencies are fixed to the blog-post voting group and cannot be reconfigured.
				return false;
			}
		}

		public override void SetDependencies(BXRatingComponentDependency[] items)
		{
			
		}
	}
}
