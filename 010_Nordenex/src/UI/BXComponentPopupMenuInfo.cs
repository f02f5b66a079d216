using System;
using System.Collections.Generic;

using Nordenex.Configuration;
using Nordenex.Services;
using Nordenex.Components;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Поддерживаемые операции popup-меню компонента.</para>
	/// </summary>
	public class BXComponentPopupMenuInfo
	{
		#region Fields
		private BXComponentPopupMenuStandardOperation mSupportedOperations;
		private Dictionary<BXShowMode, string> mButton4OpenPopupMenuIconCssClassDic = null;
		private BXCreateCustomComponentToolbarPopupMenuItems mCreateCustomPopupMenuItems = null;
		private BXCreateComponentContentMenuItems mCreateComponentContentMenuItems = null;
		#endregion
		#region Constructors
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса <see cref="BXComponentPopupMenuInfo">BXComponentPopupMenuInfo</see>.</para>
		/// </summary>
		public BXComponentPopupMenuInfo()
		{
        }
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса <see cref="BXComponentPopupMenuInfo">BXComponentPopupMenuInfo</see>.</para>
		/// </summary>
		/// <param name="supportedOperations">
		/// <para>Стандартные операции popup-меню компонента.</para>
		/// </param>
		public BXComponentPopupMenuInfo(BXComponentPopupMenuStandardOperation supportedOperations)
		{
			this.mSupportedOperations = supportedOperations;
		}
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса <see cref="BXComponentPopupMenuInfo">BXComponentPopupMenuInfo</see>.</para>
		/// </summary>
		/// <param name="supportedOperations">
		/// <para>Стандартные операции popup-меню компонента.</para>
		/// </param>
		/// <param name="createPopupMenuItems">
		/// <para>Делегат, создающий кастомые пункты popup-меню компонента.</para>
		/// </param>
		public BXComponentPopupMenuInfo(BXComponentPopupMenuStandardOperation supportedOperations, BXCreateCustomComponentToolbarPopupMenuItems createPopupMenuItems)
		{
			this.mSupportedOperations = supportedOperations;
			this.mCreateCustomPopupMenuItems = createPopupMenuItems;
		}
		#endregion
		#region Properties
		/// <summary>
		/// <para>Поддерживаемые стандартные операции popup-меню компонента.</para>
		/// </summary>
		public BXComponentPopupMenuStandardOperation SupportedOperations
		{
			get { return mSupportedOperations; }
			set { mSupportedOperations = value; }
		}
		#endregion
		#region Methods
		/// <summary>
		/// <para>Определяет, поддерживает ли компонента предоставленную операцию popup-меню.</para>
		/// </summary>
		/// <param name="operation">Операция popup-меню компонента> для проверки.</param>
		/// <returns><b>True</b> если компонента поддерживает операцию; в противном случае <b>false</b>.</returns>
		public bool IsOperationSupported(BXComponentPopupMenuStandardOperation operation)
		{
			// All requested bits must be set. With A|B supported, asking for A gives true and
			// asking for A|C gives false. An operation with no bits set always gives true.
			return (mSupportedOperations & operation) == operation;
		}
		/// <summary>
		/// <para>Имя css-класса картинки стандартной операции popup-меню по-умолчанию.</para>
		/// </summary>
		/// <param name="operation">
		/// <para>Стандартная операция popup-меню.</para>
		/// </param>
		/// <returns>
		/// <para>Имя css-класса картинки операции.</para>
		/// </returns>
		/// <exception cref="System.InvalidOperationException">
		/// <para>
		/// Неверное значение перечисления BXComponentPopupMenuStandardOperation: '0'. 
		/// 'None', комбибации значений или неизвестное одиночное значение!
		/// </para>
		/// </exception>
		public static string StandardOperationIconCssClass(BXComponentPopupMenuStandardOperation operation)
		{
			// Only single operations match a case. Combined flags go to default and throw.
			switch (operation)
			{
				case BXComponentPopupMenuStandardOperation.EditParameters:
					return "icon parameters-2";
				case BXComponentPopupMenuStandardOperation.CopyTemplate:
					return "icon copy-2";
				case BXComponentPopupMenuStandardOperation.EditTemplate:
					return "icon edit-2";
				case BXComponentPopupMenuStandardOperation.EditCssFile:
					return "icon edit-css";
				case BXComponentPopupMenuStandardOperation.RefreshCache:
					return "icon del-cache";
				default:
					throw new InvalidOperationException(string.Format("Inavid 'BXComponentPopupMenuStandardOperation' value: '0'. 'None',  combined value or unknown single value!", operation.ToString()));
			}
		}
		/// <summary>
		/// <para>Имя стандартной операции popup-меню по-умолчанию.</para>
		/// </summary>
		/// <param name="operation">
		/// <para>Стандартная операция popup-меню.</para>
		/// </param>
		/// <returns>
		/// <para>Имя операции.</para>
		/// </returns>
		/// <exception cref="System.InvalidOperationException">
		/// <para>
		/// Неверное значение перечисления BXComponentPopupMenuStandardOperation: '0'. 
		/// 'None', комбибации значений или неизвестное одиночное значение!
		/// </para>
		/// </exception>
		public static string StandardOperationName(BXComponentPopupMenuStandardOperation operation)
		{
			switch (operation)
			{
				case BXComponentPopupMenuStandardOperation.EditParameters:
					return Nordenex.Services.BXLoc.GetModuleMessage("main", "ComponentPopupMenuInfo.StandardOperationName.EditParameters");
				case BXComponentPopupMenuStandardOperation.CopyTemplate:
					return Nordenex.Services.BXLoc.GetModuleMessage("main", "ComponentPopupMenuInfo.StandardOperationName.CopyTemplate");
				case BXComponentPopupMenuStandardOperation.EditTemplate:
					return Nordenex.Services.BXLoc.GetModuleMessage("main", "ComponentPopupMenuInfo.StandardOperationName.EditTemplate");
				case BXComponentPopupMenuStandardOperation.EditCssFile:
					return Nordenex.Services.BXLoc.GetModuleMessage("main", "ComponentPopupMenuInfo.StandardOperationName.EditCssFile");
				case BXComponentPopupMenuStandardOperation.RefreshCache:
					return Nordenex.Services.BXLoc.GetModuleMessage("main", "ComponentPopupMenuInfo.StandardOperationName.RefreshCache");
				default:
					throw new InvalidOperationException(string.Format("Inavid 'BXComponentPopupMenuStandardOperation' value: '0'. 'None',  combined value or unknown single value!", operation.ToString()));
			}
		}
		/// <summary>
		/// <para>Устанавливает имя css-класса картинки кнопки открытия popup-меню для заданного режима.</para>
		/// </summary>
		/// <param name="showMode">
		/// <para>Режим, для которого будет устанавливаться картинка.</para>
		/// </param>
		/// <param name="value">
		/// <para>Имя css-класса картинки.</para>
		/// </param>
		/// <exception cref="System.InvalidOperationException">
		/// <para>
		///  Режим '0': для него запрещено изменять иконку, 
		///  т.к. к нему не привязано popup-меню!
		/// </para>
		/// </exception>
		public void SetButton4OpenPopupMenuIconCssClass(BXShowMode showMode, string value)
		{
			// View mode has no popup menu, so giving it an icon is refused.
			if (showMode == BXShowMode.View)
			{
				throw new InvalidOperationException(string.Format("View mode is not allowed!", showMode));
			}
			// The dictionary is only created when a first non-empty value is stored.
			if (this.mButton4OpenPopupMenuIconCssClassDic == null)
			{
				if (!String.IsNullOrEmpty(value))
				{
					this.mButton4OpenPopupMenuIconCssClassDic = new Dictionary<BXShowMode, string>();
					this.mButton4OpenPopupMenuIconCssClassDic.Add(showMode, value);
				}
			}
			else
			{
				if (this.mButton4OpenPopupMenuIconCssClassDic.ContainsKey(showMode))
				{
					if (!String.IsNullOrEmpty(value))
					{
						this.mButton4OpenPopupMenuIconCssClassDic[showMode] = value;
					}
					else
					{
						// An empty value removes the override, so the getter falls back to the
						// built-in class for the mode.
						this.mButton4OpenPopupMenuIconCssClassDic.Remove(showMode);
					}
				}
				else if (!String.IsNullOrEmpty(value))
				{
					this.mButton4OpenPopupMenuIconCssClassDic.Add(showMode, value);
				}
			}
		}
		/// <summary>
		/// <para>Получает имя css-класса картинки кнопки открытия popup-меню для заданного режима.</para>
		/// </summary>
		/// <param name="showMode">
		/// <para>Режим, для которого будет возвращаться name css-класса картинки.</para>
		/// </param>
		/// <returns>
		/// <para>Имя css-класса картинки для заданного режима.</para>
		/// </returns>
		/// <exception cref="System.InvalidOperationException">
		/// <para>
		///  Режим '0': для него запрещено изменять иконку, 
		///  т.к. к нему не привязано popup-меню!
		/// </para>
		/// </exception>
		/// <exception cref="System.NotSupportedException">
		/// <para>Режим '0' не поддерживается.</para>
		/// </exception>
		public virtual string GetButton4OpenPopupMenuIconCssClass(BXShowMode showMode)
		{
			// A stored override wins over the defaults below.
			if (this.mButton4OpenPopupMenuIconCssClassDic != null && this.mButton4OpenPopupMenuIconCssClassDic.ContainsKey(showMode))
			{
				return this.mButton4OpenPopupMenuIconCssClassDic[showMode];
			}
			// Configurator and Editor have built-in classes. View and any other mode throw.
			switch (showMode)
			{
				case BXShowMode.Configurator:
					return "configure-icon";		// configure icon
				case BXShowMode.Editor:
					return "edit-icon"; 		// edit icon
				case BXShowMode.View:
					throw new InvalidOperationException(string.Format("View mode is not allowed!", showMode));
				default:
					throw new NotSupportedException(string.Format("'{0}' is not supported BXShowMode!", Enum.GetName(typeof(BXShowMode), showMode)));
			}
		}
		/// <summary>
		/// <para>Делегат, создающий кастомные пункты popup-меню компонента.</para>
		/// </summary>
		/// <remarks>
		/// <para>
		/// Если установить в значение отличное от <b>null</b>, 
		/// то компонента будет считаться поддерживающей eжим редактирования!
		/// </para>
		/// </remarks>
		public BXCreateCustomComponentToolbarPopupMenuItems CreateCustomPopupMenuItems
		{
			get { return this.mCreateCustomPopupMenuItems; }
			set { this.mCreateCustomPopupMenuItems = value; }
		}
		/// <summary>
		/// <para>Делегат, формирующий пункты popup-меню компонента.</para>
		/// </summary>
		/// <remarks>
		/// <para>
		/// Если установить в значение отличное от <b>null</b>, 
		/// то компонента будет считаться поддерживающей eжим редактирования!
		/// </para>
		/// </remarks>
		public BXCreateComponentContentMenuItems CreateComponentContentMenuItems
		{
			get { return this.mCreateComponentContentMenuItems; }
			set { this.mCreateComponentContentMenuItems = value; }
		}
		#endregion
	}
}
