/*
 * Merges profile options sent as a query string into stored profile values. ParseFromQuery reads
 * indexed groups p[0], p[1] and so on, each with a context, a name and any number of value keys.
 * SaveProfileOptons then loads the stored value for each context and name pair, or starts a new
 * empty one. It overwrites only the keys that came in the query and writes the value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Nordenex.Configuration
{
	public static class BXProfileHelper
	{
		public static void SaveProfileOptons(string qs)
		{
			// Null or empty input returns at once, so nothing is loaded or written.
			if (String.IsNullOrEmpty(qs))
				return;
			
			var profiles = ProfileOption.ParseFromQuery(qs);
			BXProfileValue options;
			foreach(var profile in profiles)
			{
				// A missing entry starts from an empty value. Keys already held by the loaded
				// value and absent from the query are written back as they were.
				options = BXProfileManager<BXProfileValue>.GetOption(profile.Context, profile.Name, null) ?? new BXProfileValue();
				foreach(var p in profile.Parameters)
					options[p.Key] = p.Value;
				BXProfileManager<BXProfileValue>.SetOption(profile.Context, profile.Name, false, options);
			}
		}

		/// <summary>
		/// One parsed group: a required context and name plus a parameter map that is created on
		/// first use.
		/// </summary>
		class ProfileOption
		{
			private string context;
			private string name = string.Empty;
			private Dictionary<string, string> parameters;

			public ProfileOption(string context, string name)
			{
				this.Context = context;
				this.Name = name;
			}
			/// <summary>
			/// Both setters reject null or empty, so the constructor throws ArgumentException when
			/// either part is missing.
			/// </summary>
			public string Context { get { return this.context; } set { if (string.IsNullOrEmpty(value)) throw new ArgumentException("Is not specified!", "context"); this.context = value; } }
			public string Name { get { return this.name; } set { if (string.IsNullOrEmpty(value)) throw new ArgumentException("Is not specified!", "name"); this.name = value; } }
			public void AddParameter(string name, string value)
			{
				if (this.parameters == null) this.parameters = new Dictionary<string, string>();
				// Dictionary.Add throws on a duplicate key. ParseFromQuery passes each key of the
				// parsed collection once, since repeated query keys arrive merged under one key.
				this.parameters.Add(name, value);
			}
			public string GetParameter(string name)
			{
				if (string.IsNullOrEmpty(name))
					throw new ArgumentException("Is not specified!", "name");
				if (this.parameters == null || this.parameters.Count == 0)
					return null;
				string s;
				if (!this.parameters.TryGetValue(name, out s))
					return null;
				return s;
			}

			public IDictionary<string, string> Parameters
			{
				get { return this.parameters ?? (this.parameters = new Dictionary<string, string>()); }
			}

			public static ProfileOption[] ParseFromQuery(string qs)
			{
				var parameters = !string.IsNullOrEmpty(qs) ? HttpUtility.ParseQueryString(qs) : null;

				if (parameters == null || parameters.Count == 0)
					return new ProfileOption[0];

				List<ProfileOption> options = null;
				string context = null, name = null;
				int i = 0;
				// Groups are read in index order, and parsing stops at the first index that lacks
				// a context or a name. A gap such as p[0] followed by p[2] therefore drops p[2]
				// and every later group.
				while (true)
				{
					string a = "p[" + i + "]";
					if (string.IsNullOrEmpty(context = parameters[a + "[c]"]))
						break;
					if (string.IsNullOrEmpty(name = parameters[a + "[n]"]))
						break;

					var o = new ProfileOption(context, name);
					foreach (var k in parameters.AllKeys)
					{
						if (string.IsNullOrEmpty(k)) continue;

						var s = a + "[v][";
						// For i=0 the prefix "p[0][v][" is 8 characters. "p[0][v][sort]" (13)
						// passes and yields Substring(8, 4) = "sort". "p[0][v][]" (9 <= 8+1) is
						// skipped, so an empty parameter name never reaches AddParameter.
						if (!k.StartsWith(s, StringComparison.Ordinal) || !k.EndsWith("]", StringComparison.Ordinal) || k.Length <= s.Length + 1)
							continue;

						string pk = k.Substring(s.Length, k.Length - s.Length - 1);
						string pv = parameters[k];
						o.AddParameter(pk, pv);
					}

					(options ?? (options = new List<ProfileOption>())).Add(o);
					++i;
				}

				// When no valid group exists, an empty array is returned rather than null.
				return options == null ? new ProfileOption[0] : options.ToArray();
			}
		}
	}
}
