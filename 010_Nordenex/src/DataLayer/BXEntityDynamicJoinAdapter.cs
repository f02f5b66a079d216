using Nordenex;
using Nordenex.DataTypes;
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Поддерживает динамическое связывание объекта <see cref="BXEntity"/> с другим(ими) объектом(ами). Применяется на этапе исполнения и позволяет указать связь без необходимости создания отдельной dataproject'овской схемы.
    /// </summary>
    /// <typeparam name="Entity">Тип сущности.</typeparam>
    /// <typeparam name="EntityCollection">Тип коллекции сущностей.</typeparam>
    /// <typeparam name="EntityScheme">Тип схемы сущностей.</typeparam>
    /// <typeparam name="JoinedEntity">Тип связанной сущности.</typeparam>
    /// <typeparam name="JoinedEntityCollection">Тип коллекции связанных сущностей.</typeparam>
    /// <typeparam name="JoinedEntityScheme">Тип схемы связанных сущностей.</typeparam>
    public class BXEntityDynamicJoinAdapter<Entity, EntityCollection, EntityScheme, JoinedEntity, JoinedEntityCollection, JoinedEntityScheme>
        where Entity : BXEntity<Entity, EntityCollection, EntityScheme>, new()
        where EntityCollection : BXEntityCollection<Entity, EntityCollection, EntityScheme>, new()
        where EntityScheme : BXScheme<EntityScheme>, new()
        where JoinedEntity : BXEntity<JoinedEntity, JoinedEntityCollection, JoinedEntityScheme>, new()
        where JoinedEntityCollection : BXEntityCollection<JoinedEntity, JoinedEntityCollection, JoinedEntityScheme>, new()
        where JoinedEntityScheme : BXScheme<JoinedEntityScheme>, new()
    {
        private JoinedEntityScheme joinScheme = default(JoinedEntityScheme);
        private BXSchemeRelationship joinRelationship;

        private EntityScheme scheme = default(EntityScheme);

        private string joinPath = string.Empty;
        private string joinAlias = string.Empty;
        private string joinFieldName = string.Empty;
        private string fieldName = string.Empty;

        public BXEntityDynamicJoinAdapter(EntityScheme scheme, string fieldName, JoinedEntityScheme joinScheme, string joinFieldName, string joinPath, string joinAlias, BXSchemeRelationship joinRelationship)
        {
            #region Parameter validation
            // Each argument is stored only after it passes its own check, so a failed call leaves
            // only a partly built instance that no caller ever sees.
            if (scheme == null)
            {
                throw new ArgumentNullException("scheme");
            }
            this.scheme = scheme;
            if (joinScheme == null)
            {
                throw new ArgumentNullException("joinScheme");
            }
            this.joinScheme = joinScheme;
            // Only None is rejected here; this constructor accepts any other relationship value.
            if (joinRelationship == BXSchemeRelationship.Undefined)
            {
                throw new ArgumentException("Is not specified", "joinRelationship");
            }
            this.joinRelationship = joinRelationship;

            BXSchemeFieldBase joinField;
            // An empty join field falls back to the primary key of the joined scheme, and a scheme
            // with no key makes the constructor throw.
            if (String.IsNullOrEmpty(joinFieldName))
            {
                if (!this.joinScheme.TryGetPrimaryKeyField(out joinField))
                {
                    throw new InvalidOperationException("Could not find primary key field in joined scheme");
                }
                joinFieldName = joinField.Name;
            }
            this.joinFieldName = joinFieldName;

            // A null or empty path throws here, so the ?? on the next line never actually applies.
            if (String.IsNullOrEmpty(joinPath))
            {
                throw new ArgumentException("Is not defined", "joinPath");
            }
            this.joinPath = joinPath ?? string.Empty;
            this.joinAlias = joinAlias ?? string.Empty;

            BXSchemeFieldBase originField;
            // An empty origin field also defaults to the primary key; in both cases the name must
            // resolve in the scheme, or the constructor throws.
            if (String.IsNullOrEmpty(fieldName))
            {
                if (!this.scheme.TryGetPrimaryKeyField(out originField))
                {
                    throw new InvalidOperationException("Could not find primary key field");
                }
                fieldName = originField.Name;
            }
            originField = this.scheme.GetFieldByName(fieldName);
            if (originField == null)
            {
                throw new InvalidOperationException(string.Format("Could not find field '{0}' in scheme", fieldName));
            }
            this.fieldName = fieldName;

            // The assign field links the origin field to the joined field through a left join, so
            // an entity with no match still loads.
            BXSchemeFieldBase.BXAssignField assignField = new BXSchemeFieldBase.BXAssignField(originField, this.joinFieldName, this.joinAlias, false, BXSchemeJoinType.Left);
            // The joined scheme is cloned with the assign field added, so the scheme instance that
            // was passed in is left unchanged.
            this.joinScheme = (JoinedEntityScheme)this.joinScheme.Clone(new BXSchemeFieldBase.BXAssignField[] { assignField });
            // These two calls run after the clone, so they act on the copy that this adapter
            // exposes through JoinScheme.
            assignField.SetOriginFieldKey(originField.Key);
            assignField.MarkAsDynamic(this.joinScheme, this.joinPath, this.joinRelationship);
            #endregion
        }

        /// <summary>
        /// Возвращает схему подсвязанных объектов.
        /// <para>
        /// Схема может включать одно или несколько динамически добавленных полей типа <see cref="BXSchemeFieldBase.BXAssignField"/>, которые, кроме всего прочего, использутся для идентификации динамически связанных объектов.
        /// </para>
        /// </summary>
        public JoinedEntityScheme JoinScheme { get { return this.joinScheme; } }
        /// <summary>
        /// Возвращает схему основных объектов связи.
        /// </summary>
        public EntityScheme Scheme { get { return this.scheme; } }

        /// <summary>
        /// Возвращает тип динамического связывания. Это может быть <see cref="BXSchemeRelationship.OneToOne"/> или <see cref="BXSchemeRelationship.OneToMany"/>.
        /// </summary>
        public BXSchemeRelationship JoinRelationship { get { return this.joinRelationship; } }
        /// <summary>
        /// Возвращает путь динамического связывания.
        /// </summary>
        public string JoinPath { get { return this.joinPath; } }
        /// <summary>
        /// Возвращает alias динамического связывания.
        /// </summary>
        public string JoinAlias { get { return this.joinAlias; } }
        /// <summary>
        /// Возвращает имя поля, использующегося для связывания. Это имя собственности (property) схемы, но не реальный идентификатор столцоба в БД. Может использоваться для доступа в схему (<see cref="BXSchemeBase.GetFieldByName"/>) или экземпляра сущности (<see cref="BXEntity.Values"/>).
        /// </summary>
        public string JoinFieldName { get { return this.joinFieldName; } }

        /// <summary>
        /// Возвращает имя поля, использующегося для связывания. Это имя собственности (property) схемы, но не реальный идентификатор столцоба в БД. Может использоваться для доступа в схему (<see cref="BXSchemeBase.GetFieldByName"/>) или экземпляра сущности (<see cref="BXEntity.Values"/>).
        /// </summary>
        public string FieldName { get { return this.fieldName; } }

        /// <summary>
        /// Загружает и предоставляет экземпляр связанной сущности из БД, если таковая существует.
        /// </summary>
        /// <param name="entity">Сущность, для которой доступна связанная сущность.</param>
        /// <param name="joinedEntityKey">Ключ, по которому полученный объект сохранится в кэш значений <see cref="BXEntity.Values"/> исходного объекта. Является опциональным - может быть указан пустой строкой.</param>
        /// <param name="joinedEntity">Экземпляр связанной сущности. В случае если его невозможно получить - возвращается <c>null</c>.</param>
        public bool TryGetJoinedEntity(Entity entity, string joinedEntityKey, out JoinedEntity joinedEntity)
        {
            #region Parameters check
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            #endregion

            object current;
            // A cached value is used only when the key is non-empty and the stored value is
            // non-null. A cached null therefore never counts as a hit, and the next call queries
            // again.
            if (!String.IsNullOrEmpty(joinedEntityKey) && entity.Values.TryGetValue(joinedEntityKey, out current) && current != null)
            {
                // This cast throws InvalidCastException if something else has stored a different
                // type under the same key.
                joinedEntity = (JoinedEntity)current;
                return true;
            }

            IBXJoinedEntityAdapter adapter = new BXJoinedEntityStateAdapter<JoinedEntity, JoinedEntityCollection, JoinedEntityScheme>(this.joinPath);
            adapter.Parent = entity;
            if (adapter.Execute())
            {
                var results = adapter.GetResult<JoinedEntity>();
                // Only the first match is used; an empty result still returns true, with
                // joinedEntity set to null.
                joinedEntity = results.Length == 0 ? default(JoinedEntity) : results[0];
                if (joinedEntity != null)
                {
                    // Each loaded instance is marked as state-injected, so it can be told apart
                    // from an entity that was loaded on its own.
                    joinedEntity.EntityOriginContext = Nordenex.DataLayer.BXEntityOriginContext.StateInjection;
                }
                if (!String.IsNullOrEmpty(joinedEntityKey))
                {
                    // A null result is cached too, but the lookup above ignores null values, so it
                    // does not stop a repeat query.
                    entity.Values[joinedEntityKey] = joinedEntity;
                }
                return true;
            }
            // False means the adapter could not run at all. That is different from "nothing
            // found", which returns true.
            joinedEntity = default(JoinedEntity);
            return false;
        }

        /// <summary>
        /// Загружает и предоставляет коллекцию экземпляров связанных сущностей из БД, если таковые существуют.
        /// </summary>
        /// <param name="entity">Сущность, для которой доступна связанная сущность.</param>
        /// <param name="joinedEntityKey">Ключ, по которому полученный объект сохранится в кэш значений <see cref="BXEntity.Values"/> исходного объекта. Является опциональным - может быть указан пустой строкой.</param>
        /// <param name="joinedEntities">Коллекция связанных сущностей. В случае если таковых объектов нет или же их невозможно получить - возвращается <c>null</c>.</param>
        public bool TryGetJoinedEntityCollection(Entity entity, string joinedEntityKey, out JoinedEntityCollection joinedEntities)
        {
            #region Parameters check
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            #endregion

            object current;
            if (!String.IsNullOrEmpty(joinedEntityKey) && entity.Values.TryGetValue(joinedEntityKey, out current) && current != null)
            {
                // A non-null cached value must be a JoinedEntityCollection, or this cast throws.
                joinedEntities = (JoinedEntityCollection)current;
                return true;
            }

            IBXJoinedEntityAdapter adapter = new BXJoinedEntityStateAdapter<JoinedEntity, JoinedEntityCollection, JoinedEntityScheme>(this.joinPath);
            adapter.Parent = entity;
            if (adapter.Execute())
            {
                // A successful run always produces a collection, possibly an empty one, never
                // null.
                joinedEntities = new JoinedEntityCollection();
                joinedEntities.AddRange(adapter.GetResult<JoinedEntity>());
                joinedEntities.ForEach(x => x.EntityOriginContext = Nordenex.DataLayer.BXEntityOriginContext.StateInjection);
                if (!String.IsNullOrEmpty(joinedEntityKey))
                {
                    entity.Values[joinedEntityKey] = joinedEntities;
                }
                return true;
            }
            joinedEntities = default(JoinedEntityCollection);
            return false;
        }
    }
}
