/*
 * Caches whether a rating component is enabled, asking the Rating_IsComponentEnabled stored
 * procedure with the config's XML tag name on the first read. Double-checked locking on a private
 * object keeps concurrent first reads to one query. Reset clears the cache so the next read
 * queries again.
 */
using System;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Services.Rating
{
    public class BXRatingComponentEngagingInfo
    {
        private readonly Object sync = new Object();

        private BXRatingComponentConfigInfo configInfo;
        /// <summary>
        /// Null means not yet queried; true or false is the cached answer.
        /// </summary>
        private Boolean? engaged = null;

        public BXRatingComponentEngagingInfo(BXRatingComponentConfigInfo configInfo)
        {
            if (configInfo == null)
                throw new ArgumentNullException("configInfo");
            this.configInfo = configInfo;
        }

        public BXRatingComponentConfigInfo ConfigInfo
        {
            get { return this.configInfo; }
        }

        public Boolean IsEngaged
        {
            get
            {
                if (this.engaged != null)
                    return this.engaged.Value;
                lock (this.sync)
                {
                    if (this.engaged != null)
                        return this.engaged.Value;
                    try
                    {
                        using (BXSqlCommand cmd = new BXSqlCommand("Rating_IsComponentEnabled", CommandType.StoredProcedure))
                        {
                            cmd.AddParameter("@ConfigXmlTagName", SqlDbType.NVarChar, this.configInfo.XmlTagName);
                            // Any scalar above zero counts as enabled. A database error or an
                            // unconvertible result is caught and cached as false until Reset.
                            this.engaged = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                        }
                    }
                    catch { this.engaged = false; }
                    return this.engaged.Value;
                }
            }
        }

        public void Reset()
        {
            lock (this.sync)
            {
                this.engaged = null;
            }
        }
    }
}
