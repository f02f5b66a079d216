/*
 * Exposes the child controls of a container control as a typed, mutable list of tabs, so every
 * add, insert, remove and index read goes straight to container.Controls rather than to a separate
 * store. Adding a tab sets its owner to this collection and, when that tab is selected, sets
 * Selected to false on every other tab. Remove, RemoveAt and Clear reset the owner of the tabs
 * they take out. Count and IndexOf check HasControls first and answer 0 or -1 for an empty
 * container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	public sealed class BXTabControlTabCollection : IList<BXTabControlTab>, IList
    {
        internal Control container;

        internal BXTabControlTabCollection(Control container)
        {
            this.container = container;
        }

        public int Add(BXTabControlTab tab)
        {
            // Index -1 makes Controls.AddAt append, so the returned index is the last position;
            // for example, it is 3 when the container then holds 4 controls.
            AddAt(-1, tab);
            return container.Controls.Count - 1;
        }

        public void AddAt(int index, BXTabControlTab tab)
        {
            tab.owner = this;
            container.Controls.AddAt(index, tab);
            // ValidateSelected runs after insertion, so its loop also meets the new tab and skips
            // it by reference.
            ValidateSelected(tab);
        }

        public void Insert(int index, BXTabControlTab tab)
        {
            AddAt(index, tab);
        }

        public void AddRange(BXTabControlTab[] tabs)
        {
            if (tabs == null) throw new ArgumentNullException("tabs");
            // Each tab goes through Add, so the owner and selection handling apply one tab at a
            // time, and a later selected tab deselects earlier ones.
            foreach (BXTabControlTab tab in tabs)
            {
                this.Add(tab);
            }
        }

        public void Clear()
        {
            if (container.HasControls())
            {
                // Owners are reset while the tabs are still in the container, because enumeration
                // reads container.Controls, and clearing first would leave this loop nothing to
                // visit.
                foreach (BXTabControlTab tab in this)
                {
                    tab.owner = null;
                }
                container.Controls.Clear();
            }
        }

        public void CopyTo(BXTabControlTab[] array, int index)
        {
            // A null array is ignored rather than rejected; tabs are written from index onward in
            // container order, so the array needs Count free slots from index.
            if (array == null)
            {
                return;
            }

            foreach (BXTabControlTab tab in this)
            {
                array[index++] = tab;
            }
        }

        public int IndexOf(BXTabControlTab tab)
        {
            if (!container.HasControls())
            {
                return -1;
            }
            return container.Controls.IndexOf(tab);
        }

        public void Remove(BXTabControlTab tab)
        {
            tab.owner = null;
            container.Controls.Remove(tab);
        }

        public void RemoveAt(int index)
        {
            // The tab is read by index before removal so its owner can be reset; an out-of-range
            // index fails on that read, before anything is removed.
            this[index].owner = null;
            container.Controls.RemoveAt(index);
        }

        public bool Contains(BXTabControlTab value)
        {
            return container.Controls.Contains(value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return container.Controls.GetEnumerator();
        }

        int IList.Add(object value)
        {
            return this.Add((BXTabControlTab)value);
        }

        void IList.Clear()
        {
            this.Clear();
        }

        bool IList.Contains(object value)
        {
            return container.Controls.Contains((BXTabControlTab)value);
        }

        int IList.IndexOf(object value)
        {
            return container.Controls.IndexOf((BXTabControlTab)value);
        }

        void IList.Insert(int index, object value)
        {
            AddAt(index, (BXTabControlTab)value);
        }

        void IList.Remove(object value)
        {
            this.Remove((BXTabControlTab)value);
        }

        void IList.RemoveAt(int index)
        {
            RemoveAt(index);
        }

        bool IList.IsFixedSize
        {
            get
            {
                return false;
            }
        }

        bool IList.IsReadOnly
        {
            get
            {
                return false;
            }
        }

        object IList.this[int index]
        {
            get
            {
                return container.Controls[index];
            }
            set
            {
                // Replacing is a remove followed by an insert at the same index, so the old tab
                // loses its owner and the new one gets AddAt's owner and selection handling.
                this.RemoveAt(index);
                this.AddAt(index, (BXTabControlTab)value);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null)
            {
                return;
            }

            // This resolves to the typed enumerator, so every element written has been cast to a
            // tab.
            IEnumerator enumerator = this.GetEnumerator();
            while (enumerator.MoveNext())
            {
                array.SetValue(enumerator.Current, index++);
            }
        }

        public int Count
        {
            get
            {
                if (!container.HasControls())
                {
                    return 0;
                }
                return container.Controls.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Does nothing unless sel is selected; otherwise each tab at every index other than sel
        /// has Selected set to false. For example, adding a selected tab C to a selected A and an
        /// unselected B leaves only C selected.
        /// </summary>
        internal void ValidateSelected(BXTabControlTab sel)
        {
            if (!sel.Selected)
            {
                return;
            }
            for (int i = 0; i < this.Count; ++i)
            {
                if ((object)this[i] != (object)sel)
                {
                    this[i].Selected = false;
                }
            }
        }

        public BXTabControlTab this[int index]
        {
            get
            {
                return (BXTabControlTab)container.Controls[index];
            }
            // Same remove-then-insert as the untyped indexer, but a null value is rejected before
            // anything is removed.
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                this.RemoveAt(index);
                this.AddAt(index, value);
            }
        }

        void ICollection<BXTabControlTab>.Add(BXTabControlTab item)
        {
            this.Add(item);
        }

        bool ICollection<BXTabControlTab>.Remove(BXTabControlTab item)
        {
            // Returns whether the tab was in the container and removes it only then.
            bool exists = container.Controls.Contains(item);
            if (exists)
                container.Controls.Remove(item);
            return exists;
        }

        public IEnumerator<BXTabControlTab> GetEnumerator()
        {
            // Each child control is cast to BXTabControlTab as it is yielded, so a child that is
            // not a tab makes enumeration throw InvalidCastException.
            foreach (BXTabControlTab tab in container.Controls)
                yield return tab;
        }
    }
}
