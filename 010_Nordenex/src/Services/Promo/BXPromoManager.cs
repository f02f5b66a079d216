#region Using Directives

using System;
using System.Collections.Generic;

using Nordenex.Modules;
using Nordenex.Services.Xml;
using Nordenex.Services.Text;
using System.Data.SqlClient;
using Nordenex.DataLayer;
using System.Web.Script.Serialization;
using Nordenex.Services.TypeInfo;
using System.Xml.Serialization;

#endregion

namespace Nordenex.Services.Promo
{
	public static class BXPromoManager
	{
		/// <summary>
		/// Returns collection of all registered promotable entity type infos (e.g. infos for product, promo-category, catalog section etc.)
		/// </summary>
		/// <returns>A collection of registered promotable entity type infos.</returns>
		public static BXTypeInfo[] GetPromotableEntityTypeInfos()
		{
			// Double-checked lazy init: the fast path skips the lock once the array is published.
			// The result is built once per process, so types registered later are not seen.
			if (null != promotableEntityTypeInfos)
			{
				return promotableEntityTypeInfos;
			}

			lock (promotableEntityTypeInfoLock)
			{
				if (null != promotableEntityTypeInfos)
				{
					return promotableEntityTypeInfos;
				}

				List<BXTypeInfo> typeInfoList = new List<BXTypeInfo>();

				// Every module handler that answers Ok contributes one type info or a sequence of
				// them. Other results are silently ignored.
				BXCommand dispatcher = new BXCommand("Nordenex.Main.OnBuildPromotableEntityInfos").Send();
				foreach (BXCommandResult result in dispatcher.CommandResultDictionary.Values)
				{
					if (result.CommandResult == BXCommandResultType.Ok)
					{
						IEnumerable<BXTypeInfo> ti;
						if ((ti = result.Result as IEnumerable<BXTypeInfo>) != null)
							typeInfoList.AddRange(ti);
						else
						{
							BXTypeInfo info;
							if ((info = result.Result as BXTypeInfo) != null)
							{
								typeInfoList.Add(info);
							}
						}
					}
				}

				// Assigned only after the list is complete, so other threads never see a partial
				// array.
				return promotableEntityTypeInfos = typeInfoList.ToArray();
			}
		}

		/// <summary>
		/// Возвращает список фабрик построителей объектов управления правилами стимулирующих скидок.
		/// </summary>
		private static List<IBXPromoFactory> FactoryList
		{
			get
			{
				// Same double-checked caching as the entity type infos, and the factory set is
				// also fixed after the first call.
				if (null != factoryLst)
				{
					return factoryLst;
				}

				lock (factoryLock)
				{
					if (null != factoryLst)
					{
						return factoryLst;
					}

					// The list is filled locally and published to the field only when complete,
					// so a thread on the unlocked fast path never sees it while incomplete.
					List<IBXPromoFactory> list = new List<IBXPromoFactory>();
					BXCommand dispatcher = new BXCommand("Nordenex.Main.OnBuildPromoFactories").Send();

					foreach (BXCommandResult result in dispatcher.CommandResultDictionary.Values)
					{
						if (result.CommandResult == BXCommandResultType.Ok)
						{
							IBXPromoFactory factory;
							if ((factory = result.Result as IBXPromoFactory) != null)
								list.Add(factory);
						}
					}

					return factoryLst = list;
				}
			}
		}

		/// <summary>
		/// поле, содержащие информацию о типизированных сущностях управления правилами стимулирующих скидок, опеделенных в системе
		/// </summary>
		private static BXTypeInfo[] promotableEntityTypeInfos = null;

		/// <summary>
		/// поле, содержащие идентификатор блокировки доступа к информации о типизированных сущностях управления правилами стимулирующих скидок, опеделенных в системе
		/// </summary>
		private static object promotableEntityTypeInfoLock = new object();

		/// <summary>
		/// поле, содержащие фабрики построителей объектов управления правилами стимулирующих скидок
		/// </summary>
		private static List<IBXPromoFactory> factoryLst = null;

		/// <summary>
		/// поле, содержащие идентификатор блокировки доступа к фабрикам построителей объектов управления правилами стимулирующих скидок
		/// </summary>
		private static object factoryLock = new object();

		/// <summary>
		/// Создает объект условия стимулирующей скидки соответствующей указанному типу.		 
		/// </summary>
		/// <param name="typeName">Наименование типа условия.</param>
		/// <param name="ruleId">Идентификатор правила, которому принадлежит условие.</param>
		/// <returns>Объект условия стимулирующей скидки.</returns>
		public static BXPromoCondition CreateCondition(string typeName, int ruleId)
		{
			BXPromoCondition condition = null;

			// The first factory that recognises the name wins, so factory order decides between
			// duplicate type names. Null means no factory knows the type.
			for (int i = 0; i < FactoryList.Count; i++)
			{
				if ((condition = FactoryList[i].CreateCondition(typeName, ruleId)) != null)
				{
					break;
				}
			}

			return condition;
		}

