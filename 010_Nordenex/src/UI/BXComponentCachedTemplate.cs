using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Component template that renders previously cached output.
	/// </summary>
	internal sealed class BXComponentCachedTemplate : BXComponentTemplate
	{
		/// <summary>
		/// Markup captured earlier, written out as it is without running any controls again.
		/// </summary>
		private string output;

		public BXComponentCachedTemplate(string output, string virtualPath)
		{
			this.output = output;
			// Keeps the template tied to its original virtual path, so relative resolution behaves
			// as it would with a live template.
			this.AppRelativeVirtualPath = virtualPath;
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write(this.output);
		}
	}
}
