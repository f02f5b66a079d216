using System;

namespace Nordenex.Components
{
	/// <summary>
	/// The exception that is throws when is an invalid component template file.
	/// </summary>
	public class BXComponentTemplateNotFoundException
		: Exception
	{
		private string componentName;
		/// <summary>
		/// Name of component with undefined template.
		/// </summary>
		public string ComponentName { get { return this.componentName; } }
		private string templateName;
		/// <summary>
		/// Template name that is not found for the component.
		/// </summary>
		public string TemplateName { get { return this.templateName; } }
		private string templateVirtualPath;
		/// <summary>
		/// The template virtual path to the file, that is not found.
		/// </summary>
		public string TemplateVirtualPath { get { return this.templateVirtualPath; } }
		/// <summary>
		/// Internal, so only this assembly raises it. The base Exception message is left at its
		/// default.
		/// </summary>
		internal BXComponentTemplateNotFoundException(string component, string template, string virtualPath)
		{
			this.componentName = component;
			this.templateName = template;
			this.templateVirtualPath = virtualPath;
		}
	}
}
