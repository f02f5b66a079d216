using System;
using Nordenex.DataTypes;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Контекст работы мастера: язык, навигация и сохраняемые между шагами данные.
	/// </summary>
	public class BXWizardContext
	{
		private string locale;
		private BXParamsBag<object> state;
		private BXWizardNavigation navigation;

		public BXWizardContext(string locale, BXParamsBag<object> state, BXWizardNavigation navigation)
		{
			this.locale = locale;
			this.state = state ?? new BXParamsBag<object>();
			this.navigation = navigation;
		}

		/// <summary>Язык</summary>
		public string Locale
		{
			get { return locale; }
		}

		/// <summary>Данные, сохраняемые шагами мастера</summary>
		public BXParamsBag<object> State
		{
			get { return state; }
		}

		/// <summary>Навигация</summary>
		public BXWizardNavigation Navigation
		{
			get { return navigation; }
		}
	}
}
