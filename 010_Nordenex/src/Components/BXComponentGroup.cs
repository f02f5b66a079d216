/*
 * Keeps a process-wide tree of component groups. Constructing a group registers it: a root group
 * goes into a static list, and any other group goes under the registered group that has its
 * parent's key. All registration runs under one static reader-writer lock, and Find walks the tree
 * depth-first while relying on the caller to hold that lock. Five built-in root groups are created
 * lazily by static properties, each with its own lock, and SystemGroups gathers them with sort
 * values 100 to 500. If a key is already in the tree, the new instance is returned to the caller
 * but never added to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Nordenex;
using Nordenex.Services;

namespace Nordenex.Components
{
	/// <summary>
	/// Группа компонентов.
	/// </summary>
	public class BXComponentGroup
	{
		#region private readonly string key
		private readonly string key;
		#endregion
		#region private readonly string title
		private readonly string title;
		#endregion
		#region private readonly int sort
		private readonly int sort;
		#endregion
		#region private readonly BXComponentGroup parent
		private readonly BXComponentGroup parent;
		#endregion
		#region private List<BXComponentGroup> childs
		/// <summary>
		/// Children of this group, re-sorted by Sort after each insertion; changed only inside the
		/// constructor while the writer lock is held.
		/// </summary>
		private List<BXComponentGroup> childs;
		#endregion

		//Коллекция групп.
		#region private static List<BXComponentGroup> groups = new List<BXComponentGroup>();
		private static List<BXComponentGroup> groups = new List<BXComponentGroup>();
		#endregion

		#region private readonly ReaderWriterLock rwl = new ReaderWriterLock();
		/// <summary>
		/// One lock shared by every instance, guarding both the root list and every childs list.
		/// </summary>
		private static readonly ReaderWriterLock rwl = new ReaderWriterLock();
		#endregion

		#region public BXComponentGroup(string key, string title, int sort, BXComponentGroup parent)
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="key">Ключ группы.</param>
		/// <param name="title">Русское название группы.</param>
		/// <exception cref="ArgumentNullException"><paramref name="key" /> не определен.</exception>
		public BXComponentGroup(string key, string title, int sort, BXComponentGroup parent)
		{
			// The check runs before any field is set, so a null key leaves nothing
			// half-registered.
			if (key == null)
				throw new ArgumentNullException("key");

			this.key = key;
			this.title = title;
			this.sort = sort;
			this.parent = parent;

			// The list is created before registration because Find walks childs and would fail on
			// null.
			this.childs = new List<BXComponentGroup>();

			// The tree is checked under a reader lock first, so a key that is already registered
			// costs no writer lock.
			rwl.AcquireReaderLock(Timeout.Infinite);
			try
			{
				// Searches every root and all its descendants, so a key is unique across the whole
				// tree and not only among siblings.
				if (BXComponentGroup.Find(null, key) == null)
				{
					LockCookie lckCookie = rwl.UpgradeToWriterLock(Timeout.Infinite);
					try
					{
						// The check is repeated because UpgradeToWriterLock can let another writer
						// in before the upgrade completes, and that writer may have registered the
						// same key.
						if (BXComponentGroup.Find(null, key) == null)
						{
							//Уровень 0
							if (parent == null)
							{
								groups.Add(this);
								// List.Sort is not stable, so roots with equal sort values may
								// change order; adding sort 300 and then 100 gives the order 100,
								// 300.
								groups.Sort(delegate(BXComponentGroup g1, BXComponentGroup g2) { return g1.Sort.CompareTo(g2.Sort); });
							}
							else
							{
								// The parent is looked up again by key, so this.parent becomes the
								// instance held in the tree even when the caller passed an
								// unregistered duplicate. If no group with that key exists, pgroup
								// is null and the next line throws.
								BXComponentGroup pgroup = BXComponentGroup.Find(null, parent.Key);
								this.parent = pgroup;
								pgroup.Add(this);
							}
						}
					}
					finally
					{
						//Автоматически восстанавливает состояние блокировки 
						rwl.DowngradeFromWriterLock(ref lckCookie);
					}
				}
			}
			finally
			{
				// Releases the reader lock, which is held again after the downgrade in the inner
				// finally.
				rwl.ReleaseLock();
			}
		}
		#endregion

		#region private void Add(BXComponentGroup child)
		/// <summary>
		/// Добавляет дочерную группу (только для не системных групп).
		/// </summary>
		private void Add(BXComponentGroup child)
		{
			// Duplicates are checked only among this group's direct children, by ordinal key
			// equality.
			if (child == null)
				throw new ArgumentNullException("child");

			bool findChild = false;
			foreach (BXComponentGroup c in this.childs)
			{
				if (String.Equals(c.Key, child.Key))
				{
					findChild = true;
					break;
				}
			}

			if (!findChild)
			{
				this.childs.Add(child);
				this.childs.Sort(delegate(BXComponentGroup g1, BXComponentGroup g2) { return g1.Sort.CompareTo(g2.Sort); });
			}
		}
		#endregion

		#region private static BXComponentGroup Find(BXComponentGroup currentGroup, string key)
		/// <summary>
		/// Ищет группу.
		/// </summary>
		/// <param name="currentGroup">Группа в которой ведется поиск, если значение группы равно <see langword="null" /> то поиск ведется скраттых групп.</param>
		/// <param name="key">Ключ искомой группы.</param>
		/// <returns>Труктура <see cref="BXComponentGroup" />.</returns>
		/// <remarks>Метод не производит блокировку  коллекции <see cref="BXComponentGroup.groups" />. Внимание - при обращени к методу с параметром <paramref name="currentGroup" /> должна быть наложена блокировка на коллекцию!</remarks>
		private static BXComponentGroup Find(BXComponentGroup currentGroup, string key)
		{
			// A null group means searching from every root; the first depth-first match wins, and
			// null comes back when nothing matches.
			if (currentGroup == null)
			{
				foreach (BXComponentGroup group in groups)
				{
					BXComponentGroup g = Find(group, key);
					if (g != null)
						return g;
				}
			}
			else
			{
				// Equals is an ordinal, case-sensitive comparison, so "Content" and "content" are
				// different keys.
				if (currentGroup.Key.Equals(key))
					return currentGroup;

				foreach (BXComponentGroup group in currentGroup.childs)
				{
					BXComponentGroup g = Find(group, key);
					if (g != null)
						return g;
				}
			}
			return null;
		}
		#endregion

		#region public int Sort
		/// <summary>
		/// Приоритет сортировки.
		/// </summary>
		public int Sort
		{
			get { return this.sort; }
		}
		#endregion

		#region public string Key
		/// <summary>
		/// Возвращает ключ группы.
		/// </summary>
		public string Key
		{
			get { return this.key; }
		}
		#endregion

		#region public string Title 
		/// <summary>
		/// Видимое имя группы.
		/// </summary>
		public string Title
		{
			get { return this.title; }
		}
		#endregion

		#region public BXComponentGroup Parent
		/// <summary>
		/// Возвращает родительскую группу.
		/// </summary>
		public BXComponentGroup Parent
		{
			get { return this.parent; }
		}
		#endregion

		#region internal static BXComponentGroup[] SystemGroups
		/// <summary>
		/// Системные группы.
		/// </summary>
		internal static BXComponentGroup[] SystemGroups
		{
			get
			{
				if (systemGroups == null)
				{
					lock (systemGroupsLock)
					{
						if (systemGroups == null)
						{
							// Reading each property constructs and registers its group on first
							// use, so reading SystemGroups also fills the root list.
							systemGroups = new BXComponentGroup[] { Content, Service, Communication, Store, Utility };
						}
					}
				}
				return systemGroups;
			}
		}
		#endregion

		#region public static BXComponentGroup Content
		/// <summary>
		/// Содержимое страницы.
		/// </summary>
		public static BXComponentGroup Content
		{
			get
			{
				if (content == null)
				{
					lock (contentLock)
					{
						// The second null test inside the lock lets a thread that waited on the
						// lock return the instance another thread created. The title is localized
						// only once, at creation.
						return content ?? (content = new BXComponentGroup("content", BXLoc.GetModuleMessage("main", "Groups.Content"), 100, null));
					}
				}
				return content;
			}
		}
		#endregion

		#region public static BXComponentGroup Service
		/// <summary>
		/// Сервис.
		/// </summary>
		public static BXComponentGroup Service
		{
			get
			{
				if (service == null)
				{
					lock (serviceLock)
					{
						return service ?? (service = new BXComponentGroup("service", BXLoc.GetModuleMessage("main", "Groups.Service"), 200, null));
					}
				}
				return service;
			}
		}
		#endregion

		#region public static BXComponentGroup Communication
		/// <summary>
		/// Группа, отвечающая за функционал, связанный с коммуникациями.
		/// </summary>
		public static BXComponentGroup Communication
		{
			get
			{
				if (communication == null)
				{
					lock (communicationLock)
					{
						return (communication ?? (communication = new BXComponentGroup("communication", BXLoc.GetModuleMessage("main", "Groups.Communication"), 300, null)));
					}
				}
				return communication;
			}
		}
		#endregion

		#region public static BXComponentGroup Store
		/// <summary>
		/// Интернет-магазин.
		/// </summary>
		public static BXComponentGroup Store
		{
			get
			{
				if (store == null)
				{
					lock (storeLock)
					{
						// Registered under the key "e-store", which differs from the property
						// name.
						return store ?? (store = new BXComponentGroup("e-store", BXLoc.GetModuleMessage("main", "Groups.E-store"), 400, null));
					}
				}
				return store;
			}
		}
		#endregion

		#region public static BXComponentGroup Utility
		/// <summary>
		/// Группа, отвечающая за функционал, связанный с полезными функциями.
		/// </summary>
		public static BXComponentGroup Utility
		{
			get
			{
				if (utility == null)
				{
					lock (utilityLock)
					{
						return utility ?? (utility = new BXComponentGroup("utility", BXLoc.GetModuleMessage("main", "Groups.Utility"), 500, null));
					}
				}
				return utility;
			}
		}
		#endregion

		/// <summary>
		/// Cached array filled on first read of SystemGroups.
		/// </summary>
		private static BXComponentGroup[] systemGroups = null;
		private static object systemGroupsLock = new object();

		private static BXComponentGroup content = null;
		private static object contentLock = new object();

		private static BXComponentGroup service = null;
		private static object serviceLock = new object();

		private static BXComponentGroup communication = null;
		private static object communicationLock = new object();

		private static BXComponentGroup store = null;
		private static object storeLock = new object();

		private static BXComponentGroup utility = null;
		private static object utilityLock = new object();
	}
}
