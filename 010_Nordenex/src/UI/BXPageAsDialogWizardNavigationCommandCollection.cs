/*
 * Typed list of a wizard step's navigation commands, built on CollectionBase. The indexer and Add
 * cast to and from the inner list, and OnValidate rejects any value that is not a command,
 * including null, with an ArgumentException.
 */
using System;
using System.Collections;

namespace Nordenex.UI
{
	/// <summary>
	/// Navigation commands of a wizard step, in markup order.
	/// </summary>
	public class BXPageAsDialogWizardNavigationCommandCollection : CollectionBase
	{
		public BXPageAsDialogWizardNavigationCommand this[int index]
		{
			get
			{
				return (BXPageAsDialogWizardNavigationCommand)List[index];
			}
			set
			{
				List[index] = value;
			}
		}

		public int Add(BXPageAsDialogWizardNavigationCommand value)
		{
			return List.Add(value);
		}

		protected override void OnValidate(object value)
		{
			if (!(value is BXPageAsDialogWizardNavigationCommand))
				throw new ArgumentException(
					string.Format("Value must be of type {0}!", typeof(BXPageAsDialogWizardNavigationCommand).ToString()),
					"value"
				);
		}
	}
}
