/*
 * Defines three exception types that add no state of their own, so catch blocks can tell these
 * failures apart only by their type.
 */
namespace Nordenex.UI
{
	public class ElementIsNotFoundException : ElementException 
	{
		/// <summary>
		/// Passes both arguments unchanged to the ElementException base constructor, as the other
		/// two types do.
		/// </summary>
		public ElementIsNotFoundException(string filePath, string elementID) : base(filePath, elementID)
		{}
	}

	public class ElementAttributesParsingException : ElementException 
	{
		public ElementAttributesParsingException(string filePath, string elementID) : base(filePath, elementID)
		{}
	}

	public class ElementComponentNameIsNotFoundException : ElementException 
	{
		public ElementComponentNameIsNotFoundException(string filePath, string elementID) : base(filePath, elementID)
		{}
	}
}
