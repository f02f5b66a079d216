/*
 * Supplies the editor views for six parameter types (double list with custom add, color, date,
 * password, and the two map initial states). It also supplies the client-side registration scripts
 * for the same types. A static event handler hands the host a factory instance, and the host asks
 * it through Accepts, ProvideEditorView and ProvideWysiwygRegistrator. Each nested view reads its
 * value from the component in SettingsFromComponent and takes posted text through LoadData or
 * LoadPostData. A LoadData result of true means the posted value differs from the held one.
 * SettingsToComponent writes the held value back unless SuppressSettingsToComponent is set.
 * Rendering emits HTML plus inline or startup script whose element IDs are built from ClientID, so
 * server markup and client script must agree on those suffixes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web;

using Nordenex;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.DataTypes;
using Nordenex.Components;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.IO;

namespace Nordenex.UI
{
	using Nordenex.Components.Editor;

	/// <summary>
	/// The attribute marks the class for message dispatch so that the static listener below can be
	/// found; the class is internal and only reachable through that listener.
	/// </summary>
	[BXMessageReceiver]
	internal class BXExtendedComponentParameterViewFactory : IBXComponentParameterViewProvider
	{
		/// <summary>
		/// Exact runtime types this factory handles; Accepts compares against these with type
		/// identity, so a subclass of any listed type is not accepted even though the casts in
		/// ProvideEditorView would match it.
		/// </summary>
		private static readonly Type[] accepts = new Type[]
			{
				typeof(BXParamDoubleListWithCustomAdd),
				typeof(Nordenex.Components.BXParamColor),
				typeof(Nordenex.Components.BXParamDate),
				typeof(Nordenex.Components.BXParamPassword),
				typeof(Nordenex.Components.BXGoogleMapsInitialState),
				typeof(Nordenex.Components.BXYandexMapsInitialState)
			};

		#region Конструктор
		/// <summary>
		/// A private constructor so that instances come only from GetParameterViewProviders; the
		/// factory holds no state, so one instance per request for providers is enough.
		/// </summary>
		private BXExtendedComponentParameterViewFactory() { }
		#endregion

		/// <summary>
		/// Answers the providers query by adding one result keyed by this type's full name, so
		/// repeated calls with the same command reuse one key rather than growing a list of
		/// distinct names.
		/// </summary>
		[BXEventListener("Nordenex.Components.GetParameterViewProviders")]
		public static void GetParameterViewProviders(BXCommand command)
		{
			command.AddCommandResult(
				typeof(BXExtendedComponentParameterViewFactory).FullName,
				new BXCommandResult(BXCommandResultType.Ok, new BXExtendedComponentParameterViewFactory()));
		}

		/// <summary>
		/// Returns true only when the parameter's concrete type is one of the six in accepts; for
		/// example a BXParamColor gives index 1, not -1, so the result is true.
		/// </summary>
		public bool Accepts(BXParam parameter)
		{
			return !(Array.IndexOf(accepts, parameter.GetType()) == -1);
		}

		/// <summary>
		/// Picks the view by trying each cast in turn and returning the first match; the order only
		/// matters if one accepted type derives from another. The map views take no parameter
		/// object because their settings come from the component alone.
		/// </summary>
		public BXComponentParameterView ProvideEditorView(BXParam parameter, BXComponent component, string parameterKey)
		{
			BXParamDoubleListWithCustomAdd param1 = parameter as BXParamDoubleListWithCustomAdd;
			if (param1 != null)
				return new DoubleListWithCustomAddView(component, parameterKey, param1);

			BXParamColor param2 = parameter as BXParamColor;
			if (param2 != null)
				return new ColorView(component, parameterKey, param2);

			BXParamDate param3 = parameter as BXParamDate;
			if (param3 != null)
				return new DateView(component, parameterKey, param3);

			BXParamPassword param4 = parameter as BXParamPassword;
			if (param4 != null)
				return new PasswordView(component, parameterKey, param4);

			BXGoogleMapsInitialState param5 = parameter as BXGoogleMapsInitialState;
			if (param5 != null)
				return new BXGoogleMapsInitialStateView(component, parameterKey);

			
			BXYandexMapsInitialState param6 = parameter as BXYandexMapsInitialState;
			if (param6 != null)
				return new BXYandexMapsInitialStateView(component, parameterKey);
			

			// Reached for any parameter that none of the casts match, including null; callers are
			// expected to have checked Accepts first.
			throw new InvalidOperationException("Parameter type is not supported");
		}

		/// <summary>
		/// Builds the client-side registration for the WYSIWYG editor by delegating to the matching
		/// view's static GetRegistratorFunction. An unmatched parameter yields a registrator whose
		/// RegistratorFunction was never assigned rather than an exception, unlike
		/// ProvideEditorView.
		/// </summary>
		public BXWysiwygEditorRegistrator ProvideWysiwygRegistrator(BXParam parameter, BXComponentParameterViewRegistrationOptions options)
		{
			BXWysiwygEditorRegistrator registrator = new BXWysiwygEditorRegistrator();

			if (parameter is Nordenex.Components.BXParamDoubleListWithCustomAdd)
			{
				registrator.RegistratorFunction = DoubleListWithCustomAddView.GetRegistratorFunction((Nordenex.Components.BXParamDoubleListWithCustomAdd)parameter, options);
			}
			else if (parameter is Nordenex.Components.BXParamColor)
			{
				registrator.RegistratorFunction = ColorView.GetRegistratorFunction((Nordenex.Components.BXParamColor)parameter, options);
			}
			else if (parameter is Nordenex.Components.BXParamDate)
			{
				registrator.RegistratorFunction = DateView.GetRegistratorFunction((Nordenex.Components.BXParamDate)parameter, options);
			}
			else if (parameter is Nordenex.Components.BXParamPassword)
			{
				registrator.RegistratorFunction = PasswordView.GetRegistratorFunction((Nordenex.Components.BXParamPassword)parameter, options);
			}
			else if (parameter is Nordenex.Components.BXGoogleMapsInitialState)
			{
				registrator.RegistratorFunction = BXGoogleMapsInitialStateView.GetRegistratorFunction((Nordenex.Components.BXGoogleMapsInitialState)parameter, options);
			}
			else if (parameter is Nordenex.Components.BXYandexMapsInitialState)
			{
				registrator.RegistratorFunction = BXYandexMapsInitialStateView.GetRegistratorFunction((Nordenex.Components.BXYandexMapsInitialState)parameter, options);
			}

			return registrator;
		}

		/// <summary>
		/// Edits a parameter whose value is an ordered CSV list chosen from the component's offered
		/// values, with extra custom entries the user may type in. The selection lives in
		/// selectedValues between load, post and save, and the available items live in values.
		/// </summary>
		private class DoubleListWithCustomAddView : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			/// <summary>
			/// Settings copied from the parameter at construction so that rendering does not need
			/// the parameter object again; they feed AddCommonData.
			/// </summary>
			private string customValuePrefix;
			private string prompt;
			private string defaultValue;
			private string customValueTextFormat;
			private string addButtonTitle;
			private bool allowDuplicates;
			/// <summary>
			/// Null means nothing is selected; LoadData and GetSelectedValues both produce null
			/// rather than an empty array for an empty value.
			/// </summary>
			private string[] selectedValues;
			/// <summary>
			/// Filled only by SettingsFromComponent; until then it is null and BuildCustomData
			/// emits an empty Items array.
			/// </summary>
			private ListItem[] values;

			public DoubleListWithCustomAddView(BXComponent component, string parameterKey, BXParamDoubleListWithCustomAdd param)
				: base(component, parameterKey)
			{
				customValuePrefix = param.CustomValuePrefix;
				prompt = param.Prompt;
				defaultValue = param.DefaultCustomValue;
				customValueTextFormat = param.CustomValueTextFormat;
				addButtonTitle = param.AddButtonTitle;
				allowDuplicates = param.AllowDuplicates;
			}

			/// <summary>
			/// The getter replaces null with an empty array and stores it, so readers never see
			/// null, while the setter may put null back.
			/// </summary>
			public string[] SelectedValues
			{
				get
				{
					if (selectedValues == null)
						selectedValues = new string[0];
					return selectedValues;
				}
				set { selectedValues = value; }
			}

			/// <summary>
			/// Read-only view of the available items, null-safe in the same way as SelectedValues.
			/// </summary>
			public ListItem[] Values
			{
				get
				{
					if (values == null)
						values = new ListItem[0];
					return values;
				}
			}

			#region Метод LoadData
			/// <summary>
			/// Загружает данные с клиента. Возвращяет True, если загруженные данные
			/// отличаются от текущих данных в компоненте.
			/// </summary>
			/// <param name="dataStr"></param>
			/// <returns></returns>
			private bool LoadData(string dataStr)
			{
				// A null current selection counts as zero items, matching the null list produced
				// for empty posted text.
				int count = selectedValues != null ? selectedValues.Length : 0;
				// Empty or null posted text is treated as no selection without calling the CSV
				// parser.
				List<string> list = !string.IsNullOrEmpty(dataStr) ? BXStringUtility.CsvToList(dataStr) : null;
				// Differing counts already prove a change; for example two held values against
				// three parsed ones sets modified without comparing items.
				bool modified = count != (list != null ? list.Count : 0);
				if (!modified)
				{
					// Only reached with equal counts, so list[i] is in range; when count is zero
					// the loop does nothing and list may be null safely.
					for (int i = 0; i < count; i++)
					{
						// Order is significant: the same items in another order count as a change,
						// matching the ordered selection the list editor produces.
						if (!string.Equals(selectedValues[i], list[i], StringComparison.InvariantCulture))
						{
							modified = true;
							break;
						}
					}
				}
				// The held selection is replaced only on change, and empty input stores null
				// rather than an empty array.
				if (modified)
					selectedValues = list != null ? list.ToArray() : null;
				return modified;
			}
			#endregion

			#region Статические методы
			/// <summary>
			/// Reads the stored CSV for the parameter key and splits it; a missing key and an empty
			/// value both return null.
			/// </summary>
			private static string[] GetSelectedValues(BXComponent component, string parameterKey)
			{
				if (component == null)
					throw new ArgumentNullException("component");
				if (string.IsNullOrEmpty(parameterKey))
					throw new ArgumentException("Is not assigned!", "parameterKey");

				// A missing key is treated like an empty value instead of throwing from the
				// indexer.
				string value = (component.Parameters.ContainsKey(parameterKey)) ? component.Parameters[parameterKey] : string.Empty;
				List<string> list = !string.IsNullOrEmpty(value) ? BXStringUtility.CsvToList(value) : null;
				if (list == null)
					return null;

				return list.ToArray();
			}

			/// <summary>
			/// Builds JS data about component captions.
			/// </summary>
			/// <param name="target">Target string builder.</param>
			private static void BuildCaptions(StringBuilder target, string addButtonTitle)
			{
				// Emits a JS object literal; each localized text is passed through
				// BXJSUtility.Encode before being placed inside single quotes so the literal stays
				// well formed.
				target.Append("{HeaderAvailable:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")));
				target.Append("',HeaderSelected:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")));
				target.Append("',TitleUp:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")));
				target.Append("',TitleDown:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")));
				target.Append("',TitleRemove:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")));
				target.Append("',TitleAddCustom:'");
				// A null addButtonTitle falls back to the localized generic add caption; an empty
				// string is kept as is.
				target.Append(BXJSUtility.Encode(addButtonTitle == null ? BXLoc.GetModuleMessage("main", "Kernel.Add") : addButtonTitle));
				target.Append("'}");
			}

			/// <summary>
			/// Writes the property list shared by both custom-data builders, without the enclosing
			/// braces, so each caller can add its own leading or trailing properties around it.
			/// </summary>
			private static void AddCommonData(StringBuilder target, string customValuePrefix,
				string prompt, string defaultValue, string textFormat, string addButtonTitle, bool allowDuplicates)
			{
				target.Append("Captions:");
				BuildCaptions(target, addButtonTitle);

				target.Append(",UseCsv:true,AllowDuplicates:");
				target.Append(allowDuplicates ? "true" : "false");

				target.Append(",CustomAddOptions:");
				// Doubled braces are literal braces in AppendFormat. The prefix falls back to '@'
				// when the encoded prefix is null. DefaultValue and ValueFormat become JS null
				// rather than an empty quoted string when unset, so the client can tell "not set"
				// from "empty".
				target.AppendFormat("{{Allow:true,Prefix:'{0}',Prompt:'{1}',DefaultValue:{2},ValueFormat:{3}}}",
					BXJSUtility.Encode(customValuePrefix) ?? "@",
					BXJSUtility.Encode(prompt),
					defaultValue != null ? ("'" + BXJSUtility.Encode(defaultValue) + "'") : "null",
					textFormat != null ? ("'" + BXJSUtility.Encode(textFormat) + "'") : "null");
			}

			/// <summary>
			/// Builds the custom data for the WYSIWYG registration from the parameter itself rather
			/// than from view fields, since no view instance exists in that path.
			/// </summary>
			private static void BuildCustomData(StringBuilder target, BXComponentParameterViewRegistrationOptions options, BXParamDoubleListWithCustomAdd param)
			{
				target.Append("{");
				AddCommonData(target, param.CustomValuePrefix, param.Prompt, param.DefaultCustomValue, param.CustomValueTextFormat, param.AddButtonTitle, param.AllowDuplicates);

				target.Append(",Items:");
				// With SkipValueHandling set, both Items and SelectedValues are written as empty
				// arrays and the component's stored values are not read at all.
				if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
					BXComponentParameterViewHelper.ParameterValuesToJsonArray(options.Component, options.ParameterName, target);
				else
					target.Append("[]");

				target.Append(",SelectedValues:");
				if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
					BXComponentParameterViewHelper.ArrayToJson(DoubleListWithCustomAddView.GetSelectedValues(options.Component, options.ParameterName), target);
				else
					target.Append("[]");

				target.Append("}");
			}

			/// <summary>
			/// Builds the custom data for the rendered view. NameForValueInput carries UniqueID,
			/// the same key LoadData looks up in the params bag, so the client control posts its
			/// value under the name the server reads back.
			/// </summary>
			private void BuildCustomData(StringBuilder target)
			{
				target.Append("{NameForValueInput:'");
				target.Append(BXJSUtility.Encode(UniqueID));
				target.Append("',");

				AddCommonData(target, customValuePrefix, prompt, defaultValue, customValueTextFormat, addButtonTitle, allowDuplicates);

				target.Append(",Items:[");

				// The flag starts false and turns true after the first item, so a comma is written
				// before every item except the first.
				bool first = false;
				if (values != null && values.Length > 0)
				{
					foreach (ListItem item in values)
					{
						if (first)
							target.Append(',');
						else
							first = true;

						target.AppendFormat("{{text:'{0}',value:'{1}'}}", BXJSUtility.Encode(item.Text), BXJSUtility.Encode(item.Value));
					}
				}

				target.Append("],SelectedValues:[");

				first = false;

				// Each selected value is written as an encoded single-quoted JS string; a null or
				// empty selection leaves the array empty.
				if (selectedValues != null && selectedValues.Length > 0)
				{
					foreach (string value in selectedValues)
					{
						if (first)
							target.Append(',');
						else
							first = true;
						target.Append('\'');
						target.Append(BXJSUtility.Encode(value));
						target.Append('\'');
					}
				}

				target.Append("]}");
			}


			/// <summary>
			/// Returns JS source for a function that the client calls with registration options.
			/// Null options or an options object with no component throw before any script is
			/// built.
			/// </summary>
			public static string GetRegistratorFunction(BXParamDoubleListWithCustomAdd param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");
				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				StringBuilder buffer = new StringBuilder();


				// The generated function returns null unless it receives a real registration
				// options object, so the double-list view is never created from malformed input.
				buffer.Append(@"function(options){if(!(options&&options instanceof Nordenex.ComponentParameterRegistrationOptions))return null;var customData=options.getCustomData();");
				buffer.Append("var addData=");

				BuildCustomData(buffer, options, param);

				// Copies only properties the client custom data lacks, so values already supplied
				// on the client win over the server-built defaults.
				buffer.Append(@";for(var p in addData)if(!(p in customData))customData[p]=addData[p];");

				buffer.Append("return Nordenex.ComponentParameterViewDoubleList.create(options);}");

				return buffer.ToString();
			}
			#endregion

			/// <summary>
			/// Loads both the current selection and the list of offered items from the component,
			/// keyed by ParameterKey.
			/// </summary>
			protected override void SettingsFromComponent()
			{
				string parameterKey = ParameterKey;
				selectedValues = GetSelectedValues(Component, parameterKey);
				values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, parameterKey);
			}

			/// <summary>
			/// The suppress flag lets the owner skip write-back entirely; otherwise an empty or
			/// null selection is stored as an empty string, not removed.
			/// </summary>
			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				string parameterKey = ParameterKey;
				Component.Parameters[parameterKey] = (selectedValues != null && selectedValues.Length > 0) ? BXStringUtility.ListToCsv(selectedValues) : string.Empty;
			}

			/// <summary>
			/// A bag without this control's UniqueID is read as empty text, which LoadData treats
			/// as clearing the selection.
			/// </summary>
			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
			}

			/// <summary>
			/// The server output is only an empty placeholder div followed by a script; the list
			/// itself is built on the client inside that div.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				// The placeholder ID joins ClientID and a fixed suffix, and the same ID is handed
				// to document.getElementById in the script below, so the two must stay in step.
				string plcID = this.ClientID + ClientIDSeparator + "PlaceHolder";

				writer.AddAttribute(HtmlTextWriterAttribute.Id, plcID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.RenderEndTag();

				StringBuilder buffer = new StringBuilder();
				BuildCustomData(buffer);

				#region JavaScript
				writer.WriteBeginTag("script");
				writer.WriteAttribute("type", "text/javascript");
				writer.Write('>');
				// The format arguments are component client ID, parameter key, this control's
				// client ID, placeholder ID and the custom-data object from BuildCustomData, which
				// is inserted raw as a JS object literal.
				writer.WriteLine("Nordenex.ComponentParameterViewDoubleList.create(Nordenex.ComponentParameterRegistrationOptions.create('{0}','{1}','{2}',document.getElementById('{3}'),true,{4}));",
					Component.ClientID,
					ParameterKey,
					ClientID,
					plcID,
					buffer);
				// Clears the builder after its text has been written; the builder is local and not
				// used afterwards.
				buffer.Length = 0;
				writer.WriteEndTag("script");
				#endregion


			}

			/// <summary>
			/// Marks that post data arrived and records whether it changed the selection; the
			/// return value tells the page framework whether to call RaisePostDataChangedEvent,
			/// which does nothing here.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				this.AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);
				return this.AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }

			/// <summary>
			/// The client ID used for client-side actions is the control's own ID, since the value
			/// input is created by script inside the placeholder.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return this.ClientID;
			}
		}

		/// <summary>
		/// Edits a color as free text with a swatch that previews the typed value and opens a
		/// picker on click. The text is stored in the component unchanged and is compared as is.
		/// </summary>
		private class ColorView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			/// <summary>
			/// The current text; SettingsFromComponent sets it to an empty string when the
			/// parameter is missing.
			/// </summary>
			private string val;

			public ColorView(BXComponent component, string parameterKey, BXParamColor param)
				: base(component, parameterKey)
			{

			}

			/// <summary>
			/// Returns JS source that builds the same input-plus-swatch layout on the client and
			/// wraps it in a view object. The parameter argument is not consulted; only the options
			/// checks can throw.
			/// </summary>
			public static string GetRegistratorFunction(BXParamColor param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");
				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				// string.Format is called with no arguments, so every literal JS brace is doubled
				// to survive formatting; adding a placeholder or an undoubled brace here changes
				// or breaks the output.
				return string.Format(@"
function(options)
{{
   // debugger;
	if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions))
		return null;
	var id = options.getViewId();
	if(!Nordenex.TypeUtility.isNotEmptyString(id))
		id = options.getComponentId() + '_' + options.getParameterName();
	
	var div = document.createElement('DIV');
	var input, indicator, hack;
	div.id = id;
	{{
		var d1 = document.createElement('DIV');
		div.appendChild(d1);		
		{{
			input = document.createElement('INPUT');
			input.type = 'text';					
			input.id = id + '_Value';
			input.className = 'bx-input-parameter';
			d1.appendChild(input);
		}}

		var d2 = document.createElement('DIV');
		div.appendChild(d2);
		d2.style.width = '200px';
		d2.style.height = '5px';
		{{
			var d21 = document.createElement('DIV');
			d2.appendChild(d21);			
			d21.style.border = '1px solid black';
			{{
				var d211 = indicator = document.createElement('DIV');
				d21.appendChild(d211);				
				d211.id = id + '_Pick';
				d211.style.height = '3px'; 
				d211.style.backgroundColor = 'White'; 
			}}
		}}		
	}}
	
	input.onkeyup = function()
	{{
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
	}};
	input.onchange = function()
	{{
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		if (view.changeEvent)
			view.changeEvent.fire(view);
	}};

	var view = 
	{{
		getComponentId: function(){{ return this._componentId; }},
		setComponentId: function(value){{ this._componentId = value;}},
		getParameterName: function(){{ return this._parameterName; }},
		setParameterName: function(value){{ this._parameterName = value; }},
		getValue: function() {{ return input.value; }},
		setValue: function(value) 
		{{ 
			input.value = value; 
			try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		}},
		getCustomData: function()
		{{
			if(this._customData == null)
				this._customData = new Object();
			return this._customData;
		}},
		setCustomData: function(value)
		{{
			this._customData = value;
		}},
		prepare: function()
		{{ 
		
		}},
		addChangeListener: function(listener)
		{{
			if(!this.changeEvent)
				this.changeEvent = new Nordenex.EventPublisher();
			this.changeEvent.addListener(listener);
		}},	
		removeModelStateChangeListener: function(listener)
		{{
			if(this.changeEvent == null) return;
			this.changeEvent.removeListener(listener);
		}}
	}};

	view.setComponentId(options.getComponentId());
	view.setParameterName(options.getParameterName());

	var cdata = options.getCustomData();	
	view.setCustomData(cdata);
	
	if (cdata && cdata.SelectedValues)
		view.setValue(cdata.SelectedValues);

	return Nordenex.ComponentParameterInfo.create(options.getComponentId(), options.getParameterName(), [div], view);
}}
"
	);

			}

			/// <summary>
			/// A missing parameter is read as an empty string.
			/// </summary>
			protected override void SettingsFromComponent()
			{
				val = Component.Parameters.GetString(ParameterKey, "");
			}

			/// <summary>
			/// Stores the text exactly as held, with no normalisation of the color value.
			/// </summary>
			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				Component.Parameters[ParameterKey] = val;
			}

			/// <summary>
			/// Null input is treated as empty; the method returns true only when the text differs
			/// from the held value, using ordinal string equality, so a case-only change counts.
			/// </summary>
			private bool ReadData(string value)
			{
				value = value ?? "";
				if (val == value)
					return false;

				val = value;
				return true;
			}

			/// <summary>
			/// A bag without this control's UniqueID is read as an empty string, so the held color
			/// is cleared and reported as changed when it was not already empty.
			/// </summary>
			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				string value;
				if (!paramsBag.TryGetValue(UniqueID, out value))
					value = "";

				return ReadData(value);
			}

			/// <summary>
			/// Registers the picker stylesheet and scripts on every pre-render before the startup
			/// script that uses them.
			/// </summary>
			protected override void OnPreRender(EventArgs e)
			{
				base.OnPreRender(e);

				BXPage.RegisterThemeStyle("colorpicker.css");
				BXPage.Scripts.RequireUtils();
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXColorPicker.js");

				// The startup script is keyed by this control's type and ClientID, so each color
				// view gets its own script once. It wires the swatch to the picker, keeps the
				// swatch in sync with the input, and on OnBeforeCloseDialog destroys the picker
				// and unregisters its own handler so the handler runs once.
				ScriptManager.RegisterStartupScript(this, GetType(), ClientID, String.Format(@"
	(function() {{
		var picker = new Nordenex.UI.ColorPicker();
		picker.zIndex = 10000;
		
		var indicator = document.getElementById('{0}');
		var input = document.getElementById('{1}');

		indicator.onclick = function()
		{{
			picker.Toggle(
				this, 
				function(sender, color) 
				{{ 
					input.value = color; 
					try {{ indicator.style.backgroundColor = color }} catch(e) {{ indicator.style.backgroundColor = ''}};
				}}
			);
		}};
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};

		input.onkeyup = input.onchange = function()
		{{
			try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		}};

		var handler = function()
		{{
			picker.Destroy();
			picker = null;
			jsUtils.removeCustomEvent('OnBeforeCloseDialog', handler);
		}};

		jsUtils.addCustomEvent('OnBeforeCloseDialog', handler);
	}})();
"
				, ClientID + ClientIDSeparator + "Pick"
				, ClientID + ClientIDSeparator + "Value"), true);
			}

			/// <summary>
			/// Renders an outer div with this control's ID, the text input and the swatch; the
			/// input and swatch IDs must match the two IDs passed to the startup script in
			/// OnPreRender.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				writer.AddStyleAttribute("float", "left");
				writer.AddStyleAttribute("margin-right", "5px");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + ClientIDSeparator + "Value");
				// The input's name is UniqueID, which is the key both LoadData and the post-back
				// path read.
				writer.AddAttribute(HtmlTextWriterAttribute.Name, this.UniqueID);
				writer.AddAttribute(HtmlTextWriterAttribute.Value, val ?? "");
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-input-parameter");
				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();

				writer.RenderEndTag();


				// The swatch markup is written with a format argument for its ID; the literal
				// contains no other placeholders, so the single braces-free markup needs no
				// escaping.
				writer.Write(@"<div style=""width: 25px; height: 25px; float: left""><div style=""border: 1px solid black""><div id=""{0}"" style=""height: 23px; background-color: White; cursor: pointer""></div></div></div>"
					, ClientID + ClientIDSeparator + "Pick");


				writer.RenderEndTag();
			}

			#region IPostBackDataHandler
			/// <summary>
			/// Same post-back flow as the other views: mark data as received and report whether the
			/// posted text changed the held value.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				AreSettingsLoadedFromPostData = ReadData(postCollection[postDataKey]);
				return AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }
			#endregion

			/// <summary>
			/// Client-side actions target the text input rather than the outer div.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID + ClientIDSeparator + "Value";
			}
		}

		/// <summary>
		/// Edits a date parameter. The component stores invariant-culture text, while the input
		/// shows and accepts text in the current culture. Values are converted when read from and
		/// written to the component.
		/// </summary>
		private class DateView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			private string val;
			/// <summary>
			/// Names of client-side JS variables holding the date or date-time format;
			/// GetRegistratorFunction inserts one of them unquoted into the script as an
			/// expression.
			/// </summary>
			private const string JSParamDateFormatName = "dotNetVars.exFormatDate";
			private const string JSParamDateTimeFormatName = "dotNetVars.exFormatDateTime";
			
			/// <summary>
			/// Copied from the parameter; true makes display and the calendar include the time
			/// part.
			/// </summary>
			private bool displayTime;
			public DateView(BXComponent component, string parameterKey, BXParamDate param)
				: base(component, parameterKey)
			{
				displayTime = param.DisplayTime;
			}

			protected override void SettingsFromComponent()
			{
				// The stored invariant text is converted for display; unparseable stored text
				// shows as an empty input.
				val = GetFormattedValueCurrentCulture(Component.Parameters.GetString(ParameterKey, ""));
			}

			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				// Converts the typed text back to invariant form on save; text that parses in
				// neither culture is saved as an empty string.
				Component.Parameters[ParameterKey] = GetFormattedValueInvariantCulture(val);
			}

			private bool ReadData(string value)
			{
				value = value ?? "";
				if (val == value)
					return false;

				// The posted text is kept as typed and converted to invariant form on save.
				val = value;
				return true;
			}

			private bool DisplayTime
			{
				get { return displayTime; }
				set { displayTime = value; }
			}

			/// <summary>
			/// Parses with the invariant culture and formats for the current culture: with time
			/// shown it uses the culture's default date-time format, otherwise only its short date
			/// pattern, so the time part is dropped from display.
			/// </summary>
			protected string GetFormattedValueCurrentCulture(string value)
			{
				CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

				DateTime date;
				if (DateTime.TryParse(value, invariantCulture, DateTimeStyles.None, out date))
				{
					// For a day-first culture such as de-DE, display text puts the day before the
					// month, while the stored invariant text has the month first.
					if (displayTime)
						return date.ToString(CultureInfo.CurrentCulture);
					else
						return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
				}

				// Null, empty or unparseable input all end here.
				return string.Empty;
			}

			/// <summary>
			/// Tries the current culture first and reformats to invariant text. Only if that fails
			/// does it accept text that parses as invariant, returning it unchanged. Text that is
			/// valid in both cultures is therefore read with the current culture's field order.
			/// </summary>
			protected string GetFormattedValueInvariantCulture(string value)
			{
				CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;

				DateTime date;
				if (DateTime.TryParse(value, currentCulture, DateTimeStyles.None, out date))
					return date.ToString(CultureInfo.InvariantCulture);
				// This branch returns the original string, not a reformatted one, so invariant
				// text that arrives here keeps whatever layout it was typed in.
				if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					return value;
					
				return string.Empty;
			}

			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				string value;
				if (!paramsBag.TryGetValue(UniqueID, out value))
					value = "";

				return ReadData(value);
			}

			/// <summary>
			/// Registers the calendar scripts the rendered markup relies on before rendering.
			/// </summary>
			protected override void OnPreRender(EventArgs e)
			{
				base.OnPreRender(e);
				BXCalendarHelper.RegisterScriptFiles();
			}

			protected override void Render(HtmlTextWriter writer)
			{
				// The calendar markup locates the input as this.previousSibling, so nothing may be
				// written between the input and the calendar markup. The value and ID are
				// HTML-encoded; UniqueID is the post-back name.
				writer.Write(string.Format(@"<input name=""{0}"" class=""bx-input-parameter"" value=""{1}"" id=""{2}"" size=""{3}"" />{4}",
					UniqueID,
					HttpUtility.HtmlEncode(this.val),
					HttpUtility.HtmlEncode(ClientID + "_Value"),
					20,
					BXCalendarHelper.GetMarkupByInputElement("this.previousSibling", DisplayTime)));
			}
			
			/// <summary>
			/// Returns JS source for the client date view. The three format arguments are the
			/// calendar script query text, the name of the JS format variable, and the lowercase
			/// display-time flag passed to jsCalendar.Show.
			/// </summary>
			public static string GetRegistratorFunction(BXParamDate param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");
				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				// The query text joins the current culture's two-letter language code with its
				// full name under a cultureName key, so the calendar script is built for the same
				// culture that formats the server-side display.
				CultureInfo uiCulture = System.Globalization.CultureInfo.CurrentCulture;
				CultureInfo dataCulture = BXLoc.CurrentCulture;
				string cultureName = uiCulture.TwoLetterISOLanguageName + "&cultureName=" + uiCulture.Name;

				// The client script loads the calendar script once per document, found by a fixed
				// element ID. It then polls every 100 ms until Nordenex.DateTimeUtility exists
				// before filling the input. getValue converts the shown text back to the 'u'
				// format.
				return string.Format(@"
function(options)
{{
	if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions))
		return null;
    var cdata = options.getCustomData();
    var selValue  = '';
    if (cdata && cdata.SelectedValues)
        selValue=cdata.SelectedValues;
	var id = options.getViewId();
	if(!Nordenex.TypeUtility.isNotEmptyString(id))
		id = options.getComponentId() + '_' + options.getParameterName();
	var methodName = id+'_SetValue';
    var input, hack,img,link;



	var div = document.createElement('DIV');

	
	div.id = id;
	{{
		var d1 = document.createElement('DIV');
		div.appendChild(d1);		
		{{
            input = document.createElement('INPUT');
	        input.type = 'text';					
	        input.id = id + '_Value';
	        input.className = 'bx-input-parameter';
			d1.appendChild(input);
            var sc = document.getElementById('CalendarRegistrationScript');
            if(!sc){{
                sc = document.createElement('SCRIPT');
                sc.id = 'CalendarRegistrationScript';
                sc.src=jsUtils.Path.ToAbsolute('~/nordenex/controls/main/calendarjs.aspx?{0}');
                div.appendChild(sc);

            }}
            link = document.createElement('A');
            d1.appendChild(link);
            link.setAttribute('href','#');
            link.setAttribute('style','border:0px');
            img = document.createElement('IMG');
            img.src=jsUtils.Path.ToAbsolute('~/nordenex/themes/.default/images/calendar/icon.gif');
            img.className='calendar-icon';
            img.onmouseover = function() {{ this.className+=' calendar-icon-hover'; }}; 
            img.onmouseout = function() {{ this.className = this.className.replace(/\s*calendar-icon-hover/ig, ''); }};
            link.appendChild(img);
            
        }}


	}}



    link.onclick = function()
            {{ 
               jsCalendar.Show(this, this.previousSibling, '', '', {2}, '',null,true);
                return false;
            }};

	input.onchange = function()
	{{
		if (view.changeEvent)
			view.changeEvent.fire(view);
	}};



    (function(input,value){{
            window[methodName] = function()
            {{
                if (typeof(Nordenex.DateTimeUtility)=='undefined')
                {{
                    window.setTimeout(window[methodName], 100);
                    return;
                }}

                if (value!='')
                    input.value = jsCalendar.FormatDate(Nordenex.DateTimeUtility.parseLocale(value,'u'),{1}); 
            }};
    }})(input,cdata.SelectedValues)

	var view = 
	{{
		getComponentId: function(){{ return this._componentId; }},
		setComponentId: function(value){{ this._componentId = value;}},
		getParameterName: function(){{ return this._parameterName; }},
		setParameterName: function(value){{ this._parameterName = value; }},
		getValue: function() {{
                return jsCalendar.FormatDate(Nordenex.DateTimeUtility.parseLocale(input.value,Nordenex.DateTimeUtility.getCurrentCultureDateTimeFormat()),'u'); }},
		setValue: function(value) 
		{{
            input.value =value;// Nordenex.DateTimeUtility.formatLocale(value,Nordenex.DateTimeUtility.getCurrentCultureDateTimeFormat());   
		}},
		getCustomData: function()
		{{
			if(this._customData == null)
				this._customData = new Object();
           // if ( this._customData.SelectedValues )
             //   if ( Nordenex.DateTimeUtility.isFormatContainsTime(this._customData.SelectedValues ))
               // this._customData.SelectedValues = Nordenex.DateTimeUtility.formatLocale(this._customData.SelectedValues,'u');

            return this._customData;
		}},
		setCustomData: function(value)
		{{
			this._customData = value;
		}},
		prepare: function()
		{{ 
		
		}},
		addChangeListener: function(listener)
		{{
			if(!this.changeEvent)
				this.changeEvent = new Nordenex.EventPublisher();
			this.changeEvent.addListener(listener);
		}},	
		removeModelStateChangeListener: function(listener)
		{{
			if(this.changeEvent == null) return;
			this.changeEvent.removeListener(listener);
		}}
	}};

	view.setComponentId(options.getComponentId());
	view.setParameterName(options.getParameterName());

    var sc = document.createElement('SCRIPT');
        
    sc.text = 'window[\''+methodName+'\']();';
    div.appendChild(sc);
    view.setCustomData(cdata);
	return Nordenex.ComponentParameterInfo.create(options.getComponentId(), options.getParameterName(), [div], view);
}}
"
	, cultureName, param.DisplayTime ? JSParamDateTimeFormatName : JSParamDateFormatName, param.DisplayTime.ToString().ToLowerInvariant());

			}

			#region IPostBackDataHandler
			/// <summary>
			/// Marks post data as received and stores the posted text as typed; conversion waits
			/// until SettingsToComponent.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				AreSettingsLoadedFromPostData = ReadData(postCollection[postDataKey]);
				return AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }
			#endregion

			/// <summary>
			/// Client-side actions target the text input, whose ID carries the same suffix as in
			/// Render.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID + ClientIDSeparator + "Value";
			}
		}

		/// <summary>
		/// Edits a secret as a password input with browser autocomplete turned off, storing the
		/// text in the component unchanged.
		/// </summary>
		private class PasswordView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			private string val;

			public PasswordView(BXComponent component, string parameterKey, BXParamPassword param)
				: base(component, parameterKey)
			{}

			/// <summary>
			/// Returns JS source that creates a password input, fills it from SelectedValues when
			/// present, and fires the view's change event on change. Only the options checks can
			/// throw; the parameter is not consulted.
			/// </summary>
			public static string GetRegistratorFunction(BXParamPassword param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");
				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				// Called through string.Format with no arguments, so every literal JS brace is
				// doubled.
				return string.Format(@"
function(options)
{{
	
	if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions))
		return null;
	var id = options.getViewId();
	if(!Nordenex.TypeUtility.isNotEmptyString(id))
		id = options.getComponentId() + '_' + options.getParameterName();
	
	var input = document.createElement('INPUT');
	input.type = 'password';					
	input.id = id + '_Value';
	input.className = 'bx-input-parameter';
	input.setAttribute('autocomplete', 'off');

	input.onchange = function()
	{{
		if (view.changeEvent)
			view.changeEvent.fire(view);
	}};

	var view = 
	{{
		getComponentId: function(){{ return this._componentId; }},
		setComponentId: function(value){{ this._componentId = value;}},
		getParameterName: function(){{ return this._parameterName; }},
		setParameterName: function(value){{ this._parameterName = value; }},
		getValue: function() {{ return input.value; }},
		setValue: function(value) {{ input.value = value; }},
		getCustomData: function()
		{{
			if(this._customData == null)
				this._customData = new Object();
			return this._customData;
		}},
		setCustomData: function(value)
		{{
			this._customData = value;
		}},
		prepare: function()
		{{ 
		
		}},
		addChangeListener: function(listener)
		{{
			if(!this.changeEvent)
				this.changeEvent = new Nordenex.EventPublisher();
			this.changeEvent.addListener(listener);
		}},	
		removeModelStateChangeListener: function(listener)
		{{
			if(this.changeEvent == null) return;
			this.changeEvent.removeListener(listener);
		}}
	}};

	view.setComponentId(options.getComponentId());
	view.setParameterName(options.getParameterName());

	var cdata = options.getCustomData();	
	view.setCustomData(cdata);
	
	if (cdata && cdata.SelectedValues)
		view.setValue(cdata.SelectedValues);

	return Nordenex.ComponentParameterInfo.create(options.getComponentId(), options.getParameterName(), [input], view);
}}
"
	);

			}

			/// <summary>
			/// A missing parameter is read as an empty string.
			/// </summary>
			protected override void SettingsFromComponent()
			{
				val = Component.Parameters.GetString(ParameterKey, "");
			}

			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				// The held text is written back exactly as posted, with no trimming or encoding.
				Component.Parameters[ParameterKey] = val;
			}

			/// <summary>
			/// Null becomes empty, and the result is true only when the text actually changed.
			/// </summary>
			private bool ReadData(string value)
			{
				value = value ?? "";
				if (val == value)
					return false;

				val = value;
				return true;
			}

			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				string value;
				if (!paramsBag.TryGetValue(UniqueID, out value))
					value = "";

				return ReadData(value);
			}


			/// <summary>
			/// The held value is written HTML-encoded into the input's value attribute, so the
			/// stored password travels back to the browser in the page markup.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				writer.Write(string.Format(@"<input name=""{0}"" type=""password"" autocomplete=""off"" class=""bx-input-parameter"" value=""{1}"" id=""{2}"" size=""{3}"" />",
					UniqueID,
					HttpUtility.HtmlEncode(this.val),
					HttpUtility.HtmlEncode(ClientID + "_Value"),
					20));
			}


			#region IPostBackDataHandler
			/// <summary>
			/// Same post-back flow as ColorView: record receipt and whether the text changed.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				AreSettingsLoadedFromPostData = ReadData(postCollection[postDataKey]);
				return AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }
			#endregion

			/// <summary>
			/// Client-side actions target the password input by its suffixed ID.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID + ClientIDSeparator + "Value";
			}
		}

		/// <summary>
		/// Edits a map's initial state as an opaque string that the client dialog produces. The
		/// value is kept in the control's "data" attribute and copied to and from the component
		/// parameter.
		/// </summary>
		private class BXGoogleMapsInitialStateView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			public BXGoogleMapsInitialStateView(BXComponent component, string parameterKey)
				: base(component, parameterKey)
			{

			}

			/// <summary>
			/// Reports the parameter type this view edits to the base class.
			/// </summary>
			public override BXParamType ComponentParameterType
			{
				get { return BXParamType.GoogleMapsInitialState; }
			}

			protected override void SettingsFromComponent()
			{
				string value;
				// A missing parameter becomes an empty string, which the Data setter would also
				// produce from null.
				this.Data = Component.Parameters.TryGetValue<string>(ParameterKey, out value) ? value : string.Empty;
			}

			protected override void SettingsToComponent()
			{
				if (!SuppressSettingsToComponent)
					Component.Parameters[ParameterKey] = Data;
			}

			/// <summary>
			/// Overrides RenderControl, not Render, so the whole output is replaced: an empty
			/// placeholder div plus a script that builds the client view. The captions object holds
			/// only the edit-button title.
			/// </summary>
			public override void RenderControl(HtmlTextWriter writer)
			{
				StringBuilder buffer = new StringBuilder();
				buffer.Append('{');
				buffer.Append("EditButtonTitle:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXGoogleMapsInitialStateView.EditButtonTitle")) + "\"");
				buffer.Append('}');
				string emptyMapInitialState;
				// Reads a parameter with the fixed key "InitialState", not ParameterKey. When it
				// is missing or empty the dialog data becomes "{}"; otherwise its text is inserted
				// into the script raw, as a JS expression.
				Component.Parameters.TryGetValue<string>("InitialState", out emptyMapInitialState);

				string plcID = this.ClientID + ClientIDSeparator + "PlaceHolder";
				writer.AddAttribute(HtmlTextWriterAttribute.Id, plcID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.RenderEndTag();

				#region JavaScript
				writer.WriteBeginTag("script");
				writer.WriteAttribute("type", "text/javascript");
				writer.Write('>');
				// Doubled braces produce the literal braces of the options object.
				// NameForValueInput is UniqueID, the key the LoadData paths read back.
				writer.WriteLine("Nordenex.ComponentParameterViewGoogleMapsInitialState.create(Nordenex.ComponentParameterRegistrationOptions.create(\"{0}\", \"{1}\", \"{2}\", document.getElementById(\"{3}\"), true, {{ NameForValueInput:\"{4}\", Captions:{5}, EditorDialogData:{6} }}));",
					Component.ClientID, ParameterKey, ClientID, plcID, UniqueID, buffer.ToString(), !string.IsNullOrEmpty(emptyMapInitialState) ? emptyMapInitialState : "{}");
				writer.WriteEndTag("script");
				#endregion
			}

			/// <summary>
			/// A bag without UniqueID is read as empty text.
			/// </summary>
			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
			}

			/// <summary>
			/// Marks post data as received and stores the posted string when it differs from the
			/// current Data.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				string dataStr = postCollection[postDataKey];
				this.AreSettingsLoadedFromPostData = LoadData(dataStr);
				return this.AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }

			/// <summary>
			/// Defines the map settings and loads the dialog assets before the base pre-render
			/// runs.
			/// </summary>
			protected override void OnPreRender(EventArgs e)
			{
				// The script guards itself with a typeof check, so the settings object is created
				// only if no earlier script on the client defined it.
				StringBuilder settingsBuffer = new StringBuilder("if(typeof(Nordenex.GoogleMapsSettings)=='undefined'){Nordenex.GoogleMapsSettings={");

				settingsBuffer.Append("'centerMarkerImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/cross.png")).Append("'");
				settingsBuffer.Append(",'standardMarkerImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/arrow.png")).Append("'");
				settingsBuffer.Append(",'dragPanelIconImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_hand.png")).Append("'");
				settingsBuffer.Append(",'dragPanelIconSelImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_hand_pushed.png")).Append("'");
				settingsBuffer.Append(",'centerPanelIconImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_cross.png")).Append("'");
				settingsBuffer.Append(",'centerPanelIconSelImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_cross_pushed.png")).Append("'");
				settingsBuffer.Append(",'markerPanelIconImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_arrow.png")).Append("'");
				settingsBuffer.Append(",'markerPanelIconSelImageUrl':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.google/images/btn_arrow_pushed.png")).Append("'");
				// The map language follows the current UI culture's two-letter code.
				settingsBuffer.Append(",'language':'").Append(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).Append("'");

				settingsBuffer.Append("};}");

				// Registered under the fixed key "GoogleMapsSettings" with typeof(object), so
				// several views on one page register the block only once.
				ScriptManager.RegisterClientScriptBlock(Page, typeof(object), "GoogleMapsSettings", settingsBuffer.ToString(), true);

				BXPage.RegisterStyle("~/nordenex/controls/Main/dialog/css/dialog_base.css");
				BXPage.RegisterStyle("~/nordenex/controls/Main/map.google/dialog_google_maps_settings.css");

				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/dialog/js/dialog_base.js");
				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/map.google/dialog_google_maps_settings.js");

				// The message script receives the current locale URL-encoded as its lang query
				// value.
				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/map.google/messages.js.aspx?lang=" + HttpUtility.UrlEncode(BXLoc.CurrentLocale));

				base.OnPreRender(e);
			}

			/// <summary>
			/// Backed by the control's attributes, so the value is kept with the control's
			/// attributes; null on either side is turned into an empty string.
			/// </summary>
			public string Data
			{
				get { return Attributes["data"] ?? string.Empty; }
				set { Attributes["data"] = value ?? string.Empty; }
			}

			private bool LoadData(string dataStr)
			{
				// The comparison ignores case, so posted text that differs only in letter case is
				// not treated as an update and is not stored.
				bool updated = !string.Equals(dataStr, this.Data, StringComparison.OrdinalIgnoreCase);
				if (updated)
				{
					Data = dataStr;
				}
				return updated;
			}

			#region IParamClientSideActionParticipantControl Members

			/// <summary>
			/// Client-side actions target the control's own ID; the editing UI is built by script.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID;
			}

			#endregion

			/// <summary>
			/// In the WYSIWYG path the map parameter gets only a stub view, with a localized text
			/// set as the default when the client custom data has no Text.
			/// </summary>
			internal static string GetRegistratorFunction(BXGoogleMapsInitialState parameter, BXComponentParameterViewRegistrationOptions options)
			{
				return string.Format(
					@"function(options){{ if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions)) return null; var data = options.getCustomData(); if(!(""Text"" in data)) data[""Text""]=""{0}""; return Nordenex.ComponentParameterViewStub.create(options); }}",
					BXJSUtility.Encode(BXMain.GetModuleMessage("BXComponentWorkerHandler.Stub", false)));
			}
		}

		/// <summary>
		/// The Yandex counterpart of the Google view above, with the same data flow, attribute
		/// storage and case-insensitive change test, but its own client view and settings.
		/// </summary>
		private class BXYandexMapsInitialStateView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			public BXYandexMapsInitialStateView(BXComponent component, string parameterKey)
				: base(component, parameterKey)
			{ }

			public override BXParamType ComponentParameterType
			{
				get { return BXParamType.YandexMapsInitialState; }
			}

			protected override void SettingsFromComponent()
			{
				string value;
				this.Data = Component.Parameters.TryGetValue<string>(ParameterKey, out value) ? value : string.Empty;
			}

			protected override void SettingsToComponent()
			{
				if (!SuppressSettingsToComponent)
					Component.Parameters[ParameterKey] = Data;
			}

			/// <summary>
			/// Works like the Google RenderControl, with the Yandex caption and client view; dialog
			/// data again comes from the "InitialState" parameter or "{}".
			/// </summary>
			public override void RenderControl(HtmlTextWriter writer)
			{
				StringBuilder buffer = new StringBuilder();
				buffer.Append('{');
				buffer.Append("EditButtonTitle:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXYandexMapsInitialStateView.EditButtonTitle")) + "\"");
				buffer.Append('}');
				string emptyMapInitialState;
				Component.Parameters.TryGetValue<string>("InitialState", out emptyMapInitialState);

				string plcID = this.ClientID + ClientIDSeparator + "PlaceHolder";
				writer.AddAttribute(HtmlTextWriterAttribute.Id, plcID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.RenderEndTag();

				#region JavaScript
				writer.WriteBeginTag("script");
				writer.WriteAttribute("type", "text/javascript");
				writer.Write('>');
				writer.WriteLine("Nordenex.ComponentParameterViewYandexMapsInitialState.create(Nordenex.ComponentParameterRegistrationOptions.create(\"{0}\", \"{1}\", \"{2}\", document.getElementById(\"{3}\"), true, {{ NameForValueInput:\"{4}\", Captions:{5}, EditorDialogData:{6} }}));",
					Component.ClientID, ParameterKey, ClientID, plcID, UniqueID, buffer.ToString(), !string.IsNullOrEmpty(emptyMapInitialState) ? emptyMapInitialState : "{}");
				writer.WriteEndTag("script");
				#endregion
			}

			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
			}

			bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				string dataStr = postCollection[postDataKey];
				this.AreSettingsLoadedFromPostData = LoadData(dataStr);
				return this.AreSettingsLoadedFromPostData;
			}

			void IPostBackDataHandler.RaisePostDataChangedEvent() { }

			/// <summary>
			/// Defines Yandex map settings once per client under its own typeof guard and
			/// registration key, then registers the Yandex dialog assets.
			/// </summary>
			protected override void OnPreRender(EventArgs e)
			{
				StringBuilder settingsBuffer = new StringBuilder("if(typeof(Nordenex.YandexMapSettings)=='undefined'){Nordenex.YandexMapSettings={");

				// Unlike the Google settings, each image entry is an object with url, width and
				// height, so the client receives pixel sizes along with each image.
				settingsBuffer.Append("'centerMarkerImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/cross.png")).Append("','width':24,'height':25}");
				settingsBuffer.Append(",'standardMarkerImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/arrow.png")).Append("','width':23,'height':31}");
				settingsBuffer.Append(",'dragPanelIconImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_hand.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'dragPanelIconSelImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_hand_pushed.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'centerPanelIconImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_cross.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'centerPanelIconSelImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_cross_pushed.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'markerPanelIconImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_arrow.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'markerPanelIconSelImage':{'url':'").Append(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/map.yandex/images/btn_arrow_pushed.png")).Append("','width':28,'height':28}");
				settingsBuffer.Append(",'language':'").Append(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).Append("'");

				settingsBuffer.Append("};}");

				ScriptManager.RegisterClientScriptBlock(Page, typeof(object), "YandexMapsSettings", settingsBuffer.ToString(), true);

				BXPage.RegisterStyle("~/nordenex/controls/Main/dialog/css/dialog_base.css");
				BXPage.RegisterStyle("~/nordenex/controls/Main/map.yandex/dialog_yandex_maps_settings.css");

				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/dialog/js/dialog_base.js");
				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/map.yandex/dialog_yandex_maps_settings.js");

				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/map.yandex/messages.js.aspx?lang=" + HttpUtility.UrlEncode(BXLoc.CurrentLocale));

				base.OnPreRender(e);
			}

			public string Data
			{
				get { return Attributes["data"] ?? string.Empty; }
				set { Attributes["data"] = value ?? string.Empty; }
			}

			/// <summary>
			/// The same change test as the Google view: a case-insensitive ordinal comparison
			/// against Data, storing the posted string only when it differs.
			/// </summary>
			private bool LoadData(string dataStr)
			{
				bool updated = !string.Equals(dataStr, this.Data, StringComparison.OrdinalIgnoreCase);
				if (updated)
				{
					Data = dataStr;
				}
				return updated;
			}

			#region IParamClientSideActionParticipantControl Members

			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID;
			}

			#endregion

			/// <summary>
			/// Returns the same stub registration as the Google view, setting the default Text only
			/// when the client custom data lacks one.
			/// </summary>
			internal static string GetRegistratorFunction(BXYandexMapsInitialState parameter, BXComponentParameterViewRegistrationOptions options)
			{
				return string.Format(
					@"function(options){{if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions))return null;var data=options.getCustomData();if(!(""Text"" in data))data[""Text""]=""{0}"";return Nordenex.ComponentParameterViewStub.create(options); }}",
					BXJSUtility.Encode(BXMain.GetModuleMessage("BXComponentWorkerHandler.Stub", false)));
			}
		}
	}
}
