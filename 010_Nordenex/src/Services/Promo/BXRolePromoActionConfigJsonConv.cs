using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.Script.Serialization;
using Nordenex.DataLayer;
using Nordenex.Main;
using Nordenex.Security;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Provides simple JSON converter suitable for serialization of BXRolePromoAction instances.
	/// </summary>
	public class BXRolePromoActionConfigJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Gets an array of types that represents serializable type of the converter.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXRolePromoActionConfig) };
			}
		}

		/// <summary>
		/// Describes an object as name-value collection.
		/// </summary>
		/// <param name="obj">An object, that is being serialized.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		/// <returns>Name-value collection, describing the object.</returns>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRolePromoActionConfig cfg = obj as BXRolePromoActionConfig;
			if (cfg == null)
				return new Dictionary<string, object>();

			Dictionary<string, object> d = new Dictionary<string, object>();

			d.Add("roleName", cfg.RoleName);

			// Only active roles are listed, ordered by name. This hits the database on each
			// serialization.
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("Active", true, BXSqlFilterOperators.Equal));
			BXRoleCollection roles = BXRoleManager.GetList(filter, new BXOrderBy_old("RoleName", "Asc"));
			// With no active roles the "roles" key is omitted entirely rather than sent as an
			// empty array.
			if (roles.Count > 0)
			{
				BXRoleInfo[] arr = new BXRoleInfo[roles.Count];
				for (int i = 0; i < roles.Count; i++)
					arr[i] = new BXRoleInfo(roles[i].RoleName, roles[i].Title);
				d.Add("roles", arr);
			}

			// The policy is sent lowercased, e.g. "promotion, demotion"; Deserialize parses
			// case-insensitively so it round-trips.
			d.Add("policy", cfg.Policy.ToString("F").ToLowerInvariant());
			d.Add("policies", new BXPromoActionPolicyInfo[]
			{
				new BXPromoActionPolicyInfo(BXPromoActionPolicy.Promotion, BXMain.GetModuleMessage("RolePromoAction.Policy.Promotion", false)),
				new BXPromoActionPolicyInfo(BXPromoActionPolicy.Demotion, BXMain.GetModuleMessage("RolePromoAction.Policy.Demotion", false)),
			});

			return d;
		}

		/// <summary>
		/// Deserializes an object from the specified object.
		/// </summary>
		/// <param name="dictionary">Name-value collection, restoring an object's state.</param>
		/// <param name="type">Deserializes an instance to specified type.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Only the exact config type is produced; subclasses get null.
			if (type != typeof(BXRolePromoActionConfig))
				return null;

			BXRolePromoActionConfig cfg = new BXRolePromoActionConfig();
			object value;

			if (dictionary.TryGetValue("roleName", out value))
				cfg.RoleName = Convert.ToString(value);
			if (dictionary.TryGetValue("policy", out value))
				cfg.Policy = (BXPromoActionPolicy)Enum.Parse(typeof(BXPromoActionPolicy), (string)value, true);

			return cfg;
		}
	}
}
