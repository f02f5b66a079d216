using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.ComponentModel.Design;
using Nordenex.UI;
using Nordenex;
namespace Nordenex.UI
{
	/// <summary>
	/// Вывод общей ошибки внизу формы или любого другого заданного места.
	/// </summary>
	[ToolboxData("<{0}:BXValidationSummary runat=server></{0}:BXValidationSummary>")]
	[DefaultProperty("Title")]
	public sealed class BXValidationSummary : ValidationSummary
	{
		/// <summary>
		/// Добавляет новое сообщение об ошибке.
		/// </summary>
		/// <param name="errorHtml">Сообщение выводится как есть и не экранируется - используйте осторожно</param>
		public void AddErrorMessage(string errorHtml)
		{
			// Validating right away marks the summary's group invalid so the message shows on this
			// request.
			var validator = new BXErrorValidator(errorHtml, ValidationGroup);
			Controls.Add(validator);
			validator.Validate();
		}

		public void AddErrorMessage(string errorHtml, string controlToValidate)
		{
			AddErrorMessage(errorHtml, ValidationGroup, controlToValidate);
		}

		public void AddErrorMessage(string errorHtml, string validationGroup, string controlToValidate)
		{
			// These validators are not validated here; they report invalid whenever the page
			// validates them.
			var validator = new BXDummyValidatorBase(errorHtml, validationGroup, controlToValidate);
			Controls.Add(validator);
		}

		/// <summary>
		/// Добавляет новое сообщение об ошибке.
		/// </summary>
		/// <param name="errorText">Сообщение будет автоматически экранироваться - можно спокойно передавать сообщение из внешних источников</param>
		public void AddErrorText(string errorText)
		{
			// Null text becomes an empty message rather than failing in encoding.
			var validator = new BXErrorValidator(HttpUtility.HtmlEncode(errorText ?? string.Empty), ValidationGroup);
			Controls.Add(validator);
			validator.Validate();
		}

		public void AddErrorText(string errorText, string controlToValidate)
		{
			AddErrorText(errorText, ValidationGroup, controlToValidate);
		}

		public void AddErrorText(string errorText, string validationGroup, string controlToValidate)
		{
			var validator = new BXDummyValidatorBase(HttpUtility.HtmlEncode(errorText ?? ""), validationGroup, controlToValidate);
			Controls.Add(validator);
		}
	}

	/// <summary>
	/// Валидатор, всегда сообщающий об ошибке.
	/// </summary>
	internal class BXErrorValidator : BaseValidator
	{
		protected override bool EvaluateIsValid()
		{
			return false;
		}

		public BXErrorValidator(string errorMessage, string validationGroup)
		{
			ErrorMessage = errorMessage;
			ValidationGroup = validationGroup;
		}

		/// <summary>
		/// Returning true lets it run without a control to validate.
		/// </summary>
		protected override bool ControlPropertiesValid()
		{
			return true;
		}
	}

	internal class BXDummyValidatorBase : BaseValidator
	{
		protected override bool EvaluateIsValid()
		{
			return false;
		}

		public BXDummyValidatorBase(string errorMessage, string validationGroup, string controlToValidate)
		{
			ErrorMessage = errorMessage;
			ValidationGroup = validationGroup;
			ControlToValidate = controlToValidate;
		}

		/// <summary>
		/// Hides the base IsValid so setting it cannot clear the error through this type.
		/// </summary>
		public new bool IsValid
		{
			get
			{
				return false;
			}
			set
			{
				// do nothing
			}
		}
	}

	internal class BXDummyValidator : IValidator
	{
		private string errorMsg;

		public BXDummyValidator(string msg)
		{
			errorMsg = msg;
		}

		public string ErrorMessage
		{
			get
			{
				return errorMsg;
			}
			set
			{
				errorMsg = value;
			}
		}

		public bool IsValid
		{
			get
			{
				return false;
			}
			set
			{
				// do nothing
			}
		}
		public void Validate()
		{
			// do nothing
		}
	}
}
