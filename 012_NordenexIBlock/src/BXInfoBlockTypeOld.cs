/*
 * Holds an info block type in plain fields and reads its per-language captions with direct SQL.
 * The captions of one type load into a TypeLangDictionary on the first TypeLang read and are then
 * cached. GetTypeLangListsForAllTypes reads the captions of every type in a single query and
 * groups them by type id. The dictionary's indexer falls back from the requested language to the
 * current locale, then the default locale, then any entry. Name-like getters HTML-encode, while
 * the Raw variants return stored text.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Nordenex;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
    
    [System.Obsolete("use BXIBlockType instead")]
	public class BXInfoBlockTypeOld
	{
		private int typeId;
		private string name;
		private bool haveSections;
		private int sort;
		
		private TypeLangDictionary typeLang;

		public int TypeId
		{
			get { return this.typeId; }
			set { this.typeId = value; }
		}
		
		public string Name
		{
			get { return Nordenex.Services.Text.BXStringUtility.HtmlEncodeEx(this.name); }
			set { this.name = value; }
		}

		public string NameRaw
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public bool HaveSections
		{
			get { return this.haveSections; }
			set { this.haveSections = value; }
		}

		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}

		public TypeLangDictionary TypeLang
		{
			get
			{
				if (this.typeLang == null)
				{
					this.typeLang = this.GetTypeLangList();
				}

				return this.typeLang;
			}
		}

		public BXInfoBlockTypeOld(int typeId, string name, bool haveSections, int sort)
		{
			this.typeId = typeId;
			this.name = name;
			this.haveSections = haveSections;
			this.sort = sort;
		}

		public void Update()
		{
			BXInfoBlockTypeManagerOld.Update(this);
		}

		/// <summary>
		/// Builds one entry per caption row of this type, keyed by LanguageId. Two rows with the
		/// same LanguageId make Dictionary.Add throw an ArgumentException.
		/// </summary>
		private TypeLangDictionary GetTypeLangList()
		{
			TypeLangDictionary typeLangList = new TypeLangDictionary();

			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "SELECT tl.LanguageId, tl.Name, tl.SectionName, tl.ElementName FROM b_IBlockTypeLang tl WHERE tl.TypeId = @TypeId";
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TypeId", System.Data.SqlDbType.Int));
				command.Parameters["@TypeId"].Value = this.TypeId;

				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						string langId = reader.GetString(0);
						string name = reader.ValueRaw<string>(1);
						string sectionName = reader.ValueRaw<string>(2);
						string elementName = reader.ValueRaw<string>(3);

						typeLangList.Add(langId, new BXIBlockTypeLang(langId, name, sectionName, elementName));
					}
				}
			}

			return typeLangList;
		}

		/// <summary>
		/// Groups rows by type id, which works only because ORDER BY t.id keeps the rows of one
		/// type adjacent. For example, ids 1, 1, 2 give type 1 two entries and type 2 one entry.
		/// The inner join leaves out types that have no caption rows.
		/// </summary>
		internal static Dictionary<int, TypeLangDictionary> GetTypeLangListsForAllTypes()
		{
			Dictionary<int, TypeLangDictionary> allTypeLangLists = new Dictionary<int, TypeLangDictionary>();
			
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "SELECT t.id,tl.LanguageId, tl.Name, tl.SectionName, tl.ElementName FROM b_IBlockTypeLang tl join b_iblockType t on t.Id = tl.typeId order by t.id";
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
				    // A value of -1 means no row has been read yet, so the first row does not
				    // close a group.
				    int currId = -1;
				    int id;
				    TypeLangDictionary typeLangList = new TypeLangDictionary();
					while (reader.Read())
					{
					    id = reader.Value<int>(0);
						string langId = reader.GetString(1);
						string name = reader.ValueRaw<string>(2);
						string sectionName = reader.ValueRaw<string>(3);
						string elementName = reader.ValueRaw<string>(4);

					    if (currId != id && currId != -1)
					    {
                            allTypeLangLists.Add(currId, typeLangList);
					        typeLangList = new TypeLangDictionary();
					    }
                        typeLangList.Add(langId, new BXIBlockTypeLang(langId, name, sectionName, elementName));
                        currId = id;
					}
                    // Stores the last group, which no later id change would close. With no rows at
                    // all, this stores an empty dictionary under -1.
                    allTypeLangLists.Add(currId, typeLangList);

                    
				}
			}

			return allTypeLangLists;
		}
		
        #region BXIBlockTypeLang

		public class BXIBlockTypeLang
		{
			private string languageId;
			private string name;
			private string sectionName;
			private string elementName;

			public string LanguageId
			{
				// Has no Raw counterpart, so the language code is only ever returned HTML-encoded.
				get { return Nordenex.Services.Text.BXStringUtility.HtmlEncodeEx(this.languageId); }
				set { this.languageId = value; }
			}

			public string Name
			{
			    get { return Nordenex.Services.Text.BXStringUtility.HtmlEncodeEx(this.name); }
				set { this.name = value; }
			}

			public string NameRaw
			{
				get { return this.name; }
				set { this.name = value; }
			}

			public string SectionName
			{
				get { return Nordenex.Services.Text.BXStringUtility.HtmlEncodeEx(this.sectionName); }
				set { this.sectionName = value; }
			}

			public string SectionNameRaw
			{
				get { return this.sectionName; }
				set { this.sectionName = value; }
			}

			public string ElementName
			{
				get { return Nordenex.Services.Text.BXStringUtility.HtmlEncodeEx(this.elementName); }
				set { this.elementName = value; }
			}

			public string ElementNameRaw
			{
				get { return this.elementName; }
				set { this.elementName = value; }
			}

			public BXIBlockTypeLang(string languageId, string name, string sectionName, string elementName)
			{
				this.languageId = languageId;
				this.name = name;
				this.sectionName = sectionName;
				this.elementName = elementName;
			}
		}
		#endregion
		
		public class TypeLangDictionary : Dictionary<string, BXIBlockTypeLang>
		{
			/// <summary>
			/// Looks up the requested language, then the current locale, then the default locale,
			/// and finally whichever entry enumeration yields first. For example, with keys "en"
			/// and "de", a request for "fr" while the current locale is "de" returns "de". An empty
			/// dictionary throws KeyNotFoundException. This indexer hides the base one only when it
			/// is called through a TypeLangDictionary reference.
			/// </summary>
			public new BXIBlockTypeLang this[string lang]
			{
				get
				{
					if (this.ContainsKey(lang))
					{
						return base[lang];
					}

					if (this.ContainsKey(Nordenex.Services.BXLoc.CurrentLocale))
					{
						return base[Nordenex.Services.BXLoc.CurrentLocale];
					}

					if (this.ContainsKey(Nordenex.Services.BXLoc.DefaultLocale))
					{
						return base[Nordenex.Services.BXLoc.DefaultLocale];
					}

					foreach (BXIBlockTypeLang itm in this.Values)
						return itm;

					throw new KeyNotFoundException();
				}
				// Stores the value under the exact key given, with no fallback.
				set { base[lang] = value; }
			}
		}
	}

}
