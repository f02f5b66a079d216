using Nordenex.DataLayer;

namespace Nordenex.Blog.Rating
{
    /// <summary>
    /// <para>Represents collections of the "Blog Blogging Activity" entities.</para>
    /// <para xml:lang="ru">Представляет коллекции сущностей "Публикационной активности."</para>
    /// </summary>
    internal class BXBloggingActivityCollection : BXEntityCollection<BXBloggingActivity, BXBloggingActivityCollection, BXBloggingActivity.Scheme>
    {
    }
}
