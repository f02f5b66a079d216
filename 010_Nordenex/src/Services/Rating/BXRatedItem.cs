using System;
using System.Web.UI.WebControls;

namespace Nordenex.Services.Rating
{
    /// <summary>
    /// Представляет объект оценивания.
    /// </summary>
    public class BXRatedItem
    {
        private string typeName = string.Empty;
        private string identity = string.Empty;
        private string customPropertyEntityId = string.Empty;

        public BXRatedItem() { }
        
        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="typeName">Имя типа сущности средства оценивания.</param>
        /// <param name="identity">Идентификатор записи.</param>
        public BXRatedItem(string typeName, string identity)
            : this(typeName, identity, null)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="typeName">Имя типа сущности средства оценивания.</param>
        /// <param name="identity">Идентификатор записи.</param>
        public BXRatedItem(string typeName, int identity)
            : this(typeName, identity.ToString(), null)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="typeName">Имя типа сущности средства оценивания.</param>
        /// <param name="identity">Идентификатор записи.</param>
        public BXRatedItem(string typeName, long identity)
            : this(typeName, identity.ToString(), null)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="typeName">Имя типа сущности средства оценивания.</param>
        /// <param name="identity">Идентификатор записи.</param>
        /// <param name="customPropertyEntityId">Идентификатор сущности, которая является владельцем свойства.</param>
        public BXRatedItem(string typeName, string identity, string customPropertyEntityId)
        {
            // These go through the property setters, so the names are upper-cased and null values
            // become empty strings.
            this.TypeName = typeName;
            this.Identity = identity;
            this.CustomPropertyEntityId = customPropertyEntityId;
        }

        /// <summary>
        /// Копирует параметры из источника.
        /// </summary>
        /// <param name="source">Источник.</param>
        public void Assign(BXRatedItem source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // Fields are copied directly, because the source values were already normalized by its
            // own setters.
            this.typeName = source.typeName;
            this.identity = source.identity;
            this.customPropertyEntityId = source.customPropertyEntityId;
        }

        /// <summary>
        /// Определяет идентичность двух экземпляров класса.
        /// </summary>
        /// <param name="a">Экземпляр класса.</param>
        /// <param name="b">Экземпляр класса.</param>
        public static bool Equals(BXRatedItem a, BXRatedItem b)
        {
            if (a == null && b == null)
            {
                return true;
            }
            // Identity is only compared ordinally after normalization: type and owner ids ignore
            // case because they were upper-cased on set, but Identity stays case-sensitive.
            if (a == null && b != null || a != null && b == null)
            {
                return false;
            }
            return String.Equals(a.TypeName, b.TypeName, StringComparison.Ordinal) &&
                String.Equals(a.Identity, b.Identity, StringComparison.Ordinal) &&
                String.Equals(a.CustomPropertyEntityId, b.CustomPropertyEntityId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Возвращает или задает имя типа оцениваемой сущности (средства оценивания).
        /// </summary>
        public string TypeName
        {
            get { return this.typeName; }
            // The value is upper-cased invariantly, so "news" and "NEWS" name the same type; null
            // and empty both become an empty string.
            set { this.typeName = !String.IsNullOrEmpty(value) ? value.ToUpperInvariant() : string.Empty; }
        }

        /// <summary>
        /// Возвращает или задает идентификатор записи объекта оценивания.
        /// </summary>
        public string Identity
        {
            get { return this.identity; }
            set { this.identity = value ?? string.Empty; }
        }

        /// <summary>
        /// Пытается получить идентификатор как Int32.
        /// </summary>
        /// <param name="result">Результат преобразования.</param>
        public bool TryGetIdentityAsInt32(out int result)
        {
            // An empty identity gives false and 0 straight away; non-numeric text fails in
            // TryParse, as does a number outside the Int32 range.
            if (String.IsNullOrEmpty(this.identity))
            {
                result = 0;
                return false;
            }
            return Int32.TryParse(this.identity, out result);
        }

        /// <summary>
        /// Пытается получить идентификатор как Int64.
        /// </summary>
        /// <param name="result">Результат преобразования.</param>
        public bool TryGetIdentityAsLong(out long result)
        {
            if (String.IsNullOrEmpty(this.identity))
            {
                result = 0;
                return false;
            }
            return Int64.TryParse(this.identity, out result);
        }

        /// <summary>
        /// Возвращает или задает идентификатор сущности, создавшей свойство. Не задается при оцениваемой сущности - элементе информационного блока. Should be uppercased.
        /// </summary>
        public string CustomPropertyEntityId
        {
            get { return this.customPropertyEntityId; }
            set { this.customPropertyEntityId = !String.IsNullOrEmpty(value) ? value.ToUpperInvariant() : string.Empty; }
        }

        #region Helper methods
        /// <summary>
        /// Переопределяет метод Object.ToString().
        /// </summary>
        public override string ToString()
        {
            return "{ TypeName:" + this.typeName + ", Identity:" + this.identity + ", CustomPropertyEntityId:" + this.customPropertyEntityId + "}";
        }
        /// <summary>
        /// Возвращает хэш-код оцениваемой сущности.
        /// </summary>
        public int GetRatedItemHashCode()
        {
            // The owner id is left out of this hash, so items that differ only in
            // CustomPropertyEntityId get the same hash code. The "$" separator keeps, for example,
            // "A"+"B1" apart from "AB"+"1".
            return (this.typeName + "$" + this.identity).GetHashCode();
        }
        /// <summary>
        /// Возвращает хэш-код имени типа оцениваемой сущности. Используется для расчетов средних.
        /// </summary>
        public int GetTypeNameHashCode()
        {
            // string.GetHashCode is not stable across processes or runtimes, so these hashes must
            // not be stored.
            return this.typeName.GetHashCode();
        }
        #endregion
    }
}
