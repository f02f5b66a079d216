using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Nordenex.Main;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Представляет информацию по действиям используемым модулем PERFORMANCE для сбора статистической информации и вывода рекомендаций.
	/// </summary>
	public sealed class BXPromoActionPolicyInfo
	{
		#region private static List<BXPromoActionPolicyInfo> items = null
		private static List<BXPromoActionPolicyInfo> items = null;
		#endregion
		#region private static object itemLock = new object()
		private static object itemLock = new object();
		#endregion

		private BXPromoActionPolicy policy;
		private string title;

		#region Конструктор

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="policy">Действие.</param>
		public BXPromoActionPolicyInfo(BXPromoActionPolicy policy)
		{
			this.policy = policy;
		}


		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="policy">Действие.</param>
		/// <param name="title">Наименование действия для вывода в административном интерфейсе.</param>
		public BXPromoActionPolicyInfo(BXPromoActionPolicy policy, string title)
		{
			this.policy = policy;
			this.title = title;
		}
		#endregion

		/// <summary>
		/// Действие.
		/// </summary>
		public BXPromoActionPolicy Policy
		{
			get
			{
				return this.policy;
			}
		}


		/// <summary>
		/// Наименование действия для вывода в административном интерфейсе.
		/// </summary>
		public string Title
		{
			get
			{
				if (this.title == null)
				{
					// The title is looked up once from the module messages by the enum name and
					// then cached.
					this.title = BXMain.GetModuleMessage("PromoActionPolicy." + this.policy.ToString("G"), false);
				}
				return this.title;
			}
		}
			


		#region private static BXPromoActionPolicyInfo FindItem(BXPromoActionPolicy policy)
		/// <summary>
		/// Ищет в кэше информацию по действию.
		/// </summary>
		/// <param name="policy">Действие.</param>
		/// <returns>Информация по действию или значение <see langword="null" />.</returns>
		private static BXPromoActionPolicyInfo FindItem(BXPromoActionPolicy policy)
		{
			// Called outside the lock in GetPolicyInfo as a fast path; the lock only guards adding
			// items.
			if (items == null || items.Count == 0)
			{
				return null;
			}
			int i = items.FindIndex(obj => obj.policy == policy);
			if (i < 0)
			{
				return null;
			}
			return items[i];
		}
		#endregion

		#region public static BXPromoActionPolicyInfo GetPolicyInfo(BXPromoActionPolicy policy)
		/// <summary>
		/// Возвращает информацию по действию.
		/// </summary>
		/// <param name="policy">Действие.</param>
		/// <returns>Информация по действию.</returns>
		public static BXPromoActionPolicyInfo GetPolicyInfo(BXPromoActionPolicy policy)
		{
			// Values not defined in the enum give null rather than an entry.
			if (!Enum.IsDefined(typeof(BXPromoActionPolicy), policy))
			{
				return null;
			}
			BXPromoActionPolicyInfo i = FindItem(policy);
			if (i != null)
			{
				return i;
			}
			lock (itemLock)
			{
				// Rechecked under the lock so two threads never add two entries for one policy.
				i = FindItem(policy);
				if (i != null)
				{
					return i;
				}
				i = new BXPromoActionPolicyInfo(policy);
				(items ?? (items = new List<BXPromoActionPolicyInfo>())).Add(i);
				return i;
			}
		}
		#endregion
	}


	/// <summary>
	/// Конвертер для сериализации объекта в формат JSON.
	/// </summary>
	public class BXPromoActionPolicyInfoJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Перечень типов объектов, которые умеет сериализовать данный конвертер.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				yield return typeof(BXPromoActionPolicyInfo);
			}
		}


		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXPromoActionPolicyInfo p = obj as BXPromoActionPolicyInfo;
			// Anything that is not a policy info serializes as an empty object.
			if (p == null)
			{
				return new Dictionary<string, object>();
			}
			return new Dictionary<string, object>
			{
				{"name", p.Policy.ToString("G")},
				{"title", p.Title}
			};
		}


		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Output only: JSON cannot be turned back into a policy info.
			throw new NotSupportedException();
		}
	}
}
