/*
 * Wizard result of type Action that carries a step name, an action name and a bag of parameters.
 * All three are set only by the constructor, unchecked, so any may be null, and are exposed
 * through read-only properties.
 */
using System;
using Nordenex.DataTypes;

namespace Nordenex.UI.Wizards
{
	/// <summary>
	/// Результат работы беседника, указывающий, что необходимо выполнить внешнюю задачу.
	/// </summary>
	public sealed class BXWizardResultAction : BXWizardResult
	{
		private string step;
		private string action;
		private BXCommonBag parameters;

		public string Step
		{
			get
			{
				return step;
			}
		}

		public string Action
		{
			get
			{
				return action;
			}
		}

		public BXCommonBag Parameters
		{
			get
			{
				return parameters;
			}
		}

		public BXWizardResultAction(string step, string action, BXCommonBag parameters)
			: base(BXWizardResultType.Action)
		{
			this.step = step;
			this.action = action;
			this.parameters = parameters;
		}
	}
}
