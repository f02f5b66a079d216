/*
 * Renders this control's content as a client-side dialog. On Render it builds a BXDialogData
 * through overridable hooks and OnPopulateData subscribers, then puts the button set in the button
 * panel. It points forms in the content section at a hidden iframe and adds an anti-CSRF
 * registration script for each form. It merges per-page size settings from the user profile and
 * passes data and settings to a renderer, which is JSON by default. A button press comes back as a
 * postback whose argument is a button entry name, and RaisePostBackEvent maps that name back to
 * the enum and raises ButtonClick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// Subclasses customise behaviour through the virtual hooks (layout support and change, data
	/// population, before and after rendering) and by setting _renderer before Renderer is first
	/// read.
	/// </summary>
	public class BXPageAsDialogBaseAdapter : Control, IPostBackEventHandler
	{
		/// <summary>
		/// Carries the dialog data being built to OnPopulateData subscribers so they can add
		/// sections and items; a null data object is rejected at construction.
		/// </summary>
		public class PopulateDataEventArgs : EventArgs
		{
			private BXDialogData mData;

			public PopulateDataEventArgs(BXDialogData data)
			{
				if(data == null)
				{
					throw new ArgumentNullException("data");
				}
				mData = data;
			}

			public BXDialogData Data
			{
				get { return mData; }
			}
		}

		public delegate void PopulateDataEventHandler(BXPageAsDialogBaseAdapter sender, PopulateDataEventArgs args);

		protected BXPageAsDialogButtonSet mButtonSet;

		private EventHandler<BXPageAsDialogButtonClickEventArgs> _buttonClick;

		/// <summary>
		/// Set for the length of Render so that a nested Render call on the same instance returns
		/// without writing anything.
		/// </summary>
		protected bool mIsRenderingStarted = false;

		protected BXDialogRendererBase _renderer;

		/// <summary>
		/// Null means the flag was never set; Enabled then reports false, so nothing renders until
		/// Enabled is set to true.
		/// </summary>
		protected bool? mEnabled = null;
		/// <summary>
		/// Stays null until OnInit or the first ClientType read asks the page helper; a value
		/// stored here before OnInit is kept.
		/// </summary>
		protected BXPageAsDialogClientType? mClientType = null;
        protected string mValidationGroup = string.Empty;
		/// <summary>
		/// Base dialog settings; Render passes the renderer the result of merging these with the
		/// stored profile value, not this object directly.
		/// </summary>
		protected BXDialogSettings mSettings = new BXDialogSettings();

		/// <summary>
		/// Created on first HeadItems access and written out only when a writer made by
		/// CreateWriter raises HeaderReady.
		/// </summary>
		protected BXPageHeadItemsCollection headItems;

		/// <summary>
		/// Used only for the jsPopup client type, where a non-empty value is passed to
		/// jsPopup.UseCustomContentWrapperStyle.
		/// </summary>
		protected string mContentWrapperCssClass = string.Empty;
		protected bool mUseStandardStyles = false;
		
		/// <summary>
		/// Backing delegate for OnPopulateData, invoked once per ConstructData between
		/// OnBeforePopulateData and OnAfterPopulateData.
		/// </summary>
		private PopulateDataEventHandler populateData;

		protected BXPageAsDialogBaseAdapter()
		{
		}

		/// <summary>
		/// Resolves the client type early unless a value was already stored, so later ClientType
		/// reads use the cached value.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			if(!mClientType.HasValue)
			{
				mClientType = BXPageAsDialogHelper.GetCurrentClientType(Page);
			}
			base.OnInit(e);
		}

		public virtual bool Enabled
		{
			get
			{
				bool? bRes = mEnabled;
				return bRes ?? false;
			}
			set
			{
				mEnabled = value;
			}
		}

		public BXPageAsDialogClientType ClientType
		{
			get
			{
				BXPageAsDialogClientType? type = mClientType;
				// The assignment inside the conditional caches the resolved type, so the helper is
				// consulted only while no value is stored.
				return (type.HasValue ? type : mClientType = BXPageAsDialogHelper.GetCurrentClientType(Page)).Value;
			}
		}

		public string ValidationGroup
		{
			get { return mValidationGroup; }
			set { mValidationGroup = value; }
		}

		/// <summary>
		/// Synchronized add and remove lock on this instance; the ButtonClick accessors below take
		/// no lock.
		/// </summary>
		public event PopulateDataEventHandler OnPopulateData
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				populateData += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				populateData -= value;
			}
		}

		/// <summary>
		/// The first access to any button member creates the set with the SaveCancel layout, which
		/// is the starting point the ButonSetLayout setter compares against.
		/// </summary>
		protected BXPageAsDialogButtonSet ButtonSet
		{
			get
			{
				if(mButtonSet == null)
				{
					mButtonSet = new BXPageAsDialogButtonSet(this, BXPageAsDialogButtonSetLayout.SaveCancel);
				}
				return mButtonSet;
			}
		}

		public BXPageAsDialogButtonSetLayout ButonSetLayout
		{
			get 
			{
				return ButtonSet.Layout;
			}
			set 
			{
				// Assigning the current layout again is a no-op, so neither the support check nor
				// OnButtonSetLayoutChange runs.
				if(ButtonSet.Layout == value)
				{
					return;
				}

				// An unsupported layout throws before anything changes, so the previous layout
				// stays in effect.
				if(!IsButtonSetLayoutSupported(value))
				{
					throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", Enum.GetName(typeof(BXPageAsDialogButtonSetLayout), value)));
				}

				ButtonSet.Layout = value;
				OnButtonSetLayoutChange();
			}
		}

		public void SetAllButtonsDisabled(bool disabled)
		{
			ButtonSet.SetAllButtonsDisabled(disabled);
		}

		public void SetButtonDisabled(BXPageAsDialogButtonEntry type, bool disabled)
		{
			ButtonSet.SetButtonDisabled(type, disabled);
		}

		public string GetButtonText(BXPageAsDialogButtonEntry entry)
		{
			return ButtonSet.GetButtonText(entry);
		}

		public void SetButtonText(BXPageAsDialogButtonEntry entry, string text)
		{
			ButtonSet.SetButtonText(entry, text);
		}

		protected virtual bool IsButtonSetLayoutSupported(BXPageAsDialogButtonSetLayout layout)
		{
			return true;
		}

		protected virtual void OnButtonSetLayoutChange()
		{
		}

		public event EventHandler<BXPageAsDialogButtonClickEventArgs> ButtonClick
		{
			add { _buttonClick += value; }
			remove { _buttonClick -= value; }
		}

		/// <summary>
		/// By default any ButtonClick subscriber counts as handling every button, and the entry is
		/// ignored; overrides can decide per button.
		/// </summary>
		protected virtual bool IsButtonClickHandlerDefined(BXPageAsDialogButtonEntry buttonEntry)
		{
			return _buttonClick != null;
		}

		/// <summary>
		/// Builds a button's client script. With no handler the button only closes the dialog on
		/// the client. With a handler it posts back to this control, using the enum name (for
		/// example "Save") as the argument registered for event validation.
		/// </summary>
		public virtual string GetClientScript(BXPageAsDialogButtonEntry buttonEntry)
		{
			bool bButtonClickDefined = IsButtonClickHandlerDefined(buttonEntry);
			if(!bButtonClickDefined)
			{
				return BXPageAsDialogHelper.GetClientScriptCloseDialog(ClientType);
			}

			ClientScriptManager csm = Page != null ? Page.ClientScript : null;
			if(csm == null)
			{
				throw new InvalidOperationException("Could not found ClientScriptManager!");
			}

			string postBackRef = csm.GetPostBackEventReference(this, Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry), true);

					string valClientCode = string.Empty;		
			
					// Client validation runs only when a validation group is set and only for
					// Save, Yes and Continue. For group "g1" and Save the result is
					// "if(typeof(Page_ClientValidate)==\"function\"){
					// if(!Page_ClientValidate(\"g1\")){return false;} }" followed by a space and
					// the postback reference, so failed validation stops the postback.
					if(!string.IsNullOrEmpty(mValidationGroup))
					{
						bool docSave = 
							buttonEntry == BXPageAsDialogButtonEntry.Save ||
							buttonEntry == BXPageAsDialogButtonEntry.Yes ||
							buttonEntry == BXPageAsDialogButtonEntry.Continue;
			
							if(docSave)
							{
								valClientCode = string.Format("if(typeof(Page_ClientValidate)==\"function\"){{ if(!Page_ClientValidate(\"{0}\")){{return false;}} }}", mValidationGroup);
							}
					}

					if(string.IsNullOrEmpty(valClientCode))
					{
						return postBackRef;
					}

					return string.Format("{0} {1}", valClientCode, postBackRef);
		}

		/// <summary>
		/// An empty argument is ignored. Otherwise the argument is compared case-insensitively with
		/// six entry names, so both "Save" from GetClientScript and "save" from OnPreRender map to
		/// Save; any other text throws InvalidOperationException.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			if(string.IsNullOrEmpty(eventArgument))
			{
				return;
			}

			BXPageAsDialogButtonEntry? entry = null;
			if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Save), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.Save;
			}
			else if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Cancel), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.Cancel;
			}
			else if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Yes), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.Yes;
			}
			else if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.No), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.No;
			}
			else if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Done), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.Done;
			}
			else if(string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Continue), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				entry = BXPageAsDialogButtonEntry.Continue;
			}

			if(!entry.HasValue)
			{
				throw new InvalidOperationException(string.Format("'{0}' is unknown command ", eventArgument));
			}
			RaiseButtonClickEvent(entry.Value);
		}

		/// <summary>
		/// Does nothing when ButtonClick has no subscribers.
		/// </summary>
		protected virtual void RaiseButtonClickEvent(BXPageAsDialogButtonEntry buttonEntry)
		{
			if(_buttonClick != null)
			{
				_buttonClick(this, new BXPageAsDialogButtonClickEventArgs(buttonEntry));
			}
		}

		public BXDialogSettings Settings
		{
			get { return mSettings; }
		}

		public bool IsRenderingStarted
		{
			get { return mIsRenderingStarted; }
		}

		/// <summary>
		/// A JSON renderer is created on first use unless a subclass has already assigned
		/// _renderer.
		/// </summary>
		protected BXDialogRendererBase Renderer
		{
			get
			{
				if(_renderer == null)
				{
					_renderer = new BXDialogRendererJson(this);
				}
				return _renderer;
			}
		}

		/// <summary>
		/// The returned references are discarded; the calls are made only for their effect on the
		/// page's postback handling for the "save" and "cancel" arguments.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			Page.ClientScript.GetPostBackEventReference(this, "save");
			Page.ClientScript.GetPostBackEventReference(this, "cancel");
		}

		

		/// <summary>
		/// Returns without output in design mode, when disabled, during a nested call, or when the
		/// constructed data has no sections.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if(DesignMode)
				return;

			if(!this.Enabled)
				return;

			if(this.mIsRenderingStarted)
				return;
			
			mIsRenderingStarted = true;

			BXDialogData oData = ConstructData();

			if(!oData.HasSections)
			{
				return;
			}

			if(writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			bool bNeedDispose = false;

			// A writer that is already a BXTextWriter is used as is. Any other writer is wrapped
			// through CreateWriter so the header, form-id and script hooks apply, and only that
			// wrapper is closed in the finally block.
			BXTextWriter oTextWriter = writer as BXTextWriter;
			if(oTextWriter == null)
			{
				oTextWriter = (BXTextWriter)CreateWriter(writer);
				bNeedDispose = true;
			}

			try
			{

			OnBeforeRender(oTextWriter);

			#region Form transfer

			// When the content section contains HtmlForm controls or literal form tags, a hidden
			// iframe is added to the Frames section and forms are submitted into it instead of
			// replacing the page. The iframe's onload calls the completion handler of whichever
			// client-side dialog the client type uses.
			BXDialogSectionData oContentSection = oData.GetSection(BXDialogSectionType.Content);
			if(oContentSection != null)
			{
				Control[] arForms = FindFormsInSection(oContentSection);
				int iFormCount = arForms == null ? 0 : arForms.Length;
				
				if(iFormCount > 0)
				{
					MatchEvaluator formMatchEval = null;

					#region ForCurrentFrame
					string targetFrameName = "bx_dialog_form_target";

					HtmlGenericControl iframe = new HtmlGenericControl("iframe");
					iframe.Attributes.Add("id", targetFrameName);
					iframe.Attributes.Add("name", targetFrameName);
					iframe.Attributes.Add("style", "display:none; width:0px; height:0px;");
					
					

					// The iframe initially loads the reconnect page, with its path resolved from
					// the application root.
					iframe.Attributes.Add("src", string.Format("{0}", VirtualPathUtility.ToAbsolute("~/nordenex/reconnect.aspx")));

					if(this.ClientType == BXPageAsDialogClientType.WindowManager9)
					{
						iframe.Attributes.Add("onload", "if(BX && BX.CDialogNet) BX.CDialogNet.handleIframeLoad(); return true;");
					}
					else
					{
						iframe.Attributes.Add("onload", "if(typeof(window['jsPopup']) != 'undefined') jsPopup.HandlePostCompletion();");
					}
					

					

					oData.CreateSectionIfNeed(BXDialogSectionType.Frames).CreateItemFromControl(iframe);
					#endregion

					HtmlForm form = null;
					LiteralControl formLiteral = null;
					Control ctrl = null;
					for(int i = 0; i < iFormCount; i++)
					{
						ctrl = arForms[i];

						if((form = ctrl as HtmlForm) != null)
						{
							// A form that already has a target keeps it.
							if(string.IsNullOrEmpty(form.Target))
							{
								form.Target = targetFrameName;
							}

							// The script registers the form with the client anti-CSRF utility
							// under the token key, with a freshly generated token, and it does
							// nothing if that utility is not defined on the client. The script is
							// appended to the Content section after the existing items.
							HtmlGenericControl antiCsrfHook = new HtmlGenericControl("SCRIPT");
							antiCsrfHook.InnerHtml = "if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.AntiCsrfUtility) != 'undefined') { Nordenex.AntiCsrfUtility.registerForm(document['" + form.Name + "'], '" + BXCsrfToken.TokenKey + "', '" + BXCsrfToken.GenerateToken() + "'); } ";

							oData.CreateSectionIfNeed(BXDialogSectionType.Content).CreateItemFromControl(antiCsrfHook);
						} 
						else if((formLiteral = ctrl as LiteralControl) != null)
						{
							Regex formRx = srFormLiteralRx;

							string input = formLiteral.Text;

							// The evaluator is built once and reused for every literal; it
							// captures targetFrameName.
							if(formMatchEval == null)
							{
								formMatchEval = delegate(Match match)
								{
									// A tag whose attribute text contains "target" anywhere, in
									// any case and even inside another value, is returned
									// unchanged. Otherwise "<form>" becomes "<form
									// target=bx_dialog_form_target>", and "<form method=\"post\">"
									// becomes "<form method=\"post\"
									// target=bx_dialog_form_target>", because a space is added
									// when the attributes do not end with one.
									string attrs = match.Groups["attrs"].Value;
									if(attrs.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0)
									{
										//no replacement
										return match.Value;
									}

									StringBuilder sb = new StringBuilder("<form ");
									sb.Append(attrs);
									if(sb.Length > 0)
									{
										if(sb[sb.Length - 1] != ' ')
										{
											sb.Append(' ');
										}
										sb.AppendFormat("target={0}", targetFrameName);
									}
									sb.Append(">");

									return sb.ToString();
								};
							}


							// The replaced text is written back to formLiteral.Text.
							formLiteral.Text = formRx.Replace(input, formMatchEval);
						}
						else
						{
							// FindFormsInSection returns only HtmlForm and LiteralControl
							// instances, so this branch covers anything else.
							throw new InvalidOperationException(string.Format("Unknown control for form presentation: '{0}'!", ctrl.ToString()));
						}
					}
				}
			}
			#endregion

			// The dialog size is read from a profile option keyed by client type and by the
			// request file path; for example "/page.aspx" gives the key "size_/page.aspx". A null
			// default is passed when the option is absent, and the result is merged over
			// mSettings.
			HttpContext currentContext = HttpContext.Current;
			if(currentContext == null)
			{
				throw new InvalidOperationException("Could not find current HttpContext!");
			}

			string path = currentContext.Request.FilePath;
			BXProfileValue profileValue = BXProfileManager<BXProfileValue>.GetOption(ClientType == BXPageAsDialogClientType.WindowManager9 ? "BX.WindowManager.9.5" : "jsPopup", string.Format("size_{0}", path), null);

			BXDialogSettings newSettings = mSettings.Merge(profileValue);

			#region GenerateOutput
			BXDialogRendererBase renderer = Renderer;
			
			renderer.Data = oData;
			renderer.Settings = newSettings;

			renderer.Render(oTextWriter);
			#endregion

			// For jsPopup a script block follows the dialog output. It copies each size that is
			// set and not negative into jsPopup.arParams (MinWidth 400 gives
			// "\tjsPopup.arParams['min_width']=400;"), writes resize as true when Resizeable is
			// unset, and passes the styles flag and wrapper class.
			if(ClientType == BXPageAsDialogClientType.jsPopup)
			{
				oTextWriter.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
				oTextWriter.AddAttribute("language", "javascript");
				oTextWriter.AddAttribute("bxrunfirst", "true");
				oTextWriter.RenderBeginTag(HtmlTextWriterTag.Script);

				oTextWriter.WriteLine("if(typeof(window['jsPopup']) == 'object' && typeof(jsPopup.arParams) == 'object'){");

				if(newSettings.MinWidth != null && newSettings.MinWidth >= 0)
				{
							oTextWriter.WriteLine("\tjsPopup.arParams[\'min_width\']={0};", newSettings.MinWidth.Value);
					}
					if(newSettings.MinHeight != null && newSettings.MinHeight >= 0)
					{
						oTextWriter.WriteLine("\tjsPopup.arParams[\'min_height\']={0};", newSettings.MinHeight.Value);
					}
					if(newSettings.Width != null && newSettings.Width >= 0)
					{
						oTextWriter.WriteLine("\tjsPopup.arParams[\'width\']={0};", newSettings.Width.Value);
					}
					if(newSettings.Height != null && newSettings.Height >= 0)
					{
						oTextWriter.WriteLine("\tjsPopup.arParams[\'height\']={0};", newSettings.Height.Value);
					}
					oTextWriter.WriteLine("\tjsPopup.arParams[\'resize\']={0};", (newSettings.Resizeable ?? true).ToString().ToLowerInvariant());
					oTextWriter.WriteLine("jsPopup.UseStandardStyles({0});", UseStandardStyles.ToString().ToLowerInvariant());

					if(!string.IsNullOrEmpty(mContentWrapperCssClass))
					{
						oTextWriter.WriteLine("jsPopup.UseCustomContentWrapperStyle(\"{0}\");", mContentWrapperCssClass);
					}
				
					oTextWriter.WriteLine("};");
				
				
				oTextWriter.RenderEndTag();
			}

			OnAfterRender(oTextWriter);
			}
			finally
			{
				// Only a writer created in this method is closed; a caller's writer stays open.
				if(bNeedDispose)
				{
					oTextWriter.Close();
				}
			}

			// Clearing the flag lets a later Render call on this instance produce output again.
			mIsRenderingStarted = false;
		}

		protected virtual void OnBeforeRender(BXTextWriter writer)
		{

		}

		protected virtual void OnAfterRender(BXTextWriter writer)
		{

		}

		/// <summary>
		/// Wraps the nested writer and subscribes the header, form-attribute and raw-script
		/// handlers, so output written through it gets head items and renamed form ids.
		/// </summary>
		public HtmlTextWriter CreateWriter(TextWriter nestedWriter)
		{
			BXTextWriter hWriter = new BXTextWriter(nestedWriter);
			hWriter.HeaderReady += OnHeaderReady;
			hWriter.FormAttributeWriting += OnFormAttributeWriting;
			hWriter.RawScriptWriting += OnRawScriptWriting;
			return hWriter;
		}

		/// <summary>
		/// Runs OnBeforePopulateData, then the subscribers, then OnAfterPopulateData. The button
		/// panel section is then emptied and given only ButtonSet, so anything the hooks put there
		/// is replaced.
		/// </summary>
		protected virtual BXDialogData ConstructData()
		{
			BXDialogData oData = new BXDialogData();
			OnBeforePopulateData(oData);

			if(populateData != null)
				{
					PopulateDataEventArgs args = new PopulateDataEventArgs(oData);
					populateData(this, args);
				}

			OnAfterPopulateData(oData);

			BXDialogSectionData oButtonSection = oData.CreateSectionIfNeed(BXDialogSectionType.ButtonPanel);
			IList<BXDialogDataItemBase> oItemList = oButtonSection.Items;
			if(oItemList.Count > 0)
			{
				oItemList.Clear();
			}
			oButtonSection.CreateItemFromControl(ButtonSet);

			return oData;
		}

		protected virtual void OnBeforePopulateData(BXDialogData data)
		{
		}

		protected virtual void OnAfterPopulateData(BXDialogData data)
		{
		}

		public BXPageHeadItemsCollection HeadItems
		{
			get
			{
				if(this.headItems == null)
				{
					this.headItems = new BXPageHeadItemsCollection();
				}

				return this.headItems;
			}
		}

		public bool UseStandardStyles
		{
			get { return mUseStandardStyles; }
			set { mUseStandardStyles = value; }
		}

		public string ContentWrapperCssClass
		{
			get { return mContentWrapperCssClass; }
			set { mContentWrapperCssClass = value; }
		}

		/// <summary>
		/// The sender must be an HtmlTextWriter; head items are written into it only when some
		/// exist.
		/// </summary>
		protected void OnHeaderReady(object sender, EventArgs e)
		{
			HtmlTextWriter headerWriter = sender as HtmlTextWriter;
			if (headerWriter == null)
			{
				throw new InvalidOperationException("Could not find HtmlTextWriter!");
			}

			if (headItems == null || headItems.Count == 0)
			{
				//nothing to do
				return;
			}

			headItems.Render(headerWriter);
		}

		/// <summary>
		/// Joins the form's ClientID and ID with an underscore, so ClientID "ctl00_aspnetForm" and
		/// ID "aspnetForm" give "ctl00_aspnetForm_aspnetForm".
		/// </summary>
		protected string GetAspnetFormIdReplacement(HtmlForm form)
		{
			if (form == null)
			{
				throw new ArgumentNullException("form");
			}

			return string.Format("{0}_{1}", form.ClientID, form.ID);
		}

		/// <summary>
		/// The page must be a BXPage, because the cast throws for any other page type. When the
		/// writer reaches an "id" attribute and the page has a form, the replacement id is
		/// supplied, and an id that is already set causes an exception.
		/// </summary>
		protected void OnFormAttributeWriting(object sender, EventArgs args)
		{
			BXPage page = (BXPage)this.Page;
			if (page == null)
			{
				throw new InvalidOperationException("Could not find page!");
			}

			BXTextWriter.FormRenderingEventArgs ea = (BXTextWriter.FormRenderingEventArgs)args;
			if (string.Compare(ea.Attribute, "id", StringComparison.OrdinalIgnoreCase) == 0 && page.Form != null)
			{
				if (ea.IsSet)
				{
					throw new InvalidOperationException("Could not set form Id!");
				}

				ea.Value = GetAspnetFormIdReplacement(page.Form);
			}
		}

		/// <summary>
		/// Replaces every case-sensitive "aspnetForm" in the script with the same replacement id
		/// used for the form's id attribute, so script references match the renamed form. Scripts
		/// without that text, or pages without a form, are left unchanged.
		/// </summary>
		protected void OnRawScriptWriting(object sender, EventArgs args)
		{
			BXPage page = (BXPage)this.Page;
			if (page == null)
			{
				throw new InvalidOperationException("Could not find page!");
			}

			BXTextWriter.RawScriptWritingEventArgs ea = (BXTextWriter.RawScriptWritingEventArgs)args;
			string script = ea.Script;
			if (!string.IsNullOrEmpty(script) && page.Form != null)
			{
				int index = script.IndexOf("aspnetForm");
				if (index >= 0)
				{
					script = script.Replace("aspnetForm", GetAspnetFormIdReplacement(page.Form));
					ea.Script = script;
				}
			}
		}

		/// <summary>
		/// Searches only items that are BXDialogDataItemControl with a non-null Charge, and each
		/// Charge is cast to Control. The method returns an empty array when nothing is found.
		/// </summary>
		protected static Control[] FindFormsInSection(BXDialogSectionData section)
		{
			if(section == null)
			{
				throw new ArgumentNullException("section");
			}

			List<Control> list = new List<Control>(1);

			IList<BXDialogDataItemBase> itemList = section.Items;
			int itemCount = itemList.Count;

			BXDialogDataItemControl itemControl;
			Control controlCharge;
			for(int i = 0; i < itemCount; i++)
			{
				if((itemControl = itemList[i] as BXDialogDataItemControl) != null)
				{
					if((controlCharge = (Control)itemControl.Charge) != null)
					{
						FindFormsInContainer(controlCharge, list);
					}
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Matches an opening form tag in any case and captures everything up to the first '&gt;'
		/// as "attrs". The search and the rewrite in Render both use it.
		/// </summary>
		protected static readonly Regex srFormLiteralRx = new Regex(@"\<\s*form\s*(?<attrs>[^>]*)\s*\>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		/// <summary>
		/// Searches depth-first in child order. A form, or a literal that contains a form tag, is
		/// added and not searched further. Only the children of HtmlContainerControl, MasterPage
		/// and Page are searched, so forms under other controls are not found.
		/// </summary>
		protected static void FindFormsInContainer(Control container, IList<Control> list)
		{
			if(container == null)
			{
				throw new ArgumentNullException("container");
			}
			if(list == null)
			{
				throw new ArgumentNullException("list");
			}

			if(container is HtmlForm)
			{
				list.Add(container);
				return;
			}
			
			LiteralControl literal = container as LiteralControl;
			if(literal != null && srFormLiteralRx.IsMatch(literal.Text))
			{
				list.Add(container);
				return;
			}

			if(container is HtmlContainerControl || container is MasterPage || container is Page)
			{
				for(int i = 0, count = container.Controls.Count; i < count; i++)
				{
					FindFormsInContainer(container.Controls[i], list);
				}
			}
		}

		/// <summary>
		/// Looks for an exact type match, not a subclass. All direct children are checked before
		/// the search goes into container children, and the method returns null when nothing
		/// matches.
		/// </summary>
		protected static Control FindFirstControlByType(Type type, Control container)
		{
			if(type == null)
			{
				throw new ArgumentNullException("type");
			}
			if(container == null)
			{
				throw new ArgumentNullException("container");
			}

			if(container.GetType() == type)
			{
				return container;
			}

			if(container is HtmlContainerControl || container is MasterPage || container is Page)
			{
				int count = container.Controls.Count;
			
				for(int i = 0; i < count; i++)
				{
					Control subctrl = container.Controls[i];
	
					if(subctrl.GetType() == type)
					{
						return subctrl;
					}
				}

				for(int i = 0; i < count; i++)
				{
					Control subctrl = container.Controls[i];

					if(subctrl is HtmlContainerControl || subctrl is MasterPage || subctrl is Page)
					{
						Control foundControl = FindFirstControlByType(type, subctrl);
						if(foundControl != null)
						{
							return foundControl;
						}
					}
				}			
			}

			return null;
		}
	}
}
