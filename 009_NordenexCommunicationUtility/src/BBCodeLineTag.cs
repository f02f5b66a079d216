namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// List of BBCode tag identifiers.
	/// </summary>
	public enum BBCodeLineTag
	{
		/// <summary>
		/// Bold effect tag.
		/// Example of text content: Bold text.
		/// </summary>
		B = 0,

		/// <summary>
		/// Italics effect tag.
		/// Example of text content: Italic text.
		/// </summary>
		I = 1,

		/// <summary>
		/// Underline effect tag.
		/// Example of text content: Underlined text.
		/// </summary>
		U = 2,

		/// <summary>
		/// Strike through effect tag.
		/// Example of text content: Striked through text.
		/// </summary>
		S = 3,

		/// <summary>
		/// URI referencing tag.
		/// </summary>
		Url = 4,

		/// <summary>
		/// Image importing tag.
		/// Example of text content: no text content allowed.
		/// </summary>
		Img = 5,

		/// <summary>
		/// Image upload tag.
		/// Example of text content: [id1:id2]
		/// </summary>
		ImgUpload = 6,

		/// <summary>
		/// Video tag.
		/// </summary>
		Video = 7,

		/// <summary>
		/// Audio tag.
		/// </summary>
		Audio = 8,

		/// <summary>
		/// Quote tag.
		/// Example of text content: Important citation
		/// </summary>
		Quote = 9,

		/// <summary>
		/// Code tag.
		/// Example of text content: int num = 5;
		/// </summary>
		Code = 10,

		/// <summary>
		/// Cut tag.
		/// Example of text content: Cut at 50 characters.
		/// </summary>
		Cut = 11,

		/// <summary>
		/// List tag.
		/// Example of text content: no text content
		/// </summary>
		List = 12,

		/// <summary>
		/// Color tag.
		/// Example of text content: Topaz colored text.
		/// </summary>
		Color
	}
}
