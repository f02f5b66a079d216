/*
 * Walks one step of a join path from a parent entity and, through an optional chain of further
 * adapters, down the rest of the path. Execute looks up the mapper for JoinName in the parent's
 * joined entity map, maps the joined entities and registers each with the map via Descend. When a
 * next adapter exists, Execute points it at each entity in turn and gathers what it returns. The
 * chain is built with AppendNext, and each adapter keeps its own result list, which Execute clears
 * before filling.
 */
namespace Nordenex.DataLayer
{
    using System;
    using System.Collections.Generic;

    public class BXJoinedEntityStateAdapter<EntityType, EntityCollectionType, EntryScheme> : IBXJoinedEntityAdapter
        where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        #region Variables

        private IBXEntityAdapter _next;
        private BXEntity _parent;
        private bool _ignoreNulls;
        private List<BXEntity> _result;

        #endregion

        public BXJoinedEntityStateAdapter(string joinName)
        {
            this.JoinName = joinName;
        }

        #region Properties

        private string _joinName = String.Empty;
        public string JoinName
        {
            get { return _joinName; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("Is not defined!", "value");
                _joinName = value;
            }
        }

        public IBXEntityAdapter Next
        {
            get
            {
                return _next;
            }
            set
            {
                _next = value;
            }
        }

        /// <summary>
        /// Appends to the tail of the chain rather than replacing Next, so
        /// A.AppendNext(B).AppendNext(C) gives A→B→C; it returns this, the head.
        /// </summary>
        public IBXEntityAdapter AppendNext(IBXEntityAdapter next)
        {
            if (_next == null)
                _next = next;
            else
                _next.AppendNext(next);
            return this;
        }

        #endregion

        #region IBXEntityAdapter members

        /// <summary>
        /// Parent must be set first. Returns false when the parent has no map, there is no mapper
        /// for JoinName, or the mapper gives null; an empty mapping returns true with an empty
        /// result.
        /// </summary>
        public bool Execute()
        {
            if (_parent == null)
                throw new InvalidOperationException("Parent entity is not found!");

            InternalResult.Clear();
            IBXJoinedEntityMap map = _parent.JoinedEntityMap;
            if (map == null)
                return false;

            IBXJoinedEntityMapper mapper = map.FindByPath(JoinName);
            if (mapper == null)
                return false;

            mapper.Parent = _parent;
            mapper.IgnoreNulls = _ignoreNulls;

            BXEntity[] joinedEntities = mapper.Map<EntityType, EntityCollectionType, EntryScheme>();
            if (joinedEntities == null)
                return false;

            if (joinedEntities.Length == 0)
                return true;

            // Only the last adapter in the chain collects the mapped entities itself; earlier ones
            // collect only what their next adapter returns.
            if (_next == null)
                InternalResult.AddRange(joinedEntities);

            foreach (BXEntity joinedEntity in joinedEntities)
            {
                map.Descend(_parent, joinedEntity, JoinName);
                if (_next != null)
                {
                    _next.Parent = joinedEntity;
                    // The next adapter clears its own result on each Execute, so its output is
                    // copied here after every joined entity.
                    if (_next.Execute())
                        InternalResult.AddRange(_next.Result);
                }
            }
            return true;
        }

        #endregion

        #region IBXJoinedEntityAdapter members

        public BXEntity Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        public bool IgnoreNullValues
        {
            get
            {
                return _ignoreNulls;
            }
            set
            {
                _ignoreNulls = value;
            }
        }

        private List<BXEntity> InternalResult
        {
            get
            {
                if (_result == null)
                    return _result = new List<BXEntity>();
                return _result;
            }
        }

        public BXEntity[] Result
        {
            get
            {
                return InternalResult.ToArray();
            }
        }

        public T0[] GetResult<T0>() where T0 : BXEntity
        {
            List<BXEntity> source = InternalResult;
            List<T0> result = new List<T0>();
            foreach (BXEntity entity in source)
                if (entity is T0)
                    result.Add((T0)entity);
            return result.ToArray();
        }

        /// <summary>
        /// Returns the tail adapter's Result, which after Execute holds only what it found under
        /// the last entity its predecessor passed to it.
        /// </summary>
        public BXEntity[] GetLastResult()
        {
            if (_next == null)
                return Result;
            else
                return _next.GetLastResult();
        }

        #endregion
    }
}
