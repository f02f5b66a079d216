/*
 * Reads the BXConnectionString entry from web configuration and returns it either as written or
 * rebuilt with MultipleActiveResultSets turned on, which lets one SQL Server connection keep
 * several result sets open.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Web.Configuration;

namespace Nordenex.Services
{
	[Obsolete("use class BXSqlConnection")]
	public static class BXServices
	{
		public static string OriginalConnectionString
		{
			get { return WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString; }
		}

		public static string ConnectionString
		{
			get
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(OriginalConnectionString);
				builder.MultipleActiveResultSets = true;
				return builder.ToString();
			}
		}
	}
}
