using System;
using System.Data;
using System.Collections.Generic;

using Nordenex.DataLayer;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Представляет информацию о пользователе в контексте зарейтингованного объекта.
	/// </summary>
	[BXMessageReceiver]
	public class BXUserRatableTypeInfo : BXRatableEntityTypeInfo
	{
		#region private BXUserRatableTypeInfo()
		private BXUserRatableTypeInfo()
		{
			// Ratings bound to users are found by this "USER" type name, used as
			// BoundEntityTypeId.
			this.Name = "USER";
			this.Description = BXMain.GetModuleMessage("TypeDescription.User", false);
			this.CustomPropertyEntityId = "USER";
		}
		#endregion

		#region public override BXRatedItem[] GetEngagingItems(int ratingId, int limit)
		/// <summary>
		/// Возвращает перечень пользователей, имеющих голоса по определенному рейтингу и занимающих в этом рейтинге первое место.
		/// </summary>
		/// <param name="ratingId">Определяет рейтинг для которого возвращается список.</param>
		/// <param name="limit">Количество запрашиваемых записей.</param>
		/// <remarks>Смысл ограничения: <paramref name="limit" /> = <see cref="BXPagingOptions.Top(Int32)" />.Count.</remarks>
		/// <returns>Массив объектов, содержащий уникальный идентификатор и ранг объекта относительно нового голосования.</returns>
		public override BXRatedItem[] GetEngagingItems(int ratingId, int limit)
		{
			List<BXRatedItem> list = new List<BXRatedItem>();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "RatingVoting_GetEngagingUsers";
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				command.AddParameter("@Count", SqlDbType.Int, limit);

				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The first column of each row is taken as the user id.
						list.Add(new BXRatedItem("USER", Convert.ToInt32(reader[0])));
					}
				}
			}
			return list.ToArray();
		}
		#endregion

		#region public static BXUserRatableTypeInfo Current{ get; }
		/// <summary>
		/// Возвращает объект информации о пользователе в контексте зарейтингованного объекта.
		/// </summary>
		/// <value>Информация о пользователе в контексте зарейтингованного объекта.</value>
		public static BXUserRatableTypeInfo Current
		{
			get
			{
				if (current == null)
				{
					lock (syncRoot)
					{
						// Double-checked creation; the field is volatile so other threads see the
						// finished object.
						if (current == null)
						{
							current = new BXUserRatableTypeInfo();
						}
					}
				}
				return current;
			}
		}
		#endregion
		#region private static volatile BXUserRatableTypeInfo current = null;
		private static volatile BXUserRatableTypeInfo current = null;
		#endregion
		#region private static readonly object syncRoot = new object();
		private static readonly object syncRoot = new object();
		#endregion

		#region public static void HandleUserDeletion(BXCommand command)
		/// <summary>
		/// Обработчик события удаления пользователя.
		/// </summary>
		/// <param name="command">Параметры удаляемого пользователя.</param>
		[BXEventListener("Nordenex.Main.User.OnAfterDelete")]
		public static void HandleUserDeletion(BXCommand command)
		{
			BXUser user = null;
			// Missing command, entity or user means nothing to remove.
			if (command == null || !command.Parameters.TryGetValue("Entity", out user) || user == null)
			{
				return;
			}
			// Uses the transaction passed with the event, so the counter removal commits or rolls
			// back with the user deletion.
			using (BXSqlTransactionHelper transHelper = new BXSqlTransactionHelper(command.Parameters.Get<BXSqlTransaction>("Transaction")))
			{
				BXRatingCounterCollection ratingCounters = BXRatingCounter.GetList(new BXFilter(
					new BXFilterItem(BXRatingCounter.Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, Current.Name),
					new BXFilterItem(BXRatingCounter.Fields.BoundEntityId, BXSqlFilterOperators.Equal, user.UserId)),
					null,
					new BXSelect(
						BXSelectFieldPreparationMode.Normal,
						BXRatingCounter.Fields.Id),
					null);
				foreach (BXRatingCounter rc in ratingCounters)
				{
					rc.Delete(transHelper.Connection, transHelper.Transaction);
				}
				transHelper.Commit();
			}
		}
		#endregion
	}
}
