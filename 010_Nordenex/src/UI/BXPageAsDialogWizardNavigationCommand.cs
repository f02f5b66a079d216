/*
 * Describes one navigation command of a page-as-dialog wizard: an ID, a command type, an optional
 * target step ID and client script to call. Static helpers turn a command type into a short name
 * ("prev", "next", "finish", "cancel") and into a handler name built from that name. The
 * CommandType setter rejects Cancel, so an instance never holds that type.
 */
using System;
using System.Xml.Serialization;

namespace Nordenex.UI
{
	public sealed class BXPageAsDialogWizardNavigationCommand
	{
	#region Fields

		private string _id = string.Empty;
		/// <summary>
		/// A command created without a type keeps Complete, whose name is "finish".
		/// </summary>
		private BXPageAsDialogWizardCommandType _commandType = BXPageAsDialogWizardCommandType.Complete;
		private string _targetStepID = string.Empty;
		private string _onCallClientScript = string.Empty;

	#endregion

	#region Constructors

		public BXPageAsDialogWizardNavigationCommand()
		{
		}

		public BXPageAsDialogWizardNavigationCommand(string id)
		{
			ID = id;
		}

		/// <summary>
		/// This constructor goes through the CommandType setter, so passing Cancel throws
		/// NotSupportedException here.
		/// </summary>
		public BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType commandType)
		{
			CommandType = commandType;
		}

		public BXPageAsDialogWizardNavigationCommand(string id, BXPageAsDialogWizardCommandType commandType)
		{
			ID = id;
			CommandType = commandType;
		}

	#endregion

	#region Methods

		/// <summary>
		/// Only the four listed types have names; any other enum value throws
		/// InvalidOperationException.
		/// </summary>
		public static string GetNameByType(BXPageAsDialogWizardCommandType commandType)
		{
			switch(commandType)
			{
				case BXPageAsDialogWizardCommandType.GoToPrevious:
					return "prev";
				case BXPageAsDialogWizardCommandType.GoToNext:
					return "next";
				case BXPageAsDialogWizardCommandType.Complete:
					return "finish";
				case BXPageAsDialogWizardCommandType.Cancel:
					return "cancel";
				default:
					throw new InvalidOperationException(
						string.Format("'{0}' is unknown value of {1} in current context!",
							Enum.GetName(typeof(BXPageAsDialogWizardCommandType), commandType),
							typeof(BXPageAsDialogWizardCommandType).ToString()
						)
					);
			}
		}

		/// <summary>
		/// Prefixes "on" to the name: GoToNext gives "onnext" and Complete gives "onfinish". An
		/// unknown type throws from GetNameByType.
		/// </summary>
		public static string GetHandlerNameByType(BXPageAsDialogWizardCommandType commandType)
		{
			return string.Format("on{0}", GetNameByType(commandType));
		}

	#endregion

	#region Properties

		public string ID
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		public BXPageAsDialogWizardCommandType CommandType
		{
			get
			{
				return _commandType;
			}
			set
			{
				// Assigning the value already held returns before any check, so setting Complete
				// on a new command always succeeds.
				if(_commandType == value)
					return;

				// Cancel is refused even though GetNameByType can name it, and the field keeps its
				// previous type.
				if(value == BXPageAsDialogWizardCommandType.Cancel)
					throw new NotSupportedException(
						string.Format("'{0}' is not supported in current context!",
							Enum.GetName(typeof(BXPageAsDialogWizardCommandType), value)
						)
					);

				_commandType = value;
			}
		}

		public string TargetStepID
		{
			get
			{
				return _targetStepID;
			}
			set
			{
				_targetStepID = value;
			}
		}

		public string OnCallClientScript
		{
			get
			{
				return _onCallClientScript;
			}
			set
			{
				_onCallClientScript = value;
			}
		}

	#endregion
	}
}
