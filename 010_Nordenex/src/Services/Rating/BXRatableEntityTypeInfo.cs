/*
 * Describes a kind of entity that can be rated: the name and description from the base type plus a
 * required custom-property entity id. Derived describers can override GetEngagingItems to return
 * top-rated items; the base returns none.
 */
using System;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Services.Rating
{
	/*<summary>Класс "описатель оцениваемого сущности"</summary>*/
	public class BXRatableEntityTypeInfo : BXTypeInfo
	{

		/*<summary>Предотвращаем прямое использование BXRatableEntityTypeInfo</summary>*/
		protected BXRatableEntityTypeInfo() { }

		public BXRatableEntityTypeInfo(string name, string description, string customPropertyEntityId)
			: base(name, description)
		{
			// Checked after the base constructor has run, so a bad name or description is reported
			// first.
			if (String.IsNullOrEmpty(customPropertyEntityId))
				throw new ArgumentException("Is not defined!", "customPropertyEntityId");

			this.customPropertyEntityId = customPropertyEntityId;
		}

		string customPropertyEntityId = String.Empty;
		public string CustomPropertyEntityId
		{
			get { return customPropertyEntityId; }
			protected set
			{
				if (String.IsNullOrEmpty(value))
					throw new ArgumentException("Is not defined!", "value");

				customPropertyEntityId = value;
			}
		}

		// массив топов, содержит объекты BXRatedItem, отсортированные в соответствии со значением ТОП(м) рейтинга
		public virtual BXRatedItem[] GetEngagingItems(int ratingId, int limit)
		{
			// Empty by default, for entity kinds that supply no ranked items.
			return new BXRatedItem[0];
		}
	}
}
