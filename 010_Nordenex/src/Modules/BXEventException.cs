/*
 * Exception carrying a list of messages, filled from one message, an array or a list. Message
 * returns the first entry, or an empty string when the list is empty.
 */
using System;
using System.Web;

using System.Collections.Generic;

namespace Nordenex.Modules
{
	public class BXEventException : Exception
	{
        private List<String> _messages;

        public BXEventException() { _messages = new List<string>(); }

        public BXEventException(string message) : this() { _messages.Add(message); }
        public BXEventException(string[] messages) : this()
        {
            foreach (string m in messages)
            {
                _messages.Add(m);
            }
        }
        /// <summary>
        /// The list is copied through ToArray, so later changes to the passed list are not seen,
        /// and a null list throws.
        /// </summary>
        public BXEventException(List<string> messages) : this(messages.ToArray()) { }

        public List<String> Messages
        {
            get { return _messages; }
        }

        public override string Message
        {
            get
            {
                if (_messages.Count > 0) return _messages[0];

                return String.Empty;
            }
        }
	}
}
