namespace Nordenex.Services
{
	using System;

	/// <summary>
	/// Describes a type together with its related types.
	/// </summary>
	public class BXNestedTypeInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXNestedTypeInfo"/> class.
		///  </summary>
		/// <param name="typeInfo">Basic info about type to which related types are bounded.</param>
		/// <param name="relatedTypeInfos">Related types.</param>
		public BXNestedTypeInfo(BXTypeInfo typeInfo, BXTypeInfo[] relatedTypeInfos)
		{
			// The type info is required; related types may be null.
			if (typeInfo == null)
			{
				throw new ArgumentNullException("typeInfo");
			}

			this.typeInfo = typeInfo;
			// Null related types become an empty array, so RelatedTypeInfos is never null.
			this.relatedTypeInfos = relatedTypeInfos ?? new BXTypeInfo[0];
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXNestedTypeInfo"/> class.
		///  </summary>
		/// <param name="typeInfo">Basic info about type to which related types are bounded.</param>
		/// <param name="relatedTypeInfos">Related types.</param>
		/// <param name="descriptionHtml">Description.</param>
		/// <param name="sort">Sorting field.</param>
		public BXNestedTypeInfo(BXTypeInfo typeInfo, BXTypeInfo[] relatedTypeInfos, string descriptionHtml, int sort)
			: this(typeInfo, relatedTypeInfos)
		{
			// Null description becomes empty, so DescriptionHtml is never null.
			this.descriptionHtml = descriptionHtml ?? String.Empty;
			// Negative sort values are clamped to 0; for example -5 is stored as 0 and 3 stays 3.
			this.sort = sort > 0 ? sort : 0;
		}

		private BXTypeInfo[] relatedTypeInfos;

		/// <summary>
		/// Gets related types.
		/// </summary>
		public BXTypeInfo[] RelatedTypeInfos
		{
			get
			{
				return this.relatedTypeInfos;
			}
		}

		private BXTypeInfo typeInfo;

		/// <summary>
		/// Gets basic info about type to which related types are bounded.
		/// </summary>
		public BXTypeInfo TypeInfo
		{
			get
			{
				return this.typeInfo;
			}
		}

		private string descriptionHtml = String.Empty;

		/// <summary>
		/// Gets description as HTML text.
		/// </summary>
		public string DescriptionHtml
		{
			get
			{
				return this.descriptionHtml;
			}
		}

		private int sort;

		/// <summary>
		/// Gets sorting field.
		/// </summary>
		public int Sort
		{
			get
			{
				return this.sort;
			}
		}
	}
}
