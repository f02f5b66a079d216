/*
 * Holds the options that BXRatingSynchronizer.Start copies into a scheduler agent's parameters,
 * and defines the custom action type whose list is stored there as XML text. Start uses
 * GetDefaultName when Name is empty and adds each list only when it is non-empty. ToXml writes the
 * actions as one fragment. The synchronizer reads them back each run with FromXml and stores the
 * unfinished ones again with ToXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Nordenex.Services;
using Nordenex.Services.Xml;

namespace Nordenex.Services.Rating
{
	#region BXRatingSynchronizerSettings

	public class BXRatingSynchronizerSettings
	{
		#region Constructors

		public BXRatingSynchronizerSettings()
		{
		}

		public BXRatingSynchronizerSettings(BXRatingSynchronizerMode mode)
		{
			this.Mode = mode;
		}

		public BXRatingSynchronizerSettings(string name, BXRatingSynchronizerMode mode)
		{
			this.Name = name;
			this.Mode = mode;
		}

		public BXRatingSynchronizerSettings(int ratingId, BXRatingSynchronizerMode mode)
		{
			this.RatingId = ratingId;
			this.Mode = mode;
		}

		/// <summary>
		/// Null or empty arrays are skipped; the casts hold because each list getter creates a
		/// List&lt;string&gt;.
		/// </summary>
		public BXRatingSynchronizerSettings(int ratingId, BXRatingSynchronizerMode mode, string[] disengagedTypes, string[] engagedTypes, string[] calculatedTypes)
		{
			this.RatingId = ratingId;
			this.Mode = mode;
			if (disengagedTypes != null && 0 < disengagedTypes.Length)
				((List<string>)this.DisengagedTypes).AddRange(disengagedTypes);
			if (engagedTypes != null && 0 < engagedTypes.Length)
				((List<string>)this.EngagedTypes).AddRange(engagedTypes);
			if (calculatedTypes != null && 0 < calculatedTypes.Length)
				((List<string>)this.CalculatedTypes).AddRange(calculatedTypes);
		}

		#endregion

		#region Properties.Public

		private string name = String.Empty;

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		/// <summary>
		/// Builds the agent name from the mode's numeric value and, for a positive rating id, the
		/// id. For example, a mode with numeric value 4 and rating 12 gives
		/// RatingSync{Mode:4,Id:12}, so equal settings map to the same agent.
		/// </summary>
		public string GetDefaultName()
		{
			if (ratingId <= 0)
				return "RatingSync{Mode:" + this.mode.ToString("D") + "}";
			return "RatingSync{Mode:" + this.mode.ToString("D") + ",Id:" + this.ratingId.ToString() + "}";
		}

		private int ratingId = 0;

		public int RatingId
		{
			get { return this.ratingId; }
			set { this.ratingId = value; }
		}

		private BXRatingSynchronizerMode mode = BXRatingSynchronizerMode.None;

		public BXRatingSynchronizerMode Mode
		{
			get { return this.mode; }
			set { this.mode = value; }
		}

		private int interval = 0;

		/// <summary>
		/// Seconds between runs; 0 or less makes Start and the synchronizer use 5 seconds and makes
		/// a refresh run only once.
		/// </summary>
		public int Interval
		{
			get { return this.interval; }
			set { this.interval = value; }
		}

		private int startDelay = 0;

		/// <summary>
		/// Delay in seconds before the first run when Start sets a start time; 0 or less means 10.
		/// </summary>
		public int StartDelay
		{
			get { return this.startDelay; }
			set { this.startDelay = value; }
		}

		private bool restart = true;

		/// <summary>
		/// True by default, so Start resets an existing agent's start time; false keeps that time.
		/// </summary>
		public bool Restart
		{
			get { return this.restart; }
			set { this.restart = value; }
		}

		private List<string> disengagedTypes = null;

		/// <summary>
		/// Created on first access so callers can add to it directly; the ToArray method below
		/// reads the field without creating it.
		/// </summary>
		public IList<string> DisengagedTypes
		{
			get { return (this.disengagedTypes ?? (this.disengagedTypes = new List<string>())); }
		}

		/// <summary>
		/// Returns an empty array when the list was never created or is empty.
		/// </summary>
		public string[] DisengagedTypesToArray()
		{
			if (this.disengagedTypes == null || 0 >= this.disengagedTypes.Count)
				return new string[0];
			return this.disengagedTypes.ToArray();
		}

		private List<string> engagedTypes = null;

		public IList<string> EngagedTypes
		{
			get { return (this.engagedTypes ?? (this.engagedTypes = new List<string>())); }
		}

		public string[] EngagedTypesToArray()
		{
			if (this.engagedTypes == null || 0 >= this.engagedTypes.Count)
				return new string[0];
			return this.engagedTypes.ToArray();
		}

		private List<string> calculatedTypes = null;

		public IList<string> CalculatedTypes
		{
			get { return (this.calculatedTypes ?? (this.calculatedTypes = new List<string>())); }
		}

		public string[] CalculatedTypesToArray()
		{
			if (this.calculatedTypes == null || 0 >= this.calculatedTypes.Count)
				return new string[0];
			return this.calculatedTypes.ToArray();
		}

		private List<BXRatingComponentAction> customActions = null;

		public IList<BXRatingComponentAction> CustomActions
		{
			get { return (this.customActions ?? (this.customActions = new List<BXRatingComponentAction>())); }
		}

		public BXRatingComponentAction[] CustomActionsToArray()
		{
			if (this.customActions == null || 0 >= this.customActions.Count)
				return new BXRatingComponentAction[0];
			return this.customActions.ToArray();
		}

		#endregion
	}

	#endregion

	#region BXRatingComponentAction

	/// <summary>
	/// One named action for a rating component type with string parameters. It is serialized as a
	/// ratingComponentAction element with parameter children whose values are written as CDATA.
	/// </summary>
	public class BXRatingComponentAction : IXmlSerializable
	{
		#region Constructors

		public BXRatingComponentAction()
		{
		}

		public BXRatingComponentAction(string componentTypeName, string name)
		{
			this.componentTypeName = componentTypeName;
			this.name = name;
		}

		#endregion

		#region Properties.Public

		private string componentTypeName = String.Empty;

		public string ComponentTypeName
		{
			get { return this.componentTypeName; }
			set { this.componentTypeName = value; }
		}

		private string name = String.Empty;

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		private Dictionary<string, string> parameters = null;

		public IDictionary<string, string> Parameters
		{
			get { return (this.parameters ?? (this.parameters = new Dictionary<string, string>())); }
		}

		/// <summary>
		/// Returns false with 0 when there are no parameters or the key is absent. A value that is
		/// present but not numeric also returns false, with TryParse leaving 0.
		/// </summary>
		public bool TryGetParameterValueAsInt32(string key, out int value)
		{
			string v;
			if (this.parameters != null && this.parameters.TryGetValue(key, out v))
				return Int32.TryParse(v, out value);
			value = 0;
			return false;
		}

		#endregion

		#region IXmlSerializable Members

		public static string GetXmlName()
		{
			return "ratingComponentAction";
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Reads only when positioned on a ratingComponentAction element. Attributes fill the type
		/// and name, earlier parameters are cleared, and the element's subtree is scanned for
		/// parameter children. A child without a name is skipped, and a repeated name keeps its
		/// last value. Disposing the ReadSubtree reader leaves the caller's reader at this
		/// element's end.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			if (reader.MoveToContent() != XmlNodeType.Element || (!String.Equals(reader.Name, BXRatingComponentAction.GetXmlName(), StringComparison.Ordinal)))
				return;
			this.ComponentTypeName = BXXmlHelper.ReadXmlAttributeString(reader, "componentTypeName", String.Empty);
			this.Name = BXXmlHelper.ReadXmlAttributeString(reader, "name", String.Empty);
			this.Parameters.Clear();
			using (XmlReader r = reader.ReadSubtree())
			{
				r.MoveToContent();
				r.ReadStartElement(); //Skip element's root
				do
				{
					if (r.NodeType == XmlNodeType.Element && String.Equals(r.Name, "parameter", StringComparison.Ordinal))
					{
						string key = BXXmlHelper.ReadXmlAttributeString(r, "name", String.Empty);
						if (!String.IsNullOrEmpty(key))
							this.Parameters[key] = BXXmlHelper.ReadXmlElementString(r, String.Empty);
					}
				}
				while (r.Read());
			}
		}

		/// <summary>
		/// Writes one parameter child per entry; reading Parameters here creates an empty
		/// dictionary when none exists.
		/// </summary>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			writer.WriteStartElement(BXRatingComponentAction.GetXmlName());
			writer.WriteAttributeString("componentTypeName", this.componentTypeName);
			writer.WriteAttributeString("name", this.name);
			foreach (KeyValuePair<string, string> e in this.Parameters)
			{
				writer.WriteStartElement("parameter");
				writer.WriteAttributeString("name", e.Key);
				writer.WriteCData(e.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		#endregion

		#region Methods.Internal

		/// <summary>
		/// Writes all actions as sibling elements in one fragment, with no declaration or
		/// indentation. A null or empty source gives an empty string.
		/// </summary>
		internal static string ToXml(IEnumerable<BXRatingComponentAction> src)
		{
			StringBuilder sb = new StringBuilder();
			if (src != null)
			{
				using (StringWriter sw = new StringWriter(sb))
				{
					XmlWriterSettings ws = new XmlWriterSettings
					{
						CloseOutput = false,
						ConformanceLevel = ConformanceLevel.Fragment,
						OmitXmlDeclaration = true,
						Indent = false
					};
					using (XmlWriter xw = XmlWriter.Create(sw, ws))
					{
						foreach (BXRatingComponentAction e in src)
							e.WriteXml(xw);
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads each ratingComponentAction element found in the fragment; an empty string or no
		/// matches gives an empty array.
		/// </summary>
		internal static BXRatingComponentAction[] FromXml(string src)
		{
			if (String.IsNullOrEmpty(src))
				return new BXRatingComponentAction[0];
			List<BXRatingComponentAction> a = null;
			using (StringReader sr = new StringReader(src))
			{
				XmlReaderSettings rs = new XmlReaderSettings
				{
					CloseInput = false,
					ConformanceLevel = ConformanceLevel.Fragment,
					IgnoreComments = true,
					IgnoreWhitespace = true,
					ValidationType = ValidationType.None,
					ValidationFlags = XmlSchemaValidationFlags.None
				};
				using (XmlReader xr = XmlReader.Create(sr, rs))
				{
					while (xr.Read())
					{
						if (xr.NodeType == XmlNodeType.Element && String.Equals(xr.Name, BXRatingComponentAction.GetXmlName(), StringComparison.Ordinal))
						{
							BXRatingComponentAction e = new BXRatingComponentAction();
							e.ReadXml(xr);
							(a ?? (a = new List<BXRatingComponentAction>())).Add(e);
						}
					}
				}
			}
			return a != null ? a.ToArray() : new BXRatingComponentAction[0];
		}

		#endregion
	}

	#endregion
}
