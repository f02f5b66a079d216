/*
 * Carries one tag's data to a custom tag processor: the tag name, its content, its attributes and
 * the output builder, plus two flags the processor may set. Attributes and Output have internal
 * setters, so code outside this assembly can only read them.
 */
using System.Text;

using Nordenex.DataTypes;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizerTagProcessArgs
	{
		string tag;

		public string Tag
		{
			get { return tag; }
			set { tag = value; }
		}
		string content;

		public string Content
		{
			get { return content; }
			set { content = value; }
		}

		BXParamsBag<string> attributes;
		public BXParamsBag<string> Attributes
		{
			get { return attributes; }
			internal set { attributes = value; }
		}

		StringBuilder output;
		public StringBuilder Output
		{
			get { return output; }
			internal set { output = value; }
		}

		bool isShort;
		public bool IsShort
		{
			get { return isShort; }
			set { isShort = value; }
		}

		bool cancelDefaultProcessing;
		public bool CancelDefaultProcessing
		{
			get { return cancelDefaultProcessing; }
			set { cancelDefaultProcessing = value; }
		}
	}


}
