/*
 * Keeps promo data in step with rating results. When a rating counter is recalculated, a stored
 * procedure invalidates matching vettings, and a positive result starts a promo resynchronization.
 * A cached database flag says whether this sync is active. Promo rule create, update and delete
 * events clear that flag, so the next rating event reads it again. Both handlers share the static
 * flag and its lock.
 */
using Nordenex.DataLayer;
using Nordenex.Modules;
using System;
using System.Data;

namespace Nordenex.Services.Promo
{
	[BXMessageReceiver]
	public static class BXRatingPromoSyncManager
	{
		private static object sync = new object();
		/// <summary>
		/// Null means unknown, so the next IsActive read queries the database and caches the
		/// result.
		/// </summary>
		private static bool? isActive = null;
		private static bool IsActive
		{
			get
			{
				if (isActive != null)
				{
					return (bool)isActive;
				}
				lock (sync)
				{
					// The flag is checked again inside the lock, so concurrent first readers run
					// the stored procedure only once.
					if (isActive != null)
					{
						return (bool)isActive;
					}
					using (var command = new BXSqlCommand("RatingPromoSyncManager_IsActive", CommandType.StoredProcedure))
					{
						// Any scalar above zero counts as active; for example, 3 gives true and 0
						// gives false.
						isActive = Convert.ToInt32(command.ExecuteScalar()) > 0;
						return (bool)isActive;
					}
				}
			}
		}

		private static void ResetActive()
		{
			// If nothing is cached, there is nothing to clear, and no lock is taken.
			if (isActive == null)
			{
				return;
			}
			lock (sync)
			{
				isActive = null;
			}
		}

		[BXEventListener("Nordenex.Main.PromoRule.OnAfterUpdate")]
		[BXEventListener("Nordenex.Main.PromoRule.OnAfterCreate")]
		[BXEventListener("Nordenex.Main.PromoRule.OnAfterDelete")]
		public static void HandlePromoRuleChange(BXCommand command)
		{
			BXPromoRule rule = null;
			// A missing command or a missing Entity parameter leaves the cached flag untouched.
			if (command == null ||
				!command.Parameters.TryGetValue("Entity", out rule) || rule == null)
			{
				return;
			}
			// An inactive rule raised with exactly this action, compared ordinally, also keeps the
			// cache.
			if (!rule.Active && String.Equals(command.Action,
				"Nordenex.Main.Rating.PromoRule", StringComparison.Ordinal))
			{
				return;
			}
			ResetActive();
		}

		[BXEventListener("Nordenex.Main.OnRatingCounterCalculated")]
		public static void HandleRatingCalculated(BXCommand command)
		{
			// When sync is inactive, the event is ignored before any parameters are read.
			if (!IsActive)
			{
				return;
			}
			int ratingId; string typeName; string entityId;
			if (command == null ||
				!command.Parameters.TryGetValue("RatingId", out ratingId) || ratingId <= 0 ||
				!command.Parameters.TryGetValue("RatedItemTypeName", out typeName) ||
				String.IsNullOrEmpty(typeName) ||
				!command.Parameters.TryGetValue("RatedItemIdentity", out entityId) ||
				String.IsNullOrEmpty(entityId))
			{
				return;
			}
			// The command runs inside the transaction given in the event's Transaction parameter.
			using (var invalidateCommand = new BXSqlCommand(
				"RatingPromoSyncManager_InvalidateVettings", CommandType.StoredProcedure)
				.InTransaction(command.Parameters.Get<BXSqlTransaction>("Transaction")))
			{
				invalidateCommand.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				invalidateCommand.AddParameter("@BoundEntityTypeId", SqlDbType.NVarChar, typeName);
				invalidateCommand.AddParameter("@BoundEntityId", SqlDbType.NVarChar, entityId);
				invalidateCommand.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
				// A positive result starts a resynchronization that applies all rules; zero or
				// less does nothing.
				if (Convert.ToInt32(invalidateCommand.ExecuteScalar()) > 0)
				{
					BXPromoSynchronizer.Start(
						new BXPromoSynchronizerSettings(BXPromoSynchronizerMode.ApplyAllRules));
				}
			}
		}
	}
}
