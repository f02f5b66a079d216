/*
 * Ordered list of wizard steps with unique IDs and a current index. Add and Insert give a step
 * without an ID a generated one, reject a duplicate ID using an ordinal comparison, link the step
 * back to this collection, and select the first step when the list goes from empty to one item.
 * Remove unlinks the step and pulls the current index back inside the list. The current index is
 * either -1 or a valid position.
 */
using System;
using System.Collections;
using Nordenex.UI;

namespace Nordenex.UI
{
	public class BXPageAsDialogWizardStepCollection : CollectionBase
	{
	#region Fields

		/// <summary>
		/// -1 means no step is current, and then IsCurrent is false for every step.
		/// </summary>
		private int _currentIndex = -1;

	#endregion

		public int CurrentIndex
		{
			get
			{
				return _currentIndex;
			}
			set
			{
				// -1 is always accepted; any other value must lie in 0..Count-1. With 3 steps,
				// setting 3 throws.
				if(value != -1 && (value < 0 || value >= Count))
					throw new ArgumentOutOfRangeException("value");

				_currentIndex = value;
			}
		}

		public BXPageAsDialogWizardStep this[int index]
		{
			get
			{
				return (BXPageAsDialogWizardStep)List[index];
			}
			set
			{
				// Only the OnValidate type check applies to this setter: no ID check and no
				// Collection link.
				List[index]=value;
			}
		}

		public int Add(BXPageAsDialogWizardStep value)
		{
			if(value == null)
				throw new ArgumentNullException("value");

			if(string.IsNullOrEmpty(value.ID))
				value.ID = NewStepId();

			if(FindIndexById(value.ID, false) >= 0)
				throw new InvalidOperationException(string.Format("Item with ID = '{0}' already exists!", value.ID));

			value.Collection = this;
			int result = List.Add(value);

			// Only the change from empty to one item selects index 0; later adds leave the current
			// index as it is.
			if(Count == 1)
				_currentIndex = 0; //Select first item if item is just added

			return result;
		}

		/// <summary>
		/// An ID built from the current UTC time, for example "Step_" followed by the
		/// DateTime.ToBinary value, with "_1", "_2", ... added while a step already has it.
		/// </summary>
		private string NewStepId()
		{
			string baseId = string.Format("Step_{0}", DateTime.UtcNow.ToBinary().ToString());
			string id = baseId;
			// When "Step_X" is taken, the loop tries "Step_X_1", then "Step_X_2", and so on until
			// an ID is free.
			for(int n = 1; FindIndexById(id, false) >= 0; n++)
				id = baseId + "_" + n.ToString();
			return id;
		}

		public int IndexOf(BXPageAsDialogWizardStep value)
		{
			return List.IndexOf(value);
		}

		public void Insert(int index, BXPageAsDialogWizardStep value)
		{
			if(value == null)
				throw new ArgumentNullException("value");

			if(string.IsNullOrEmpty(value.ID))
				value.ID = NewStepId();

			//Check ID existence
			if(FindIndexById(value.ID, false) >= 0)
				throw new InvalidOperationException(string.Format("Item with ID = '{0}' already exists!", value.ID));

			value.Collection = this;
			List.Insert(index, value);

			if(Count == 1)
				_currentIndex = 0; //Select first item if item is just added
		}

		public void Remove(BXPageAsDialogWizardStep value)
		{
			if(value == null)
				throw new ArgumentNullException("value");

			if(IndexOf(value) < 0)
				throw new InvalidOperationException("Item is not found!");

			List.Remove(value);
			value.Collection = null;
			// Only clamps the index to the end. Removing the last of 3 steps while index 2 is
			// current gives 1, and removing the only step gives -1.
			if(_currentIndex >= Count)
				_currentIndex = Count - 1;
		}

		public bool Contains(BXPageAsDialogWizardStep value)
		{
			return List.Contains(value);
		}

		public int FindIndexById(string id, bool ignoreCase)
		{
			// A null or empty ID throws, so a step without an ID can never be found by this
			// method.
			if(string.IsNullOrEmpty(id))
				throw new ArgumentException("Is not defined!", "id");

			int count = List.Count;
			for(int i = 0; i < count; i++)
			{
				if(string.Compare(((BXPageAsDialogWizardStep)List[i]).ID, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0)
					return i;
			}
			return (-1);
		}

		protected override void OnValidate(object value)
		{
			// The type must match exactly, so instances of a class derived from the step type are
			// rejected.
			if(value.GetType() != typeof(BXPageAsDialogWizardStep))
				throw new ArgumentException(
					string.Format("Value must be of type {0}!", typeof(BXPageAsDialogWizardStep).ToString()),
					"value"
				);
		}
	}
}
