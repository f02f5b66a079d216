/*
 * Starts the application on a hosted site whose database has no tables, and expects SQL Server
 * error 208 for the missing b_Modules table.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using Xunit;

namespace Nordenex.Tests
{
	// The site's start against the SQL Server stand-in.
	public class SiteDatabaseTests
	{
		[Fact]
		public void StartOnAnEmptyDatabaseEndsInTheServersOwnError()
		{
			using (var site = new DatabaseSite())
			{
				string error = site.Host.Run(() =>
				{
					try
					{
						BXApplicationHelper.ApplicationStart(new HttpApplication());
						return "started";
					}
					catch (SqlException ex)
					{
						// Joining the error number and the first message lets one equality check
						// both.
						return ex.Number + " " + ex.Errors[0].Message;
					}
				});
				Assert.Equal("208 Invalid object name 'b_Modules'.", error);
			}
		}
	}
}
