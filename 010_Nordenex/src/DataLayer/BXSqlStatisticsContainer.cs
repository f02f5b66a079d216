/*
 * Times SQL commands and records each finished one, with its text, command type, elapsed time and
 * parameters. Records go into one container per web request, or one per thread when there is no
 * HttpContext. Begin starts a stopwatch keyed by the command, and End must follow with the same
 * command to stop it, number the query, store it and raise LogQuery.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Gathers the queries of one request (or of one thread outside requests) while SQL
	/// statistics are on, and reports each finished query to its listeners.
	/// </summary>
	internal sealed class BXSqlStatisticsContainer
	{
		private const string ContextKey = "BX_SQL_STATISTICS_CONTAINER";

		[ThreadStatic]
		private static BXSqlStatisticsContainer threadContainer;

		private readonly Dictionary<BXSqlCommand, Stopwatch> running = new Dictionary<BXSqlCommand, Stopwatch>();
		private readonly List<BXSqlStatisticsQuery> queries = new List<BXSqlStatisticsQuery>();

		public event EventHandler<BXSqlStatisticsLogQueryEventArgs> LogQuery;

		public static BXSqlStatisticsContainer Current
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
					return threadContainer ?? (threadContainer = new BXSqlStatisticsContainer());

				BXSqlStatisticsContainer container = context.Items[ContextKey] as BXSqlStatisticsContainer;
				if (container == null)
					context.Items[ContextKey] = container = new BXSqlStatisticsContainer();
				return container;
			}
		}

		public void Begin(BXSqlCommand command)
		{
			if (command == null)
				return;
			lock (running)
				running[command] = Stopwatch.StartNew();
		}

		public void End(BXSqlCommand command)
		{
			if (command == null)
				return;

			Stopwatch watch;
			lock (running)
			{
				// An End with no matching Begin, or a second End for the same command, records
				// nothing.
				if (!running.TryGetValue(command, out watch))
					return;
				running.Remove(command);
			}
			watch.Stop();

			BXSqlStatisticsQuery query = new BXSqlStatisticsQuery();
			query.Text = command.CommandText;
			query.CommandType = command.CommandType;
			query.ExecutionTime = watch.Elapsed;
			foreach (SqlParameter p in command.Parameters)
			{
				BXSqlStatisticsQueryParameter parameter = new BXSqlStatisticsQueryParameter();
				parameter.Type = p.SqlDbType;
				parameter.Value = p.Value;
				query.Parameters[p.ParameterName] = parameter;
			}

			lock (queries)
			{
				// Order counts from 1 in the order queries finish, so the third query to end gets
				// 3.
				query.Order = queries.Count + 1;
				queries.Add(query);
			}

			// Copying the delegate first keeps the null check and the call on the same handler
			// list, even if a listener unsubscribes in between.
			EventHandler<BXSqlStatisticsLogQueryEventArgs> handler = LogQuery;
			if (handler != null)
				handler(this, new BXSqlStatisticsLogQueryEventArgs(query));
		}
	}
}
