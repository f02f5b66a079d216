/*
 * Deletes every exchange rate of one currency via a stored procedure. With a caller's connection,
 * it runs in the caller's transaction. Without one, it opens its own connection and transaction,
 * commits on success, rolls back and rethrows on any exception, then closes the connection.
 */
using Nordenex.DataLayer;
using System.Data;

namespace Nordenex.Currency{
	partial class BXExchangeRate	{
		#region Static
		/// <summary>
		/// Удаляет все курсы в валюте currencyId.
		/// </summary>
		internal static void Delete(int currencyId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (currencyId <= 0)
				throw new System.ArgumentException("Is not defined", "currencyId");

			// Set only when this call created the connection, so that only its own transaction is
			// committed, rolled back or closed here.
			bool initialized = false;
			try
			{
				if (con == null)
				{
					initialized = true;
					con = new BXSqlConnection();
					con.Open();

					tran = con.BeginTransaction();
				}

				using (var pcom = new BXSqlCommand("CurrencyExchRate_Delete", CommandType.StoredProcedure).InTransaction(tran))
				{
					pcom.AddParameter("@CurrencyId", SqlDbType.Int, currencyId);
					pcom.ExecuteNonQuery();
				}

				if (initialized)
                    tran.Commit();
			}
			catch
			{
				if (initialized && tran != null)
					tran.Rollback();
				throw;
			}
			finally
			{
				if (initialized && con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}

		#endregion
	}
}
