/*
 * Maps a search tag to the b_Search_Tags table and saves it. A name is normalized when assigned
 * and can be set only while the entity is new. Reading the name passes the stored value through
 * the attached TextEncoder. Create verifies the entry, then inside one transaction runs a stored
 * procedure that returns the new id and creates additional entities before committing, with
 * before, during and after events around these steps. Deletion also clears the tag's rows in
 * b_Search_ContentTags. GetInvalidTags sends a batch of normalized names as XML to a stored
 * procedure and loads the rows it returns.
 */
using System;
using System.Data;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	public class BXContentTag: BXEntity<BXContentTag, BXContentTagCollection, BXContentTag.Scheme>
	{
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Search_Tags", "stag");

				AddField("Id", new BXTableField("id", SqlDbType.Int, 0, false, true, true));
				// The column holds the lowercase form produced by NormalizeTag, up to 64
				// characters.
				AddField("Name", new BXTableField("nameLower", SqlDbType.NVarChar, 64, false));
				AddField("Status", new BXTableField("status", SqlDbType.Int, false, (object) (int) 0));
			}

			public BXSchemeFieldBase Id
			{
				get
				{
					return GetField("Id");
				}
			}

			public BXSchemeFieldBase Name
			{
				get
				{
					return GetField("Name");
				}
			}

			public BXSchemeFieldBase Status
			{
				get
				{
					return GetField("Status");
				}
			}
		}

		internal int count;

		internal DateTime lastUpdate;

		public override string ModuleId
		{
			get
			{
				return "Search";
			}
		}

		public override string EntityId
		{
			get
			{
				return "Tag";
			}
		}

		public int Id
		{
			get
			{
				return GetValue<int>("Id");
			}
		}

		public string Name
		{
			get
			{
				// Returns the stored normalized name after TextEncoder encodes it, so the value
				// can differ from the column; LoadFromReader sets this encoder on loaded tags.
				return TextEncoder.Encode(GetValue<string>("Name"));
			}

			set
			{
				// Blank or whitespace-only names are rejected here, so the null that NormalizeTag
				// returns for them is never stored.
				if (BXStringUtility.IsNullOrTrimEmpty(value))
				{
					throw new InvalidOperationException("Tag can't be empty");
				}

				// The name can be changed only before the first save.
				if (!IsNew)
				{
					throw new InvalidOperationException("Cannot change 'Name' for a tag");
				}

				SetValue("Name", NormalizeTag(value));
			}
		}

		public BXContentTagStatus Status
		{
			get
			{
				// Unknown is passed in as the fallback value for the stored status.
				return GetValueOfEnumOrDefault<BXContentTagStatus>("Status", BXContentTagStatus.Unknown, false);
			}

			set
			{
				SetValue("Status", value);
			}
		}

		public int TagCount
		{
			get
			{
				return count;
			}
		}

		public DateTime LastUpdate
		{
			get
			{
				return lastUpdate;
			}
		}

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// The before-action event and VerifyEntry run outside the transaction;
			// TryThrowException stops Create before any SQL runs if verification failed.
			SendOnBeforeActionCommand("Create", null);

			BXModifyStatus st = VerifyEntry();

			st.TryThrowException();

			using (BXSqlTransactionHelper trHelper = new BXSqlTransactionHelper(conn, trans))
			{
				SendOnActionCommand("Create", null);

				using (BXSqlCommand cmd = trHelper.CreateCommand("Search_CreateTag"))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@nameLower", SqlDbType.NVarChar).Value = GetValue("Name");
					cmd.Parameters.Add("@status", SqlDbType.Int).Value = GetValue("Status");
					// The procedure returns the new row id through this output parameter, which is
					// read back after execution.
					cmd.Parameters.Add("@id", SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;

					cmd.ExecuteNonQuery();

					SetValue("Id", (int)cmd.Parameters["@id"].Value);
				}

				// Runs on the same connection and transaction as the insert, so Commit is reached
				// only when the insert and the additional entities both succeed.
				CreateAdditionalEntities(trHelper.Connection, trHelper.Transaction);

				trHelper.Commit();
			}

			// The after-event and CreateAfterSuccess run only once the commit has returned.
			SendOnAfterActionCommand("Create", null);

			CreateAfterSuccess();
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlTransactionHelper trHelper = new BXSqlTransactionHelper(conn, trans))
			{
				// Removes every content link to this tag by Id, so the tag must already have been
				// saved.
				using (BXSqlCommand cmd = trHelper.CreateCommand("DELETE FROM b_Search_ContentTags WHERE tagId = @id"))
				{
					cmd.Parameters.Add("@id", SqlDbType.Int).Value = Id;

					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Example: "  News " is trimmed to "News" and lowercased to "news"; null, empty or
		/// whitespace-only input returns null.
		/// </summary>
		public static string NormalizeTag(string value)
		{
			if (BXStringUtility.IsNullOrTrimEmpty(value))
			{
				return null;
			}

			return BXStringUtility.CompactWhitespace(value.Trim()).ToLowerInvariant();
		}

		protected override BXModifyStatus VerifyEntry()
		{
			return base.VerifyEntry();
		}

		internal static BXContentTag LoadFromReader(BXSqlDataReader reader, IBXTextEncoder textEncoder)
		{
			BXContentTag result = new BXContentTag();
			result.TextEncoder = textEncoder;
			result.InitializeFromReader(reader);

			return result;
		}

		internal static BXContentTagCollection GetInvalidTags(System.Collections.Generic.IEnumerable<string> normalizedTagsToValidate, BXContentTagStatus minimalValidStatus, IBXTextEncoder textEncoder, BXSqlTransaction tran)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("Search_GetInvalidTags").InTransaction(tran))
			{
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.PushParam("@minStatus", System.Data.SqlDbType.Int, minimalValidStatus);
				
				// Each name is XML-encoded inside a <t> element so characters such as < or & can't
				// break the document; an empty sequence sends <tags></tags>.
				StringBuilder sb = new StringBuilder();
				sb.Append("<tags>");

				foreach (string tag in normalizedTagsToValidate)
				{
					sb.Append("<t>").Append(BXStringUtility.XmlEncode(tag)).Append("</t>");
				}

				sb.Append("</tags>");

				cmd.AddParameter("@tags", System.Data.SqlDbType.Xml, sb.ToString());

				// Rows are loaded with the caller's encoder so that their Name getters encode
				// output.
				BXContentTagCollection result = new BXContentTagCollection();

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(LoadFromReader(reader, textEncoder));
					}
				}

				return result;
			}
		}
	}

	public class BXContentTagCollection: BXEntityCollection<BXContentTag, BXContentTagCollection, BXContentTag.Scheme>
	{
	}
}
