using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Nordenex.Modules
{
	public delegate bool BXMailerEventTypeParamConverter(BXCommand command, NameValueCollection mailParams);

	public delegate void BXMessageReceiver(BXCommand command);

	public enum BXCommandResultType
	{
		Undefined = 0,
		Ok = 1,
		Cancel = 2,
		Error = 3,
		Ignored = 4,
		// Success is the name most modules set; readers test Ok, so both are one value.
		Success = Ok,
		// The currency module hands its admin menu back as PublicObject; the menu reads Ok.
		PublicObject = Ok,
		// The sale module answers with Return, and its delivery services register as Boolean,
		// Clone or Object while the delivery manager reads Response: all are Ok.
		Return = Ok,
		Response = Ok,
		Boolean = Ok,
		Clone = Ok,
		Object = Ok,
		// Set by the search controller for index entries: new, rewritten, left as they were.
		Added = 5,
		Changed = 6,
		Unchanged = 7,
		// Info blocks: a warning for the caller to show, an indexer's answer, an item left unindexed.
		Warning = 8,
		Ready = 9,
		Stop = 10
	}

	/// <summary>
	/// Install parts combine as bits; All is the union of the five parts.
	/// </summary>
	[Flags]
	public enum BXModuleInstallOptions
	{
		None = 0,
		Files = 1,
		Database = 2,
		Events = 4,
		Data = 8,
		AppConfiguration = 16,
		/// <summary>
		/// A new part must also be added to All, or All will leave it out.
		/// </summary>
		All = Files | Database | Events | Data | AppConfiguration
	}

	/// <summary>
	/// Start and End bound a run, with Info, Warning and Failure items between them.
	/// </summary>
	public enum BXModuleInstallerInfoItemType
	{
		Start = 0,
		Info = 1,
		Warning = 2,
		Failure = 3,
		End = 4
	}

	public interface IBXAdminMenu
	{
		BXAdminMenuItemCollection GetAdminMenu(List<string> arOpenSections);
	}

	public interface IBXMessageReceiver
	{
		void ReceiveMessage(BXCommand command);
	}
}
