using System;

namespace Nordenex.Services
{
    /// <summary>
    /// Represents one messages which should usually stores in BXLogMessageCollection.
    /// </summary>
	public class BXLogMessage 
	{
        private BXLogMessageType _MessageType;

        /// <summary>
        /// Type of the message
        /// </summary>
        public BXLogMessageType MessageType
        {
            get { return _MessageType; }
            set { _MessageType = value; }
        }
        private int _Code;

        /// <summary>
        /// Code related of this message. May contain not specified value for some message types.
        /// </summary>
        public int Code
        {
            get { return _Code; }
            set { _Code = value; }
        }
        private string _Source = "Unknown";

        /// <summary>
        /// Source of the message.
        /// </summary>
        public string Source
        {
            get { return _Source; }
            set
            {
                // Null is never stored: Source falls back to "Unknown", the same value a new
                // message starts with.
                if(value == null)
                    value = "Unknown";

                _Source = value;
            }
        }

        

        private string _Title = "";

        /// <summary>
        /// Brief title. May be null or empty string.
        /// </summary>
        public string Title
        {
            get { return _Title; }
            set
            {
                // Title and Message never hold null, so callers can concatenate or measure them
                // without checks.
                if(value == null)
                    value = "";

                _Title = value;
            }
        }
        private string _Message = "";

        /// <summary>
        /// Additional information.
        /// </summary>
        public string Message
        {
            get { return _Message; }
            set
            {
                if(value == null)
                    value = "";

                _Message = value;
            }
        }

        /// <summary>
        /// Represents empty message.
        /// </summary>
        public BXLogMessage() { }

        /// <summary>
        /// Creates message as copy of the specified one.
        /// </summary>
        public BXLogMessage(BXLogMessage source)
        {
            // Copies the backing fields directly, so the null-to-default rules of the setters are
            // not re-applied; a null source throws NullReferenceException here.
            this._MessageType = source._MessageType;
            this._Title = source._Title;
            this._Source = source._Source;
            this._Message = source._Message;
            this._Code = source._Code;
        }

        /// <summary>
        /// Allows to create message and specify all the properties at ones.
        /// </summary>
        public BXLogMessage(int code, string title, string message, BXLogMessageType messageType)
        {
            // Goes through the setters so null title or message become empty strings; Source keeps
            // its "Unknown" default.
            this.Code = code;
            this.Title = title;
            this.Message = message;
            this.MessageType = messageType;
        }

        /// <summary>
        /// Allows to create message and specify all the properties at ones.
        /// </summary>
        public BXLogMessage(string title, string message, BXLogMessageType messageType)
        {
            this.Title = title;
            this.Message = message;
            this.MessageType = messageType;
        }

        /// <summary>
        /// Allows to create message and specify all the properties at ones.
        /// </summary>
        public BXLogMessage(string title, string message, BXLogMessageType messageType, string source)
        {
            this.Title = title;
            this.Message = message;
            this.MessageType = messageType;
            this.Source = source;
        }

        /// <summary>
        /// Allows to create message and specify all the properties at ones.
        /// </summary>
        public BXLogMessage(int code, string title, string message, BXLogMessageType messageType, string source)
        {
            this.Code = code;
            this.Title = title;
            this.Message = message;
            this.MessageType = messageType;
            this.Source = source;
        }

        /// <summary>
        /// Creates message based on the exception.
        /// </summary>
        public BXLogMessage(Exception ex, int code, BXLogMessageType messageType, string source)
        {
            // The exception is required because its type name becomes the Title and its text
            // becomes the Message.
            if (ex == null) throw new ArgumentNullException("ex");

            this.Code = code;
            // Full type name, e.g. "System.InvalidOperationException", serves as the brief title.
            this.Title = ex.GetType().FullName;
            this.Message = BXLogService.ExceptionResponseText(ex);
            this.MessageType = messageType;
            this.Source = source;
        }
	}
}
