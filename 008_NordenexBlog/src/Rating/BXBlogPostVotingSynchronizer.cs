/*
 * Given a "RatingId" in the parameter bag, asks the BlogPostVoting_GetEngagingUsers procedure for
 * user ids and makes sure each one has a USER rating counter under that rating. All ids are read,
 * and the connection is closed, before any counter is created.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
    public class BXBlogPostVotingSynchronizer : BXRatingComponentSynchronizer
    {
        public override Boolean Engage(BXParamsBag<Object> parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            Int32 ratingId;
            // A missing "RatingId" is an error rather than a no-op, because every later step is
            // keyed by it.
            if (!parameters.TryGetValue("RatingId", out ratingId))
            {
                throw new InvalidOperationException("Could not find ratingId!");
            }

            List<Int32> users = new List<Int32>();
            
            using (BXSqlConnection con = new BXSqlConnection())
            {
                con.Open();

                using (BXSqlCommand cmd = new BXSqlCommand())
                {
                    cmd.Connection = con;
                    cmd.CommandText = "BlogPostVoting_GetEngagingUsers";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                    // Passes a fixed count of 5 to the procedure along with the rating id.
                    cmd.AddParameter("@Count", SqlDbType.Int, 5);

                    using (BXSqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            users.Add(Convert.ToInt32(reader[0]));
                        }
                    }
                }
            }

            foreach (Int32 user in users)
            {
                // CreateIfNeed is called for every returned id; the user id is passed in its
                // string form as the item key.
                BXRatingCounter.CreateIfNeed(ratingId, new BXRatedItem("USER", user.ToString(), "USER"));
            }

            // Returns true only when the procedure returned no rows, and false whenever at least
            // one counter was processed.
            return (users.Count == 0);
        }
    }
}
