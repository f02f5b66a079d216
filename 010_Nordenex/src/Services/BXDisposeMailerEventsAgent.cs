/*
 * Scheduled agent that purges mailer event rows older than a configurable age: Execute reads the
 * "Days" parameter, deletes every older row in one statement and then reports success.
 */
using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.DataTypes;

namespace Nordenex.Services
{
    public class BXDisposeMailerEventsAgent : IBXAgentExecutor
    {
        public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
        {
            int days = parameters.Get("Days", 14);

            using (BXSqlCommand comm = new BXSqlCommand("DELETE FROM b_MailerEvents WHERE last_updated < @datelimit"))
            {
                // The cutoff uses local server time, so with the default of 14 any row last
                // updated more than fourteen days before the run is deleted.
                comm.PushParam("@datelimit", SqlDbType.DateTime, DateTime.Now.AddDays(-days));
                comm.ExecuteNonQuery();
            }

            return true;
        }
    }
}
