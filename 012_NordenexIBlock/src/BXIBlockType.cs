/*
 * Maps info block types and their per-language captions onto database tables through the data
 * layer's entity classes. BXIBlockType keeps its values in a keyed field store through GetValue
 * and SetValue, and those keys must match the names registered in the nested Scheme's static
 * constructor. That Scheme also links the per-language table, through its TypeId column, to the
 * type's ID and exposes the linked rows as the Translations collection. BXInfoBlockTypeLang
 * describes one such row, and its collection's indexer picks the row for a language with a
 * fallback. Text getters pass stored strings through the entity's text encoder.
 */
using System;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Data;

namespace Nordenex.IBlock
{
	public class BXIBlockType : BXEntity<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>
	{
        public override string ModuleId
        {
            get { return "iblock"; }
        }

        public override string EntityId
        {
            get { return "InfoBlockType"; }
        }

        /// <summary>
        /// The "ID", "Name", "HaveSections", "Sort" and "XmlId" keys used by these properties must
        /// match the AddField names in Scheme, or reads and writes go to a field the scheme does
        /// not map.
        /// </summary>
        public int Id
        {
            get { return GetValue<int>("ID"); }
            set { SetValue("ID", value); }
        }

        public string Name
        {
            // The getter returns the encoded form, while the setter stores the value exactly as
            // given.
            get { return TextEncoder.Encode(GetValue<string>("Name")); }
            set { SetValue("Name", value); }
        }

        public bool HaveSections
        {
            // Stored as a one-character flag. Only "Y" or "y" reads as true; "N", null or any
            // other value reads as false.
            get { return "Y".Equals(GetValue<string>("HaveSections"), StringComparison.InvariantCultureIgnoreCase); }
            set { SetValue("HaveSections", value ? "Y" : "N"); }
        }

        public int Sort
        {
            get { return GetValue<int>("Sort"); }
            set { SetValue("Sort", value); }
        }

        public string XmlId
        {
            get { return GetValue<string>("XmlId"); }
            set { SetValue("XmlId", value); }
        }

        public BXInfoBlockTypeLangCollection Translations
		{
			// Loads the linked language rows under the "Translations" key, which is the linked
			// field registered in Scheme.
			get { return this.GetJoinedEntityCollection<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>("Translations", "Translations"); }
		}

	    public BXIBlockType()
		{
		}
		
		public BXIBlockType(IBXTextEncoder textEncoder) : base(textEncoder)
		{
		}
		
		/// <summary>
		/// Chains to the parameterless constructor and then assigns through the property setters,
		/// so HaveSections is stored as "Y" or "N" rather than as a bool.
		/// </summary>
		public BXIBlockType(string name, bool haveSections, int sort)
		    : this()
		{
			this.Name = name;
			this.HaveSections = haveSections; 
			this.Sort = sort;
		}
		
		/// <summary>
		/// Same as the three-argument constructor, but chains to the constructor that takes a text
		/// encoder.
		/// </summary>
		public BXIBlockType(string name, bool haveSections, int sort, IBXTextEncoder textEncoder)
		    : this(textEncoder)
		{
			this.Name = name;
			this.HaveSections = haveSections;
			this.Sort = sort;
		}

		protected override string CustomFieldsKey
		{
			// Returns null, so this entity supplies no custom-fields key.
			get { return null; }
		}

