/*
 * Stores named settings in the b_Options table, keyed by entity id, name and an optional site id,
 * and keeps each value as XML text written by an XmlSerializer. Reads go through GetOption<T>. It
 * loads the whole table once into a three-level dictionary in BXCacheManager.MemoryCache. It keeps
 * deserialized objects in a second cached dictionary with the same keys, and one lock guards both.
 * SetOption and the DeleteOption overloads remove both cache entries after writing, so the next
 * read reloads the table. A nested listener deletes a site's rows when a site-deletion message
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Configuration
{
	public class BXOptionManager
	{
		#region -> Helper methods

		/// <summary>
		/// The typed wrappers below all pass through GetOption&lt;T&gt;, so they share its
		/// fallback: any failure, including stored XML that does not match the requested type,
		/// returns defaultValue. The overloads without siteId read only the site-less value.
		/// </summary>
		public static int GetOptionInt(string entityId, string name, int defaultValue, string siteId)
		{
			return BXOptionManager.GetOption<int>(entityId, name, defaultValue, siteId);
		}

		public static int GetOptionInt(string entityId, string name, int defaultValue)
		{
			return BXOptionManager.GetOption<int>(entityId, name, defaultValue, null);
		}


		public static bool GetOptionBoolean(string entityId, string name, bool defaultValue)
		{
			return BXOptionManager.GetOption<bool>(entityId, name, defaultValue, null);
		}
		

		public static string GetOptionString(string entityId, string name, string defaultValue, string siteId)
		{
			return BXOptionManager.GetOption<string>(entityId, name, defaultValue, siteId);
		}

		public static string GetOptionString(string entityId, string name, string defaultValue)
		{
			return BXOptionManager.GetOption<string>(entityId, name, defaultValue, null);
		}
		#endregion

		/// <summary>
		/// Used both for loading BX_MAIN_B_OPTIONS and for every access to BX_MAIN_B_OPTIONS_R. The
		/// deserialized-value dictionaries are plain Dictionary instances changed in place, so they
		/// are only touched inside this lock.
		/// </summary>
		private static object lockObject = new object();

		#region -> Получение сериализованного значения опции
		public static T GetOption<T>(string entityId, string name, T defaultValue)
		{
			return BXOptionManager.GetOption<T>(entityId, name, defaultValue, null);
		}

		// Модули должны пользоваться только этим методом а не другими, т.к. он возвращает дефолтные параметры в случае ошибок
		public static T GetOption<T>(string entityId, string name, T defaultValue, string siteId)
		{
			// A missing entity or name throws here, before the try block, so these are the only
			// errors a caller of GetOption sees. Null and empty siteId both become the empty key
			// that site-less rows are stored under.
			if (string.IsNullOrEmpty(entityId)) throw new ArgumentNullException("entityId");
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			if (string.IsNullOrEmpty(siteId)) siteId = string.Empty;
			
			try
			{
				// Все значения опций загружаются из базы одним запросом и кешируются в памяти

				Dictionary<string, Dictionary<string, Dictionary<string, string>>> mo =
					BXCacheManager.MemoryCache["BX_MAIN_B_OPTIONS"] as Dictionary<string, Dictionary<string, Dictionary<string, string>>>;

				// Checked once without the lock and again inside it, so only the first thread to
				// find the cache empty runs the query and the others reuse its result.
				if (mo == null)
				{
					lock (lockObject)
					{
						mo = BXCacheManager.MemoryCache["BX_MAIN_B_OPTIONS"] as Dictionary<string, Dictionary<string, Dictionary<string, string>>>;
						if (mo == null)
						{
							mo = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
							// заполняем таблицу
							using (BXSqlCommand mcmd = new BXSqlCommand("SELECT uo.EntityId, uo.Name, uo.SiteId, uo.Value FROM b_Options uo"))
							{
								using (BXSqlDataReader dr = mcmd.ExecuteReader())
								{
									while (dr.Read())
									{
										string mEntity = dr["EntityId"] as string;
										string mName = dr["Name"] as string;
										string mSiteId = dr["SiteId"] as string;
										string mValue = dr["Value"] as string;
										// A NULL SiteId column becomes the empty key, matching how
										// the siteId argument is normalized. For example, a row
										// (main, Theme, NULL, xml) lands at
										// mo["main"]["Theme"][""].
										if (string.IsNullOrEmpty(mSiteId)) mSiteId = string.Empty;

										Dictionary<string, Dictionary<string, string>> n;
										if (!mo.TryGetValue(mEntity, out n))
										{
											mo[mEntity] = n =
												new Dictionary<string, Dictionary<string, string>>();
										}

										Dictionary<string, string> o;
										if (!n.TryGetValue(mName, out o))
										{
											n[mName] = o = new Dictionary<string, string>();
										}

										// A later row with the same three keys overwrites an
										// earlier one.
										o[mSiteId] = mValue;
									}
								}
							}

							// Inserted only after the whole table has been read; if the query
							// throws, nothing is cached and the catch below returns defaultValue.
							BXCacheManager.MemoryCache.Insert("BX_MAIN_B_OPTIONS", mo);
						}
					}
				}

				// Значение из сериализованной памяти
				Dictionary<string, Dictionary<string, string>> f;
				// The lookup uses the exact site key only. A value stored under "" is not used
				// when a site id is given, and a missing key at any level falls through to
				// defaultValue.
				if (mo.TryGetValue(entityId, out f))
				{
					Dictionary<string, string> g;
					if (f.TryGetValue(name, out g))
					{
						string h;
						if (g.TryGetValue(siteId, out h))
						{
							// The deserialized cache is keyed like the raw one but not by T, so
							// the first type that reads an option fixes the cached object. A later
							// read with another T fails the cast at the return and yields
							// defaultValue.
							lock (lockObject)
							{
							// Проверяем наличие справочника
							Dictionary<string, Dictionary<string, Dictionary<string, object>>> r = 
								BXCacheManager.MemoryCache["BX_MAIN_B_OPTIONS_R"] as Dictionary<string, Dictionary<string, Dictionary<string, object>>>;
							// A dictionary created here reaches the cache only when a value is
							// deserialized below; at that point the whole tree r is inserted.
							if (r == null) r = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();

							Dictionary<string, Dictionary<string, object>> i;
							if (!r.TryGetValue(entityId, out i))
							{
								r[entityId] = i = new Dictionary<string, Dictionary<string, object>>();
							}

							Dictionary<string, object> j;
							if (!i.TryGetValue(name, out j))
							{
								i[name] = j = new Dictionary<string, object>();
							}

							object k;
							if (!j.TryGetValue(siteId, out k))
							{
								// Each entity, name and site is deserialized once until the cache
								// entries are removed. An XML error throws into the empty catch.
								StringReader s = new StringReader(h);
								XmlSerializer xs = BXSerializerCache.GetSerializer(typeof(T));
								j[siteId] = k = xs.Deserialize(s);
								BXCacheManager.MemoryCache.Insert("BX_MAIN_B_OPTIONS_R", r);
							}
							
							// For a reference type T this returns the cached object itself, so a
							// caller that changes it changes what later reads return.
							return (T) k;
							}
						}
					}
				}
			}
			catch
			{
			}

			// Reached when the option is absent, or when loading, deserializing or casting threw.
			return defaultValue;
		}
		#endregion
		#region -> Сохранение сериализуемого значения опции
		/// <summary>
		/// Each overload forwards to the five-argument SetOption&lt;T&gt;, passing null for an
		/// omitted siteId or description.
		/// </summary>
		public static void SetOptionInt(string entityId, string name, int value, string siteId, string description)
		{
			BXOptionManager.SetOption(entityId, name, value, siteId, description);
		}

		public static void SetOptionInt(string entityId, string name, int value, string siteId)
		{
			BXOptionManager.SetOption(entityId, name, value, siteId, null);
		}

		public static void SetOptionInt(string entityId, string name, int value)
		{
			BXOptionManager.SetOption(entityId, name, value, null, null);
		}


		public static void SetOptionString(string entityId, string name, string value, string siteId, string description)
		{
			BXOptionManager.SetOption(entityId, name, value, siteId, description);
		}

		public static void SetOptionString(string entityId, string name, string value, string siteId)
		{
			BXOptionManager.SetOption(entityId, name, value, siteId, null);
		}

		public static void SetOptionString(string entityId, string name, string value)
		{
			BXOptionManager.SetOption(entityId, name, value, null, null);
		}

		public static void SetOption<T>(string entityId, string name, T value)
		{
			BXOptionManager.SetOption(entityId, name, value, null, null);
		}

		public static void SetOption<T>(string entityId, string name, T value, string siteId)
		{
			BXOptionManager.SetOption(entityId, name, value, siteId, null);
		}

		/// <summary>
		/// Serializes first, so a type XmlSerializer cannot handle throws before any database
		/// access. It then checks for an existing row, updates or inserts, and finally drops both
		/// caches.
		/// </summary>
		public static void SetOption<T>(string entityId, string name, T value, string siteId, string description)
		{
			if (string.IsNullOrEmpty(entityId)) throw new ArgumentNullException("entityId");
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

			XmlSerializer xs = BXSerializerCache.GetSerializer(typeof(T));
			StringBuilder sb = new StringBuilder();
			StringWriter sw = new StringWriter(sb, CultureInfo.InvariantCulture);
			xs.Serialize(sw, value);
			string s = sb.ToString();
			
			// Проверим наличие опции
			bool exist = false;
			// An empty siteId matches only rows whose SiteId is NULL. @SiteId is still added, as
			// an empty string, even when the SQL text does not reference it.
			using (BXSqlCommand cmd = new BXSqlCommand(
				"SELECT 'X' FROM b_Options uo WHERE "
				+ (string.IsNullOrEmpty(siteId) ? "uo.SiteId IS NULL " : "uo.SiteId = @SiteId ")
				+ "	AND uo.EntityId = @EntityId "
				+ "	AND uo.Name = @Name "
				)
				.PushParam("@SiteId", System.Data.SqlDbType.VarChar, string.IsNullOrEmpty(siteId) ? string.Empty : siteId)
				.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId)
				.PushParam("@Name", System.Data.SqlDbType.NVarChar, name)
				)
			{
				using (BXSqlDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
					{
						exist = true;
					}
				}
			}

			// Updates when a row was found and inserts otherwise, with the same site rule. The
			// insert stores NULL for an empty siteId, so the IS NULL test above finds the row next
			// time.
			if (exist)
			{
				using (BXSqlCommand cmd = 
					new BXSqlCommand(
						"UPDATE b_Options SET "
						+ "	Value = @Value, "
						+ "	Description = @Description "
						+ "WHERE "
						+ (string.IsNullOrEmpty(siteId) ? "SiteId IS NULL " : "SiteId = @SiteId ")
						+ "	AND EntityId = @EntityId "
						+ "	AND Name = @Name "
						)
						.PushParam("@Value", System.Data.SqlDbType.NVarChar, s)
						.PushParam("@SiteId", System.Data.SqlDbType.VarChar, string.IsNullOrEmpty(siteId) ? string.Empty : siteId)
						.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId)
						.PushParam("@Name", System.Data.SqlDbType.NVarChar, name)
					)
				{
					// An empty or null description is written as NULL, replacing any previous
					// description.
					SqlParameter pd = new SqlParameter("@Description", System.Data.SqlDbType.NVarChar);
					if (!string.IsNullOrEmpty(description))
					{
						pd.Value = description;
					}
					else
					{
						pd.IsNullable = true;
						pd.Value = DBNull.Value;
					}
					cmd.Parameters.Add(pd);
					cmd.ExecuteNonQuery();
				}
			}
			else
			{
				using (BXSqlCommand cmd = 
					new BXSqlCommand("INSERT INTO b_Options (EntityId, Name, Value, SiteId, Description) "
						+ "VALUES (@EntityId, @Name, @Value, @SiteId, @Description)")
						.PushParam("@Value", System.Data.SqlDbType.NVarChar, s)
						.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId)
						.PushParam("@Name", System.Data.SqlDbType.NVarChar, name)
					)
				{
					// NULL rather than an empty string, because the existence check, the update
					// and the delete all match site-less rows with IS NULL.
					SqlParameter psi = new SqlParameter("@SiteId", System.Data.SqlDbType.VarChar);
					if (!string.IsNullOrEmpty(siteId))
					{
						psi.Value = siteId;
					}
					else
					{
						psi.IsNullable = true;
						psi.Value = DBNull.Value;
					}
					cmd.Parameters.Add(psi);

					SqlParameter pd = new SqlParameter("@Description", System.Data.SqlDbType.NVarChar);
					if (!string.IsNullOrEmpty(description))
					{
						pd.Value = description;
					}
					else
					{
						pd.IsNullable = true;
						pd.Value = DBNull.Value;
					}
					cmd.Parameters.Add(pd);
					cmd.ExecuteNonQuery();
				}
			}

			// Removing both entries, rather than patching them, makes the next GetOption reload
			// every option from the table.
			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
		}
		#endregion

		/// <summary>
		/// An empty siteId deletes only the site-less row for this entity and name, not the
		/// site-specific ones.
		/// </summary>
		public static void DeleteOption(string entityId, string name, string siteId)
		{
			if (string.IsNullOrEmpty(entityId)) throw new ArgumentNullException("entityId");
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

			using (BXSqlCommand cmd = 
				new BXSqlCommand("DELETE FROM b_Options WHERE "
					+ (string.IsNullOrEmpty(siteId) ? "SiteId IS NULL " : "SiteId = @SiteId ")
					+ "	AND EntityId = @EntityId "
					+ "	AND Name = @Name "
					)
					.PushParam("@SiteId", System.Data.SqlDbType.VarChar, string.IsNullOrEmpty(siteId) ? string.Empty : siteId)
					.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId)
					.PushParam("@Name", System.Data.SqlDbType.NVarChar, name)
				)
			{
				cmd.ExecuteNonQuery();
			}

			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
		}

		/// <summary>
		/// Removes the entity's rows for every site, including site-less ones.
		/// </summary>
		public static void DeleteOption(string entityId)
		{
			if (string.IsNullOrEmpty(entityId)) throw new ArgumentNullException("entityId");
			
			// При удалениии группы сбрасываем кеш по всем ID

			using (BXSqlCommand cmd = 
				new BXSqlCommand("DELETE FROM b_Options WHERE EntityId = @EntityId ")
				.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId))
			{
				cmd.ExecuteNonQuery();
			}

			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
		}

		/// <summary>
		/// Requires a site id and removes only that site's rows for the entity; site-less rows are
		/// left in place.
		/// </summary>
		public static void DeleteOption(string entityId, string siteId)
		{
			if (string.IsNullOrEmpty(entityId)) throw new ArgumentNullException("entityId");
			if (string.IsNullOrEmpty(siteId)) throw new ArgumentNullException("siteId");

			using (BXSqlCommand cmd = new BXSqlCommand(
				"DELETE FROM b_Options WHERE EntityId = @EntityId AND SiteId = @SiteId ")
				.PushParam("@SiteId", System.Data.SqlDbType.VarChar, siteId)
				.PushParam("@EntityId", System.Data.SqlDbType.NVarChar, entityId))
			{
				cmd.ExecuteNonQuery();
			}

			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
			BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
		}

		/// <summary>
		/// Returns each distinct entity id once, sorted by the query's ORDER BY; an empty table
		/// gives an empty array.
		/// </summary>
		public static string[] GetEntityList()
		{
			List<string> entities = new List<string>();
			using (BXSqlCommand cmd =
				new BXSqlCommand("SELECT DISTINCT uo.EntityId FROM b_Options uo ORDER BY uo.EntityId"))
			{
				using (BXSqlDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						string e = dr.GetString(0);
						entities.Add(e);
					}
				}
			}
			string[] result = entities.ToArray();
			return result;
		}

		#region Параметры сайта при удалении сайта
		/// <summary>
		/// Слушатель события удаления сайта
		/// </summary>
		[BXEventListener("Nordenex.Main.Site.OnDelete")]
		public class EventListener : IBXMessageReceiver
		{
			/// <summary>
			/// Реализация обработчика события удаления сайта
			/// </summary>
			/// <param name="command">События</param>
			public void ReceiveMessage(BXCommand command)
			{
				// The action name is compared ignoring case, and other actions are ignored.
				if (String.Equals(command.Action, "Nordenex.Main.Site.OnDelete",
					StringComparison.OrdinalIgnoreCase))
				{
					BXSite site = command.Parameters.Get<BXSite>("Entity");

					// Удалить все опции сайта
					using (BXSqlCommand cmd =
						new BXSqlCommand("DELETE FROM b_Options WHERE SiteId = @SiteId"))
					{
						// Only rows with this exact site id are removed; site-less rows remain.
						cmd.PushParam("@SiteId", System.Data.SqlDbType.VarChar, site.Id);
						cmd.ExecuteNonQuery();
					}
				}
			}
		}
		#endregion
	}
}
