/*
 * Holds the settings of one command entry as simple properties. The designer shows it as an
 * expandable sub-object, and edits to it notify the owning property. The constructor that takes a
 * CommandType applies the standard command values through SetStandardCommand.
 */
using System.ComponentModel;

namespace Nordenex.UI
{
	[TypeConverterAttribute(typeof(ExpandableObjectConverter))]
	public class CommandItem
	{
		/// <summary>
		/// Starts at User, the first enum member, which matches the DefaultValue on
		/// ItemCommandType.
		/// </summary>
		private CommandType _itemCommandType;

		private string _userCommandID;

		private string _onClickScript = "";

		private bool _default = false;

		private bool _disabled = false;

		private bool showConfirmDialog = false;

		private string _iconClass;

		private string _title;

		private string _text;

		private string _confirmDialogText = "";

		[NotifyParentProperty(true), DefaultValue("")]
		public string UserCommandId
		{
			set
			{
				_userCommandID = value;
			}
			get
			{
				return _userCommandID;
			}
		}

		[DefaultValue(""), NotifyParentProperty(true)]
		public string ItemTitle
		{
			set
			{
				_title = value;
			}
			get
			{
				return _title;
			}
		}

		[DefaultValue(""), NotifyParentProperty(true)]
		public string ItemText
		{
			set
			{
				_text = value;
			}
			get
			{
				return _text;
			}
		}

		[DefaultValue(""), NotifyParentProperty(true)]
		public string OnClickScript
		{
			set
			{
				_onClickScript = value;
			}
			get
			{
				return _onClickScript;
			}
		}

		[DefaultValue(""), NotifyParentProperty(true)]
		public string IconClass
		{
			set
			{
				_iconClass = value;
			}
			get
			{
				return _iconClass == null ? _iconClass : _iconClass.ToString();
			}
		}

		[DefaultValue(false), NotifyParentProperty(true)]
		public bool Default
		{
			set
			{
				_default = value;
			}
			get
			{
				return _default;
			}
		}

		[NotifyParentProperty(true), DefaultValue(false)]
		public bool Disabled
		{
			set
			{
				_disabled = value;
			}
			get
			{
				return _disabled;
			}
		}

		[DefaultValue(false), NotifyParentProperty(true)]
		public bool ShowConfirmDialog
		{
			set
			{
				showConfirmDialog = value;
			}
			get
			{
				return showConfirmDialog;
			}
		}

		[NotifyParentProperty(true), DefaultValue("")]
		public string ConfirmDialogText
		{
			set
			{
				_confirmDialogText = value;
			}
			get
			{
				return _confirmDialogText;
			}
		}

		[DefaultValue(CommandType.User), NotifyParentProperty(true)]
		public CommandType ItemCommandType
		{
			set
			{
				_itemCommandType = value;
			}
			get
			{
				return _itemCommandType;
			}
		}

		public CommandItem()
		{
		}

		public CommandItem(CommandType ctype)
		{
			SetStandardCommand(ctype);
		}

		/// <summary>
		/// Always sets the type and clears the click script. For User it also resets the flags and
		/// the text, title, icon and command id to empty values. Separator and any other type leave
		/// those fields unchanged. The confirmation settings are not touched in any case.
		/// </summary>
		public void SetStandardCommand(CommandType ctype)
		{
			ItemCommandType = ctype;
			OnClickScript = "";
			switch (ctype)
			{
				case CommandType.User:
					Default = false;
					Disabled = false;
					IconClass = "";
					ItemTitle = "";
					ItemText = "";
					UserCommandId = "";
					break;
				case CommandType.Separator:
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// User is the first member and therefore the default value of a new field of this type.
		/// </summary>
		public enum CommandType { User, Separator }
	}
}
