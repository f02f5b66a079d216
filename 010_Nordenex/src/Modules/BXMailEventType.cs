/*
 * Describes a mail event type and turns commands into outgoing mail events. ProcessCommand builds
 * a BXMailerEvent from the type's Id, a site and the command parameters, sends it, and records an
 * Ok result under the Id. The Events name list is bound to its owner and reports every add,
 * replace, remove and clear to BXMailEventTypeManager, so that manager's hash follows the list.
 * Display texts come from custom overrides when set, otherwise from localized module messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Nordenex;
using Nordenex.Services;

namespace Nordenex.Modules
{
	public class BXMailEventType
	{
		/// <summary>
		/// When set, these replace the localized name and description; setting null brings back the
		/// lookup.
		/// </summary>
		private string customDescription;
		private string customName;

		internal void ProcessCommand(BXCommand command)
		{
			BXMailerEvent evt = new BXMailerEvent();
			evt.Template = this.Id;
			// An explicit non-null "@site" parameter wins. Otherwise the current site's Id is
			// used, or an empty string when there is no current site.
			if (command.Parameters.ContainsKey("@site") && command.Parameters["@site"] != null)
			{
				evt.Site = command.Parameters["@site"].ToString();
			}
			else
			{
				BXSite site = BXSite.Current;
				evt.Site = site != null ? site.Id : string.Empty;
			}

			// A converter that returns true has filled the parameters itself. With no converter,
			// or when it returns false, each non-null parameter whose key does not start with "@"
			// is copied as a string, so "@site" never reaches the event parameters.
			if (this._ParamConverter == null || !this._ParamConverter(command, evt.Parameters))
			{
				foreach (KeyValuePair<string, object> p in command.Parameters)
				{
					if (!p.Key.StartsWith("@") && p.Value != null)
					{
						evt.Parameters[p.Key] = p.Value != null ? p.Value.ToString() : string.Empty;
					}
				}
			}

			evt.Send();
			command.CommandResultDictionary.Add(this.Id, new BXCommandResult(BXCommandResultType.Ok));
		}

		#region Constructor

		private string _Id = string.Empty;
		private string _Name = string.Empty;
		private string _Module = string.Empty;
		private string _Description = string.Empty;

		/// <summary>
		/// The id must not be null or empty. The events collection is created here so that it is
		/// bound to this instance.
		/// </summary>
		public BXMailEventType(string id)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentNullException("id");

			_Id = id;
			_Events = new BXMailerEventTypeEventsCollection(this);
		}

		#endregion

		public string Id { get { return _Id; } }
		public string ModuleId
		{
			get { return _Module; }
			// Null is stored as an empty string, here and in NameLid and DescriptionLid.
			set
			{
				if (value == null)
					value = string.Empty;
				_Module = value;
			}
		}
		public string NameLid
		{
			get { return _Name; }
			set
			{
				if (value == null)
					value = "";
				_Name = value;
			}
		}
		public string DescriptionLid
		{
			get { return _Description; }
			set
			{
				if (value == null)
					value = "";
				_Description = value;
			}
		}

		private BXMailerEventTypeEventsCollection _Events;
		public Collection<string> Events { get { return _Events; } }

		private BXMailerEventTypeParamConverter _ParamConverter;
		public BXMailerEventTypeParamConverter ParamConverter
		{
			get { return _ParamConverter; }
			set { _ParamConverter = value; }
		}

		public string DisplayName
		{
			get
			{
				return customName ?? BXLoc.GetModuleMessage(this.ModuleId, this.NameLid);
			}
		}
		public string DisplayDescription
		{
			get
			{
				return customDescription ?? BXLoc.GetModuleMessage(this.ModuleId, this.DescriptionLid);
			}
		}

		public void SetCustomName(string text)
		{
			customName = text;
		}

		public void SetCustomDescription(string text)
		{
			customDescription = text;
		}
	}

	/// <summary>
	/// Each change to the list is mirrored into BXMailEventTypeManager as a name paired with the
	/// owner.
	/// </summary>
	internal class BXMailerEventTypeEventsCollection : Collection<string>
	{
		private BXMailEventType _Owner;

		internal BXMailerEventTypeEventsCollection(BXMailEventType owner)
		{
			this._Owner = owner;
		}

		protected override void SetItem(int index, string item)
		{
			// The old name is read before the base replaces it, so it can be removed from the hash
			// afterwards.
			string oldEventName = this[index];
			base.SetItem(index, item);

			BXMailEventTypeManager.RemoveFromHash(oldEventName, this._Owner);
			BXMailEventTypeManager.AddToHash(item, this._Owner);
		}

		protected override void InsertItem(int index, string item)
		{
			base.InsertItem(index, item);
			BXMailEventTypeManager.AddToHash(item, this._Owner);
		}

		protected override void RemoveItem(int index)
		{
			// The name must be read before removal, because the index no longer holds it
			// afterwards.
			string oldEventName = this[index];
			base.RemoveItem(index);
			BXMailEventTypeManager.RemoveFromHash(oldEventName, this._Owner);
		}

		protected override void ClearItems()
		{
			// Names are removed from the hash while the list still holds them; base.ClearItems
			// empties the list afterwards.
			foreach (string name in this)
			{
				BXMailEventTypeManager.RemoveFromHash(name, this._Owner);
			}
			base.ClearItems();
		}
	}
}