		#region Scheme

		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Table b_IBlockType, aliased "ibt" in generated SQL.
				SetTable("b_IBlockType", "ibt");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.VarChar, 50, true));
				// One-character column that holds the "Y"/"N" flag written by the HaveSections
				// property.
				AddField("HaveSections", new BXTableField("HaveSections", SqlDbType.Char, 1, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.NVarChar, 255, true));

				// Links BXInfoBlockTypeLang rows whose TypeId field equals this scheme's "ID". The
				// BXAssignField pairs the selected ID field with "TypeId" under the alias "lng".
				AddField("Translations", new BXLinkedField<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>("Translations", BXInfoBlockTypeLang.Fields.TypeId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "TypeId", "lng", false)));
			}

            public BXSchemeFieldBase ID
            {
                get { return GetField("ID"); }
            }
			public BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}
		    public BXSchemeFieldBase HaveSections
		    {
		        get { return GetField("HaveSections"); }
		    }
		    public BXSchemeFieldBase Sort
		    {
		        get { return GetField("Sort"); }
		    }
            public BXSchemeFieldBase XmlId
            {
                get { return GetField("XmlId"); }
            }
			public BXInfoBlockTypeLang.Scheme Translations
			{
				// Casts the registered field to BXLinkedField and returns its scheme. The "as"
				// cast yields null if that scheme is of another type.
				get { return ((BXLinkedField)GetField("Translations")).Scheme as BXInfoBlockTypeLang.Scheme; }
			}
		}

		#endregion Scheme

		#region BXInfoBlockTypeLangCollection<T> Class
		
		public class BXInfoBlockTypeLangCollection : BXEntityCollection<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
		{
			public BXInfoBlockTypeLangCollection()
				: base()
			{
			}

			private BXInfoBlockTypeLang dummy;
			/// <summary>
			/// Returns the first item whose LanguageId equals lang, ignoring case; if no item
			/// matches, it returns the first item. For example, with rows "en" and "de", a request
			/// for "FR" returns the "en" row, and a null lang also falls through to the first row.
			/// The comparison uses LanguageId's encoded getter value.
			/// </summary>
			public BXInfoBlockTypeLang this[string lang]
			{
				get
				{
					if (this.Count > 0)
					{
						foreach (BXInfoBlockTypeLang itm in this)
						{
							if (itm.LanguageId.Equals(lang, StringComparison.InvariantCultureIgnoreCase))
							{
								return itm;
							}
						}

						return this[0];
					}
					else
					{
						// On an empty collection, it creates one blank entry on the first call and
						// caches it in dummy, so later calls return that same instance and any
						// changes made to it persist.
						return dummy = dummy ?? new BXInfoBlockTypeLang();
					}
				}
			}
		}
		
		#endregion
		
		#region BXInfoBlockTypeLang Class
        /// <summary>
        /// One row of b_IBlockTypeLang, which holds the captions of one type in one language.
        /// </summary>
        public class BXInfoBlockTypeLang : BXLinkedEntity<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
        {
            public override string ModuleId
            {
                get { return "iblock"; }
            }

            public override string EntityId
            {
                get { return "InfoBlockTypeLang"; }
            }

			/// <summary>
			/// Has no setter, so the value can only come from the stored field.
			/// </summary>
			public int TypeId
			{
				get { return this.GetValue<int>("TypeId"); }
			}
			
			public string LanguageId
			{
				get { return TextEncoder.Encode(this.GetValue<string>("LanguageId")); }
				set { this.SetValue("LanguageId", value); }
			}

			public string Name
			{
				get { return TextEncoder.Encode(this.GetValue<string>("Name")); }
				set { this.SetValue("Name", value); }
			}

			public string SectionName
			{
				get { return TextEncoder.Encode(this.GetValue<string>("SectionName")); }
				set { this.SetValue("SectionName", value); }
			}

			public string ElementName
			{
				get { return TextEncoder.Encode(this.GetValue<string>("ElementName")); }
				set { this.SetValue("ElementName", value); }
			}
			
			public BXInfoBlockTypeLang()
			{
			}
			
			public BXInfoBlockTypeLang(string languageId, string name, string sectionName, string elementName)
			{
				this.LanguageId = languageId;
				this.Name = name;
				this.SectionName = sectionName;
				this.ElementName = elementName;
			}

            #region Scheme

            public new class Scheme : BXScheme<Scheme>
            {
                static Scheme()
                {
                    // Table b_IBlockTypeLang, aliased "ibtl".
                    SetTable("b_IBlockTypeLang", "ibtl");

                    AddField("TypeId", new BXTableField("TypeId", SqlDbType.Int, false));
                    // Two-character language code column; the collection indexer matches requested
                    // languages against it.
                    AddField("LanguageId", new BXTableField("LanguageId", SqlDbType.Char, 2, false));
                    AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 128, false));
                    AddField("SectionName", new BXTableField("SectionName", SqlDbType.NVarChar, 128, true));
                    AddField("ElementName", new BXTableField("ElementName", SqlDbType.NVarChar, 128, false));
                }

                public BXSchemeFieldBase TypeId
			    {
				    get { return GetField("TypeId"); }
			    }

                public BXSchemeFieldBase LanguageId
                {
                    get { return GetField("LanguageId"); }
                }

                public BXSchemeFieldBase Name
                {
                    get { return GetField("Name"); }
                }

                public BXSchemeFieldBase SectionName
                {
                    get { return GetField("SectionName"); }
                }

                public BXSchemeFieldBase ElementName
                {
                    get { return GetField("ElementName"); }
                }
            }

            #endregion Scheme
			
		}
		#endregion
	}
}
