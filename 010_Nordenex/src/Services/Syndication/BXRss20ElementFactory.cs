/*
 * Singleton factory that maps an XML universal name to a new RSS 2.0 or extension element that
 * gets this factory as its producer. Current creates the single instance on first access with
 * double-checked locking. SupportedNames builds and caches the list of names the factory handles.
 * CreateInstance tests a given name against those same seventeen names and returns null for
 * anything else.
 */
namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Класс реализует исходную фабрику для стандартных синдикейшн-элементов формата RSS 2.0 и
	/// расширений, которые встречаются в лентах RSS 2.0 (Dublin Core, Slash, Content, Atom 1.0).
	/// </summary>
	public class BXRss20ElementFactory : IBXSyndicationElementFactory
	{
		#region Конструкторы

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		private BXRss20ElementFactory()
		{ }
		#endregion

		#region Открытые свойства

		/// <summary>
		/// Фабрика для стандартных синдикейшн-элементов формата RSS 2.0.
		/// </summary>
		public static BXRss20ElementFactory Current
		{
			get
			{
				// Fast path without the lock. _current is volatile, so a thread that sees it
				// non-null also sees the constructed object.
				if (_current != null)
					return _current;
				lock (_currentSync)
				{
					// The field is checked again under the lock, so two threads that both passed
					// the first check still create only one instance.
					return _current ?? (_current = new BXRss20ElementFactory());
				}
			}
		}
		#endregion

		#region Реализация обязательных свойств интерфейса IBXSyndicationElementFactory

		/// <summary>
		/// Поддерживаемые имена элементов.
		/// </summary>
		public BXXmlUniversalName[] SupportedNames
		{
			get
			{
				// This cache is not locked, so concurrent first calls may each build an array.
				// They all hold the same names, and every call after the write gets the same array
				// instance.
				if (_supportedNames != null)
					return _supportedNames;
				BXXmlUniversalName[] names = new BXXmlUniversalName[] 
				{ 
					BXRss20Feed.Rss20ElementUniversalName,
					BXRss20Channel.Rss20ElementUniversalName,
					BXRss20Category.Rss20ElementUniversalName,
					BXRss20ChannelCloud.Rss20ElementUniversalName,
					BXRss20ChannelImage.Rss20ElementUniversalName,
					BXRss20ChannelTextInput.Rss20ElementUniversalName,
					BXRss20ChannelSkipHours.Rss20ElementUniversalName,
					BXRss20ChannelSkipDays.Rss20ElementUniversalName,
					BXRss20ChannelItem.Rss20ElementUniversalName,
					BXRss20ChannelItemEnclosure.Rss20ElementUniversalName,
					BXRss20ChannelItemGuid.Rss20ElementUniversalName,
					BXRss20ChanneltemSource.Rss20ElementUniversalName,
					BXDublinCoreLanguage.DcElementUniversalName,
					BXSlashComments.SlashElementUniversalName,
					BXContentEncoded.ContentElementUniversalName,
					BXAtom10Link.Atom10ElementUniversalName,
					BXAtom10Published.Atom10ElementUniversalName
				};
				return _supportedNames = names;
			}
		}
		#endregion

		#region Реализация обязательных методов интерфейса IBXSyndicationElementFactory

		/// <summary>
		/// Создает экземпляр элемента.
		/// </summary>
		/// <param name="name">Универсальное имя элемента.</param>
		/// <returns>Экземпляр элемента с указанным универсальным именем. Если фабрика не поддерживает
		/// имя <paramref name="name"/>, возвращает <b>null</b>.</returns>
		public IBXSyndicationElement CreateInstance(BXXmlUniversalName name)
		{
			if (name == null)
				return null;
			// Each test compares the name against the static name exposed by an element class, so
			// a name taken from SupportedNames or from that class's static property yields a new
			// instance of the class.
			if (name == BXRss20ChannelItem.Rss20ElementUniversalName)
				return new BXRss20ChannelItem(this);
			if (name == BXRss20Category.Rss20ElementUniversalName)
				return new BXRss20Category(this);
			if (name == BXRss20ChannelItemGuid.Rss20ElementUniversalName)
				return new BXRss20ChannelItemGuid(this);
			if (name == BXRss20ChannelItemEnclosure.Rss20ElementUniversalName)
				return new BXRss20ChannelItemEnclosure(this);
			if (name == BXRss20ChanneltemSource.Rss20ElementUniversalName)
				return new BXRss20ChanneltemSource(this);
			if (name == BXRss20Channel.Rss20ElementUniversalName)
				return new BXRss20Channel(this);
			if (name == BXRss20Feed.Rss20ElementUniversalName)
				return new BXRss20Feed(this);
			if (name == BXRss20ChannelCloud.Rss20ElementUniversalName)
				return new BXRss20ChannelCloud(this);
			if (name == BXRss20ChannelImage.Rss20ElementUniversalName)
				return new BXRss20ChannelImage(this);
			if (name == BXRss20ChannelTextInput.Rss20ElementUniversalName)
				return new BXRss20ChannelTextInput(this);
			if (name == BXRss20ChannelSkipHours.Rss20ElementUniversalName)
				return new BXRss20ChannelSkipHours(this);
			if (name == BXRss20ChannelSkipDays.Rss20ElementUniversalName)
				return new BXRss20ChannelSkipDays(this);
			if (name == BXDublinCoreLanguage.DcElementUniversalName)
				return new BXDublinCoreLanguage(this);
			if (name == BXSlashComments.SlashElementUniversalName)
				return new BXSlashComments(this);
			if (name == BXContentEncoded.ContentElementUniversalName)
				return new BXContentEncoded(this);
			if (name == BXAtom10Link.Atom10ElementUniversalName)
				return new BXAtom10Link(this);
			if (name == BXAtom10Published.Atom10ElementUniversalName)
				return new BXAtom10Published(this);
			// Names outside SupportedNames fall through to null.
			return null;
		}
		#endregion

		#region Закрытые поля

		/// <summary>
		/// volatile pairs with the lock in Current for double-checked initialization.
		/// </summary>
		private static volatile BXRss20ElementFactory _current = null;
		/// <summary>
		/// Lock object used only by Current.
		/// </summary>
		private static readonly object _currentSync = new object();
		/// <summary>
		/// Filled on the first SupportedNames call and never reset.
		/// </summary>
		private static BXXmlUniversalName[] _supportedNames = null;
		#endregion
	}
}
