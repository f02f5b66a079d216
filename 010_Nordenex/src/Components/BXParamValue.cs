/*
 * Holds a title and a value as a pair of strings, set together by the constructor and changeable
 * afterwards through the properties.
 */
using System.Security.Cryptography;
using System.Web.UI;
using System.Web;
using System.Web.UI.WebControls;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.Components
{
	public sealed class BXParamValue
	{
		private string title;
		private string value;

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string Value
		{
			get { return this.value; }
			set { this.value = value; }
		}

		public BXParamValue(string title, string value)
		{
			this.title = title;
			this.value = value;
		}
	}
}
