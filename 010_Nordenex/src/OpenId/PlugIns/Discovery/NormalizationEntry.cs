using System;

namespace Nordenex.OpenId.PlugIns.Discovery
{
    /// <summary>
    /// Holds one identity mapping: what the user typed, its normalized form, and the URL used to
    /// discover it. No property is checked or required.
    /// </summary>
    public class NormalizationEntry
    {
        #region Class members
        private string _FriendlyId;
        private string _NormalizedId;
        private Uri _DiscoveryUrl;
        #endregion

        #region Getters / Setters
        /// <summary>
        /// Identifier as entered by the user.
        /// </summary>
        public string FriendlyId
        {
            get { return _FriendlyId; }
            set { _FriendlyId = value; }
        }
        /// <summary>
        /// Normalized identifier.
        /// </summary>
        public string NormalizedId
        {
            get { return _NormalizedId; }
            set { _NormalizedId = value; }
        }
        /// <summary>
        /// URL used for discovery.
        /// </summary>
        public Uri DiscoveryUrl
        {
            get { return _DiscoveryUrl; }
            set { _DiscoveryUrl = value; }
        }
        #endregion
    }
}
