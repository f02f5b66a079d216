/*
 * Models a weekly schedule as spans of hours counted from Monday 00:00, with 0 as Monday's start
 * and 168 as the end of Sunday. BXWeekScheduleHourSpan converts between hour-of-week numbers and
 * day and hour pairs. BXWeekScheduleHourSpanSequence keeps its spans merged and in start order and
 * measures how much of a date range falls inside them. The JSON converter writes a single span as
 * day names and hours, and builds a sequence back from a start and finish day and hour, using the
 * ShortestDayNames of the DateTimeFormatInfo it was given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using System.Web.Script.Serialization;
using Nordenex.Main;

namespace Nordenex
{
	public class BXWeekScheduleHourSpan 
	{
		private const int KHoursPerDay = 24;
		private int _from;
		private int _till;

		public BXWeekScheduleHourSpan()
		{
		}

		public BXWeekScheduleHourSpan(int from, int till)
		{
			FromHourOfWeek = from;
			TillHourOfWeek = till;
		}

		public BXWeekScheduleHourSpan(XmlReader reader)
		{
			ReadFromXml(reader);
		}

		public int FromHourOfWeek
		{
			get { return _from; }
			set
			{
				// 168 is allowed so that a span can end at the close of Sunday.
				if (value < 0 || value > 168)
					throw new ArgumentOutOfRangeException("value", value, BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange"));
				_from = value;
			}
		}

		public int TillHourOfWeek
		{
			get { return _till; }
			set
			{
				if (value < 0 || value > 168)
					throw new ArgumentOutOfRangeException("value", value, BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange"));
				_till = value;
			}
		}

		/// <summary>
		/// moveFrom24To0 chooses how a day boundary is read: true counts 24 as the start of Tuesday
		/// (for span starts), false counts it as the end of Monday (for span ends). With true, 168
		/// throws; 0 is Monday either way.
		/// </summary>
		public static DayOfWeek GetDayOfWeek(int hourOfWeek, bool moveFrom24To0)
		{
			if (moveFrom24To0)
			{
				if (hourOfWeek >= 0 && hourOfWeek < KHoursPerDay)
					return DayOfWeek.Monday;
				if (hourOfWeek >= KHoursPerDay && hourOfWeek < 48)
					return DayOfWeek.Tuesday;
				if (hourOfWeek >= 48 && hourOfWeek < 72)
					return DayOfWeek.Wednesday;
				if (hourOfWeek >= 72 && hourOfWeek < 96)
					return DayOfWeek.Thursday;
				if (hourOfWeek >= 96 && hourOfWeek < 120)
					return DayOfWeek.Friday;
				if (hourOfWeek >= 120 && hourOfWeek < 144)
					return DayOfWeek.Saturday;
				if (hourOfWeek >= 144 && hourOfWeek < 168)
					return DayOfWeek.Sunday;
			}
			else
			{
				if (hourOfWeek >= 0 && hourOfWeek <= KHoursPerDay)
					return DayOfWeek.Monday;
				if (hourOfWeek > KHoursPerDay && hourOfWeek <= 48)
					return DayOfWeek.Tuesday;
				if (hourOfWeek > 48 && hourOfWeek <= 72)
					return DayOfWeek.Wednesday;
				if (hourOfWeek > 72 && hourOfWeek <= 96)
					return DayOfWeek.Thursday;
				if (hourOfWeek > 96 && hourOfWeek <= 120)
					return DayOfWeek.Friday;
				if (hourOfWeek > 120 && hourOfWeek <= 144)
					return DayOfWeek.Saturday;
				if (hourOfWeek > 144 && hourOfWeek <= 168)
					return DayOfWeek.Sunday;
			}
			throw new InvalidOperationException(BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange"));
		}

		/// <summary>
		/// With moveFrom24To0 false a boundary is reported as hour 24 of the earlier day: 48 gives
		/// 24 and 50 gives 2, while 0 stays 0. With true, 48 gives 0.
		/// </summary>
		public static int GetHourOfDay(int hourOfWeek, bool moveFrom24To0)
		{
			if (hourOfWeek < 0 || hourOfWeek > 168)
				throw new ArgumentOutOfRangeException("hourOfWeek", hourOfWeek, BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange"));

			if (moveFrom24To0)
			{
				if (hourOfWeek < KHoursPerDay)
					return hourOfWeek;
				return hourOfWeek % KHoursPerDay;
			}
			else
			{
				if (hourOfWeek == 0)
					return 0;
				
				int result = hourOfWeek > KHoursPerDay ? hourOfWeek % 24 : hourOfWeek;
				return result <= 0 ? KHoursPerDay : result;
			}
		}

		/// <summary>
		/// DateTime.DayOfWeek numbers Sunday as 0, but here Sunday is placed last, at 144.
		/// </summary>
		public static int GetFirstHourOfDay(DayOfWeek day)
		{
			switch (day)
			{
				case DayOfWeek.Monday:
					return 0;
				case DayOfWeek.Tuesday:
					return KHoursPerDay;
				case DayOfWeek.Wednesday:
					return 48;
				case DayOfWeek.Thursday:
					return 72;
				case DayOfWeek.Friday:
					return 96;
				case DayOfWeek.Saturday:
					return 120;
				case DayOfWeek.Sunday:
					return 144;
				default:
					throw new NotSupportedException();
			}
		}

		public static int GetHourOfWeek(DateTime datetime, out int milliseconds)
		{
			// This is the time past the whole hour; for example 09:30:15 gives 1,815,000.
			// GetDurationInTicks uses it to correct its whole-hour sums.
			milliseconds = 60000 * datetime.Minute + 1000 * datetime.Second + datetime.Millisecond;
			return GetHourOfWeek(datetime.DayOfWeek, datetime.Hour);
		}

		public static int GetHourOfWeek(DateTime datetime)
		{
			return GetHourOfWeek(datetime.DayOfWeek, datetime.Hour);
		}

		public static int GetHourOfWeek(DayOfWeek day, int hour)
		{
			return GetFirstHourOfDay(day) + hour;
		}

		public void GetFrom(out DayOfWeek day, out int hour)
		{
			day = GetDayOfWeek(FromHourOfWeek, true);
			hour = GetHourOfDay(FromHourOfWeek, true);
		}

		public void GetTill(out DayOfWeek day, out int hour)
		{
			// Ends use the end-of-day reading, so TillHourOfWeek 48 gives Tuesday, hour 24, not
			// Wednesday, hour 0.
			day = GetDayOfWeek(TillHourOfWeek, false);
			hour = GetHourOfDay(TillHourOfWeek, false);
		}

		public int GetDurationInHours()
		{
			return TillHourOfWeek - FromHourOfWeek;
		}
		
		public void ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// A missing or non-numeric attribute becomes 0. The fields are written directly, so
			// the setters' 0–168 check is not applied.
			if (!reader.MoveToAttribute("FromHourOfWeek") || !int.TryParse(reader.Value, out _from))
				_from = 0;

			if (!reader.MoveToAttribute("TillHourOfWeek") || !int.TryParse(reader.Value, out _till))
				_till = 0;
		}
	}

	public class BXWeekScheduleHourSpanSequence : IEnumerable<BXWeekScheduleHourSpan>
	{
		private List<BXWeekScheduleHourSpan> _items;
		private IList<BXWeekScheduleHourSpan> _itemsRO;

		protected List<BXWeekScheduleHourSpan> InternalItems
		{
			get { return _items ?? (_items = new List<BXWeekScheduleHourSpan>()); }
		}

		public IList<BXWeekScheduleHourSpan> Items
		{
			// A read-only wrapper over the same list, so it shows spans added later.
			get { return _itemsRO ?? (_itemsRO = new ReadOnlyCollection<BXWeekScheduleHourSpan>(InternalItems)); }
		}

		/// <summary>
		/// Merges span with each stored span it overlaps or touches and puts the result in start
		/// order, assuming the list is already in that order. For example, with [0,8] and [10,12],
		/// adding [7,11] gives [0,12]; adding [2,4] to [10,12] inserts it first; a span already
		/// inside a stored one changes nothing.
		/// </summary>
		public BXWeekScheduleHourSpanSequence Add(BXWeekScheduleHourSpan span)
		{
			if (span == null)
				return this;

			if (InternalItems.Count == 0)
			{
				InternalItems.Add(span);
				return this;
			}

			int firstIndex = -1;
			int countInner = 0;
			var newOuter = new BXWeekScheduleHourSpan();

			for (int i = 0; i < InternalItems.Count; i++)
			{
				BXWeekScheduleHourSpan item = InternalItems[i];
				if (item.FromHourOfWeek <= span.FromHourOfWeek && item.TillHourOfWeek >= span.TillHourOfWeek)
					return this;

				if (item.FromHourOfWeek >= span.FromHourOfWeek)
				{
					if (firstIndex < 0)
					{
						// A stored span starting at or after the new one means the merged span
						// starts where the new one does.
						newOuter.FromHourOfWeek = span.FromHourOfWeek;
						firstIndex = i;
					}

					// This item starts after the new span ends, so nothing further can overlap;
					// the merged span closes at the later of its current end and the new span's end.
					if (item.FromHourOfWeek > span.TillHourOfWeek)
					{
						newOuter.TillHourOfWeek = Math.Max(newOuter.TillHourOfWeek, span.TillHourOfWeek);
						break;
					}
					else
					{
						newOuter.TillHourOfWeek = Math.Max(item.TillHourOfWeek, span.TillHourOfWeek);
						countInner++;
					}
				}
				else if (item.TillHourOfWeek >= span.FromHourOfWeek)
				{
					if (firstIndex < 0)
					{
						// This stored span starts earlier but reaches the new span's start,
						// touching included, so the merged span starts at the stored start.
						newOuter.FromHourOfWeek = item.FromHourOfWeek;
						firstIndex = i;
					}
					newOuter.TillHourOfWeek = Math.Max(item.TillHourOfWeek, span.TillHourOfWeek);
					countInner++;
				}
			}

			// countInner stored spans from firstIndex are replaced by the merged span. When
			// countInner is 0 the new span is inserted before the first later span; with no
			// overlap and no later span it is appended.
			if (firstIndex >= 0)
			{
				InternalItems.RemoveRange(firstIndex, countInner);
				InternalItems.Insert(firstIndex, newOuter);
			}
			else
			{
				InternalItems.Add(span);
			}
			return this;
		}

		/// <summary>
		/// Sums the part of start..finish that lies inside the spans, one calendar day per pass,
		/// counting whole hours and then correcting by the minutes past the hour at each end.
		/// Example: span [0,24], Monday 09:30 to 17:15 gives 8 h − 30 min + 15 min = 7 h 45 min.
		/// </summary>
		public long GetDurationInTicks(DateTime start, DateTime finish)
		{
			if (InternalItems.Count == 0)
				return 0;

			// With one span covering the whole week, every moment of the range counts.
			if (InternalItems.Count == 1 && InternalItems[0].FromHourOfWeek == 0 && InternalItems[0].TillHourOfWeek == 168)
				return (finish - start).Ticks;

			long result = 0;

			DateTime nextDayDate = start.Date.AddDays(1);

			int startMs, finishMs;

			do
			{
				int startHour = BXWeekScheduleHourSpan.GetHourOfWeek(start, out startMs);
				int finishHour = BXWeekScheduleHourSpan.GetHourOfWeek(nextDayDate <= finish ? nextDayDate : finish, out finishMs);
				// A pass ending at Monday 00:00 reports hour 0; reading it as 168 keeps it after a
				// Sunday start.
				if (finishHour < startHour)
					finishHour = 168;

				foreach (BXWeekScheduleHourSpan span in InternalItems)
				{
					if (startHour > span.TillHourOfWeek || finishHour < span.FromHourOfWeek)
						continue; // not intersection

					result += TimeSpan.FromHours(Math.Min(finishHour, span.TillHourOfWeek) - Math.Max(startHour, span.FromHourOfWeek)).Ticks;

					// The start hour is only partly inside the range, so the minutes already gone
					// are taken off.
					if (startHour >= span.FromHourOfWeek && startHour < span.TillHourOfWeek && startMs != 0)
						result -= TimeSpan.FromMilliseconds(startMs).Ticks;

					// The minutes past the finish hour lie inside the span but are not counted by
					// the whole-hour difference.
					if (finishHour < span.TillHourOfWeek && finishMs != 0)
						result += TimeSpan.FromMilliseconds(finishMs).Ticks;
				}

				// After the first pass start is a midnight, so startMs is 0 from then on.
				start = nextDayDate;
				nextDayDate = nextDayDate.AddDays(1);
			}
			while (nextDayDate <= finish.Date.AddDays(1));

			return result;
		}

		#region IEnumerable<BXWeekScheduleHourSpan> Members

		public IEnumerator<BXWeekScheduleHourSpan> GetEnumerator()
		{
			return InternalItems.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return InternalItems.GetEnumerator();
		}

		#endregion
	}

	#region JSON serialization

	public class BXWeekScheduleHourSpanJSONConverter : JavaScriptConverter
	{
		private DateTimeFormatInfo _dfi;
		private string[] _dayNames;

		public BXWeekScheduleHourSpanJSONConverter(DateTimeFormatInfo dfi)
		{
			if (dfi == null)
				throw new ArgumentNullException("dfi");
			_dfi = dfi;
		}

		public DateTimeFormatInfo DateTimeFormatInfo
		{
			get { return _dfi; }
		}

		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return
					new ReadOnlyCollection<Type>(
						new List<Type>(new[] {typeof (BXWeekScheduleHourSpan), typeof(BXWeekScheduleHourSpanSequence)}));
			}
		}

		/// <summary>
		/// Only single spans are written; any other object, a sequence included, gives an empty
		/// dictionary. For example, [118,120] gives Friday 22 to Friday 24.
		/// </summary>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			var span = obj as BXWeekScheduleHourSpan;
			if (span == null)
				return new Dictionary<string, object>();

			var result = new Dictionary<string, object>();

			DayOfWeek day;
			int hour;

			span.GetFrom(out day, out hour);
			result.Add("startDayName", GetDayName(day));
			result.Add("startHour", hour);

			span.GetTill(out day, out hour);
			result.Add("finishDayName", GetDayName(day));
			result.Add("finishHour", hour);

			return result;
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Only sequences are built; a request for any other type gives null.
			if (type != typeof(BXWeekScheduleHourSpanSequence))
				return null;

			object startDayName, startHour, finishDayName, finishHour;
			if (!dictionary.TryGetValue("startDayName", out startDayName)
				|| !dictionary.TryGetValue("startHour", out startHour)
				|| !dictionary.TryGetValue("finishDayName", out finishDayName)
				|| !dictionary.TryGetValue("finishHour", out finishHour))
			{
				return null;
			}

			// Unknown day names give null. An empty day name, a non-numeric value or an hour out
			// of range throws, and the catch below turns that into null.
			try
			{
				DayOfWeek? startDay = GetDay(Convert.ToString(startDayName));
				DayOfWeek? finishDay = GetDay(Convert.ToString(finishDayName));

				bool customDurations = startDay.HasValue && finishDay.HasValue;
				if (!customDurations)
					return null;

				int fromDay = (int)startDay;
				int fromHour = Convert.ToInt32(startHour);

				var result = new List<BXWeekScheduleHourSpan>();
				// Each day before the finish day gets a span from fromHour to 24, wrapping from
				// Saturday (6) to Sunday (0). Example: Friday 22 to Saturday 6 gives [118,120] and
				// [120,126], which Add merges into [118,126].
				while (fromDay != (int)finishDay)
				{
					result.Add(new BXWeekScheduleHourSpan(
						BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)fromDay, fromHour),
						BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)fromDay, 24)));
					if (fromDay < 6)
						fromDay++;
					else
						fromDay = 0;

					if (fromHour != 0)
						fromHour = 0;
				}
				result.Add(new BXWeekScheduleHourSpan(
						BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)fromDay, fromHour),
						BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)fromDay, Convert.ToInt32(finishHour))));

				var value = new BXWeekScheduleHourSpanSequence();
				for (int i = 0; i < result.Count; i++)
					value.Add(result[i]);
				return value;
			}
			catch (Exception)
			{ /*empty*/ }

			return null;
		}

		private string GetDayName(DayOfWeek day)
		{
			// ShortestDayNames starts with Sunday like DayOfWeek, so the enum value is the index;
			// the array is cached on first use.
			if (_dayNames == null)
				_dayNames = _dfi.ShortestDayNames;
			return _dayNames[(int)day];
		}

		private DayOfWeek? GetDay(string dayName)
		{
			if (string.IsNullOrEmpty(dayName))
				throw new ArgumentException("Is not defined!", "dayName");

			if (_dayNames == null)
				_dayNames = _dfi.ShortestDayNames;

			// Names match regardless of case; the index of the match is the DayOfWeek value.
			string caseInsesitive = dayName.ToUpperInvariant();
			for (int i = 0; i < _dayNames.Length; i++)
			{
				string dn = _dayNames[i].ToUpperInvariant();
				if (string.Equals(dn, caseInsesitive, StringComparison.InvariantCulture))
				{
					return (DayOfWeek)Enum.Parse(typeof (DayOfWeek), i.ToString());
				}
			}
			return null;
		}
	}

	#endregion
}
