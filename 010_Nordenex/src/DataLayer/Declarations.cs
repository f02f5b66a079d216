using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// The delegate gets the calculated field and the requested direction and returns how that
	/// field is to be ordered.
	/// </summary>
	public delegate BXCalculatedFieldOrderByResult BXCalculatedFieldOrderBy<T>(BXCalculatedField<T> field, BXOrderByDirection direction) where T : BXSchemeBase;

	/// <summary>
	/// Returns how a calculated field is to appear in the select list of its scheme.
	/// </summary>
	public delegate BXCalculatedFieldSelectResult BXCalculatedFieldSelect<T>(BXCalculatedField<T> field) where T : BXSchemeBase;

	public delegate string BXFilterCustomConditionBuilder(IBXFilter filter, IDictionary<string, string> customCoditions);

	/// <summary>
	/// Results come back through the out parameter, keyed by object, with SQL parameter arrays
	/// grouped under string keys.
	/// </summary>
	public delegate void BXSelectCustomBuilder(BXSelect select, object[] sourceItems, out IDictionary<object, IDictionary<string, SqlParameter[]>> results, object customResultKey);

	public delegate object BXTableFieldDefaultValueGenerator(BXTableField field);

	/// <summary>
	/// Zero stands for no known origin, so a default-initialised value reads as None.
	/// </summary>
	public enum BXEntityOriginContext
	{
		None = 0,
		Database = 1,
		StateInjection = 2
	}

	public enum BXEntityQueryCriterionCombinationOperator
	{
		And = 1,
		Or = 2
	}

	public enum BXEntityQueryCriterionComparisonOperator
	{
		Equals = 1,
		GreaterThan = 2,
		LessThan = 3,
		GreaterThanOrEqualTo = 4,
		LessThanOrEqualTo = 5,
		NotEqualTo = 6
	}

	/// <summary>
	/// Internal, so build modes stay hidden from callers outside the assembly.
	/// </summary>
	internal enum BXFilterBuildMode
	{
		Normal = 1,
		CTE = 2
	}

	public enum BXFilterExpressionCombiningLogic
	{
		And = 1,
		Or = 2
	}

	/// <summary>
	/// Success is zero, so a default-initialised result reads as Success and not Undefined.
	/// </summary>
	public enum BXModifyStatusResult
	{
		Success = 0,
		Error = 1,
		Warning = 2,
		Undefined = 3,
		// Values the modules use for failed checks of an entry; like Error, they make
		// TryThrowException throw.
		ValidationError = 4,
		ErrorInVerification = 5
	}

	public enum BXOrderByDirection
	{
		Asc = 0,
		Desc = 1
	}

	public enum BXPagingType
	{
		Auto = 0,
		Continuous = 1,
		Discrete = 2
	}

#if false // Duplicate of BXSchemeFieldUsing in Fields.cs, the documented copy, which is built.
	/// <summary>
	/// Backed by short, so all flags must fit in 16 bits; values are bits meant to be combined, and
	/// None means the field is usable nowhere.
	/// </summary>
	[Flags]
	public enum BXSchemeFieldUsing : short
	{
		None = 0,
		UsableInSelect = 1,
		UsableInWhere = 2,
		UsableInOrderBy = 4
	}
