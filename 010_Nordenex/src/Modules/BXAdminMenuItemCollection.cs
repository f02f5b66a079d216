using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Представляет коллекцию элементов меню.</para>
	/// </summary>
	public class BXAdminMenuItemCollection : ICollection<BXAdminMenuItem>
	{
		#region Fields
		/// <summary>
		/// Items in display order.
		/// </summary>
		private List<BXAdminMenuItem> _items;
		/// <summary>
		/// Maps ItemId to the item's position in _items. Every insert and removal shifts these
		/// positions so they keep matching the list.
		/// </summary>
		private Dictionary<string, int> _index;
		private bool _readOnly;
		#endregion
		#region Constructors
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса BXAdminMenuItemCollection.</para>
		/// </summary>
		public BXAdminMenuItemCollection()
		{
			this._items = new List<BXAdminMenuItem>();
			this._index = new Dictionary<string, int>();
		}
		#endregion
		#region Methods
		/// <summary>
		/// <para>Сортирует элементы коллекции, использующие указанный интерфейс <see cref="System.Collections.Generic.IComparer&lt;T&gt;">System.Collections.Generic.IComparer(T)</see>.</para>
		/// </summary>
		/// <param name="comparer">
		/// <para>Реализация, используемая при сравнении элементов, или значение <see langword="null"/> для использования реализаций всех не равных нулю элементов.</para>
		/// </param>
		public void Sort(IComparer<BXAdminMenuItem> comparer)
		{
			// The items are copied out, cleared and re-added, so the index is rebuilt from the
			// sorted order. With a null comparer, Array.Sort uses the items' own comparison. On a
			// read-only collection Clear throws, so nothing is removed.
			BXAdminMenuItem[] buf = new BXAdminMenuItem[this.Count];
			this.CopyTo(buf, 0);
			Array.Sort(buf, 0, buf.Length, comparer);
			this.Clear();
			this.AddRange(buf);
		}

		#region ICollection<BXAdminMenuItem> Members
		/// <summary>
		/// <para>Добавляет новый элемент меню в коллекцию.</para>
		/// </summary>
		/// <param name="item">
		///		<para>Добавляемый элемент.</para>
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		///		<para>Параметр <paramref name="item"/> имеет значение <see langword="null"/>.</para>
		///	</exception>
		///	<exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public void Add(BXAdminMenuItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (this._readOnly)
			{
				throw new NotSupportedException();
			}
			this._items.Add(item);
			// The new item sits at the end, so its position is Count - 1.
			int index = this._items.Count - 1;
			// A duplicate or null ItemId makes the index insert throw. The list entry is then
			// removed, so the list and the index stay in step before the exception is rethrown.
			try
			{
				this._index.Add(item.ItemId, index);
			}
			catch
			{
				this._items.RemoveAt(index);
				throw;
			}
		}
		/// <summary>
		/// <para>Добавляет элемент меню в коллекцию из другой коллекции.</para>
		/// </summary>
		/// <param name="collection">
		/// <para>Добавляемая коллекция.</para>
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		///		<para>Параметр <paramref name="item"/> имеет значение <see langword="null"/>.</para>
		///	</exception>
		///	<exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public void AddRange(BXAdminMenuItemCollection collection)
		{
			foreach (BXAdminMenuItem item in collection)
			{
				this.Add(item);
			}
		}
		/// <summary>
		/// <para>Добавляет элемент меню в коллекцию из другой коллекции.</para>
		/// </summary>
		/// <param name="arr">
		/// <para>Добавляемый массив.</para>
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		///		<para>Параметр <paramref name="item"/> имеет значение <see langword="null"/>.</para>
		///	</exception>
		///	<exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public void AddRange(BXAdminMenuItem[] arr)
		{
			for (int i = 0; i < arr.Length; i++)
			{
				this.Add(arr[i]);
			}
		}
		/// <summary>
		/// <para>Удаляет все элементы из коллекции.</para>
		/// </summary>
		/// <exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public void Clear()
		{
			if (this._readOnly)
			{
				throw new NotSupportedException();
			}
			this._items.Clear();
			this._index.Clear();
		}
		/// <summary>
		/// <para>Возвращает результат проверки, указывающий, содержится ли определенное значение в коллекции.</para>
		/// </summary>
		/// <param name="item">
		/// <para>Проверяемое на принадлежность коллекции значение.</para>
		/// </param>
		/// <returns>
		///		<para><see langword="true"/>, если указанное значение найдено в коллекции; в противном случае — <see langword="false"/>.</para>
		/// </returns>
		public bool Contains(BXAdminMenuItem item)
		{
			return this._items.Contains(item);
		}
		/// <summary>
		/// <para>Возвращает результат проверки, указывающий, содержится ли элемент меню с определённым идентификатором в коллекции.</para>
		/// </summary>
		/// <param name="id">
		/// <para>Проверяемый идентфикатор элемента коллекции.</para>
		/// </param>
		/// <returns>
		/// <para><see langword="true"/>, если указанное знчение найдено в коллекции; в противном случае — <see langword="false"/>.</para>
		/// </returns>
		public bool Contains(string id)
		{
			return _index.ContainsKey(id);
		}
		/// <summary>
		/// <para>Проверяет присутствие элемента в коллекции и при его присутствии возвращает индекс этого объекта.</para>
		/// </summary>
		/// <param name="item">
		/// <para>Объект, проверяемый на наличие в коллекции.</para>
		/// </param>
		/// <returns>
		/// <para>Индекс указанного элемента в коллекции.</para>
		/// </returns>
		public int IndexOf(BXAdminMenuItem item)
		{
			return this._items.IndexOf(item);
		}
		/// <summary>
		/// <para>Проверяет присутствие элемента в коллекции и при его присутствии возвращает индекс этого объекта.</para>
		/// </summary>
		/// <param name="id">
		/// <para>Идентификатор проверяемого объекта.</para>
		/// </param>
		/// <returns>
		/// <para>Индекс указанного элемента в коллекции.</para>
		/// </returns>
		public int IndexOf(string id)
		{
			return _index[id];
		}
		/// <summary>
		/// <para>Вставляет элемент в указанном месте коллекции.</para>
		/// </summary>
		/// <param name="index">
		/// <para>Позиция для вставки.</para>
		/// </param>
		/// <param name="item">
		/// <para>Объект, который вставляется в коллекцию.</para>
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		///		<para>Параметр <paramref name="item"/> имеет значение <see langword="null"/>.</para>
		///	</exception>
		///	<exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public void Insert(int index, BXAdminMenuItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (this._readOnly)
			{
				throw new NotSupportedException();
			}

			// List.Insert rejects an out-of-range index before anything changes.
			this._items.Insert(index, item);
			try
			{
				// As in Add, a duplicate id undoes the list insert before rethrowing.
				this._index.Add(item.ItemId, index);
			}
			catch
			{
				this._items.RemoveAt(index);
				throw;
			}

			// update index
			List<string> list = new List<string>();
			// Keys to shift are collected first, because a dictionary cannot be changed while it
			// is being enumerated.
			foreach (KeyValuePair<string, int> pair in _index)
			{
				// Every other item at or after the insert point moves up one. For example,
				// inserting at 1 into [a:0, b:1, c:2] gives b:2 and c:3, while the new item keeps
				// 1.
				if(pair.Value > index || (pair.Value == index && pair.Key != item.ItemId))
				{
					list.Add(pair.Key);
                }
            }
			foreach (string id in list)
			{
				_index[id] += 1; // + 1 - because all inserted items after dictionary key items
			}
		}
		/// <summary>
		/// <para>Получает значение, указывающее, имеет ли коллекция фиксированный размер.</para>
		/// </summary>
		public bool IsFixedSize
		{
			get { return false; }
		}
		/// <summary>
		/// <para>Получает значение, указывающее, является ли коллекция доступной только для чтения.</para>
		/// </summary>
		public bool IsReadOnly
		{
			get { return this._readOnly; }
		}
		/// <summary>
		/// <para>Удаляет определенный объект из коллекции.</para>
		/// </summary>
		/// <param name="item">
		/// <para>Удаляемый объект.</para>
		/// </param>
		/// <returns>
		/// <para><see langword="true"/>, если объект был удален из коллекции, в противном случае - <see langword="false"/>, если объект не обнаружен в коллекции.</para>
		/// </returns>
		/// <exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public bool Remove(BXAdminMenuItem item)
		{
			if (item == null)
			{
				return false;
			}
			else
			{
				return Remove(item.ItemId);
			}			
		}
		/// <summary>
		/// <para>Удаляет элемент с указанным идентификатором из коллекции.</para>
		/// </summary>
		/// <param name="id">
		/// <para>Идентификатор удаляемого элемента.</para>
		/// </param>
		/// <returns>
		/// <para><see langword="true"/>, если элемент был успешно удален из коллекции, в противном случае — <see langword="false"/>. Данный метод также возвращает значение <see langword="false"/>, если в коллекции не имеется указанного идентификатора элемента.</para>
		/// </returns>
		/// <exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public bool Remove(string id)
		{
			if (this._readOnly)
			{
				throw new NotSupportedException();
			}

			int index;
			if (!this._index.TryGetValue(id, out index))
			{
				return false;
			}
			// An index entry past the end of the list is treated as not found.
			if (index >= this._items.Count)
			{
				return false;
			}
			this._items.RemoveAt(index);
			this._index.Remove(id);

			// update index
			List<string> list = new List<string>();
			// Items after the removed position move down one. For example, removing b:1 from [a:0,
			// b:1, c:2] leaves a:0 and c:1.
			foreach (KeyValuePair<string, int> pair in _index)
			{
				if (pair.Value > index)
				{
					list.Add(pair.Key);
				}
			}
			foreach (string ii in list)
			{
				_index[ii] -= 1;
			}
			return true;
		}
		/// <summary>
		/// <para>Удаляет элемент с указанным индексом из коллекции.</para>
		/// </summary>
		/// <param name="index">
		/// <para>Индекс удаляемого элемента.</para>
		/// </param>
		/// <returns>
		/// <para><see langword="true"/>, если элемент был успешно удален из коллекции, в противном случае — <see langword="false"/>. Данный метод также возвращает значение <see langword="false"/>, если в коллекции не имеется указанного индекса элемента.</para>
		/// </returns>
		/// <exception cref="System.NotSupportedException">
		///		<para><see cref="BXAdminMenuItemCollection.IsReadOnly" /> is <see langword="true"/>.</para>
		///	</exception>
		public bool RemoveAt(int index)
		{
			// Removal by position goes through the id, so the same index bookkeeping applies.
			string id = this._items[index].ItemId;

			return Remove(id);
		}
		/// <summary>
		/// <para>Делает коллекцию доступной только для чтения.</para>
		/// </summary>
		public void SetReadOnly()
		{
			if (!this._readOnly)
			{
				this._readOnly = true;
			}
		}
		/// <summary>
		/// <para>Возвращает или задает элемент с указанным идентификатором.</para>
		/// </summary>
		/// <param name="itemID">
		/// <para>Идентификатор элемента.</para>
		/// </param>
		public BXAdminMenuItem this[string itemID]
		{
			get
			{
				int index;
				if (!this._index.TryGetValue(itemID, out index))
				{
					return null;
				}
				// Returns null instead of throwing for an unknown id or a position past the end.
				if (index >= this._items.Count)
				{
					return null;
				}
				return this._items[index];
			}
			set
			{
				int index;
				// Only replaces an existing entry; unknown ids are ignored. The index keeps the
				// old id, so the new item should carry the same ItemId.
				if (this._index.TryGetValue(itemID, out index))
				{
					if (index < this._items.Count)
					{
						this._items[index] = value;
					}
				}
			}
		}		
		/// <summary>
		/// <para>Возвращает или задает элемент с указанным индексом.</para>
		/// </summary>
		/// <param name="id">
		/// <para>Индекс элемента.</para>
		/// </param>
		public BXAdminMenuItem this[int id]
		{
			get
			{
				// Returns null for positions at or past the end; negative positions still throw
				// from List.
				if (id >= this._items.Count)
				{
					return null;
				}
				return this._items[id];
			}
		}
		/// <summary>
		/// <para>Копирует содержимое коллекции в массив, начиная с <see cref="BXAdminMenuItemCollection"/> указанного индекса <paramref name="arrayIndex"/>.</para>
		/// </summary>
		/// <param name="array">
		/// 	<b>BXAdminMenuItem[]</b>
		/// 	<p>Целевой массив.</p>
		/// </param>
		/// <param name="arrayIndex">
		///		<para>Индекс целевого массива.</para>
		/// </param>
		public void CopyTo(BXAdminMenuItem[] array, int arrayIndex)
		{
			this._items.CopyTo(array, arrayIndex);
		}
		/// <summary>
		/// <para>Получает количество элементов в <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </summary>
		public int Count
		{
			get { return this._items.Count; }
		}
		/// <summary>
		/// <para>Получает значение, синхронизирован ли доступ к коллекции (потокобезопасно).</para>
		/// </summary>
		public bool IsSynchronized
		{
			get { return false; }
		}
		/// <summary>
		/// <para>Получает объект, который может быть использован для синхронизации доступа к <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </summary>
		public object SyncRoot
		{
			get { return this; }
		}
		#endregion

		/// <summary>
		/// <para>Возвращает перечислитель, осуществляющий итерацию по <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </summary>
		/// <returns>
		/// <para><see cref="System.Collections.IEnumerator">Перечислитель</see>, осуществляющий итерацию по <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </returns>
		public System.Collections.Generic.IEnumerator<BXAdminMenuItem> GetEnumerator()
		{
			return this._items.GetEnumerator();
		}
		/// <summary>
		/// <para>Возвращает перечислитель, осуществляющий итерацию по <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </summary>
		/// <returns>
		/// <para><see cref="System.Collections.IEnumerator">Перечислитель</see>, осуществляющий итерацию по <see cref="BXAdminMenuItemCollection"/>.</para>
		/// </returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this._items.GetEnumerator();
		}
		#endregion
	}
}
