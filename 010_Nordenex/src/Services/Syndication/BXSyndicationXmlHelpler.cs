/*
 * Static helpers that read attribute and element values from an XmlReader with fallback defaults,
 * and parse feed dates written in RFC 1123 or ISO 8601/RFC 3339 style into UTC. The attribute
 * readers step onto the attribute and back to its element, so the caller keeps its position, while
 * the element readers consume the element's text. ConvertToDateTime matches one of two patterns,
 * builds a DateTime from the captured fields, works out the offset from UTC in minutes and
 * subtracts it. A language-code check for values such as "en-us" completes the set.
 */
using System;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Nordenex.Services.Syndication
{
	public static class BXSyndicationXmlHelpler
	{
		/// <summary>
		/// A missing attribute gives defaultValue, but an attribute that is present and empty gives
		/// an empty string, not the default.
		/// </summary>
		public static string ReadXmlAttributeString(XmlReader reader, string attrName, string defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			// check if attribute exists
			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string result = reader.Value ?? defaultValue;

			// Returns the reader to the owning element so the caller can keep reading from where
			// it was.
			reader.MoveToElement();

			return result;
		}

		/// <summary>
		/// Missing, empty or unparsable values give defaultValue; for example, "12a" or a number
		/// beyond the Int32 range both do.
		/// </summary>
		public static int ReadXmlAttributeInt32(XmlReader reader, string attrName, int defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			// check if attribute exists
			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string value = reader.Value;

			reader.MoveToElement();

			if (String.IsNullOrEmpty(value))
				return defaultValue;

			try
			{
				// Convert.ToInt32 parses with the current culture, and any exception it throws
				// becomes defaultValue.
				return Convert.ToInt32(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public static bool ReadXmlAttributeBoolean(XmlReader reader, string attrName, bool defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (String.IsNullOrEmpty(attrName))
				throw new ArgumentException("Is not defined!", "attrName");

			// check if attribute exists
			if (!reader.MoveToAttribute(attrName))
				return defaultValue;

			string value = reader.Value;

			reader.MoveToElement();

			if (String.IsNullOrEmpty(value))
				return defaultValue;

			try
			{
				// Convert.ToBoolean accepts "true" or "false" in any letter case; "1" or "yes"
				// throw and give defaultValue.
				return Convert.ToBoolean(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// ReadString consumes the element's text and advances the reader. Empty text and malformed
		/// XML both give defaultValue.
		/// </summary>
		public static string ReadXmlElementString(XmlReader reader, string defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				string value = reader.ReadString();

				return !String.IsNullOrEmpty(value) ? value : defaultValue;
			}
			catch (XmlException)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Finds the first element extension with the given name and parses its InnerXml. A null
		/// element, an empty name or no matching extension gives false with an empty destination.
		/// </summary>
		public static bool TryReadXmlElementString(IBXSyndicationElement element, string extElementName, out string destination)
		{
			IBXSyndicationElement extension = null;
			if (element == null || String.IsNullOrEmpty(extElementName) || (extension = element.ElementExtensions.FindFirstByName(extElementName)) == null)
			{
				destination = String.Empty;
				return false;
			}

			return TryReadXmlElementString(extension.InnerXml, out destination);
		}

		/// <summary>
		/// Empty input counts as success with an empty result. Otherwise only the first node of the
		/// fragment is used, with entities decoded: "a &amp;amp; b" gives "a &amp; b", while
		/// "&lt;b&gt;x&lt;/b&gt;" starts with an element whose Value is empty, so the result is an
		/// empty string and the method still returns true.
		/// </summary>
		public static bool TryReadXmlElementString(string source, out string destination)
		{
			if (String.IsNullOrEmpty(source))
			{
				destination = String.Empty;
				return true;
			}

			try
			{
				using (StringReader reader0 = new StringReader(source))
				{
					// We set input flags settings
					XmlReaderSettings settings0 = new XmlReaderSettings();
					settings0.IgnoreComments = true;
					settings0.IgnoreWhitespace = true;
					settings0.ValidationType = ValidationType.None;
					settings0.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
					// Fragment conformance allows bare text or several top-level nodes; comments
					// and whitespace-only nodes are skipped, so neither is taken as the first
					// node.
					settings0.ConformanceLevel = ConformanceLevel.Fragment;
					// The StringReader is disposed by its own using block, so the XmlReader must
					// not close it.
					settings0.CloseInput = false;

					using (XmlReader reader = XmlReader.Create(reader0, settings0))
					{
						bool readed = reader.Read();

						destination = readed ? reader.Value : String.Empty;

						return readed;
					}
				}
			}
			catch (Exception)
			{
				destination = String.Empty;
				return false;
			}
		}

		/// <summary>
		/// Only XmlException, FormatException and OverflowException become defaultValue; any other
		/// exception propagates to the caller.
		/// </summary>
		public static int ReadXmlElementInt32(XmlReader reader, int defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				string value = reader.ReadString();

				return !String.IsNullOrEmpty(value) ? Convert.ToInt32(value) : defaultValue;
			}
			catch (XmlException)
			{ }
			catch (FormatException)
			{ }
			catch (OverflowException)
			{ }

			return defaultValue;
		}

		/// <summary>
		/// Returns defaultValue for empty input, for text matching none of the allowed formats, for
		/// out-of-range fields, when no UTC offset could be determined, and on any exception.
		/// Otherwise the result has Kind Utc.
		/// </summary>
		public static DateTime? ConvertToDateTime(string source, BXSyndicationDateTimeFormat format, DateTime? defaultValue)
		{
			string s = (!String.IsNullOrEmpty(source) ? source.Trim() : String.Empty);
			if (s.Length == 0)
				return defaultValue;

			DateTime? value = null;
			// This will store total difference to UTC measuerd in minutes
			double? diff = null;
			Match match = null;

			try
			{
				//look for RFC1123 match
				if ((format & BXSyndicationDateTimeFormat.Rfc1123) != 0)
				{
					if ((match = _Rfc1123Time.Match(s)).Success)
					{
						int day = 0;
						int month = 0;
						int year = 0;

						day = Convert.ToInt32(match.Groups["day"].Value);
						// Month names are compared in upper case, so "oct" and "Oct" both give 10.
						// A three-letter name that is not listed leaves month at 0, and the range
						// check below then returns defaultValue.
						switch (match.Groups["month"].Value.ToUpperInvariant())
						{
							case "JAN": month = 1; break;
							case "FEB": month = 2; break;
							case "MAR": month = 3; break;
							case "APR": month = 4; break;
							case "MAY": month = 5; break;
							case "JUN": month = 6; break;
							case "JUL": month = 7; break;
							case "AUG": month = 8; break;
							case "SEP": month = 9; break;
							case "OCT": month = 10; break;
							case "NOV": month = 11; break;
							case "DEC": month = 12; break;
						}
						// This cannot be escaped by RegEx match, so we cannot get accidental failure
						year = Convert.ToInt32(match.Groups["year"].Value);
						// Day is only checked against 31 here. A day beyond the month's length,
						// such as 31 Feb, makes the DateTime constructor throw, and the catch
						// returns defaultValue.
						if ((day <= 0 || day > 31) || (month <= 0 || month > 12) || (year <= 0 || year > 9999))
							return defaultValue;

						// This is probably two-digit year, so we have to
						// return year to full format.
						if (year < 100)
							year = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(year);

						int hour = -1;
						int min = -1;
						int sec = 0;
						hour = Convert.ToInt32(match.Groups["hour"].Value);
						min = Convert.ToInt32(match.Groups["min"].Value);
						Group secGroup = match.Groups["sec"];
						// Seconds are optional in this pattern and default to 0.
						if (secGroup.Success)
							sec = Convert.ToInt32(secGroup.Value);

						// This cannot be escaped by RegEx match, so we cannot get accidental failure
						if ((hour < 0 || hour > 23) || (min < 0 || min > 59) || (sec < 0 || sec > 59))
							return defaultValue;

						// Built as UTC from the clock time as written; the zone offset is applied
						// only at the end, by subtracting diff.
						value = new DateTime(
							year,
							month,
							day,
							hour,
							min,
							sec,
							DateTimeKind.Utc
							);

						// This is arbitrary time.
						// Wedneday, 02 Oct 2002 08:00:00 GMT
						Group grp = match.Groups["tzdUtc"];
						if (grp.Success)
						{
							diff = 0;
						}
						else if ((grp = match.Groups["tzdCode"]).Success)
						{
							string code = grp.Value;
							if (code.Length == 1)
							{
								int codeChar = Char.ConvertToUtf32(code, 0);

								if ((codeChar >= 65 && codeChar <= 73) || (codeChar >= 75 && codeChar <= 77))
									diff = (codeChar - (codeChar <= 73 ? 64 : 65)) * 60;
								else if (codeChar >= 78 && codeChar <= 89)
									diff = -(codeChar - 77) * 60;
							}
							else
							{
								// Named codes map to fixed offsets in minutes; for example, EST
								// gives -300 and IST gives +330. A code with no case listed leaves
								// diff null, so the method returns defaultValue.
								switch (code)
								{
									case "BIT": diff = -12 * 60; break;
									case "CKT": case "HAST": case "TAHT": diff = -10 * 60; break;
									case "MIT": diff = -9 * 60 - 30; break;
									case "AKST": case "GIT": case "HADT": case "HNY": diff = -1 * (9 * 60); break;
									case "AKDT": case "CIST": case "HAY": case "HNP": case "PST": diff = -1 * (8 * 60); break;
									case "MST": case "HAP": case "HNR": case "PDT": case "THA": diff = -1 * (7 * 60); break;
									case "CST": case "EAST": case "GALT": case "HAR": case "HNC": case "MDT": diff = -1 * (6 * 60); break;
									case "CDT": case "COT": case "ECT": case "EST": case "HAC": case "HNE": diff = -1 * (5 * 60); break;
									case "VET": diff = -1 * (4 * 60 + 30); break;
									case "BOT": case "CLST": case "EDT": case "AST": case "FKST": case "GYT": case "HAE": case "HNA": diff = -1 * (4 * 60); break;
									case "HNT": case "NST": case "NT": diff = -1 * (3 * 60 + 30); break;
									case "ADT": case "ART": case "BRT": case "GFT": case "HAA": case "UYT": diff = -1 * (3 * 60); break;
									case "HAT": case "NDT": diff = -1 * (2 * 60 + 30); break;
									case "GST": diff = -1 * (2 * 60); break;
									case "AZOST": case "CVT": diff = -1 * (1 * 60); break;
									case "LINT": diff = 14 * 60; break;
									case "PETST": case "PHOT": diff = 13 * 60; break;
									case "CHAST": diff = 12 * 60 + 45; break;
									case "FJT": case "GILT": case "NZST": case "NZT": case "PETT": diff = 12 * 60; break;
									case "NFT": diff = 11 * 60 + 30; break;
									case "AEDT": case "MAGT": case "SBT": case "VLAST": diff = 11 * 60; break;
									case "ACDT": case "LHST": diff = 10 * 60 + 30; break;
									case "AEST": case "CHST": case "YAKST": case "VLAT": diff = 10 * 60; break;
									case "ACST": case "CAST": diff = 9 * 60 + 30; break;
									case "AWDT": case "JST": case "IRKST": case "KST": case "ROK": case "WDT": case "YAKT": diff = 9 * 60; break;
									case "ACT": case "AWST": case "BDT": case "HKT": case "IRKT": case "KRAST": case "SST": case "WST": diff = 8 * 60; break;
									case "CXT": case "KRAT": case "NOVST": case "OMSST": diff = 7 * 60; break;
									case "CCT": diff = 6 * 60 + 30; break;
									case "BIOT": case "BTT": case "NOVT": case "OMST": case "YEKST": diff = 6 * 60; break;
									case "NPT": diff = 5 * 60 + 45; break;
									case "IST": case "SLT": diff = 5 * 60 + 30; break;
									case "AZST": case "AMST": case "HMT": case "PKT": case "YEKT": diff = 5 * 60; break;
									case "AFT": diff = 4 * 60 + 30; break;
									case "AZT": case "GET": case "AMT": case "MSD": case "MSKS": case "MUT": case "RET": case "SAMT": case "SCT": diff = 4 * 60; break;
									case "IRST": diff = 3 * 60 + 30; break;
									case "EAT": case "EEDT": case "EEST": case "MSK": case "R2T": diff = 3 * 60; break;
									case "CAT": case "CEDT": case "CEST": case "EET": case "MESZ": case "R1T": case "SAST": diff = 2 * 60; break;
									case "BST": case "CET": case "MEZ": case "WAT": case "WEDT": case "WEST": diff = 1 * 60; break;
									case "WET": case "GMT": case "UTC": diff = 0; break;
								}
							}
						}
						else if ((grp = match.Groups["tzdUtcDiff"]).Success)
						{
							int diffHour = 0;
							int diffMin = 0;
							diffHour = Convert.ToInt32(match.Groups["tzdUtcDiffHour"].Value);
							if ((grp = match.Groups["tzdUtcDiffMin"]).Success)
								diffMin = Convert.ToInt32(grp.Value);

							// For example, "+0530" gives 330 and "-0800" gives -480; the minutes
							// are optional, so "+05" gives 300.
							diff = 60 * diffHour + diffMin;
							if (String.Equals(match.Groups["tzdUtcDiffSign"].Value, "-", StringComparison.Ordinal))
								diff = -diff;
						}
					}
				}

				// look for ISO 8601/RFC3339 match
				if ((format & BXSyndicationDateTimeFormat.Iso8601) != 0 || (format & BXSyndicationDateTimeFormat.Rfc3339) != 0)
				{
					// Only four-digit years are accepted, and the dashes and colons are optional,
					// so "2002-10-02T08:00:00Z" and "20021002T080000Z" both match.
					if ((match = _Iso8601Time.Match(s)).Success)
					{
						int day = 0;
						int month = 0;
						int year = 0;

						day = Convert.ToInt32(match.Groups["day"].Value);
						month = Convert.ToInt32(match.Groups["month"].Value);
						year = Convert.ToInt32(match.Groups["year"].Value);

						// This cannot be escaped by RegEx match, so we cannot get accidental failure
						if ((day <= 0 || day > 31) || (month <= 0 || month > 12) || (year <= 0 || year > 9999))
							return defaultValue;

						int hour = -1;
						int min = -1;
						int sec = -1;
						hour = Convert.ToInt32(match.Groups["hour"].Value);
						min = Convert.ToInt32(match.Groups["min"].Value);
						sec = Convert.ToInt32(match.Groups["sec"].Value);

						// This cannot be escaped by RegEx match, so we cannot get accidental failure
						if ((hour < 0 || hour > 23) || (min < 0 || min > 59) || (sec < 0 || sec > 59))
							return defaultValue;

						// Any fraction captured by mlsec does not enter the result, which keeps
						// whole seconds.
						value = new DateTime(
							year,
							month,
							day,
							hour,
							min,
							sec,
							DateTimeKind.Utc
							);

						Group grp = match.Groups["tzdUtc"];
						if (grp.Success)
						{
							diff = (TimeSpan.Zero).TotalMinutes;
						}
						else if ((grp = match.Groups["tzdUtcDiff"]).Success)
						{
							int diffHour = 0;
							int diffMin = 0;
							diffHour = Convert.ToInt32(match.Groups["tzdUtcDiffHour"].Value);
							if ((grp = match.Groups["tzdUtcDiffMin"]).Success)
								diffMin = Convert.ToInt32(grp.Value);

							diff = 60 * diffHour + diffMin;
							if (String.Equals(match.Groups["tzdUtcDiffSign"].Value, "-", StringComparison.Ordinal))
								diff = -diff;
						}
						else
						{
							// With no zone in the text, the time is treated as local and the
							// offset is the machine's offset at that date; on a machine at UTC+2,
							// "2002-10-02T08:00:00" yields 06:00 UTC.
							diff = TimeZone.CurrentTimeZone.GetUtcOffset(new DateTime(year, month, day, hour, min, sec, DateTimeKind.Local)).TotalMinutes;
						}
					}
				}

				// Subtracting the offset gives UTC: "Wed, 02 Oct 2002 08:00:00 EST" has diff -300,
				// so 08:00 plus 300 minutes gives 13:00 UTC. If no zone was found, diff is null
				// and defaultValue is returned.
				return diff.HasValue ?
					(diff != 0 ? new DateTime?((value.Value).AddMinutes(-diff.Value)) : value) :
					defaultValue;
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// source receives the raw text even when parsing later fails; it is empty only if reading
		/// the text threw.
		/// </summary>
		public static DateTime? ReadXmlElementDateTime(XmlReader reader, BXSyndicationDateTimeFormat format, out string source, DateTime? defaultValue)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			string v = String.Empty;
			try
			{
				v = source = reader.ReadString();
			}
			catch (Exception)
			{
				source = String.Empty;
				return defaultValue;
			}

			return ConvertToDateTime(v, format, defaultValue);
		}

		/// <summary>
		/// Accepts a two- or three-letter code with an optional two- or three-letter subtag, such
		/// as "en" or "en-US". "english" and "en_US" fail, and null or empty input gives false.
		/// </summary>
		public static bool CheckLanguage(string source)
		{
			if (String.IsNullOrEmpty(source))
				return false;

			return (_IsoLanguage.IsMatch(source));
		}

		#region Fields

		/// <summary>
		/// Matched with IgnoreCase, so month names may be in any case, and the weekday name is
		/// optional and plays no part in the result. The zone alternatives are tried in order, so
		/// "Z", "GMT", "UTC" and "UT" count as UTC before the general code branch is tried.
		/// </summary>
		private static readonly Regex _Rfc1123Time = new Regex(
			// dayName
			@"^(?:(?<dayName>[a-z]{3}),[ ]*)?" +
			// day(space)month(space)year
			// year => YY or YYYY format
			@"(?<day>\d{1,2})[ ]*" +
			@"(?<month>[a-z]{3})[ ]*" +
			@"(?<year>\d{2,4})[ ]*" +
			// hour
			@"(?<hour>\d{2})\:" +
			// minute
			@"(?<min>\d{2})" +
			// second (optional)
			@"(?:\:(?<sec>\d{2}))?" +
			// time shift (optional)
			@"(?:[ ]*" +
			@"(?:" +
			// Z == GMT == UTC
			@"(?<tzdUtc>Z|(?:GMT)|(?:UTC)|(?:UT))" +
			// UTC diff in a form of [+-]0000
			@"|(?<tzdUtcDiff>(?:UT[ ]*)?(?<tzdUtcDiffSign>[\+\-])(?<tzdUtcDiffHour>\d{2})(?<tzdUtcDiffMin>\d{2})?)" +
			// Military or named time zone code
			@"|(?<tzdCode>[A-Z]{1}[A-Z0-9]{0,3})" +
			// Close group
			@")" +
			// Close optional group
			@")?$",
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
			);

		/// <summary>
		/// The zone suffix is optional; a trailing Z is captured by tzdUtc, since that alternative
		/// is tried first.
		/// </summary>
		private static Regex _Iso8601Time = new Regex(
			// Date part
			@"^(?<year>\d{4})-?(?<month>\d{2})-?(?<day>\d{2})" +
			// Date and Time delimiter: T or space
			@"(?:[ ]|[T])" +
			// time part
			@"(?<hour>\d{2})" +
			// minute, optional
			@"(?:\:?(?<min>\d{2}))?" +
			// second, optional
			@"(?:\:?(?<sec>\d{2}))?" +
			// millisecond, optional
			@"(?:\.(?<mlsec>\d+))?" +
			// UTC indicator, optional
			@"(?:" +
			@"(?<tzdUtc>[Z])" +
			@"|" +
			@"(?<tzdUtcDiff>[Z]|(?<tzdUtcDiffSign>\+|\-)(?<tzdUtcDiffHour>\d{2})(?:\:?(?<tzdUtcDiffMin>\d{2}))?)" +
			// closing optional group
			@")?$",
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
			);

		/// <summary>
		/// Built without IgnoreCase, so the character classes themselves allow both upper and lower
		/// case.
		/// </summary>
		private static readonly Regex _IsoLanguage = new Regex(
			"^[A-Za-z]{2,3}(?:\\-[A-Za-z]{2,3})?$"
			);

		#endregion
	}
}
