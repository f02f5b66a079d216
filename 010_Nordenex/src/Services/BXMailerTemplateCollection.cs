using Nordenex.DataLayer;

namespace Nordenex.Services
{
	/// <summary>
	/// Typed collection of mail templates for the data layer.
	/// </summary>
	public class BXMailerTemplateCollection : BXEntityCollection<BXMailerTemplate, BXMailerTemplateCollection, BXMailerTemplate.Scheme>
	{
		public BXMailerTemplateCollection()
		{
		}
	}
}
