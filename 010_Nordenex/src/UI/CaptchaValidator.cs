/*
 * Validator that checks the answer in a text box against a captcha engine. On first load a new
 * engine is created; on postback the engine is looked up by the id posted in the hidden field. In
 * both cases the engine's id is written back to the hidden field, so the next postback can find
 * it. A failed check stores the engine's message and adds it to the summary when one was given.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex;

namespace Nordenex.UI
{
	public class CaptchaValidator : BaseValidator
	{
		#region private fields

		private BXCaptchaEngine _captchaEng;
		private TextBox _responseTbx;
		private HiddenField _guidHf;
		private BXValidationSummary _summary;
		private string _errorMessage = string.Empty;

		#endregion

		public CaptchaValidator(HiddenField guidHf, TextBox responseTbx, BXValidationSummary summary)
		{
			if (null == guidHf)
				throw new ArgumentNullException("guidHf");

			if (null == responseTbx)
				throw new ArgumentNullException("responseTbx");

			_guidHf = guidHf;
			_responseTbx = responseTbx;

			_summary = summary;

			// Set here so the base validator reads and checks the response text box.
			base.ControlToValidate = _responseTbx.ID;
		}

		public BXCaptchaEngine CaptchaEngine
		{
			get
			{
				if (null != _captchaEng)
					return _captchaEng;

				if (!this.Page.IsPostBack)
				{
					_captchaEng = BXCaptchaEngine.Create(BXCaptchaEngineStorage.HttpRuntime);
				}
				else
				{
					var guid = Page.Request.Form[_guidHf.UniqueID];
					_captchaEng = BXCaptchaEngine.Get(BXCaptchaEngineStorage.HttpRuntime, guid);
				}

				_captchaEng.MaxTimeout = 1800;
				_guidHf.Value = _captchaEng.Id;

				return _captchaEng;
			}
		}

		public string GetCaptchaImageUrl()
		{
			// Reads the field directly, so the CaptchaEngine property must have been read before
			// this call.
			return _captchaEng.Store();
		}

		public string CaptchaValidationErrorMessage
		{
			get { return _errorMessage; }
		}

		protected override bool EvaluateIsValid()
		{
			_errorMessage = this.CaptchaEngine.Validate(_responseTbx.Text);

			// Validate returns an error message, and an empty or null message means the answer was
			// accepted.
			var result = string.IsNullOrEmpty(_errorMessage);
			if (!result)
			{
				if (null != _summary)
					_summary.AddErrorText(_errorMessage);
			}

			return result;
		}
	}
}
