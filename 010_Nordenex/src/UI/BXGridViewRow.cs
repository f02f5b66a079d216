/*
 * Supplies grid row and popup menu event types. Command arguments arrive as one string that is
 * split on '$'. The popup click args read the first part as a row index and use it to fetch that
 * row's RowArgument. Each row carries its popup menu and allowed command ids, which
 * JSONSerializeCommandsList turns into a JSON array of command indexes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Nordenex.Services;
using System.Web.Caching;
using Nordenex.Services.Js;
using System.Collections.Specialized;
using Nordenex.UI;
using Nordenex.DataLayer;
using System.Security.Permissions;
using System.Web.UI.WebControls.Adapters;

namespace Nordenex.UI
{
	public class CommandItemEventArgs : CommandEventArgs
	{
		internal string[] ArgsArray;

		public string[] GetEventArgsArray()
		{
			return ArgsArray;
		}
		public CommandItemEventArgs(string command, string args)
			: base(command, args)
		{
			if (args != null)
				ArgsArray = args.Split('$');
		}
	}

	public class BXPopupMenuClickEventArgs : CommandItemEventArgs
	{
		private int _eventRowIndex;
		private bool _cancel;
		private object _popupSender;
		private object _rowArgument;

		public int EventRowIndex
		{
			get { return _eventRowIndex; }
		}

		public object PopupSender 
		{
			get { return _popupSender; }
		}

		public object RowArgument
		{
			get { return _rowArgument; }
		}
		public bool Cancel
		{
			get { return _cancel; }
			set { _cancel = value; }
		}

		public BXPopupMenuClickEventArgs(CommandItemEventArgs e, object XPopupSender)
			: base(e.CommandName, (string)e.CommandArgument)
		{
			Cancel = false;
			_popupSender = XPopupSender;

			if (e == null)
				throw new InvalidOperationException();

			this.ArgsArray = e.GetEventArgsArray();
		}

		public void TryParseArguments()
		{
			if (GetEventArgsArray() != null && GetEventArgsArray().Length > 0)
			{
				short a;
				// A part that is not a valid Int16 gives 0, because TryParse sets a to 0, so "abc"
				// and "40000" both select row 0. With no parts the index is left unchanged.
				Int16.TryParse(GetEventArgsArray()[0], out a);
				_eventRowIndex = (int)a;
			}
		}

		public void LoadRowArgument(GridViewRowCollection gvrc)
		{
			_rowArgument = null;
			if (gvrc == null)
				return;
			// An index out of range, or a row that is not a BXGridViewRow, leaves RowArgument
			// null.
			if (EventRowIndex>=0 && EventRowIndex<gvrc.Count)			
			{
				BXGridViewRow row = gvrc[EventRowIndex] as BXGridViewRow;
				if (row != null)
					_rowArgument = ((BXGridViewRow)gvrc[EventRowIndex]).RowArgument;
			}
		}
	}

	public class BXGridViewRow : GridViewRow
	{
		public BXPopupPanel PopupMenu;
		public object RowArgument; 
		public string[] AllowedCommandsList;

		internal bool userDataCreated = false;
		private Dictionary<string, object> userData;
		public Dictionary<string, object> UserData
		{
			get
			{
				if (userData == null)
				{
					// Marks that UserData has been read at least once.
					userDataCreated = true;
					userData = new Dictionary<string, object>();
				}

				return userData;
			}
		}

		public BXGridViewRow(int rowIndex, int dataItemIndex, DataControlRowType rowType, DataControlRowState rowState)
			:base(rowIndex,dataItemIndex,rowType,rowState)
		{
			this.PopupMenu = null;
			this.RowArgument = null;
			this.AllowedCommandsList = null;
		}
		/// <summary>
		/// Maps each allowed id to the index of the first non-separator command with that
		/// UserCommandId. An empty id becomes -1, and an id with no match is dropped. Then any -1
		/// at either end or next to another -1 is removed. Example: ids ["",edit,"","",del,""] with
		/// edit at 0 and del at 2 give [-1,0,-1,-1,2,-1], which becomes "[0,-1,2]".
		/// </summary>
		public string JSONSerializeCommandsList()
		{
			//no commands - return empty string
			if (PopupMenu == null || PopupMenu.Commands.Count == 0 || AllowedCommandsList == null || AllowedCommandsList.Length == 0)
				return string.Empty;

			List<string> cmdIndexes = new List<string>();

			//list of allowed commands indexes
			foreach (string commandId in this.AllowedCommandsList)
			{
				if (string.IsNullOrEmpty(commandId))
					cmdIndexes.Add("-1");
				else
				{
					for (int i = 0; i < PopupMenu.Commands.Count; i++)
					{
						CommandItem cmdItem = this.PopupMenu.Commands[i];
						if (cmdItem.ItemCommandType != CommandItem.CommandType.Separator && commandId == cmdItem.UserCommandId)
						{
							cmdIndexes.Add(i.ToString());
							break;
						}
					}
				}
			}

			//removing extra
			for (int i = 0; i < cmdIndexes.Count; i++)
				if (cmdIndexes[i] == "-1"
					&& (
						i == 0 || i == cmdIndexes.Count - 1 || (cmdIndexes[i-1] == "-1") || (cmdIndexes[i+1] == "-1")
					)
				)
				{
					cmdIndexes.RemoveAt(i);
					// Steps back so that the entry shifted into slot i is checked as well.
					i--;
				}

			return "[" + string.Join(",", cmdIndexes.ToArray()) + "]";
		}
	}
	public class BXGridViewGetSettingsQueryStringEventArgs : EventArgs
	{
		internal NameValueCollection query = null;
		public NameValueCollection Query
		{
			get
			{
				// Created lazily as an empty collection from ParseQueryString, whose ToString
				// renders a URL-encoded query string.
				return this.query ?? (this.query = System.Web.HttpUtility.ParseQueryString(""));
			}
		}
	}
}
