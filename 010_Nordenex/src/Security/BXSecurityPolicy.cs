/*
 * Holds a security policy of six settings: three timeouts, a per-user store limit and two IP mask
 * strings. Each is kept raw, where zero or null means unset. The string constructor fills the
 * fields from XML elements that carry a value attribute, and the Policy property writes the same
 * shape back, leaving unset settings out, so a policy read in and written out keeps its set
 * values. The plain getters replace unset values with the class constants, while the Draft
 * accessors read and write the raw fields, so an editor can tell unset apart from set to the
 * default.
 */
using System.Xml;

namespace Nordenex.Security
{
    /// <summary>
    /// Security policy container
    /// </summary>
    public class BXSecurityPolicy
    {
        /// <summary>
        /// Fallbacks that the plain getters return when the matching field is zero, negative, null
        /// or empty. The constructor's parameter docs give the timeouts in minutes, so
        /// STORE_TIMEOUT of 4320 is 72 hours.
        /// </summary>
        const int SESSION_TIMEOUT = 15;
        const string SESSION_IP_MASK = "255.255.255.255";
        const int MAX_STORE_NUM = 1;
        const string STORE_IP_MASK = "255.255.255.255";
        const int STORE_TIMEOUT = 4320;
        const int CHECKWORD_TIMEOUT = 60;

        /// <summary>
        /// Raw settings: 0 for the numbers and null or "" for the masks mean unset. Only the
        /// constructors and the Draft setters change them.
        /// </summary>
        int _sessionTimeout;
        string _sessionIPMask;
        int _maxStoreNum;
        string _storeIPMask;
        int _storeTimeout;
        int _checkwordTimeout;

        /// <summary>
        /// Default initialiser
        /// </summary>
        public BXSecurityPolicy()
        {
            // Every setting starts unset, so each plain getter returns its constant until a value
            // is assigned.
            _sessionTimeout = 0;
            _sessionIPMask = null;
            _maxStoreNum = 0;
            _storeIPMask = null;
            _storeTimeout = 0;
            _checkwordTimeout = 0;
        }

        /// <summary>
        /// Initialiser
        /// </summary>
        /// <param name="sessionTimeout">Session timeout in minutes</param>
        /// <param name="sessionIPMask">IP mask for session</param>
        /// <param name="maxStoreNum">Maximum number of sessions per user</param>
        /// <param name="storeIPMask">IP mask to store</param>
        /// <param name="storeTimeout">Store timeout in minutes</param>
        /// <param name="checkwordTimeout">Checkword timeout in minutes</param>
        public BXSecurityPolicy(int sessionTimeout, string sessionIPMask, int maxStoreNum, string storeIPMask, int storeTimeout, int checkwordTimeout)
        {
            // Values are stored as given, with no range check; a zero or negative number still
            // reads back as the default through the plain getter.
            _sessionTimeout = sessionTimeout;
            _sessionIPMask = sessionIPMask;
            _maxStoreNum = maxStoreNum;
            _storeIPMask = storeIPMask;
            _storeTimeout = storeTimeout;
            _checkwordTimeout = checkwordTimeout;
        }

        /// <summary>
        /// Scans every element with this tag name anywhere in the document and returns the last one
        /// whose value attribute parses to a positive int, or -1 if none does. A failed parse
        /// leaves v at 0, which the v &gt; 0 test drops. For example, value="abc" and value="0" are
        /// skipped, and two elements with 10 then 20 give 20.
        /// </summary>
        private static int GetIntValue(XmlDocument doc, string name)
        {
            int res = -1;
            XmlNodeList list = doc.GetElementsByTagName(name);
            int v;
            foreach(XmlNode node in list)
            {
                int.TryParse(node.Attributes["value"].Value, out v);
                if(v > 0)
                {
                    res = v;
                }
            }
            return res;
        }

        /// <summary>
        /// Same scan for strings: the last non-empty value attribute wins. The result is "" rather
        /// than null when no element has one.
        /// </summary>
        private static string GetStringValue(XmlDocument doc, string name)
        {
            string res = "";
            XmlNodeList list = doc.GetElementsByTagName(name);
            string v;
            foreach (XmlNode node in list)
            {
                v = node.Attributes["value"].Value;
                if (v.Length > 0)
                {
                    res = v;
                }
            }
            return res;
        }

        /// <summary>
        /// Policy initialiser
        /// </summary>
        public BXSecurityPolicy(string policy)
            : this()
        {
            // A null or empty policy leaves every setting unset, as this() left it.
            if (!string.IsNullOrEmpty(policy))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities that the
                // policy text refers to. Malformed XML still throws XmlException out of this
                // constructor.
                doc.XmlResolver = null;
                doc.LoadXml(policy);
                // The -1 that GetIntValue returns for a missing or non-positive element fails v >=
                // 0, so the field stays 0. For example, value="30" sets 30 minutes, while
                // value="-5" leaves 0 and SessionTimeout then reads 15.
                int v = GetIntValue(doc, "SessionTimeout");
                if(v >= 0)
                {
                    _sessionTimeout = v;
                }
                // GetStringValue returns "" when the element is missing, and the field takes that
                // ""; the getters and Policy treat "" the same as null, so the mask stays unset.
                string s = GetStringValue(doc, "SessionIPMask");
                if (s.Length >= 0)
                {
                    _sessionIPMask = s;
                }
                v = GetIntValue(doc, "MaxStoreNum");
                if (v >= 0)
                {
                    _maxStoreNum = v;
                }
                s = GetStringValue(doc, "StoreIPMask");
                if (s.Length >= 0)
                {
                    _storeIPMask = s;
                }
                v = GetIntValue(doc, "StoreTimeout");
                if (v >= 0)
                {
                    _storeTimeout = v;
                }
                v = GetIntValue(doc, "CheckwordTimeout");
                if (v >= 0)
                {
                    _checkwordTimeout = v;
                }
            }
        }

