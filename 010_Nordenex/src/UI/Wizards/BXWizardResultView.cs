/*
 * Wizard result describing a view to render: HTML title, error messages, buttons and optional
 * redirect target.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Web.UI;
using Nordenex.UI.Wizards;
using Nordenex.Security;
using Nordenex.IO;
using Nordenex.Services.Text;
using Nordenex.Install;

namespace Nordenex.UI.Wizards
{
	public class BXWizardResultView : BXWizardResult
	{
		private String titleHtml;

		internal BXWizardResultView(BXWizardResultType type)
			: base(type)
		{
			this.titleHtml = null;
		}

		public String TitleHtml
		{
			// A null or unset title reads back as an empty string.
			get { return titleHtml ?? ""; }
			set { this.titleHtml = value; }
		}

		/// <summary>
		/// Created per instance and exposed without a setter, so callers fill the list in place.
		/// </summary>
		private List<String> errorHtml = new List<String>();
		public List<String> ErrorHtml
		{
			get { return this.errorHtml; }
		}

		private BXWizardResultViewButtonCollection buttons = new BXWizardResultViewButtonCollection();
		public BXWizardResultViewButtonCollection Buttons
		{
			get { return this.buttons; }
		}

		public Boolean AutoRedirect { get; set; }

		public String RedirectStep { get; set; }
		public String RedirectAction { get; set; }
	}
}
