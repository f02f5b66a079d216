namespace Nordenex.Services.Syndication
{
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Класс реализует исходную фабрику для стандартных синдикейшн-элементов формата Atom 1.0.
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1905:AvoidPartiallyTrustedTypeNameResolutionOnAnInterfaceMember", Justification = "Строки поставляются только надежными программными модулями.")]
	public class BXAtom10ElementFactory : IBXSyndicationElementFactory
	{
		#region Конструкторы

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		private BXAtom10ElementFactory()
		{ }
		#endregion

		#region Открытые свойства

		/// <summary>
		/// Фабрика для стандартных синдикейшн-элементов формата Atom 1.0.
		/// </summary>
		public static BXAtom10ElementFactory Current
		{
			get
			{
				// Fast path without locking once the instance exists; this relies on the field
				// being volatile, so a fully constructed instance is seen.
				if (_current != null)
					return _current;
				// Check again under the lock so that two threads racing past the first check still
				// create only one instance.
				lock (_currentSync)
				{
					return _current ?? (_current = new BXAtom10ElementFactory());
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
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				// The array is built on first read and reused. This getter takes no lock, so
				// concurrent first reads may each build an equal array.
				if (_supportedNames != null)
					return _supportedNames;
				BXXmlUniversalName[] names = new BXXmlUniversalName[] { BXAtom10Link.Atom10ElementUniversalName, BXAtom10Published.Atom10ElementUniversalName };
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
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		public IBXSyndicationElement CreateInstance(BXXmlUniversalName name)
		{
			// A null name counts as unsupported and yields null rather than an exception, the same
			// as any unknown name.
			if (name == null)
				return null;
			if (name == BXAtom10Link.Atom10ElementUniversalName)
				return new BXAtom10Link(this);
			if (name == BXAtom10Published.Atom10ElementUniversalName)
				return new BXAtom10Published(this);
			return null;
		}
		#endregion

		#region Закрытые поля

		private static volatile BXAtom10ElementFactory _current = null;
		private static readonly object _currentSync = new object();
		private static BXXmlUniversalName[] _supportedNames = null;
		#endregion
	}
}