        /// <summary>
        /// Policy
        /// </summary>
        public string Policy
        {
            get
            {
                // A fresh document is built on each call from the raw fields, not from the
                // defaulting getters, so defaults are never written out.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Policy></Policy>");

                XmlElement root = doc.DocumentElement;

                // XML creation

                if (_sessionTimeout > 0)
                {
                    // A setting becomes a child element with a value attribute only when it is
                    // positive or non-empty, which is the same shape the string constructor reads.
                    // For example, with only _sessionTimeout = 30 set, the root holds one
                    // SessionTimeout element whose value is "30".
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "SessionTimeout", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _sessionTimeout.ToString();
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                if (!string.IsNullOrEmpty(_sessionIPMask))
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "SessionIPMask", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _sessionIPMask;
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                if (_maxStoreNum > 0)
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "MaxStoreNum", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _maxStoreNum.ToString();
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                if (!string.IsNullOrEmpty(_storeIPMask))
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "StoreIPMask", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _storeIPMask;
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                if (_storeTimeout > 0)
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "StoreTimeout", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _storeTimeout.ToString();
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                if (_checkwordTimeout > 0)
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "CheckwordTimeout", "");
                    XmlAttribute attr = doc.CreateAttribute("value");
                    attr.Value = _checkwordTimeout.ToString();
                    node.Attributes.Append(attr);
                    root.AppendChild(node);
                }

                // No XML declaration was loaded, so the string starts at the Policy element.
                return doc.InnerXml;
            }
        }

        /// <summary>
        /// Seesion timeout
        /// </summary>
        public int SessionTimeout
        {
            get
            {
                // Any non-positive stored value falls back, so both 0 (unset) and -5 read as 15.
                if (_sessionTimeout <= 0)
                {
                    return SESSION_TIMEOUT;
                }
                else
                {
                    return _sessionTimeout;
                }
            }
        }

        /// <summary>
        /// Stored session timeout
        /// </summary>
        public int SessionTimeoutDraft
        {
            get
            {
                // Returns the raw value, which is 0 when unset. The setter accepts any int, and
                // Policy omits values that are not positive.
                return _sessionTimeout;
            }
            set
            {
                _sessionTimeout = value;
            }
        }

        /// <summary>
        /// IP mask for session
        /// </summary>
        public string SessionIPMask
        {
            get
            {
                // Null and "" both read as SESSION_IP_MASK; SessionIPMaskDraft returns them
                // unchanged.
                if (string.IsNullOrEmpty(_sessionIPMask))
                {
                    return SESSION_IP_MASK;
                }
                else
                {
                    return _sessionIPMask;
                }
            }
        }

        /// <summary>
        /// Session IP mask
        /// </summary>
        public string SessionIPMaskDraft
        {
            get
            {
                return _sessionIPMask;
            }
            set
            {
                _sessionIPMask = value;
            }
        }

        /// <summary>
        /// Maximum number of stored sessions for user
        /// </summary>
        public int MaxStoreNum
        {
            get
            {
                // A value of 0 or below reads as MAX_STORE_NUM, which is 1.
                if (_maxStoreNum <= 0)
                {
                    return MAX_STORE_NUM;
                }
                else
                {
                    return _maxStoreNum;
                }
            }
        }

        /// <summary>
        /// Maximum number of stored sessions for user
        /// </summary>
        public int MaxStoreNumDraft
        {
            get
            {
                return _maxStoreNum;
            }
            set
            {
                _maxStoreNum = value;
            }
        }

        /// <summary>
        /// Store IP mask
        /// </summary>
        public string StoreIPMask
        {
            get
            {
                if (string.IsNullOrEmpty(_storeIPMask))
                {
                    return STORE_IP_MASK;
                }
                else
                {
                    return _storeIPMask;
                }
            }
        }

        /// <summary>
        /// Store IP mask
        /// </summary>
        public string StoreIPMaskDraft
        {
            get
            {
                return _storeIPMask;
            }
            set
            {
                _storeIPMask = value;
            }
        }

        /// <summary>
        /// Store timeout
        /// </summary>
        public int StoreTimeout
        {
            get
            {
                // For example, a _storeTimeout of 0 reads as 4320 here, while StoreTimeoutDraft
                // reports 0.
                if (_storeTimeout <= 0)
                {
                    return STORE_TIMEOUT;
                }
                else
                {
                    return _storeTimeout;
                }
            }
        }

        /// <summary>
        /// Store timeout
        /// </summary>
        public int StoreTimeoutDraft
        {
            get
            {
                return _storeTimeout;
            }
            set
            {
                _storeTimeout = value;
            }
        }

        /// <summary>
        /// Checkword timeout
        /// </summary>
        public int CheckwordTimeout
        {
            get
            {
                // Non-positive values read as CHECKWORD_TIMEOUT, which is 60.
                if (_checkwordTimeout <= 0)
                {
                    return CHECKWORD_TIMEOUT;
                }
                else
                {
                    return _checkwordTimeout;
                }
            }
        }

        /// <summary>
        /// Checkword timeout
        /// </summary>
        public int CheckwordTimeoutDraft
        {
            get
            {
                return _checkwordTimeout;
            }
            set
            {
                _checkwordTimeout = value;
            }
        }
    }
}
