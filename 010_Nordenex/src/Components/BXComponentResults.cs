/*
 * Copies entries from this results bag into a new one, either all of them or only the requested
 * keys that exist. Values that implement ICloneable are cloned and all others are shared by
 * reference.
 */
using System;

namespace Nordenex.Components
{
    public class BXComponentResults : Nordenex.DataTypes.BXParamsBag<object>
    {
        public BXComponentResults Extract(params string[] keys)
        {
            BXComponentResults res = new BXComponentResults();
            // An empty key list copies every entry. Requested keys that are missing are skipped
            // without error.
            if (keys.Length > 0)
            {
                foreach (string key in keys)
                {
                    if (this.ContainsKey(key))
                        Clone(res, key);
                }
            }
            else
            {
                foreach (string key in this.Keys)
                    Clone(res, key);
            }
            return res;
        }

        private void Clone(BXComponentResults results, string key)
        {
            if (this[key] is ICloneable)
                results[key] = ((ICloneable)this[key]).Clone();
            else
                results[key] = this[key];
        }
    }

}
