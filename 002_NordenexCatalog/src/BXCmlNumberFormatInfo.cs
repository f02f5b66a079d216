/*
 * Describes how numbers in a CommerceML source are written: the kind of interpretation, the
 * decimal separator and the digit count. It round-trips through XML as a single element with three
 * attributes. Parse fills the separator and digit count from a format string using two regular
 * expressions. Both ReadXml and Parse reset the separator to "," and the digits to 2 before
 * reading.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Nordenex.Services.Xml;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Информация о формате чисел.
	/// </summary>
	public class BXCmlNumberFormatInfo: IXmlSerializable
	{
		BXCmlNumberFormatKind kind;
		String decimalSeparator = ",";
		int decimalDigits = 2;

		/// <summary>
		/// The digit group uses [0-9]*, so it can match with an empty capture.
		/// </summary>
		private static Regex decimalDigitsRx = new Regex(
			@"ЧДЦ\s*=\s*(?<d>[0-9]*);?",
			RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// The separator capture runs up to the next semicolon or the end of the string, and spaces
		/// before a semicolon are kept in it.
		/// </summary>
		private static Regex decimalSeparatorRx = new Regex(
			@"ЧРД\s*=\s*(?<s>[^\;]*)",
			RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);


		/// <summary>
		/// Конструктор.
		/// </summary>
		public BXCmlNumberFormatInfo()
		{
		}


		/// <summary>
		/// Конструктор.
		/// </summary>
		public BXCmlNumberFormatInfo( BXCmlNumberFormatKind kind )
		{
			this.kind = kind;
		}



		/// <summary>
		/// Как интерпретировать числа.
		/// </summary>
		public BXCmlNumberFormatKind Kind
		{
			get { return kind; }
			set { kind = value; }
		}

		/// <summary>
		/// Символ-разделитель.
		/// </summary>
		public String DecimalSeparator
		{
			get { return decimalSeparator; }
			set { decimalSeparator = ( !String.IsNullOrEmpty( value ) ? value : "," ); }
		}

		/// <summary>
		/// Количество знаков после запятой.
		/// </summary>
		public int DecimalDigits
		{
			get { return decimalDigits; }
			// A negative digit count restores the default of 2.
			set { decimalDigits = ( value >= 0 ? value : 2 ); }
		}



		/// <summary>
		/// Название корневого xml-тэга.
		/// </summary>
		public static String XmlTagName
		{
			get { return "cmlNumberFormatInfo"; }
		}

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml( XmlReader xr )
		{
			if ( xr == null )
				throw new ArgumentNullException( "xr" );

			decimalSeparator = ",";
			decimalDigits = 2;

			// If the reader is not on an element with this tag name, the method returns with the
			// defaults set and Kind unchanged.
			if ( xr.NodeType != XmlNodeType.Element || !String.Equals( xr.Name, XmlTagName, StringComparison.Ordinal ) )
				return;

			// A missing kind attribute gives kind 0.
			kind = (BXCmlNumberFormatKind)BXXmlHelper.ReadXmlAttributeInt32( xr, "kind", 0 );
			decimalSeparator = BXXmlHelper.ReadXmlAttributeString( xr, "decimalSeparator", decimalSeparator );
			decimalDigits = BXXmlHelper.ReadXmlAttributeInt32( xr, "decimalDigits", decimalDigits );
		}

		public void WriteXml( XmlWriter xw )
		{
			if ( xw == null )
				throw new ArgumentNullException( "xw" );

			xw.WriteStartElement( XmlTagName );

			// Kind is written as its integer value, which matches how ReadXml reads it back.
			xw.WriteAttributeString( "kind", ( (int)kind ).ToString( "D" ) );
			xw.WriteAttributeString( "decimalSeparator", decimalSeparator );
			xw.WriteAttributeString( "decimalDigits", decimalDigits.ToString() );

			xw.WriteEndElement();
		}

		#endregion

		/// <summary>
		/// Разобрать строку и выделить из нее формат чисел.
		/// </summary>
		public void Parse( string src )
		{
			// A null or empty string leaves every value as it was; any other string resets the
			// values first.
			if ( String.IsNullOrEmpty( src ) ) return;
			decimalDigits = 2;
			decimalSeparator = ",";

			var match = decimalDigitsRx.Match( src );
			if ( match.Success )
			{
				int dd;
				// If the digit capture is empty or too large for Int32, the method returns before
				// it looks at the separator, which stays ",".
				if ( !Int32.TryParse( match.Groups[ "d" ].Value, out dd ) )
					return;
				decimalDigits = dd;
			}

			match = decimalSeparatorRx.Match( src );
			if ( match.Success )
			{
				// The value is assigned to the field directly, so an empty capture stays empty
				// instead of being replaced by "," as the DecimalSeparator setter would do.
				decimalSeparator = match.Groups[ "s" ].Value;
			}
		}

	}
}