#endif

	public enum BXSchemeJoinType
	{
		Inner = 1,
		Left = 2,
		Right = 3,
		Full = 4,
		Cross = 5,
		/// <summary>
		/// Default is an alias of Inner and has the same value, so a switch cannot use both as
		/// separate labels.
		/// </summary>
		Default = Inner
	}

	public enum BXSchemeRelationship
	{
		Undefined = 0,
		OneToOne = 1,
		OneToMany = 2,
		ManyToMany = 3
	}

	/// <summary>
	/// Signed values: Subtract is negative, Normal is zero, Add is positive.
	/// </summary>
	public enum BXSelectFieldPreparationMode
	{
		Subtract = -1,
		Normal = 0,
		/// <summary>
		/// The name BXSelect.Prepare uses for the normal mode.
		/// </summary>
		None = Normal,
		Add = 1
	}

	/// <summary>
	/// Equal is zero, so a default-initialised operator means Equal.
	/// </summary>
	public enum BXSqlFilterOperators
	{
		Equal = 0,
		Greater = 1,
		GreaterOrEqual = 2,
		Less = 3,
		LessOrEqual = 4,
		NotEqual = 5,
		StartsLike = 6,
		EndsLike = 7,
		Like = 8,
		NotLike = 9,
		In = 10
	}

	public interface IBXEntityAdapter
	{
		/// <summary>
		/// Adapters form a chain linked through Next.
		/// </summary>
		IBXEntityAdapter Next { get; set; }
		IBXEntityAdapter AppendNext(IBXEntityAdapter next);
		BXEntity Parent { get; set; }
		bool IgnoreNullValues { get; set; }
		bool Execute();
		BXEntity[] Result { get; }
		EntityType[] GetResult<EntityType>() where EntityType : BXEntity;
		BXEntity[] GetLastResult();
	}

	public interface IBXEntityCollection
	{
		void SetValue(string columnName, object value);
		void Save();
		void Save(BXSqlConnection conn, BXSqlTransaction trans);
	}

	public interface IBXEntityQueryCriterion
	{
		/// <summary>
		/// The criterion returns its SQL text and adds its parameters to the collection it is
		/// given.
		/// </summary>
		string GenerateSql(SqlParameterCollection parameterCol);
	}

	public interface IBXEntitySelectListBuilder
	{
		ICollection<BXSchemeFieldBase> Build(ICollection<BXSchemeFieldBase> source, BXSchemeBase scheme);
	}

	public interface IBXEntityValueMap : IEnumerable<IBXEntityValueMapper>
	{
		/// <summary>
		/// Try pattern: returns false in place of throwing when the index has no mapper.
		/// </summary>
		bool TryGetByIndex(int index, out IBXEntityValueMapper mapper);
		IBXEntityValueMapper this[int index] { get; set; }
		int Count { get; }
		IBXEntityValueMap Add(IBXEntityValueMapper item);
		void RemoveAt(int index);
		void Clear();
	}

	public interface IBXEntityValueMapper
	{
		string Name { get; set; }
		int SelectListIndex { get; set; }
		/// <summary>
		/// Reads one value from the reader and returns it paired with a string key.
		/// </summary>
		KeyValuePair<string, object> Map(BXSqlDataReader reader);
	}

	public interface IBXFilter : IBXFilterItem
	{
		BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic();
		string GetConditionString();
		void SetCustomConditionBuilder(BXFilterCustomConditionBuilder builder);
		IBXFilterItem[] GetFilterItems();
	}

	public interface IBXFilterItem
	{
		Dictionary<string, string> FilterString { get; }
		Dictionary<string, List<BXFrom>> FilterTables { get; }
		SqlParameter[] FilterParameter { get; }
		string FilterKey { get; }
		KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field);
		string GetRawFilterString();
	}

	public interface IBXJoinedEntityAdapter : IBXEntityAdapter
	{
		string JoinName { get; set; }
	}

	public interface IBXJoinedEntityMap : IEnumerable<IBXJoinedEntityMapper>
	{
		IBXJoinedEntityMapper FindByPath(string path);
		void Descend(BXEntity parent, BXEntity child, string childPath);
		IBXJoinedEntityMap Add(IBXJoinedEntityMapper mapper);
		IBXJoinedEntityMap Add(IEnumerable<IBXJoinedEntityMapper> mappers);
		IBXJoinedEntityMap Remove(IBXJoinedEntityMapper mapper);
	}

	public interface IBXJoinedEntityMapper : ICloneable
	{
		string Path { get; set; }
		BXSchemeBase RootScheme { get; set; }
		BXSchemeBase GetScheme();
		BXEntity Parent { get; set; }
		bool IgnoreNulls { get; set; }
		BXEntity[] Map<EntityType, EntityCollectionType, EntryScheme>()
			where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
			where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
			where EntryScheme : BXScheme<EntryScheme>, new();
		IBXJoinedEntityMapper AddMapping(string childSchemeFieldKey, string parentValueKey);
		IBXJoinedEntityMapper RemoveMapping(string childSchemeFieldKey);
		void TransferValues(BXEntity parent, BXEntity child);
	}

	public interface IBXSelectListItem
	{
		string Alias { get; }
		string Expression { get; }
	}

	/// <summary>
	/// Marked obsolete, so every use raises a compiler warning.
	/// </summary>
	[Obsolete("Use class BXFilter")]
	public interface IBXSqlFilter
	{
		string FilterString { get; }
		SqlParameter[] FilterParameter { get; }
	}
}
