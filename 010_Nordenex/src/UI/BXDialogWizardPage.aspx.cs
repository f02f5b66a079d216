using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Security.Permissions;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Base page for pop-up wizard dialogs: requires a server form and a
	/// BXPageAsDialogWizardBehaviour on the page, checks sign-in on load and fills the dialog title
	/// and description.
	/// </summary>
	public class BXDialogWizardPage : BXPage
	{
		private const int KS_GoodbyeMessageTimeout = 1800;

		#region IDialogWizard Members
		private BXPageAsDialogWizardBehaviour _dialogWizard = null;
		#endregion

		#region 9.*
		public int GoodbyeMessageTimeout
		{
			// -1 for WindowManager9 clients; other clients get the 1800 timeout from
			// KS_GoodbyeMessageTimeout.
			get { return this.GetClientType() == BXPageAsDialogClientType.WindowManager9 ? -1 : KS_GoodbyeMessageTimeout; }
		}
		#endregion

		#region DialogWizard
		protected BXPageAsDialogWizardBehaviour DialogWizard
		{
			get
			{
				return _dialogWizard;
			}
			set
			{
				_dialogWizard = value;
			}
		}

		public BXPageAsDialogClientType GetClientType()
		{
			// Before EnsureDialogWizard has run, the client type is read from the page through the
			// helper instead of the behaviour.
			return _dialogWizard == null ? BXPageAsDialogHelper.GetCurrentClientType(this.Page) : this._dialogWizard.ClientType;
		}

		#endregion


		#region DescriptionField
		private List<String> _descriptionInfoParagraphs = null;
		private List<String> _descriptionErrorParagraphs = null;

		/// <summary>
		/// Простой способ добавить очередной информационный параграф типа:Загрузка файла: 4,5Мб.
		/// </summary>
		protected IList<String> DescriptionInfoParagraphs
		{
			get
			{
				if (_descriptionInfoParagraphs == null)
				{
					_descriptionInfoParagraphs = new List<String>();
				}
				return _descriptionInfoParagraphs;
			}
		}

		/// <summary>
		/// Info paragraphs come first, then error paragraphs; the result is never null, and is
		/// empty when neither list holds anything.
		/// </summary>
		protected String[] GetAllDescriptionParagraphs()
		{
			int countInfo = this._descriptionInfoParagraphs != null ? this._descriptionInfoParagraphs.Count : 0;
			int countError = this._descriptionErrorParagraphs != null ? this._descriptionErrorParagraphs.Count : 0;
			if (countInfo == 0 && countError == 0)
			{
				return new String[0];
			}
			else if (countError == 0)
			{
				return _descriptionInfoParagraphs.ToArray();
			}
			else if (countInfo == 0)
			{
				return _descriptionErrorParagraphs.ToArray();
			}
			else
			{
				String[] paragraphs = new String[countInfo + countError];
				for (int i = 0; i < countInfo; i++)
					paragraphs[i] = _descriptionInfoParagraphs[i];
				for (int i = 0; i < countError; i++)
					paragraphs[countInfo + i] = _descriptionErrorParagraphs[i];
				return paragraphs;
			}
		}

		protected String DescriptionIconClass
		{
			get
			{
				return this._descriptionIconClass;
			}
			set
			{
				this._descriptionIconClass = value;
			}
		}
		private String _descriptionIconImageUrl = String.Empty;
		public String DescriptionIconImageUrl
		{
			get
			{
				return this._descriptionIconImageUrl;
			}
			set
			{
				this._descriptionIconImageUrl = value;
			}
		}

		private String _descriptionTitle = String.Empty;
		public String DescriptionTitle
		{
			get
			{
				return _descriptionTitle;
			}
			set
			{
				_descriptionTitle = value ?? String.Empty;
			}
		}

		private String _descriptionContent = String.Empty;
		public String DescriptionContent
		{
			get
			{
				return _descriptionContent;
			}
			set
			{
				_descriptionContent = value ?? String.Empty;
			}
		}

		private String _descriptionNotes = String.Empty;
		public String DescriptionNotes
		{
			get
			{
				return _descriptionNotes;
			}
			set
			{
				_descriptionNotes = value ?? String.Empty;
			}
		}
		private String _descriptionIconClass = null;

		#endregion


		#region Event handle

		/// <summary>
		/// The form check and EnsureDialogWizard run before base.OnInit, so a page without them
		/// fails early with InvalidOperationException.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			HtmlForm f = this.Form;
			if (f == null)
			{
				throw new InvalidOperationException("Could not find server form on page! Please define server form on this page.");
			}
			EnsureDialogWizard();
			this._dialogWizard.Enabled = true;
			// Description and title data reach the dialog only through this handler.
			this._dialogWizard.OnPopulateData += new BXPageAsDialogBaseAdapter.PopulateDataEventHandler(this.DialogWizard_OnPopulateData);
			base.OnInit(e);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				// For an anonymous or unauthorized user, the page parameters are saved in session
				// under the derived page's bag name, so they can be restored after sign-in.
				if (!BXUser.Identity.IsAuthenticated || !CheckUserAuthorization())
				{
					HttpSessionState currSession = this.Session;
					if (currSession != null)
					{
						string sparamsKey = this.GetParametersBagName();
						if (!String.IsNullOrEmpty(sparamsKey))
						{
							BXParamsBag<string> sparams = new BXParamsBag<string>();
							this.ExternalizeParameters(sparams);
							currSession[sparamsKey] = sparams;
						}
					}
					// Sends the client to the login dialog with the current URL as ReturnURL;
					// WindowManager9 clients also get clientType in the query.
					this.SwitchToDialog(
						String.Format(this.GetClientType() == BXPageAsDialogClientType.WindowManager9 ? "{0}?ReturnURL={1}&clientType=WindowManager" : "{0}?ReturnURL={1}", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/Login.aspx"), HttpUtility.UrlEncode(Request.RawUrl)),
						null,
						HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "BXDialogPage.UserIsNotAuthorized")),
						BXDialogGoodbyeWindow.LayoutType.Error,
						1000);
				}
				else
				{
					HttpSessionState currSession = this.Session;
					if (currSession != null)
					{
						string sparamsKey = this.GetParametersBagName();
						if (!String.IsNullOrEmpty(sparamsKey))
						{
							// The saved bag is restored once and then removed from session, so a
							// later request does not restore it again.
							object rawParams = currSession[sparamsKey];
							BXParamsBag<string> sparams = rawParams as BXParamsBag<string>;
							if (sparams != null)
							{
								try
								{
									// A bag holding values that no longer parse is skipped without
									// error; it is still removed below.
									InternalizeParameters(sparams);
								}
								catch (FormatException) { /*IGNORE*/}
								catch (OverflowException) { /*IGNORE*/}

								currSession.Remove(sparamsKey);
							} //if (sparams != null)
						} //if (!String.IsNullOrEmpty(sparamsKey))
					} //if (currSession != null)
				} //if (!BXUser.Identity.IsAuthenticated || !CheckUserAuthorization())
			}
			catch (ThreadAbortException)
			{
				//Respone.End()
			}
			catch (Exception ex)
			{
				// Any other failure closes the dialog with the error text and a timeout of -1.
				this.Close(ex.Message, BXDialogGoodbyeWindow.LayoutType.Error, -1);
			}
		}

		/// <summary>
		/// Derived pages override this to add checks beyond being signed in; the default allows
		/// every signed-in user.
		/// </summary>
		protected virtual bool CheckUserAuthorization()
		{
			return true;
		}

		/// <summary>
		/// Null or empty disables saving and restoring parameters across the login redirect.
		/// </summary>
		protected virtual string GetParametersBagName()
		{
			return null;
		}

		protected virtual void ExternalizeParameters(BXParamsBag<string> paramsBag)
		{
			//DO NOTHING
		}

		protected virtual void InternalizeParameters(BXParamsBag<string> paramsBag)
		{
			//DO NOTHING
		}
		#endregion

		protected virtual void EnsureDialogWizard()
		{
			BXPageAsDialogWizardBehaviour target = BXPageAsDialogWizardBehaviour.Find(this);
			if (target == null)
			{
				throw new InvalidOperationException("Could not find BXPageAsDialogWizardBehaviour on page! Please define BXPageAsDialogWizardBehaviour on this page.");
			}
			this._dialogWizard = target;
		}


		/// <summary>
		/// jsPopup clients get icon data inside the description control; WindowManager9 clients get
		/// icon class and icon file as separate sections. Any other client type throws.
		/// </summary>
		private void DialogWizard_OnPopulateData(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args)
		{
			BXDialogSectionData titleSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Title);
			titleSection.CreateItemFromString(this.Title);
			//populate description
			string[] paragraphs = GetAllDescriptionParagraphs();
			if (this.GetClientType() == BXPageAsDialogClientType.jsPopup)
			{
				BXDialogStandardDescription descriptionControl = new BXDialogStandardDescription(this._descriptionIconClass, this._descriptionIconImageUrl, paragraphs);
				descriptionControl.ClientType = BXPageAsDialogClientType.jsPopup;
				descriptionControl.Title = this._descriptionTitle;
				descriptionControl.Content = this._descriptionContent;
				descriptionControl.AdditionalNotes = this._descriptionNotes;

				BXDialogSectionData descriptionSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Description);
				descriptionSection.CreateItemFromControl(descriptionControl);
			}
			else if (this.GetClientType() == BXPageAsDialogClientType.WindowManager9)
			{
				if (!String.IsNullOrEmpty(this._descriptionIconClass))
				{
					BXDialogSectionData iconSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Icon);
					iconSection.CreateItemFromString(this._descriptionIconClass);
				}
				if (!String.IsNullOrEmpty(this._descriptionIconImageUrl))
				{
					BXDialogSectionData iconFileSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.IconFile);
					iconFileSection.CreateItemFromString(this._descriptionIconImageUrl);
				}
				BXDialogStandardDescription descriptionControl = new BXDialogStandardDescription();
				descriptionControl.ClientType = BXPageAsDialogClientType.WindowManager9;
				descriptionControl.Title = this._descriptionTitle;
				descriptionControl.Content = this._descriptionContent;
				descriptionControl.AdditionalNotes = this._descriptionNotes;
				descriptionControl.Paragraphs = paragraphs;
				BXDialogSectionData descriptionSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Description);
				descriptionSection.CreateItemFromControl(descriptionControl);
			}
			else
			{
				throw new NotSupportedException(string.Format("BXPageAsDialogClientType:{0} is unknown in current context!", this.GetClientType().ToString("G")));
			}
		}
		#region Render

		/// <summary>
		/// Disables caching so a dialog step is not shown again from a stale copy.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			this.Response.Expires = 0;
			this.Response.Cache.SetNoStore();
			this.Response.AppendHeader("Pragma", "no-cache");
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The behaviour renders the dialog frame first; base.Render runs when it calls back
			// with rendering started.
			if (!this._dialogWizard.IsRenderingStarted)
			{
				this._dialogWizard.RenderControl(writer);
			}
			else
			{
				base.Render(writer);
			}
		}
		#endregion


		#region Service

		/// <summary>
		/// Закрывает BXPopupWindow с заголовком DialogWizardPage (при условии, что установлена  свойство TITLE у страницы) и 
		/// обновляет содержимое скрытого фрейма с семантикой pageUpdater обновляя всю страницу.
		/// В случае 9-ого окна, закрывает родительское окно и обновляет pageUpdater.
		/// </summary>
		public void Close()
		{
			this.Close(null);
		}

		/// <summary>
		/// Закрывает BXPopupWindow с заголовком DialogWizardPage (при условии, что установлена  свойство TITLE у страницы) и 
		/// обновляет содержимое скрытого фрейма с семантикой pageUpdater обновляя всю страницу.
		/// В случае 9-ого окна, закрывает родительское окно и обновляет pageUpdater.
		/// </summary>
		/// <param name="goodByeMessage">Сообщение появляющиеся при закрытии окна</param>
		public void Close(string goodByeMessage)
		{
			this.Close(goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
		}

		/// <summary>
		/// Закрывает BXPopupWindow с заголовком DialogWizardPage (при условии, что установлена  свойство TITLE у страницы) и 
		/// обновляет содержимое скрытого фрейма с семантикой pageUpdater обновляя всю страницу.
		/// В случае 9-ого окна, закрывает родительское окно и обновляет pageUpdater.
		/// </summary>
		/// <param name="goodByeMessage">Сообщение появляющиеся при закрытии окна</param>
		/// <param name="layout">Анимация которая отработает при закытии окна</param>
		public void Close(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
		{
			this.Close(goodByeMessage, layout, this.GoodbyeMessageTimeout);
		}

		/// <summary>
		/// Закрывает BXPopupWindow с заголовком DialogWizardPage (при условии, что установлена  свойство TITLE у страницы) и 
		/// обновляет содержимое скрытого фрейма с семантикой pageUpdater обновляя всю страницу.
		/// В случае 9-ого окна, закрывает родительское окно и обновляет pageUpdater.
		/// </summary>
		/// <param name="goodByeMessage">Сообщение появляющиеся при закрытии окна</param>
		/// <param name="layout">Анимация которая отработает при закытии окна</param>
		public void Close(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			// The message is HTML-encoded here, so callers pass plain text.
			BXDialogGoodbyeWindow goodbye = new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout);
			goodbye.ClientType = this.GetClientType();
			HttpContext.Current.Response.StatusCode = 200;
			HttpContext.Current.Response.ContentType = "text/html";
			// A postback gets a close-dialog stub; a first request gets a stub that keeps the
			// dialog from showing.
			HttpContext.Current.Response.Write(this.IsPostBack ? BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(goodbye, this.GetClientType()) : BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(goodbye, this.GetClientType()));
			// Response.End throws ThreadAbortException; OnLoad catches it so it is not shown as a
			// dialog error.
			HttpContext.Current.Response.End();
		}

		/// <param name="url">Куда следует перенаправить клиента</param>
		/// <param name="goodByeMessage">Сообщение очередному попапу</param>
		/// <remarks>В более 22-ой версии сообщение предварительно проходит HTML кодирование.</remarks>
		public void Redirect(String url, String goodByeMessage)
		{
			Redirect(url, goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
		}
		/// <param name="url">Куда следует перенаправить клиента</param>
		/// <param name="goodByeMessage">Сообщение очередному попапу</param>
		/// <param name="layout">Стиль печати этого сообщения</param>
		/// <remarks>В более 22-ой версии сообщение предварительно проходит HTML кодирование.</remarks>
		public void Redirect(String url, String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
		{
			this.Redirect(url, goodByeMessage, layout, this.GoodbyeMessageTimeout);
		}

		/// <param name="url">Куда следует перенаправить клиента</param>
		/// <param name="goodByeMessage">Сообщение очередному попапу</param>
		/// <param name="layout">Стиль печати этого сообщения</param>
		/// <param name="timeout">Таймаут в мили-секундах, для автоматической обработки</param>
		/// <remarks>В более 22-ой версии сообщение предварительно проходит HTML кодирование.</remarks>
		public void Redirect(String url, String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			HttpContext.Current.Response.StatusCode = 200;
			HttpContext.Current.Response.ContentType = "text/html";
			HttpContext.Current.Response.Write(
				BXPageAsDialogHelper.GetClientRedirectDocumentStub(
				url,
				!String.IsNullOrEmpty(goodByeMessage) ? new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout) : null,
				this.GetClientType()
				)
			);
			HttpContext.Current.Response.End();
		}

		/// <summary>
		/// Перенаправляет клиента на очередное окно, с указанными параметрами и необходимым изображением.
		/// Менять текущий диалог в 9-ой версии не имеет смысла
		/// </summary>
		/// <param name="url">Куда следует перенаправить клиента</param>
		/// <param name="settings">Необходимые настройки для отображения</param>
		/// <param name="goodByeMessage">Сообщение очередному попапу</param>
		/// <param name="layout">Стиль печати этого сообщения</param>
		/// <param name="timeout">Таймаут в мили-секундах, для автоматической обработки</param>
		public void SwitchToDialog(String url, BXDialogSettings settings, String goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			HttpResponse response = HttpContext.Current.Response;
			response.StatusCode = 200;
			response.ContentType = "text/html";
			// The goodbye message is only sent to jsPopup clients, and unlike Close and Redirect
			// it is not encoded here.
			if (this.GetClientType() == BXPageAsDialogClientType.jsPopup)
				response.Write(
					BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(
						url,
						new BXDialogGoodbyeWindow(goodByeMessage, timeout, layout),
						settings,
						BXPageAsDialogClientType.jsPopup
					)
				);
			else
				response.Write(BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(url, null, settings, this.GetClientType()));
			response.End();
		}

		/// <summary>
		///  Добавляет в description DialogWizzardPage попапа, рендер которого произошел при помощи этой страницы.
		///  сообщение об ошибке. Класс тэга <font="errortext"/> включает в себя description
		/// </summary>
		/// <param name="errorText">Тест сообщения об ошибке</param>
		public void ShowError(String errorText)
		{
			if (String.IsNullOrEmpty(errorText))
				throw new ArgumentException("Is not defined!", "errorText");
			if (this._descriptionErrorParagraphs == null)
				this._descriptionErrorParagraphs = new List<string>();
			// The error text goes through Encode before being wrapped in the font tag.
			this._descriptionErrorParagraphs.Add(String.Format("<font class=\"errortext\">{0}</font>", Encode(errorText)));
		}

		#endregion
	}
}
