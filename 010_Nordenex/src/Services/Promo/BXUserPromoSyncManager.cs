/*
 * Handles user create and delete events by running a stored procedure, keyed by the user's id,
 * inside the transaction passed with the event. After a create, a positive scalar result starts a
 * promo synchronizer that applies all rules. After a delete, the procedure runs and nothing
 * follows.
 */
using System;

using Nordenex.DataLayer;
using Nordenex.Modules;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Keeps the promotion records of users in sync when users are created or deleted.
	/// </summary>
    [BXMessageReceiver]
    public static class BXUserPromoSyncManager
    {
        [BXEventListener("Nordenex.Main.User.OnAfterDelete")]
        [BXEventListener("Nordenex.Main.User.OnAfterCreate")]
        public static void HandlePromoRuleChange(BXCommand command)
        {
			Nordenex.Security.BXUser user	= null;
			// Returns silently when the command is null or carries no non-null user under
			// "Entity".
			if(command == null || !command.Parameters.TryGetValue<Nordenex.Security.BXUser>("Entity", out user) || user == null)
				return;

			//------------------------
			//Create person vettings
			if(string.Equals(command.Action.ToUpperInvariant(), "NORDENEX.MAIN.USER.ONAFTERCREATE", StringComparison.Ordinal))
			{
				// Binds to the "Transaction" parameter, so the procedure runs inside the same
				// transaction as the user event.
				using(BXSqlCommand dbCom = new BXSqlCommand("UserPromoSyncManager_CreateVettings", CommandType.StoredProcedure).InTransaction(command.Parameters.Get<BXSqlTransaction>("Transaction")))
				{
					dbCom.AddParameter("@UserId", SqlDbType.Int, user.UserId);
					dbCom.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);

					// A scalar result above zero starts a full rule pass; for example, 0 skips it
					// and 3 starts it.
					if (Convert.ToInt32(dbCom.ExecuteScalar()) > 0)
						BXPromoSynchronizer.Start(new BXPromoSynchronizerSettings(BXPromoSynchronizerMode.ApplyAllRules));
				}
			}

			// Upper-casing the action before the ordinal compare makes the match ignore how the
			// event name is cased.
			if(string.Equals(command.Action.ToUpperInvariant(), "NORDENEX.MAIN.USER.ONAFTERDELETE", StringComparison.Ordinal))
			{
				using(BXSqlCommand dbCom = new BXSqlCommand("UserPromoSyncManager_DeleteVettings", CommandType.StoredProcedure).InTransaction(command.Parameters.Get<BXSqlTransaction>("Transaction")))
				{
					dbCom.AddParameter("@UserId", SqlDbType.Int, user.UserId);

					dbCom.ExecuteNonQuery();
				}
			}
        }
    }
}
