/*
 * Abstract dependency that a subclass loads from an XML node and checks through Validate, with a
 * settable error text for reporting failures.
 */
using System.Xml;

namespace Nordenex.Modules
{
	public abstract class BXModuleDependency
	{
		private string validationError;
		
		protected BXModuleDependency()
		{
		}

		public abstract bool Init(XmlNode xmlNode);

		public string ValidationError
		{
			get { return this.validationError; }
			set { this.validationError = value; }
		}

		public abstract bool Validate();
	}
}
