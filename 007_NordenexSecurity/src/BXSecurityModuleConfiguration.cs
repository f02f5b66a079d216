/*
 * Keeps the security module's settings in the option manager and manages wildcard filter masks
 * stored in the b_Security_FilterMask table. SetFilterMasks picks an insert, update or delete for
 * each mask from its Id and whether its text is empty, and GetFilterMasks reads every row back.
 * GetRegexCache turns the masks of one site, plus those with an empty SiteId, into anchored
 * case-insensitive regexes and keeps them per site in a dictionary guarded by cacheLock.
 * SetFilterMasks empties that dictionary, so later lookups rebuild from the database. LogAttacks
 * keeps its option value in a static field after the first read.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Configuration;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.Security
{
    /// <summary>
    /// The values are stored as a short option by FilterReaction, whose getter throws on any other
    /// stored number.
    /// </summary>
    public enum BXSecurityActiveReactionSettings : short
    {
        MakeDataSafe = 0,
        ClearDangerousData = 1,
        LeaveDangerousData = 2
    }

    public static class BXSecurityModuleConfiguration
    {
        #region Constants

        internal const string ConstantId = "Security";
        internal const string ConstantEventNameBuildAdminMenu = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";
        internal const string ConstantEventNameRegisterMailEventTypes = "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes";

        #endregion

        #region Fields

        /// <summary>
        /// cacheLock guards every read and write of regexCache, which maps a site id to its
        /// compiled mask patterns.
        /// </summary>
        private static readonly object cacheLock = new object();
        private static Dictionary<string, List<Regex>> regexCache = new Dictionary<string, List<Regex>>();

        public static readonly string Id = ConstantId;
        /// <summary>
        /// Computed once, when the type is initialized, from Id.
        /// </summary>
        public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);

        #endregion

        #region Properties

        public static string Name
        {
            get { return BXSecurityModule.GetMessage("Module.Name"); }
        }

        public static string Description
        {
            get { return BXSecurityModule.GetMessage("Module.Description"); }
        }

        #endregion

        #region FilterMask
        const string securEnabledOptName = "SecurityEnabled";
        const string reactionOptName = "ActiveReactionOption";
        const string logAttacksOptName = "LogAttacks";
        /// <summary>
        /// Null until LogAttacks is first read or set; once filled, the getter no longer asks the
        /// option manager.
        /// </summary>
        static bool? logAttacks;

        /// <summary>
        /// Clears every cached site pattern list before and after saving, so the next GetRegexCache
        /// call for any site reloads the masks from the database.
        /// </summary>
        public static void SetFilterMasks(List<BXSecurityFilterMask> masks)
        {
            lock (cacheLock)
            {
                regexCache.Clear();
            }

            foreach (BXSecurityFilterMask mask in masks)
            {
                // A new mask with no text has nothing to store, so it is skipped.
                if (mask.Id == 0 && String.IsNullOrEmpty(mask.Mask))
                {
                    continue;
                }
                else if (mask.Id > 0 && String.IsNullOrEmpty(mask.Mask))
                {
                    // A stored mask whose text was cleared is removed; for example, Id 7 with an
                    // empty Mask deletes row 7.
                    using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_Security_FilterMask WHERE  [ID] = @ID "))
                    {
                        cmd.PushParam("@ID", SqlDbType.Int, mask.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                else if (mask.Id == 0)
                {
                    // OUTPUT INSERTED.ID returns the generated key, which is written back into the
                    // caller's object, so passing the same list again updates the row instead of
                    // inserting a second one.
                    using (BXSqlCommand cmd = new BXSqlCommand("INSERT b_Security_FilterMask ( SiteId,Mask ) OUTPUT INSERTED.ID VALUES ( @SiteId,@Mask ) "))
                    {
                        cmd.PushParam("@SiteId", SqlDbType.VarChar, mask.SiteId);
                        cmd.PushParam("@Mask", SqlDbType.NVarChar, mask.Mask);
                        mask.Id = (int)cmd.ExecuteScalar();
                    }
                }
                else
                {
                    // Reached by any Id that is neither zero nor a deleted row, including a
                    // negative Id even when Mask is empty; both SiteId and Mask are overwritten.
                    using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_Security_FilterMask SET Mask = @Mask,SiteId = @SiteId  WHERE [ID] = @ID"))
                    {
                        cmd.PushParam("@SiteId", SqlDbType.VarChar, mask.SiteId);
                        cmd.PushParam("@Mask", SqlDbType.NVarChar, mask.Mask);
                        cmd.PushParam("@ID", SqlDbType.Int, mask.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            lock (cacheLock)
            {
                // A GetRegexCache call made while the loop was running could have cached a site's
                // patterns from a partly saved set; clearing again drops that entry.
                regexCache.Clear();
            }
        }

        public static List<BXSecurityFilterMask> GetFilterMasks()
        {
            List<BXSecurityFilterMask> result = new List<BXSecurityFilterMask>();
            // Returns rows for all sites; a NULL SiteId or Mask would make the string cast throw.
            using (BXSqlCommand cmd = new BXSqlCommand("SELECT sm.ID, sm.SiteId, sm.Mask FROM b_Security_FilterMask sm"))
            {
                using (BXSqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new BXSecurityFilterMask((int)reader["ID"], (string)reader["SiteId"], (string)reader["Mask"]));
                    }
                }
            }

            return result;
        }

        #endregion

        public static BXSecurityActiveReactionSettings FilterReaction
        {
            get
            {
                // An unset option yields MakeDataSafe; a stored 3, for instance, reaches the
                // default branch and throws.
                short v = BXOptionManager.GetOption<short>(Id, reactionOptName, (short)BXSecurityActiveReactionSettings.MakeDataSafe);
                switch (v)
                {
                    case (short)BXSecurityActiveReactionSettings.MakeDataSafe:
                    case (short)BXSecurityActiveReactionSettings.ClearDangerousData:
                    case (short)BXSecurityActiveReactionSettings.LeaveDangerousData:
                        return (BXSecurityActiveReactionSettings)v;
                    default:
                        throw new Exception("Unable to get Active reaction setting! Wrong value!");
                }
            }

            set
            {
                BXOptionManager.SetOption<short>(Id, reactionOptName, (short)value);
            }
        }

        public static bool IsSecurityEnabled
        {
            get
            {
                // Defaults to false when unset, but Init stores true for an unset option, so after
                // Init this reads true.
                return BXOptionManager.GetOption(Id, securEnabledOptName, false);
            }
            set
            {
                BXOptionManager.SetOption<bool>(Id, securEnabledOptName, value);
            }
        }

        public static bool LogAttacks
        {
            get
            {
                if (!logAttacks.HasValue)
                    logAttacks = BXOptionManager.GetOption<bool>(Id, logAttacksOptName, true);

                return logAttacks.Value;
            }

            set
            {
                // The assignment updates the cached field and passes the same value to the option
                // manager in one expression.
                BXOptionManager.SetOption<bool>(Id, logAttacksOptName, (logAttacks = value).Value);
            }
        }

        internal static IEnumerable<Regex> GetRegexCache(string siteId)
        {
            List<Regex> cachedRegexes;
            lock (cacheLock)
            {
                // Looked up under the lock, which every write to the cache takes too; the database
                // is queried only on a cache miss.
                if (regexCache.TryGetValue(siteId, out cachedRegexes))
                {
                    return cachedRegexes;
                }

                cachedRegexes = new List<Regex>();

                List<string> maskedRules = new List<string>();

                // Masks with an empty SiteId apply to every site, so each site's list includes
                // them.
                using (BXSqlCommand cmd = new BXSqlCommand("SELECT Mask FROM b_Security_FilterMask WHERE SiteId = @SiteId OR SiteId = ''"))
                {
                    cmd.PushParam("@SiteId", SqlDbType.VarChar, siteId);
                    using (BXSqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            maskedRules.Add((string)dr["Mask"]);
                        }
                    }
                }

                foreach (string mask in maskedRules)
                {
                    try
                    {
                        // Anchoring with ^ and $ makes a pattern match the whole string: a mask
                        // whose regex form is abc becomes ^abc$, which matches ABC but not xabc.
                        cachedRegexes.Add(
                            new Regex(
                                "^" + BXStringUtility.WildcardMaskToRegex(mask) + "$", RegexOptions.IgnoreCase
                                | RegexOptions.Compiled));
                    }
                    catch
                    {
                    }
                }

                // The list is stored even when empty, so a site without masks does not query the
                // database again until the cache is cleared; callers receive this same list
                // instance.
                regexCache[siteId] = cachedRegexes;
            }

            return cachedRegexes;
        }


        /// <summary>
        /// Each option is read with its default and written back, so an unset option is saved as
        /// enabled and MakeDataSafe while a set one is rewritten unchanged; LogAttacks is not
        /// touched.
        /// </summary>
        internal static void Init()
        {
            BXOptionManager.SetOption(Id, securEnabledOptName, BXOptionManager.GetOption(Id, securEnabledOptName, true));
            BXOptionManager.SetOption(Id, reactionOptName, BXOptionManager.GetOption<short>(Id, reactionOptName, (short)BXSecurityActiveReactionSettings.MakeDataSafe));
        }
    }

    /// <summary>
    /// A mutable row holder; SetFilterMasks treats Id 0 as not yet stored and an empty Mask as a
    /// request to skip or delete.
    /// </summary>
    public class BXSecurityFilterMask
    {
        string mask;
        string siteId;
        int id;

        public BXSecurityFilterMask(int id, string siteId, string mask)
        {
            this.id = id;
            this.siteId = siteId;
            this.mask = mask;
        }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public string SiteId
        {
            get { return siteId; }
            set { siteId = value; }
        }

        public string Mask
        {
            get { return mask; }
            set { mask = value; }
        }
    }
}
