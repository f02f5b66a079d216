/*
 * Represents an XML name as a local name plus a namespace URI, with null stored as empty and
 * non-empty values interned. Because of the interning, the equality members compare both strings
 * by reference, not by content. The text form "{namespace}local" and the hash built from it are
 * computed on first use and cached.
 */
using System;
using System.Xml;

namespace Nordenex.Services.Syndication {
    public class BXXmlUniversalName {
        private string _localName;
        private string _nameSpace;

        private int _hashCode = 0 ;

        private string _toString;

        public BXXmlUniversalName(string localName, string nameSpace) {

            XmlLocalName = localName;
            XmlNameSpace = nameSpace;

        }

        public BXXmlUniversalName(string localName) : this(localName, null) {

        }

        /// <summary>
        /// A null reader leaves both fields unset; the getters still report empty strings.
        /// </summary>
        public BXXmlUniversalName(XmlReader reader) {
            if (reader == null)
                return;

            XmlLocalName = reader.LocalName;
            XmlNameSpace = reader.NamespaceURI;
        }


        /// <summary>
        /// Compares by content, ordinally, with null read as empty, because the reader's strings do
        /// not pass through the interning setters.
        /// </summary>
        public static bool IsBelongsTo(BXXmlUniversalName item, XmlReader reader) {
            if (item == null) { throw new ArgumentNullException("item"); }
            if (reader == null) { throw new ArgumentNullException("reader"); }

            return (String.Equals(item._localName ?? String.Empty, reader.LocalName ?? String.Empty, StringComparison.Ordinal))
                && (String.Equals(item._nameSpace ?? String.Empty, reader.NamespaceURI ?? String.Empty, StringComparison.Ordinal));
        }

        public string XmlLocalName {
            get { return _localName ?? string.Empty; }
            // Interning makes equal non-empty names share one instance, which the reference checks
            // in the Equals methods rely on.
            private set { _localName = (!string.IsNullOrEmpty(value) ? string.Intern(value) : string.Empty); }
        }

        public string XmlNameSpace {
            get { return _nameSpace ?? string.Empty; }
            private set { _nameSpace = (!string.IsNullOrEmpty(value) ? string.Intern(value) : string.Empty); }
        }

        public bool Equals(BXXmlUniversalName obj) {
            if (obj == null) {
                return false;
            }

            return
                ((object.ReferenceEquals(obj._nameSpace, _nameSpace)) && 
                 (object.ReferenceEquals(obj._localName, _localName)));
        }

        #region Public methods

        /// <summary>
        /// Two nulls are equal; exactly one null is unequal; otherwise both fields are compared by
        /// reference.
        /// </summary>
        public static bool Equals(BXXmlUniversalName first, BXXmlUniversalName second) {
            if (object.ReferenceEquals(first, second))
                return true;

            bool isNull1 = object.ReferenceEquals(first, null);
            bool isNull2 = object.ReferenceEquals(second, null);

            if ((isNull1) || (isNull2)) {
                if (isNull1)
                    return isNull2;
                return false;
            }

            return (object.ReferenceEquals(first._nameSpace, second._nameSpace))
                && (object.ReferenceEquals(first._localName, second._localName));
        }

        #endregion

        #region Overrides of object

        public override bool Equals(object obj) {
            BXXmlUniversalName temp = null;
            if ((obj == null) || (((temp = obj as BXXmlUniversalName) == null))) {
                return false;
            }

            return ((object.ReferenceEquals(temp._nameSpace, _nameSpace))
                && (object.ReferenceEquals(temp._localName, _localName)));
        }

        public override int GetHashCode() {
            // Zero marks the hash as not yet computed, so a name whose text hashes to zero is
            // rehashed on every call.
            if (_hashCode == 0) {
                return (_hashCode = this.ToString().GetHashCode());
            }
            return _hashCode;
        }

        /// <summary>
        /// Routes to the static Equals so null operands are handled before any field is read.
        /// </summary>
        public static bool operator ==(BXXmlUniversalName first, BXXmlUniversalName second) {
            return Equals(first, second);
        }

        public static bool operator !=(BXXmlUniversalName first, BXXmlUniversalName second) {
            return !Equals(first, second);
        }

        public override string ToString() {
            // Local "title" in namespace "urn:a" gives "{urn:a}title", and an empty namespace
            // gives "{}title"; caching is sound because the setters are private and only the
            // constructors call them.
            return (_toString ?? (_toString = "{" + XmlNameSpace + "}" + XmlLocalName));
        }

        #endregion
    }

}
