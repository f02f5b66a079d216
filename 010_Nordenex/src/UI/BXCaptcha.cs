using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace Nordenex.UI
{
	/// <summary>
	/// Defines image preset
	/// </summary>
	public class BXCaptchaImagePreset : IXmlSerializable
	{
		/// <summary>
		/// Initializes new instance
		/// </summary>
		public BXCaptchaImagePreset() { }

		/// <summary>
		/// Initializes new instance and populates it from XmlReader
		/// </summary>
		/// <param name="reader">reader</param>
		public BXCaptchaImagePreset(XmlReader reader)
		{
			ReadXml(reader);
		}


		/// <summary>
		/// Name
		/// </summary>
		string name = string.Empty;
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}
		/// <summary>
		/// Transparent symbol value
		/// </summary>
		int textTransparency;
		/// <summary>
		/// Transparent symbol value. 
		/// Percentage, if 0 then no transparency otherwise transparency.
		/// </summary>
		public int TextTransparency
		{
			get { return this.textTransparency; }
			// Out-of-range input is clamped rather than rejected, so 150 is stored as 100 and -5
			// as 0.
			set { this.textTransparency = value < 0 ? 0 : (value > 100 ? 100 : value); }
		}

		/// <summary>
		/// Gets or sets hexadecimal format color of background - starting gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> 
		/// Default is <b>#000000</b>.</value>
		string backgroundColorFrom = "#000000";
		/// <summary>
		/// Gets or sets hexadecimal format color of background - starting gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. </value>
		public string BackgroundColorFrom
		{
			get { return this.backgroundColorFrom; }
			// A null value falls back to the default colour. ReadXml passes null for a missing
			// attribute, so an absent attribute resets this property to "#000000".
			set { this.backgroundColorFrom = value ?? "#000000"; }
		}

		/// <summary>
		/// Gets or sets hexadecimal format color of background - ending gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#000000</b>.</value>
		string backgroundColorTo = "#000000";
		/// <summary>
		/// Gets or sets hexadecimal format color of background - ending gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#000000</b>.</value>
		public string BackgroundColorTo
		{
			get { return this.backgroundColorTo; }
			set { this.backgroundColorTo = value ?? "#000000"; }
		}

		/// <summary>
		/// Gets or sets the number of Ellipses.
		/// </summary>
		/// <value>The number of Ellipses</value>
		int numEllipses;
		/// <summary>
		/// Gets or sets the number of ellipses.
		/// </summary>
		/// <value>The number of ellipses.</value>
		public int NumEllipses
		{
			get { return this.numEllipses; }
			// Negative counts are stored as 0, so -3 ellipses means none.
			set { this.numEllipses = value >= 0 ? value : 0; }
		}

		/// <summary>
		/// Gets or sets a color of ellipses.
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		string ellipsesColorFrom = "#FFFFFF";
		/// <summary>
		/// Gets or sets a color of ellipses.
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		public string EllipsesColorFrom
		{
			get { return this.ellipsesColorFrom; }
			set { this.ellipsesColorFrom = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Gets or sets a ending color of ellipses.
		/// <para> To determine a gradient fill of ellipses.</para>
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		string ellipsesColorTo = "#FFFFFF";
		/// <summary>
		/// Gets or sets a ending color of ellipses.
		/// <para> To determine a gradient fill of ellipses.</para>
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		public string EllipsesColorTo
		{
			get { return this.ellipsesColorTo; }
			set { this.ellipsesColorTo = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Gets or sets the text under lines. 
		/// <para><code>true</code> if the text is below the lines; <br/> 
		/// <code>false</code> if the text is above lines.</para>
		/// </summary>
		/// <value>Default value is <b>false</b></value>
		bool textUnderLines;
		/// <summary>
		/// Gets or sets the text under lines. 
		/// <para><code>true</code> if the text is below the lines; <br/> 
		/// <code>false</code> if the text is above lines.</para>
		/// </summary>
		/// <value>Default value is <b>false</b></value>
		public bool TextUnderLines
		{
			get { return this.textUnderLines; }
			set { this.textUnderLines = value; }
		}

		/// <summary>
		/// Gets or sets the number of lines.
		/// </summary>
		/// <value>The number of lines.</value>
		int numLines;
		/// <summary>
		/// Gets or sets the number of lines.
		/// </summary>
		/// <value>The number of lines.</value>
		public int NumLines
		{
			get { return this.numLines; }
			// Negative counts are stored as 0, the same rule as NumEllipses.
			set { this.numLines = value >= 0 ? value : 0; }
		}

		/// <summary>
		/// Gets or sets color of lines.
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		string lineColorFrom = "#FFFFFF";
		/// <summary>
		/// Gets or sets the line color from.
		/// </summary>  
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		public string LineColorFrom
		{
			get { return this.lineColorFrom; }
			set { this.lineColorFrom = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Gets or sets color of lines.
		/// <para> To determine a gradient fill of lines.</para>
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		string lineColorTo = "#FFFFFF";
		/// <summary>
		/// Gets or sets color of lines.
		/// <para> To determine a gradient fill of lines.</para>
		/// </summary>
		/// <value>Default color is <b>#FFFFFF</b>.</value>
		public string LineColorTo
		{
			get { return this.lineColorTo; }
			set { this.lineColorTo = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Distance from the left edge of the image.
		/// </summary>
		int leftOffset;
		/// <summary>
		/// Distance from the left edge of the image.
		/// </summary>
		public int LeftOffset
		{
			get { return this.leftOffset; }
			set { this.leftOffset = value; }
		}

		/// <summary>
		/// Gets or sets name of font.
		/// </summary>
		/// <value>Default name is <b>arial</b>.</value>
		string fontFamilyName = "arial";
		/// <summary>
		/// Gets or sets name of font.
		/// </summary>
		/// <value>Default name is <b>arial</b>.</value>
		public string FontFamilyName
		{
			get { return this.fontFamilyName; }
			// A null value gives "arial". An empty attribute value is kept as an empty string,
			// because only null triggers the fallback.
			set { this.fontFamilyName = value ?? "arial"; }
		}

		/// <summary>
		/// The size of font symbols.
		/// </summary>
		int fontSize = 20;
		/// <summary>
		/// The size of font symbols.
		/// </summary>
		public int FontSize
		{
			get { return this.fontSize; }
			// Zero or negative sizes become 20. ReadXml passes 0 when the attribute is missing or
			// is not an integer, so such presets get size 20.
			set { this.fontSize = value > 0 ? value : 20; }
		}

		/// <summary>
		/// Gets or sets hexadecimal format color of text - starting gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#FFFFFF</b>.</value>
		string fontColorFrom = "#FFFFFF";
		/// <summary>
		/// Gets or sets hexadecimal format color of text - starting gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#FFFFFF</b>.</value>
		public string FontColorFrom
		{
			get { return this.fontColorFrom; }
			set { this.fontColorFrom = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Gets or sets hexadecimal format color of text - ending gradient color.
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#FFFFFF</b>.</value>
		string fontColorTo = "#FFFFFF";
		/// <summary>
		/// Gets or sets hexadecimal format color of text - ending gradient color.
		/// <para> Color gradient zero makes the length of the string image.</para>
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#FFFFFF</b>.</value>
		public string FontColorTo
		{
			get { return this.fontColorTo; }
			set { this.fontColorTo = value ?? "#FFFFFF"; }
		}

		/// <summary>
		/// Gets or sets the vertical angle of dip for each symbol. Starting value.<br/>
		/// </summary>
		/// <value>
		/// Random range expression - erTo - erFrom.<br/>
		/// erTo - is the end of the vertical angle of dip symbols. Must be greater erFrom.<br/>
		/// erFrom - is the beginning of the range.<br/>
		/// </value>
		int vertAngleOfDipFrom;
		/// <summary>
		/// Gets or sets the vertical angle of dip for each symbol. Starting value.
		/// </summary>
		public int VertAngleOfDipFrom
		{
			get { return this.vertAngleOfDipFrom; }
			// The From and To bounds are stored as given. Nothing here checks that From is not
			// greater than To.
			set { this.vertAngleOfDipFrom = value; }
		}
		/// <summary>
		/// Gets or sets the vertical angle of dip for each symbol. Ending value.<br/>
		/// </summary>
		/// <value>
		/// Random range expression - erTo - erFrom.<br/>
		/// erTo - is the end of the vertical angle of dip symbols. Must be greater erFrom.<br/>
		/// erFrom - is the beginning of the range.<br/>
		/// </value>
		int vertAngleOfDipTo;
		/// <summary>
		/// Gets or sets the vertical angle of dip for each symbol. Ending value.
		/// </summary>
		public int VertAngleOfDipTo
		{
			get { return this.vertAngleOfDipTo; }
			set { this.vertAngleOfDipTo = value; }
		}

		/// <summary>
		/// Distance between symbols. Starting value.<br/>
		/// </summary>
		/// <value>
		/// Random range expression - dfTo - dfFrom.<br/> 
		/// dfTo - is the end of the width of spaces. Must be greater dfFrom.<br/> 
		/// dfFrom - is the beginning of the range.<br/>  
		/// </value>
		int symbolDistanceFrom;
		/// <summary>
		/// Distance between symbols. Starting value.
		/// </summary>
		public int SymbolDistanceFrom
		{
			get { return this.symbolDistanceFrom; }
			set { this.symbolDistanceFrom = value; }
		}
		/// <summary>
		/// Distance between symbols. Ending value.<br/>
		/// </summary>
		/// <value>
		/// Random range expression - dfTo - dfFrom.<br/> 
		/// dfTo - is the end of the width of spaces. Must be greater dfFrom.<br/> 
		/// dfFrom - is the beginning of the range.<br/>  
		/// </value>
		int symbolDistanceTo;
		/// <summary>
		/// Distance between symbols. Ending value.
		/// </summary>
		public int SymbolDistanceTo
		{
			get { return this.symbolDistanceTo; }
			set { this.symbolDistanceTo = value; }
		}

		/// <summary>
		/// Determines whether to use nonlinear distortion.
		/// </summary>
		/// <value>
		/// <b>true</b> - if used;<br/>
		/// otherwise, <b>false</b>.<br/>
		/// Default is <b>false</b>.
		/// </value>
		bool nonlinearDistortion;
		/// <summary>
		/// Determines whether to use nonlinear distortion.
		/// </summary>
		/// <value>
		/// <b>true</b> - if used;<br/>
		/// otherwise, <b>false</b>.<br/>
		/// Default is <b>false</b>.
		/// </value>
		public bool NonlinearDistortion
		{
			get { return this.nonlinearDistortion; }
			set { this.nonlinearDistortion = value;  }
		}

		/// <summary>
		/// Border color.<br/>
		/// <para> Color that surrounds the verification image.</para>
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#000000</b>.</value>
		string borderColor = "#000000";
		/// <summary>
		/// Border color.<br/>
		/// <para> Color that surrounds the verification image.</para>
		/// </summary>
		/// <value> Hexadecimal format color. <br/> Default is <b>#000000</b>.</value>
		public string BorderColor
		{
			get { return this.borderColor; }
			set { this.borderColor = value ?? "#000000"; }
		}

		/// <summary>
		/// Returns always null.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Updates the state of the object by reading it from XmlReader
		/// </summary>
		/// <param name="reader">reader</param>
		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// MoveToContent skips whitespace, comments and processing instructions. If the node is
			// not an element named exactly "preset" (ordinal, case-sensitive), the method returns
			// and every property keeps its current value.
			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.LocalName, "preset", StringComparison.Ordinal))
				return;

			// These variables are reused for every attribute. On a failed parse the conditional
			// picks the literal default, so a leftover value from an earlier attribute is never
			// used.
			int value = 0;
			bool flag = false;

			// Every attribute is assigned, whether present or not. Re-reading into an existing
			// instance therefore resets each absent attribute to its default instead of keeping
			// the old value.
			this.Name = reader.MoveToAttribute("name") ? reader.Value : null;

			// An unparsable number such as "abc" is treated like a missing attribute. The result
			// is 0, which the setter then clamps or replaces.
			this.TextTransparency = reader.MoveToAttribute("textTransparency") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.BackgroundColorFrom = reader.MoveToAttribute("backgroundColorFrom") ? reader.Value : null;
			this.BackgroundColorTo = reader.MoveToAttribute("backgroundColorTo") ? reader.Value : null;
			this.NumEllipses = reader.MoveToAttribute("numEllipses") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.EllipsesColorFrom = reader.MoveToAttribute("ellipsesColorFrom") ? reader.Value : null;
			this.EllipsesColorTo = reader.MoveToAttribute("ellipsesColorTo") ? reader.Value : null;
			// Boolean.TryParse accepts only "true" or "false", in any letter case. "1" or "yes"
			// give false.
			this.TextUnderLines = reader.MoveToAttribute("textUnderLines") && Boolean.TryParse(reader.Value, out flag) ? flag : false;
			this.NumLines = reader.MoveToAttribute("numLines") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.LineColorFrom = reader.MoveToAttribute("lineColorFrom") ? reader.Value : null;
			this.LineColorTo = reader.MoveToAttribute("lineColorTo") ? reader.Value : null;

			this.LeftOffset = reader.MoveToAttribute("leftOffset") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.FontFamilyName = reader.MoveToAttribute("fontFamilyName") ? reader.Value : null;
			this.FontSize = reader.MoveToAttribute("fontSize") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.FontColorFrom = reader.MoveToAttribute("fontColorFrom") ? reader.Value : null;
			this.FontColorTo = reader.MoveToAttribute("fontColorTo") ? reader.Value : null;

			this.VertAngleOfDipFrom = reader.MoveToAttribute("vertAngleOfDipFrom") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.VertAngleOfDipTo = reader.MoveToAttribute("vertAngleOfDipTo") && Int32.TryParse(reader.Value, out value) ? value : 0;

			this.SymbolDistanceFrom = reader.MoveToAttribute("symbolDistanceFrom") && Int32.TryParse(reader.Value, out value) ? value : 0;
			this.SymbolDistanceTo = reader.MoveToAttribute("symbolDistanceTo") && Int32.TryParse(reader.Value, out value) ? value : 0;

			this.NonlinearDistortion = reader.MoveToAttribute("nonlinearDistortion") && Boolean.TryParse(reader.Value, out flag) ? flag : false;

			// After this call the reader is left on the last attribute it moved to, not on the
			// element. The caller's next Read continues after the element.
			this.BorderColor = reader.MoveToAttribute("borderColor") ? reader.Value : null;
		}

		/// <summary>
		/// Is not supported now
		/// </summary>
		/// <param name="writer">writer</param>
		public void WriteXml(XmlWriter writer)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Defines preset collection
	/// </summary>
	public class BXCaptchaImagePresetCollection : ICollection<BXCaptchaImagePreset>
	{
		/// <summary>
		/// Holds presets
		/// </summary>
		List<BXCaptchaImagePreset> items;
		/// <summary>
		/// Holds presets
		/// </summary>
		List<BXCaptchaImagePreset> InnerItems
		{
			// The list is created on first access, so an unused collection allocates nothing.
			get { return this.items ?? (this.items = new List<BXCaptchaImagePreset>()); }
		}

		/// <summary>
		/// Packet internal method - to add element
		/// </summary>
		/// <param name="item">item to add</param>
		internal void Add(BXCaptchaImagePreset item)
		{
			// This internal method is the only way to add presets. The public interface methods
			// for adding or removing throw, which matches IsReadOnly being true.
			this.InnerItems.Add(item);
		}

		#region ICollection<BXCaptchaImagePreset> Members

		/// <summary>
		/// Outside callers see the collection as read-only. Adding through the interface throws
		/// NotSupportedException.
		/// </summary>
		void ICollection<BXCaptchaImagePreset>.Add(BXCaptchaImagePreset item)
		{
			throw new NotSupportedException();
		}

		void ICollection<BXCaptchaImagePreset>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<BXCaptchaImagePreset>.Contains(BXCaptchaImagePreset item)
		{
			// Contains uses the list's equality, which for this preset type compares references
			// unless Equals is overridden.
			return this.InnerItems.Contains(item);
		}

		void ICollection<BXCaptchaImagePreset>.CopyTo(BXCaptchaImagePreset[] array, int arrayIndex)
		{
			this.InnerItems.CopyTo(array, arrayIndex);
		}

		int ICollection<BXCaptchaImagePreset>.Count
		{
			get { return this.InnerItems.Count; }
		}

		bool ICollection<BXCaptchaImagePreset>.IsReadOnly
		{
			// Always reports read-only, even though the assembly can still add items internally.
			get { return true; }
		}

		bool ICollection<BXCaptchaImagePreset>.Remove(BXCaptchaImagePreset item)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region IEnumerable<BXCaptchaImagePreset> Members

		/// <summary>
		/// Return enumerator
		/// </summary>
		/// <returns>enumerator</returns>
		public IEnumerator<BXCaptchaImagePreset> GetEnumerator()
		{
			return this.InnerItems.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.InnerItems.GetEnumerator();
		}

		#endregion
	}


	/// <summary>
	/// Holds captcha presets
	/// </summary>
	public class BXCaptchaImageConfig : IXmlSerializable
	{
		/// <summary>
		/// Initializes new instance
		/// </summary>
		public BXCaptchaImageConfig() { }

		/// <summary>
		/// Initializes new instance and populates it from XmlReader
		/// </summary>
		/// <param name="reader">reader.</param>
		public BXCaptchaImageConfig(XmlReader reader)
		{
			// The constructor reads eagerly. A reader not positioned at a "captcha" element yields
			// an empty configuration, not an exception.
			ReadXml(reader);
		}

		/// <summary>
		/// Holds presets
		/// </summary>
		BXCaptchaImagePresetCollection presets;
		/// <summary>
		/// Holds presets
		/// </summary>
		public BXCaptchaImagePresetCollection Presets
		{
			// The collection is created lazily and is never null to callers.
			get { return this.presets ?? (this.presets = new BXCaptchaImagePresetCollection()); }
		}

		/// <summary>
		/// Returns always null.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Updates state by reading it from XmlReader
		/// </summary>
		/// <param name="reader">reader</param>
		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// The root must be an element named exactly "captcha". Anything else leaves the
			// configuration unchanged.
			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.LocalName, "captcha", StringComparison.Ordinal))
				return;

			// If no "presets" descendant exists, reading stops and Presets stays empty.
			if (!reader.ReadToDescendant("presets"))
				return;


			// The loop runs to the end of the input, not just to the end of "presets". Any
			// "preset" element met later in the stream is also collected. Calling ReadXml again
			// appends to the existing presets.
			while (reader.Read())
			{
				// Each preset reads its own attributes from the current element. The reader may
				// then sit on an attribute, and the next Read moves past the element.
				if (reader.NodeType == XmlNodeType.Element && string.Equals(reader.LocalName, "preset", StringComparison.Ordinal))
					this.Presets.Add(new BXCaptchaImagePreset(reader));
			}

		}

		/// <summary>
		/// Is not supported now
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Provides optimized serialization to JSON
	/// </summary>
	public class BXCaptchaImagePresetJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Not supported
		/// </summary>
		/// <param name="dictionary"></param>
		/// <param name="type"></param>
		/// <param name="serializer"></param>
		/// <returns></returns>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Serializes BXCaptchaImagePreset
		/// </summary>
		/// <param name="obj">object to serialize</param>
		/// <param name="serializer">serializer</param>
		/// <returns>serializes data</returns>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			// Objects that are not presets serialize as an empty JSON object instead of throwing.
			var preset = obj as BXCaptchaImagePreset;
			if(preset == null)
				return new Dictionary<string, object>();

			//just a simple dictionary
			return new Dictionary<string, object>
            {		
				{"name", preset.Name},
				{"textTransparency", preset.TextTransparency},
				{"backgroundColorFrom", preset.BackgroundColorFrom},
				{"backgroundColorTo", preset.BackgroundColorTo},
				{"numEllipses", preset.NumEllipses},
				{"ellipsesColorFrom", preset.EllipsesColorFrom},
				{"ellipsesColorTo", preset.EllipsesColorTo},
				{"textUnderLines", preset.TextUnderLines},
				{"numLines", preset.NumLines},
				{"lineColorFrom", preset.LineColorFrom},
				{"lineColorTo", preset.LineColorTo},
				{"leftOffset", preset.LeftOffset},
				{"fontFamilyName", preset.FontFamilyName},
				{"fontSize", preset.FontSize},
				{"fontColorFrom", preset.FontColorFrom},
				{"fontColorTo", preset.FontColorTo},
				{"vertAngleOfDipFrom", preset.VertAngleOfDipFrom},
				{"vertAngleOfDipTo", preset.VertAngleOfDipTo},
				{"symbolDistanceFrom", preset.SymbolDistanceFrom},
				{"symbolDistanceTo", preset.SymbolDistanceTo},
				{"nonlinearDistortion", preset.NonlinearDistortion},
				{"borderColor", preset.BorderColor}
            };
		}

		/// <summary>
		/// Returns supported types
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			// Only BXCaptchaImagePreset is handled, so the serializer uses this converter for that
			// type alone.
			get { return new[] { typeof(BXCaptchaImagePreset) }; }
		}
	}

}
