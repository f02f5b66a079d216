/*
 * Edits a custom-field filter parameter stored on a component as one serialized name-to-value bag.
 * SettingsFromComponent parses that bag, and the parameter definition supplies the custom fields.
 * Each field whose type resolves gets a public editor wrapped in EditorWrapper. Rendering emits,
 * per editor, a caption link that toggles a hidden "Enable" input and shows or hides a container
 * holding the editor. On postback, enabled fields are saved through their editors into a property
 * collection and copied into the bag, disabled ones are removed, and SettingsToComponent writes
 * the bag back as a string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

using Nordenex.Components;
using Nordenex.DataTypes;
using System.Web.UI;
using System.Collections.Specialized;
using Nordenex.Components.Editor;


namespace Nordenex.UI
{
	public class BXComponentParameterViewCustomFieldFilter
		: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		/// <summary>
		/// Keys are field names; a key being present is what marks filtering by that field as
		/// enabled when rendering.
		/// </summary>
		private BXParamsBag<object> _values = null;
		private BXCustomField[] _customFields = null;

		/// <summary>
		/// Lazily built editor list; null means it is rebuilt from CustomFields on the next read of
		/// InternalValueEditors.
		/// </summary>
		private List<EditorWrapper> _valueEditors = null;

		public BXComponentParameterViewCustomFieldFilter(
			BXComponent component, string parameterKey
			)
			: base(component, parameterKey)
		{ }

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.CustomFieldFilter; }
		}

		public BXParamsBag<object> Values
		{
			// Reads never return null: a missing bag is replaced by an empty one on first access.
			get { return _values ?? (_values = new BXParamsBag<object>()); }
			// Private so only SettingsFromComponent swaps the bag; clearing both caches forces
			// fields and editors to be rebuilt against the new values.
			private set
			{
				_valueEditors = null;
				_customFields = null;
				_values = value;
			}
		}

		protected BXCustomField[] CustomFields
		{
			get
			{
				if (_customFields != null)
					return _customFields;

				BXParam parameter = null;
				BXParamCustomFieldFilter customFieldFilter = null;

				// If the key is absent or its definition is not a BXParamCustomFieldFilter, an
				// empty array is cached, so no editors and no field rows are produced.
				if (Component.ParamsDefinition.TryGetValue<BXParam>(ParameterKey, out parameter)
					&& (customFieldFilter = parameter as BXParamCustomFieldFilter) != null
					)
				{
					return _customFields = customFieldFilter.CustomFields;
				}

				return _customFields = new BXCustomField[0];
			}
		}

		private string GetEnableFiltrationByFieldInputUniqueID(BXCustomField f)
		{
			if (f == null)
				throw new ArgumentNullException("f");

			// Name of the hidden enable input. For UniqueID "ctl1$p" and field "F" this gives
			// "ctl1$p$Enable$F"; RenderControl writes it and LoadPostData reads it back, so both
			// must use this method.
			return this.UniqueID + "$" + "Enable" + "$" + f.Name;
		}

		protected List<EditorWrapper> InternalValueEditors
		{
			get
			{
				if (_valueEditors != null)
					return _valueEditors;

				_valueEditors = new List<EditorWrapper>();

				if (CustomFields.Length > 0)
				{
					for (int i = 0; i < CustomFields.Length; i++)
					{
						BXCustomField cf = CustomFields[i];
						BXCustomType ct = BXCustomTypeManager.GetCustomType(cf.CustomTypeId);
						// Fields whose custom type cannot be resolved are skipped, so the editor
						// list can be shorter than CustomFields.
						if (ct != null)
						{
							BXCustomTypePublicEdit editor = ct.CreatePublicEditor();
							// The editor is bound to its field before it is wrapped, and before
							// any Load or Render call.
							editor.Init(cf);
							_valueEditors.Add(new EditorWrapper(this, editor, cf, ct));
						}
					}
				}

				return _valueEditors;
			}
		}

		protected override void SettingsFromComponent()
		{
			string parameterKey = this.ParameterKey;

			try
			{
				// Any failure while parsing the stored string falls back to an empty bag, which
				// renders every field as disabled.
				this.Values = BXParamsBag<object>.FromString(this.Component.Parameters.GetString(parameterKey, string.Empty));
			}
			catch
			{
				this.Values = new BXParamsBag<object>();
			}
		}

		protected override void SettingsToComponent()
		{
			// When suppressed, the component parameter keeps its previous value.
			if (this.SuppressSettingsToComponent)
				return;

			string parameterKey = this.ParameterKey;

			this.Component.Parameters[parameterKey] = this.Values.ToString();
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteBeginTag("div");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID));
			writer.WriteAttribute("class", "bx-parameter-custom-field-filter-container");
			writer.Write(HtmlTextWriter.TagRightChar);

			// A hidden input named with UniqueID puts this control's key into the post collection,
			// which ASP.NET uses to route post data to LoadPostData.
			writer.WriteBeginTag("input");
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(this.UniqueID));
			writer.WriteAttribute("type", "hidden");
			writer.Write(" />");

			foreach (EditorWrapper ew in InternalValueEditors)
			{
				BXCustomField cf = ew.Field;
				BXCustomType ct = ew.FieldType;

				object value = null;
				// hasValue drives three things: whether the editor is preloaded, the initial
				// enable flag, and whether the container starts hidden.
				bool hasValue = Values.TryGetValue<object>(cf.Name, out value);

				if (hasValue)
				{
					BXCustomProperty bcfP = new BXCustomProperty(cf.Name, cf.Id, ct.DbType, cf.Multiple, value, ct.IsFile);
					ew.Load(bcfP);
				}

				// These IDs are shared by the onclick script and by the elements it looks up, so
				// they must be built identically here.
				string enableElementID = ClientID + ClientIDSeparator + "Enable" + ClientIDSeparator + cf.Name;
				string containerElementID = ClientID + ClientIDSeparator + "Container" + ClientIDSeparator + cf.Name;
				// Boolean fields in the Field view are rendered inline in a span on the caption's
				// line rather than in a separate block.
				bool doNotMakeDivBlock = string.Equals(cf.CustomTypeId.ToUpperInvariant(), "NORDENEX.SYSTEM.BOOLEAN", StringComparison.Ordinal) && (cf.Settings.GetInt("view", 0) == (int)CFView.Field);

				writer.WriteBeginTag("div");
				writer.Write(HtmlTextWriter.TagRightChar);

				writer.WriteBeginTag("a");
				writer.WriteAttribute("href", "#");
				// The script flips the hidden input between '0' and '1' and hides or shows the
				// container to match; returning false stops the "#" link from navigating.
				writer.WriteAttribute("onclick", 
					String.Format(
						"var enabledEl = document.getElementById('{0}'); var containetEl = document.getElementById('{1}'); "
							+ "if(enabledEl.value != '0'){{ "
								+ "enabledEl.value = '0'; containetEl.style.display = 'none'; "
							+ "}}else{{ "
								+ "enabledEl.value = '1'; containetEl.style.display = ''; "
							+ "}} "
							+ "return false;"
					, enableElementID, containerElementID));
				writer.Write(HtmlTextWriter.TagRightChar);
				writer.Write(HttpUtility.HtmlEncode(ew.FieldCaption));
				writer.WriteEndTag("a");

				writer.WriteBeginTag("input");
				writer.WriteAttribute("id", enableElementID);
				writer.WriteAttribute("name", GetEnableFiltrationByFieldInputUniqueID(cf));
				writer.WriteAttribute("type", "hidden");
				writer.WriteAttribute("value", (hasValue ? "1" : "0"));
				writer.Write(" />");

				// In the block case the row div opened above is closed first, so the container div
				// becomes its sibling. In the inline case the span stays inside the row div, and
				// both are closed after the editor.
				if (doNotMakeDivBlock)
					writer.WriteBeginTag("span");
				else
				{
					writer.WriteEndTag("div");
					writer.WriteBeginTag("div");
				}

				writer.WriteAttribute("id", containerElementID);

				if (!hasValue)
					writer.WriteAttribute("style", "display:none;");

				writer.Write(HtmlTextWriter.TagRightChar);

				if (doNotMakeDivBlock)
					writer.Write(' ');

				ew.Render(writer);

				if (doNotMakeDivBlock)
				{
					writer.WriteEndTag("span");
					writer.WriteEndTag("div");
				}
				else
				{
					writer.WriteEndTag("div");
				}
			}

			writer.WriteEndTag("div");
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(
			string postDataKey, NameValueCollection postCollection
			)
		{
			this.ArePostDataReceived = true;

			BXCustomPropertyCollection cpc = new BXCustomPropertyCollection();
			foreach (EditorWrapper ew in InternalValueEditors)
			{
				// Only an exact "1" enables a field; a missing enable input counts as disabled.
				if (String.Equals(postCollection[GetEnableFiltrationByFieldInputUniqueID(ew.Field)], "1", StringComparison.Ordinal))
				{
					ew.Save(cpc);
				}
				else
				{
					// The null entry marks the field for removal in the second loop.
					cpc[ew.Field.Name] = null;
				}
			}

			foreach (KeyValuePair<string, BXCustomProperty> kv in cpc)
			{
				BXCustomProperty cp = kv.Value;
				if (cp != null)
				{

					// Multiple-valued properties store their Values collection; single ones store
					// Value.
					if (cp.IsMultiple)
						Values[kv.Key] = cp.Values;
					else
						Values[kv.Key] = cp.Value;
				}
				else
				{
					Values.Remove(kv.Key);
				}

			}

			// Reports loaded data on every postback, whether or not anything changed.
			this.AreSettingsLoadedFromPostData = true;

			return this.AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion

		#region IParamClientSideActionParticipantControl Members

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return this.ClientID;
		}

		#endregion

		/// <summary>
		/// Wraps one editor with its field and derives per-field names, so the editor posts and
		/// reads under a name unique to that field.
		/// </summary>
		protected class EditorWrapper
		{
			private BXComponentParameterViewCustomFieldFilter _parent = null;
			private BXCustomTypePublicEdit _editor = null;
			private BXCustomField _field = null;
			private BXCustomType _fieldType = null;

			private string _uniqueID = null;
			private string _clientID = null;

			public EditorWrapper(
				BXComponentParameterViewCustomFieldFilter parent, BXCustomTypePublicEdit editor, BXCustomField field, BXCustomType fieldType
				)
			{
				if (parent == null)
					throw new ArgumentNullException("parent");
				_parent = parent;

				if (editor == null)
					throw new ArgumentNullException("editor");
				_editor = editor;

				if (field == null)
					throw new ArgumentNullException("field");
				_field = field;

				// The type may be null here; FieldType resolves it lazily from the field's type
				// id.
				_fieldType = fieldType;
			}

			public BXCustomTypePublicEdit Editor
			{
				get { return _editor; }
			}

			public BXCustomField Field
			{
				get { return _field; }
			}

			public string FieldCaption
			{
				get { return _field.TextEncoder.Decode(_field.EditFormLabel); }
			}

			public BXCustomType FieldType
			{
				get { return _fieldType ?? (_fieldType = BXCustomTypeManager.GetCustomType(_field.CustomTypeId)); }
			}

			public string UniqueID
			{
				// For parent "ctl1$p" and field "F" this gives "ctl1$p$F". Render and Save use the
				// same name, so the editor saves from the inputs it rendered.
				get { return _uniqueID ?? (_uniqueID = _parent.UniqueID + "$" + _field.Name); }
			}

			public string ClientID
			{
				get { return _clientID ?? (_clientID = _parent.ClientID + "_" + _field.Name); }
			}

			public void Load(BXCustomProperty prop)
			{
				_editor.Load(prop);
			}

			public void Render(HtmlTextWriter writer)
			{
				_editor.Render(UniqueID, ClientID, writer);
			}

			public void Save(BXCustomPropertyCollection storage)
			{
				_editor.DoSave(UniqueID, storage, null);
			}
		}
	}
}