		/// <summary>
		/// Создает объект присваивания стимулирующей скидки соответствующей указанному типу.
		/// </summary>
		/// <param name="typeName">Наименование типа присваивания.</param>
		/// <param name="ruleId">Идентификатор правила, которому принадлежит присваивание.</param>
		/// <returns>Объект присваивания стимулирующей скидки.</returns>
		public static BXPromoAction CreateAction(string typeName, int ruleId)
		{
			BXPromoAction action = null;

			for (int i = 0; i < FactoryList.Count; i++)
			{
				if ((action = FactoryList[i].CreateAction(typeName, ruleId)) != null)
				{
					break;
				}
			}

			return action;
		}

		/// <summary>
		/// Создает объект конфигурации условия стимулирующей скидки в соответствии с указанным именем типа.
		/// </summary>
		/// <param name="typeName">Наименование типа присваивания.</param>
		/// <returns>Объект конфигурации условия стимулирующей скидки.</returns>
		public static BXPromoConditionConfig CreateConfigByConditionTypeName(string typeName)
		{
			BXPromoConditionConfig config = null;

			for (int i = 0; i < FactoryList.Count; i++)
			{
				if ((config = FactoryList[i].CreateConfigByConditionTypeName(typeName)) != null)
				{
					break;
				}
			}

			return config;
		}

		/// <summary>
		/// Создает объект конфигурации присваивания стимулирующей скидки в соответствии с указанным именем типа.
		/// </summary>
		/// <param name="typeName">Наименование типа присваивания.</param>
		/// <returns>Объект конфигурации присваивания стимулирующей скидки.</returns>
		public static BXPromoActionConfig CreateConfigByActionTypeName(string typeName)
		{
			BXPromoActionConfig config = null;

			for (int i = 0; i < FactoryList.Count; i++)
			{
				if ((config = FactoryList[i].CreateConfigByActionTypeName(typeName)) != null)
				{
					break;
				}
			}

			return config;
		}

		/// <summary>
		/// Inquires of the factories, registered in the module, possible
		/// types of conditions for bonus promotions.
		/// </summary>
		/// <returns>A collection of <see cref="BXNestedTypeInfo"/> items,
		/// each of which supplies runtime information about each type of condition.</returns>
		public static BXNestedTypeInfo[] GetConditionInfos()
		{
			List<BXNestedTypeInfo> listAll = null;
			// Factories returning null or empty arrays are skipped, and the list is created only
			// when something is found.
			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXNestedTypeInfo[] condInfos = FactoryList[i].GetConditionInfos();
				if(condInfos != null && condInfos.Length > 0)
				{
					if(listAll == null)
						listAll = new List<BXNestedTypeInfo>();
					listAll.AddRange(condInfos);
				}
			}

			if(listAll == null || listAll.Count == 0)
				return new BXNestedTypeInfo[0];

			// Sorting items in care of NestedTypeInfo.Sort property
			listAll.Sort(delegate(BXNestedTypeInfo x, BXNestedTypeInfo y)
			{
				// Lower Sort values come first, and equal Sort values are ordered by description
				// in the current culture. The subtraction assumes the Sort values are far from the
				// int limits.
				return x.Sort != y.Sort ? x.Sort - y.Sort : String.Compare(x.TypeInfo.Description, y.TypeInfo.Description, StringComparison.CurrentCulture);
			});

			return listAll.ToArray();
		}

		/// <summary>
		/// Inquires of the factories, registered in the module, type condition
		/// of bonus promotions corresponding to the specified type name.
		/// </summary>
		/// <param name="typeName">The name of a managed type of condition.
		/// This value cannot be null or empty string.</param>
		/// <returns>A <see cref="BXNestedTypeInfo"/> object that
		/// supplies runtime information about the specified condition type, if it
		/// is registered in module; otherwise a null reference (or Nothing in Visual Basic).</returns>
		public static BXNestedTypeInfo GetConditionInfo(string typeName)
		{
			// Null or empty names return null without consulting any factory.
			if(String.IsNullOrEmpty(typeName))
				return null;

			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXNestedTypeInfo condInfo = FactoryList[i].GetConditionInfo(typeName);
				if(condInfo != null)
					return condInfo;
			}

