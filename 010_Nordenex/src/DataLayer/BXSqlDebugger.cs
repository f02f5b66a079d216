/*
 * Records the SQL queries reported while a BXSqlDebugger is alive and writes them as one debug log
 * entry. The constructor subscribes to the LogQuery event of the current statistics container.
 * Each reported query is appended to a buffer with a running number and a dashed separator.
 * Dispose unsubscribes and writes the buffer under the debugger's name. Stored procedures are
 * rendered as EXEC with "name = value" lines, and other text has parameter literals substituted
 * in; CommandToString does the same for a live command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

using Nordenex.Services;


namespace Nordenex.DataLayer
{
	internal sealed class BXSqlStatisticsLogQueryEventArgs : EventArgs
	{
		private BXSqlStatisticsQuery query;

		public BXSqlStatisticsLogQueryEventArgs(BXSqlStatisticsQuery query)
		{
			this.query = query;
		}

		public BXSqlStatisticsQuery Query
		{
			get { return query; }
		}
	}

	internal sealed class BXSqlStatisticsQuery
	{
		public int Order;
		public string Text;
		public System.Data.CommandType CommandType;
		public TimeSpan ExecutionTime;
		public Dictionary<string, BXSqlStatisticsQueryParameter> Parameters = new Dictionary<string, BXSqlStatisticsQueryParameter>();

		public void AppendString(StringBuilder s)
		{
			if (CommandType == System.Data.CommandType.StoredProcedure)
			{
				s.Append("EXEC ");
				s.AppendLine(this.Text);

				var first = true;
				foreach (var p in Parameters)
				{
					if (!first)
						s.AppendLine(",");
					else
						first = false;
					s.Append(p.Key);
					s.Append(" = ");
					s.Append(BXDatabaseHelper.GetSqlString(p.Value.Value, p.Value.Type));
				}
			}
			else
			{
				var t = this.Text;
				// Adds "@" when the key lacks it, and \b stops "@Id" from matching inside
				// "@IdList", so "X=@Id AND Y=@IdList" only changes its first parameter.
				foreach (var p in Parameters)
					t = Regex.Replace(t, (p.Key.StartsWith("@") ? "" : "@") + Regex.Escape(p.Key) + @"\b", BXDatabaseHelper.GetSqlString(p.Value.Value, p.Value.Type));
				s.Append(t);
			}
		}
	}

	internal sealed class BXSqlStatisticsQueryParameter
	{
		public SqlDbType Type;
		public object Value;
	}

	public sealed class BXSqlDebugger : IDisposable
	{
		public static string CommandToString(BXSqlCommand command)
		{
			var s = new System.Text.StringBuilder();

			if (command.CommandType == System.Data.CommandType.StoredProcedure)
			{
				s.Append("EXEC ");
				s.AppendLine(command.CommandText);

				var first = true;
				foreach (SqlParameter p in command.Parameters)
				{
					if (!first)
						s.AppendLine(",");
					else
						first = false;
					s.Append(p.ParameterName);
					s.Append(" = ");
					s.Append(BXDatabaseHelper.GetSqlString(p.Value, p.SqlDbType));
				}
			}
			else
			{
				var t = command.CommandText;
				foreach (SqlParameter p in command.Parameters)
					t = Regex.Replace(t, (p.ParameterName.StartsWith("@") ? "" : "@") + Regex.Escape(p.ParameterName) + @"\b", BXDatabaseHelper.GetSqlString(p.Value, p.SqlDbType));
				s.Append(t);
			}

			return s.ToString();
		}

		private BXSqlStatisticsContainer container;
		private bool disposed = false;
		private string name;

		public BXSqlDebugger(string name)
		{
			this.name = name;
			// When there is no current container, nothing is subscribed, so no queries are
			// collected and Dispose logs nothing.
			container = BXSqlStatisticsContainer.Current;
			if (container != null)
				container.LogQuery += LogQuery;
		}

		private int i = 0;
		private StringBuilder s = new StringBuilder();

		/// <summary>
		/// The first entry gets no separator because the buffer is still empty, and numbering
		/// starts at 1 for each debugger.
		/// </summary>
		void LogQuery(object sender, BXSqlStatisticsLogQueryEventArgs e)
		{
			// Append entries
			if (s.Length != 0)
			{
				s.AppendLine();
				s.AppendLine("-------------");
				s.AppendLine();
			}
			s.Append("Query #");
			s.Append(++i);
			s.AppendLine(":");
			e.Query.AppendString(s);
		}

		public void Dispose()
		{
			// Setting the flag before unsubscribing means a second Dispose neither unsubscribes
			// again nor logs the text twice.
			if (disposed)
				return;
			disposed = true;
			if (container != null)
				container.LogQuery -= LogQuery;

			if (s.Length != 0)
			{
				BXLogService.LogAll("Query Debug", s.ToString(), BXLogMessageType.Debug, name);
				s.Length = 0;
			}
		}
	}
}
