/*
 * Holds the rating totals for one bound entity as seen by one user, filled by a single call to
 * Create and read-only outside the assembly because every setter is internal. Create runs the
 * RatingVoting_GetTotals stored procedure and copies the first returned row into the fields; when
 * no row comes back every value keeps its default.
 */
using System;
using System.Data;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.CommunicationUtility.Rating
{
    public class BXRatingVotingTotals
    {
        private int ratingVotingId;
        private double value;
        private int totalVotes;
        private int totalPositiveVotes;
        private int totalNegativeVotes;
        private int userId;
        private bool userHasVoted;

        /// <summary>
        /// The entity type id is upper-cased with the invariant culture before it is sent, so
        /// "forum" and "Forum" query the same totals; a null boundEntityTypeId throws at that call.
        /// </summary>
        public static BXRatingVotingTotals Create(string boundEntityTypeId, string boundEntityId,int userId)
        {
            BXRatingVotingTotals totals = new BXRatingVotingTotals();
            using (BXSqlCommand cmd = new BXSqlCommand())
            {
                cmd.CommandText = "RatingVoting_GetTotals";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("@BoundEntityTypeId", SqlDbType.NVarChar, boundEntityTypeId.ToUpperInvariant());
                cmd.AddParameter("@BoundEntityId", SqlDbType.NVarChar, boundEntityId);
                cmd.AddParameter("@UserId", SqlDbType.Int, userId);


                using (BXSqlDataReader reader = cmd.ExecuteReader())
                {
                    // Columns are read by position, so the procedure's result must keep this
                    // order: voting id, value, total, positive, negative, user id, has-voted flag.
                    // Only the first row is used.
                    if (reader.Read())
                    {
                        totals.RatingVotingId = Convert.ToInt32(reader[0]);
                        totals.Value = Convert.ToDouble(reader[1]);
                        totals.TotalVotes = Convert.ToInt32(reader[2]);
                        totals.TotalPositiveVotes = Convert.ToInt32(reader[3]);
                        totals.TotalNegativeVotes = Convert.ToInt32(reader[4]);
                        totals.UserId = Convert.ToInt32(reader[5]);
                        totals.UserHasVoted = Convert.ToBoolean(reader[6]);
                    }
                }
            }
            // With no row the result has ids and counts of 0, Value 0.0 and UserHasVoted false.
            return totals;
        }

        public int RatingVotingId
        {
            get { return ratingVotingId; }
            internal set { ratingVotingId = value; }
        }

        public double Value
        {
            get { return value; }
            internal set { this.value = value; }
        }

        public int TotalVotes
        {
            get { return totalVotes; }
            internal set { totalVotes = value; }
        }

        public int TotalPositiveVotes
        {
            get { return totalPositiveVotes; }
            internal set { totalPositiveVotes = value; }
        }

        public int TotalNegativeVotes
        {
            get { return totalNegativeVotes; }
            internal set { totalNegativeVotes = value; }
        }

        public int UserId
        {
            get { return userId; }
            internal set { userId = value; }
        }

        public bool UserHasVoted
        {
            get { return userHasVoted; }
            internal set { userHasVoted = value; }
        }
    }
}
