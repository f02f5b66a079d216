/*
 * Binds a name to a column position in a data reader's row and reads that column as a name/value
 * pair. The constructor goes through both setters, so an empty name or a negative index is
 * rejected when the mapper is built.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// “ышь ассоциацию между именем и данными (селект листом) полученными из реадера (резалсета) 
    /// </summary>
    public class BXEntityValueMapper: IBXEntityValueMapper
    {
        private string _name = string.Empty;
        /// <summary>
        /// The -1 never survives construction, because the constructor always assigns a checked
        /// index.
        /// </summary>
        private int _selectListIndex = -1;

        public BXEntityValueMapper(string name, int selectListIndex)
        {
            this.Name = name;
            this.SelectListIndex = selectListIndex;
        }

        #region Public Properties
        /// <summary>
        /// Ќазвание данных
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("Is not defined!", "value");

                this._name = value;
            }
        }

        
        /// <summary>
        /// »ндекс значени€ в резалсете
        /// </summary>
        /// <remarks>
        /// –ежим получени€:
        /// – то во врем€ обработки резалсета
        /// </remarks>
        public int SelectListIndex
        {
            get
            {
                return this._selectListIndex;
            }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("Value must be greater than or equal to zero!", "value");

                this._selectListIndex = value;
            }
        }

      
        #endregion

        #region Public Methods

        /// <summary>
        /// Checks run in order: null reader, closed reader, zero fields, index past the last field.
        /// For example, index 3 on a 3-field reader throws, and the message cites bound 2. The
        /// value comes from the reader's current row, with DBNull turned into null.
        /// </summary>
        public KeyValuePair<string, object> Map(BXSqlDataReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader.");
            if (reader.IsClosed)
                throw new InvalidOperationException("Reader is closed.");

            int count = reader.FieldCount ;                           
            if (count == 0)
                throw new InvalidOperationException("Reader is  empty.");
            if (this._selectListIndex >= count)
                throw new InvalidOperationException(string.Format("SelectListIndex '{0}' is out of bound '{1}'.", this._selectListIndex, reader.FieldCount - 1));

            object value =  reader[this._selectListIndex];
            if (value is DBNull)
                value = null;

            return new KeyValuePair<string,object>(this._name, value);
        }
       
        #endregion
    }
}
