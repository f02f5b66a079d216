using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.Script.Serialization;
using Nordenex.Services.TypeInfo;
using Nordenex.Services.Xml;
using Nordenex.DataLayer;
using Nordenex.Services.Rating;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Класс описывает конфигурацию условия рейтингов.
	/// </summary>
	public class BXRatingPromoConditionConfig : BXPromoConditionConfig
	{
		/// <summary>
		/// Поле содержит идентификатор рейтинга.
		/// </summary>
		private int ratingId;
		/// <summary>
		/// Свойство предоставляет доступ к полю ratingId.
		/// Поле содержит идентификатор рейтинга.
		/// </summary>
		public int RatingId
		{
			get
			{
				return ratingId;
			}
			set
			{
				ratingId = value;
			}
		}

		/// <summary>
		/// Поле содержит граничное значение.
		/// </summary>
		private double threshold = 50;
		/// <summary>
		/// Свойство предоставляет доступ к полю threshold.
		/// Поле содержит граничное значение.
		/// </summary>
		public double Threshold
		{
			get
			{
				return threshold;
			}
			set
			{
				threshold = value;
			}
		}

		/// <summary>
		/// Возвращает наименование xml-тега
		/// </summary>
		/// <returns>наименование xml-тега</returns>
		public static string GetXmlTagName()
		{
			return "ratingPromoCondConfig";
		}

		/// <summary>
		/// Возвращает наименование xml-тега
		/// </summary>
		public virtual string XmlTagName
		{
			get
			{
				return GetXmlTagName();
			}
		}

		/// <summary>
		/// Задает или возвращает тип условия, связанного с данной конфигурацией.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(BXRatingPromoCondition);
			}
		}

		/// <summary>
		/// Выполняет сравнение данной конфигурации с другой.
		/// </summary>
		/// <param name="item">Экземлпяр с которым осуществляется сравнение.</param>
		/// <returns>true, если данная конфигурация и сравниваемая равны между собой, иначе false.</returns>
		public override bool Equals(BXNestedTypeConfig item)
		{
			BXRatingPromoConditionConfig config = item as BXRatingPromoConditionConfig;
			if (config == null)
				return false;
			if (ratingId != config.ratingId)
				return false;
			// Exact double comparison, so 0.1+0.2 and 0.3 count as different configs.
			if (threshold != config.threshold)
				return false;
			return true;
		}

		/// <summary>
		/// Присваивает данной конфигурации свойства указанной.
		/// </summary>
		/// <param name="item">Экземлпяр со значениями которого осуществляется присваивание.</param>
		public override void Assign(BXNestedTypeConfig item)
		{
			BXRatingPromoConditionConfig config = item as BXRatingPromoConditionConfig;
			if (config == null)
				throw new ArgumentException("Must belong to type BXRatingPromoConditionConfig.");

			this.ratingId = config.ratingId;
			this.threshold = config.threshold;
		}
		/// <summary>
		/// Сохраняет объект в поток xml.
		/// </summary>
		/// <param name="writer">Поток xml.</param>
		/// <param name="context">Контекст сериализации.</param>
		public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			writer.WriteStartElement(XmlTagName);
			writer.WriteAttributeString("ratingId", ratingId.ToString());
			// The double is written with the invariant culture so it reads back the same under any
			// server locale.
			writer.WriteAttributeString("threshold", threshold.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		/// <summary>
		/// Читает состояние объекта из потока xml.
		/// </summary>
		/// <param name="reader">Поток xml.</param>
		/// <param name="context">Контекст сериализации.</param>
		public override void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// An element with a different name is left unread and the fields keep their current
			// values. Callers cannot tell this from a successful read.
			if (reader.MoveToContent() != XmlNodeType.Element ||
				!String.Equals(reader.Name, XmlTagName, StringComparison.Ordinal))
			{
				return;
			}

			int mult;
			// A missing or unparsable ratingId attribute reads as 0 instead of failing, so
			// malformed XML still yields a usable config.
			ratingId = (reader.MoveToAttribute("ratingId") && Int32.TryParse(reader.Value, out mult))
						 ? mult
						 : 0;

			double thr;
			// A missing or unparsable threshold reads as 0, not the field default of 50. TryParse
			// here uses the invariant culture, as the JSON path does, and falls back to the
			// current culture for values written with it.
			threshold = (reader.MoveToAttribute("threshold") &&
						 (Double.TryParse(reader.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out thr) ||
						  Double.TryParse(reader.Value, out thr)))
						 ? thr
						 : 0;

			// The reader is returned from the attributes to the element node so the caller can
			// continue from the element.
			reader.MoveToElement();
		}

		#region Реализация интерфейса IBXJSONExternalizable

		/// <summary>
		/// Cериализует состояние объекта в строку, используя указанный сериализатор.
		/// </summary>
		/// <param name="serializer">Сериализатор JSON.</param>
		/// <returns>Словарь содержание сериализованные поля и свойства.</returns>
		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			return new BXRatingPromoConditionConfigJsonConv().Serialize(this, serializer);
		}

		/// <summary>
		/// Десериализует состояние объекта из строки, используя указанный сериализатор json.
		/// </summary>
		/// <param name="dictionary">Словарь содержание сериализованные поля и свойства.</param>
		/// <param name="serializer">Сериализатор JSON.</param>
		public override void Deserialize(
			IDictionary<string, object> dictionary,
			JavaScriptSerializer serializer)
		{
			// The converter builds a fresh instance, and Assign copies its values into this one,
			// so the object's identity is kept.
			this.Assign((BXRatingPromoConditionConfig)new BXRatingPromoConditionConfigJsonConv()
				.Deserialize(dictionary, GetType(), serializer));
		}

		#endregion

		/// <summary>
		/// Both converters are needed because the serialized config embeds a BXRating list, which
		/// the second converter flattens.
		/// </summary>
		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[]{
				new BXRatingPromoConditionConfigJsonConv(),
				new BXRatingSimpleJsonConv()
			};
		}
	}
	public class BXRatingSimpleJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get 
			{
				return new Type[] { typeof(Services.Rating.BXRating) };
			}
		}
		
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			Services.Rating.BXRating cond = obj as Services.Rating.BXRating;
			if (cond== null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>
			{
				{ "id", cond.Id },
				{ "name", cond.Name },
				{ "boundEntityTypeId", cond.BoundEntityTypeId }
			};
		}

		public override object Deserialize(
			IDictionary<string, object> dictionary,
			Type type,
			JavaScriptSerializer serializer)
		{
			// Rating entries are emitted for display only and are never read back into objects.
			throw new NotSupportedException();
		}
	}
	public class BXRatingPromoConditionConfigJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get { return new[] { typeof(BXRatingPromoConditionConfig) }; }
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRatingPromoConditionConfig cond = obj as BXRatingPromoConditionConfig;
			if (cond == null)
				return new Dictionary<string, object>();

			var toRet = new Dictionary<string, object>();

			toRet.Add("ratingId", cond.RatingId);
			toRet.Add("threshold", cond.Threshold);

			// Each serialization queries the database for all active ratings sorted by name. These
			// go to the editor as choices and are not part of the stored state.
			BXFilter filter = new BXFilter(new BXFilterItem(BXRating.Fields.Active, BXSqlFilterOperators.Equal, true));

			BXOrderBy order = new BXOrderBy(new BXOrderByPair(BXRating.Fields.Name, BXOrderByDirection.Asc));

			BXRatingCollection ratings = BXRating.GetList(filter, order, new BXSelect(BXSelectFieldPreparationMode.Normal, BXRating.Fields.Id, BXRating.Fields.Name, BXRating.Fields.BoundEntityTypeId), null);

			// The "ratings" key is absent rather than empty when no rating is active.
			if (ratings.Count > 0)
				toRet.Add("ratings", ratings);

			return toRet;
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type,
									   JavaScriptSerializer serializer)
		{
			// Any requested type other than this exact config type returns null, derived types
			// included.
			if (type != typeof(BXRatingPromoConditionConfig))
				return null;

			BXRatingPromoConditionConfig config = new BXRatingPromoConditionConfig();
			object val;
			if (dictionary.TryGetValue("ratingId", out val))
			{
				// Convert.ToInt32 throws on a non-numeric value rather than defaulting, unlike the
				// XML path.
				config.RatingId = Convert.ToInt32(val);
			}
			if (dictionary.TryGetValue("threshold", out val))
			{
				// Numbers are parsed with the invariant culture so "50.5" reads the same under any
				// server locale.
				config.Threshold = Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			}
			return config;
		}
	}
}