			return null;
		}

		/// <summary>
		/// Inquires of the factories, registered in the module, possible
		/// types of assignments for bonus promotions.
		/// </summary>
		/// <returns>A collection of <see cref="BXNestedTypeInfo"/> items,
		/// each of which supplies runtime information about each type of assignment.</returns>
		public static BXNestedTypeInfo[] GetActionInfos()
		{
			List<BXNestedTypeInfo> listAll = null;
			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXNestedTypeInfo[] actInfos = FactoryList[i].GetActionInfos();
				if(actInfos != null && actInfos.Length > 0)
				{
					if(listAll == null)
						listAll = new List<BXNestedTypeInfo>();
					listAll.AddRange(actInfos);
				}
			}

			if(listAll == null || listAll.Count == 0)
				return new BXNestedTypeInfo[0];

			// Sorting items in care of NestedTypeInfo.Sort property
			listAll.Sort(delegate(BXNestedTypeInfo x, BXNestedTypeInfo y)
			{
				return x.Sort != y.Sort ? x.Sort - y.Sort : String.Compare(x.TypeInfo.Description, y.TypeInfo.Description, StringComparison.CurrentCulture);
			});

			return listAll.ToArray();
		}

		/// <summary>
		/// Inquires of the factories, registered in the module, type assignment
		/// of bonus promotions corresponding to the specified type name.
		/// </summary>
		/// <param name="typeName">The name of a managed type of assignment.
		/// This value cannot be null or empty string.</param>
		/// <returns>A <see cref="BXNestedTypeInfo"/> object that
		/// supplies runtime information about the specified assignment type, if it
		/// is registered in module; otherwise a null reference (or Nothing in Visual Basic).</returns>
		public static BXNestedTypeInfo GetActionInfo(string typeName)
		{
			if(String.IsNullOrEmpty(typeName))
				return null;

			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXNestedTypeInfo actInfo = FactoryList[i].GetActionInfo(typeName);
				if(actInfo != null)
					return actInfo;
			}

			return null;
		}

		/// <summary>
		/// Creates all objects derived from the <see cref="BXPromoConditionConfigEditor"/>
		/// registered by factories.
		/// </summary>
		/// <returns>An array of configuration editors of condition, created by factories.</returns>
		public static BXPromoConditionConfigEditor[] CreateConditionConfigEditors()
		{
			List<BXPromoConditionConfigEditor> listEditors = null;

			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXPromoConditionConfigEditor[] arrEditors = FactoryList[i].CreateConditionConfigEditors();
				if(arrEditors != null && arrEditors.Length > 0)
				{
					if(listEditors == null)
						listEditors = new List<BXPromoConditionConfigEditor>();
					listEditors.AddRange(arrEditors);
				}
			}

			// An empty array is returned instead of null when no factory offers editors.
			if(listEditors == null)
				return new BXPromoConditionConfigEditor[0];
			return listEditors.ToArray();
		}

		/// <summary>
		/// Create an object derived from the <see cref="BXPromoConditionConfigEditor"/>
		/// registered by factories.
		/// </summary>
		/// <param name="typeName">The name of the condition configuration editor. This value cannot be null or empty string.</param>
		/// <returns>The editor with specified type, if it created by any
		/// of factories; otherwise a null reference (or Nothing in Visual Basic).</returns>
		public static BXPromoConditionConfigEditor CreateConditionConfigEditor(string typeName)
		{
			if(String.IsNullOrEmpty(typeName))
				return null;
			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXPromoConditionConfigEditor editor = FactoryList[i].CreateConditionConfigEditor(typeName);
				if(editor != null)
					return editor;
			}
			return null;
		}

		/// <summary>
		/// Creates all objects derived from the <see cref="BXPromoActionConfigEditor"/>
		/// registered by factories.
		/// </summary>
		public static BXPromoActionConfigEditor[] CreateActionConfigEditors()
		{
			List<BXPromoActionConfigEditor> listEditors = null;

			for(int i = 0; i < FactoryList.Count; i++)
			{
				BXPromoActionConfigEditor[] arrEditors = FactoryList[i].CreateActionConfigEditors();
				if(arrEditors != null && arrEditors.Length > 0)
				{
					if(listEditors == null)
						listEditors = new List<BXPromoActionConfigEditor>();
					listEditors.AddRange(arrEditors);
				}
			}

			if(listEditors == null)
				return new BXPromoActionConfigEditor[0];
			return listEditors.ToArray();
		}

		/// <summary>
		/// Create an object derived from the <see cref="BXPromoActionConfigEditor"/>
		/// registered by factories.
		/// </summary>
		/// <param name="typeName">The name of the action configuration editor. This value cannot be null or empty string.</param>
		/// <returns>The editor with specified type, if it created by any
		/// of factories; otherwise a null reference (or Nothing in Visual Basic).</returns>
		public static BXPromoActionConfigEditor CreateActionConfigEditor(string typeName)
		{
			if(String.IsNullOrEmpty(typeName))
				return null;

			BXPromoActionConfigEditor editor = null;
			for(int i = 0; i < FactoryList.Count; i++)
			{
				if((editor = FactoryList[i].CreateActionConfigEditor(typeName)) != null)
				{
					break;
				}
			}
			
			return editor;
		}

		/// <summary>
		/// Создаёт объект синхронизатора категорий типизированной сущности и категорий поощрений.
		/// </summary>
		/// <param name="boundEntityTypeId">Наименование типа типизированной сущности, которой принадлежит категории.</param>
		/// <returns>Объект синхронизатора категорий.</returns>
		public static BXPromoVettingSynchronizer CreateVettingSynchronizer(string boundEntityTypeId)
		{
			// No lookup is done for an empty entity type id, and null also means no factory
			// handles it.
			if (String.IsNullOrEmpty(boundEntityTypeId))
				return null;

			BXPromoVettingSynchronizer synchronizer = null;
			for (int i = 0; i < FactoryList.Count; i++)
			{
				if ((synchronizer = FactoryList[i].CreateVettingSynchronizer(boundEntityTypeId)) != null)
				{
					break;
				}
			}

			return synchronizer;
		}
	}
}
