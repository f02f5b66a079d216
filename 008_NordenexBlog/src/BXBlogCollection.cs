using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	/// <summary>
	/// <para>Предоставляет функциональность для работы с блогами (двойным журналом) через объектную модель.</para>
	/// </summary>
	/// <seealso cref="BXBlog"/>
	public class BXBlogCollection : BXEntityCollection<BXBlog, BXBlogCollection, BXBlog.Scheme>
	{
		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		public BXBlogCollection()
		{
		}
	}
}
