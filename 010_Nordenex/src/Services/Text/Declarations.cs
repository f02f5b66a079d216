/*
 * Encoding contract with optional text kind overloads; Text is zero.
 */
namespace Nordenex.Services.Text
{
	public enum BXTextType
	{
		Text = 0,
		Html = 1
	}

	public interface IBXTextEncoder
	{
		string Encode(string txt);
		string Encode(string txt, BXTextType textType);
		string Decode(string txt);
		string Decode(string txt, BXTextType textType);
	}
}
