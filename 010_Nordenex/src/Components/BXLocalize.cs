/*
 * Holds text that is either a literal string or a message id looked up through BXLoc.GetMessage
 * under a localization virtual path, and reads and writes it as one XML element. For localized
 * values the text field acts as a cache: it is cleared whenever the id or path changes, and the
 * next Text read fills it again. The element is named by TagName, or by DefaultTagName when
 * TagName is empty.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Nordenex.Services;

namespace Nordenex.Components
{
	internal class BXLocalize : IXmlSerializable
	{
		#region Variables
		private string text;
		private bool isLocalized;
		private string _tagName = string.Empty;
		private string messageId = string.Empty;
		private string localizationVirtualPath = string.Empty;
		#endregion

		#region Constructors

		public BXLocalize()
		{ /*empty*/ }

		public BXLocalize(string tagName)
		{
			TagName = tagName;
		}

		public BXLocalize(string tagName, string localizationVirtualPath)
		{
			TagName = tagName;
			SetLocalizationVirtualPath(localizationVirtualPath);
		}

		public static string DefaultTagName
		{
			get { return "localize"; }
		}
		#endregion

		#region General Properties

		public string TagName
		{
			get { return _tagName; }
			set { _tagName = value ?? string.Empty; }
		}

		#endregion

		#region Text
		public string Text
		{
			get
			{
				// A localized value looks its message up once and keeps the result in text until
				// SetupByText, SetupByMessageId or a path change clears it; a null literal reads
				// as empty.
				return IsLocalized
					? (text ?? (text = BXLoc.GetMessage(LocalizationVirtualPath, MessageId)))
					: (text ?? string.Empty);
			}
			private set { text = value; }
		}
		/// <summary>
		/// A non-empty text turns a localized value into a literal one; an empty or null text keeps
		/// it localized and only drops the cached lookup.
		/// </summary>
		public void SetupByText(string text)
		{
			this.text = text;
			if (isLocalized)
				isLocalized = string.IsNullOrEmpty(this.text);

			if (isLocalized && this.text != null)
				this.text = null;
		}

		public void SetupByMessageId(string messageId)
		{
			this.messageId = messageId;
			// This only turns localization on: a later empty id leaves a localized value
			// localized.
			if (!isLocalized)
				isLocalized = !string.IsNullOrEmpty(messageId);

			if (isLocalized && text != null)
				text = null;
		}

		public bool IsLocalized
		{
			get { return isLocalized; }
			private set { isLocalized = value; }
		}

		internal void TryLocalize(string messageId)
		{
			if (IsLocalized || string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(LocalizationVirtualPath))
				return;

			string knownText = BXLoc.GetMessage(LocalizationVirtualPath, messageId, true);
			// Switches to the id only when its message equals the current literal text exactly,
			// e.g. text "Save" becomes localized only if the id resolves to "Save".
			if (!string.IsNullOrEmpty(knownText) && string.Equals(knownText, text))
				SetupByMessageId(messageId);
		}

		public string MessageId
		{
			get { return messageId; }
			private set { messageId = value ?? string.Empty; }
		}
		#endregion

		#region Localization Virtual Path

		public string LocalizationVirtualPath
		{
			get { return localizationVirtualPath; }
		}

		public void SetLocalizationVirtualPath(string virtualPath)
		{
			if (string.Equals(localizationVirtualPath, virtualPath, StringComparison.InvariantCulture))
				return;

			localizationVirtualPath = virtualPath;
			// Dropping the cache makes the next Text read look the message up under the new path;
			// literal text is kept.
			if (isLocalized)
				text = null;
		}
		#endregion

		public void Reset()
		{
			text = null;
			messageId = string.Empty;
			isLocalized = false;
		}

		#region IXmlSerializable Members

		public bool IsEmpty()
		{
			return string.IsNullOrEmpty(text) && string.IsNullOrEmpty(messageId);
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader xr)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");

			string tagName = TagName.Length > 0 ? TagName : DefaultTagName;
			// When the reader is not on a matching element, nothing is read and the current state
			// stays as it was.
			if (xr.MoveToContent() != XmlNodeType.Element || !string.Equals(xr.Name, tagName, StringComparison.Ordinal))
				return;

			Reset();
			if (xr.MoveToAttribute("messageId"))
			{
				isLocalized = true;
				MessageId = xr.Value;

				xr.MoveToElement();
				// A localized element's content is ignored; the reader moves on until it reaches
				// an end element.
				if (!xr.IsEmptyElement)
				{
					do
					{
						if (!xr.Read())
							break;
					} while (xr.NodeType != XmlNodeType.EndElement);
				}			
			}
			else
			{
				isLocalized = false;
				Text = xr.ReadString();
			}
		}

		public void WriteXml(XmlWriter xw)
		{
			if (xw == null)
				throw new ArgumentNullException("xw");

			xw.WriteStartElement(TagName.Length > 0 ? TagName : DefaultTagName);
			// A localized value writes only its id, never the looked-up text; an empty literal
			// gives an empty element.
			if (IsLocalized)
			{
				xw.WriteAttributeString("messageId", MessageId);
			}
			else
				if (Text.Length > 0)
					xw.WriteString(Text);
			xw.WriteEndElement();
		}

		#endregion
	}
}
