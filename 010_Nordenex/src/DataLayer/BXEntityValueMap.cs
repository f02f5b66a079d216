/*
 * Ordered list of value mappers backed by a list that is created on first use, so a new map costs
 * no allocation until it is touched. Add returns the map to allow chained calls and accepts null
 * items. The indexer and RemoveAt throw ArgumentOutOfRangeException outside 0..Count-1, while
 * TryGetByIndex reports the same case by returning false with a null mapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXEntityValueMap : IBXEntityValueMap
    {
        private List<IBXEntityValueMapper> _items = null;
        /// <summary>
        /// Every member goes through this property, so none of them sees a null list.
        /// </summary>
        protected List<IBXEntityValueMapper> InnerItems
        {
            get
            {
                return this._items ?? (this._items = new List<IBXEntityValueMapper>());
            }
        }
        #region Collection Methods
        public int Count
        {
            get
            {
                return this.InnerItems.Count;
            } //public int Count
        } //public int Count

        /// <summary>
        /// No null or duplicate check, so the same mapper may appear more than once.
        /// </summary>
        public IBXEntityValueMap Add(IBXEntityValueMapper item)
        {
            this.InnerItems.Add(item);
            return this;
        }

        /// <summary>
        /// Non-throwing counterpart of the indexer; for example, index 2 on a two-item map returns
        /// false.
        /// </summary>
        public bool TryGetByIndex(int index, out IBXEntityValueMapper mapper)
        {
            if (index >= 0 && index < this.InnerItems.Count)
            {
                mapper = this.InnerItems[index];
                return true;
            } //if

            mapper = null;
            return false;
        }
        #endregion //Collection Methods
        #region IList methods

        public IBXEntityValueMapper this[int index]
        {
            get
            {
                if (index < 0 || index >= this.InnerItems.Count)
                    throw new ArgumentOutOfRangeException("index");

                return this.InnerItems[index];
            } //get
            set
            {
                if (index < 0 || index >= this.InnerItems.Count)
                    throw new ArgumentOutOfRangeException("index");

                this.InnerItems[index] = value;
            } //set
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= this.InnerItems.Count)
                throw new ArgumentOutOfRangeException("index");

            this.InnerItems.RemoveAt(index);
        } //public void RemoveAt(int index)

        public void Clear()
        {
            this.InnerItems.Clear();
        } //public void Clear()

        #endregion

        #region IEnumerator implementation

        /// <summary>
        /// Enumerates in insertion order, which is also the order of the indexer.
        /// </summary>
        public IEnumerator<IBXEntityValueMapper> GetEnumerator()
        {
            return this.InnerItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.InnerItems.GetEnumerator();
        } //IEnumerator IEnumerable.GetEnumerator()

        #endregion //IEnumerator implementation
    }
}
