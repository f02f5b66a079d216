/*
 * Collects JavaScript snippets that controls register under numbered floors, and renders them
 * floor by floor inside one script block. Each floor keeps one snippet per host type and key, so
 * registering the same pair again keeps the first code. When ScriptHostRedirect is set, floor
 * lookups and floor rendering are handed to the redirect target's script manager, and
 * GetRenderCode on this host emits nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web;

namespace Nordenex.UI
{
	public class BXClientScriptHost
	{
		#region Nested types

		public enum ScriptFloorOn
		{
			None = 0,
			Start,
			Setup,
			Ready,
		}

		internal class BXScriptFloor
		{
			private string _floor;

			public string Name
			{
				get { return _floor; }
			}

			private Dictionary<string, string> _script = new Dictionary<string, string>();
			public BXScriptFloor(string floorName)
			{
				_floor = floorName;
			}

			public void GetResultScript(StringBuilder sb)
			{
				foreach (string item in _script.Values)
				{
					sb.AppendLine(item);
				}
			}

			public string GetDicKey(string hostFullName, string key)
			{
				// For example, host type Nordenex.UI.Foo with key "init" gives the key
				// "Nordenex.UI.Foo$init".
				return hostFullName + "$" + key;
			}

			public bool Add(Type host, string key, string code)
			{
				// Nothing is stored for a null host, an empty key or empty code. A duplicate key
				// also returns false and leaves the earlier code in place.
				if (host == null || String.IsNullOrEmpty(key) || String.IsNullOrEmpty(code))
					return false;

				string dicKey = GetDicKey(host.FullName, key);

				if (_script.ContainsKey(dicKey))
					return false;

				_script.Add(dicKey, code);
				return true;
			}

			public bool ContainsKey(Type host, string key)
			{
				string dicKey = GetDicKey(host.FullName, key);
				return _script.ContainsKey(dicKey);
			}
		}

		#endregion

		public IControlScriptHost ScriptHostRedirect;
		private Dictionary<Int32, BXScriptFloor> _floor = new Dictionary<int, BXScriptFloor>();
		/// <summary>
		/// With createIfMiss false, an unused floor yields null, which callers check. With true, a
		/// missing floor is created under the name "Floor" plus the enum name, for example
		/// "FloorReady".
		/// </summary>
		internal BXScriptFloor GetScriptFloor(ScriptFloorOn floor, bool createIfMiss)
		{
			if (ScriptHostRedirect != null)
			{
				// The call goes through the target's own GetScriptFloor, so a target that
				// redirects in turn passes the call further along the chain.
				return ScriptHostRedirect.GetScriptManager().GetScriptFloor(floor, createIfMiss);
			}

			BXScriptFloor result = null;
			if (_floor.ContainsKey((int)floor))
			{
				result = _floor[(int)floor];
			}
			else if (createIfMiss)
			{
				result = new BXScriptFloor("Floor" + floor.ToString());
				_floor.Add((int)floor, result);
			}
			return result;
		}

		public bool RegisterScript(Type host, string key, string code, ScriptFloorOn floor)
		{
			BXScriptFloor script = GetScriptFloor(floor, true);
			// The return value is the floor's Add result, so false means the input was invalid or
			// the key was already registered.
			return script.Add(host, key, code);
		}

		public string GetFloorScript(ScriptFloorOn floor, bool scriptTags)
		{
			if (ScriptHostRedirect != null)
			{
				return ScriptHostRedirect.GetScriptManager().GetFloorScript(floor, scriptTags);
			}
			StringBuilder sb = new StringBuilder();
			GetFloorScript(floor, scriptTags, sb);
			return sb.ToString();
		}

		public bool IsScriptRegistered(Type host, string key, ScriptFloorOn floor)
		{
			BXScriptFloor script = GetScriptFloor(floor, false);
			if (script == null) return false;
			return script.ContainsKey(host, key);
		}

		/// <summary>
		/// This overload does not check the redirect itself, but GetScriptFloor does, so it reads
		/// the target's floor when redirected.
		/// </summary>
		public void GetFloorScript(ScriptFloorOn floor, bool scriptTags, StringBuilder sb)
		{
			BXScriptFloor script = GetScriptFloor(floor, false);
			// An unused floor appends nothing, not even the script tags.
			if (script == null) return;
			if (scriptTags)
			{
				sb.AppendLine("<script type=\"text/javascript\"><!--");
			}

			script.GetResultScript(sb);

			if (scriptTags)
			{
				sb.AppendLine("// --></script>");
			}
		}

		public string GetRenderCode()
		{
			if (ScriptHostRedirect != null) return String.Empty;
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<script type=\"text/javascript\"><!--");
			// Floors are appended in the order None, Start, Setup, Ready, so code in earlier
			// floors appears first in the block. With no scripts registered, the result is just
			// the opening and closing tags.
			GetFloorScript(ScriptFloorOn.None, false, sb);
			GetFloorScript(ScriptFloorOn.Start, false, sb);
			GetFloorScript(ScriptFloorOn.Setup, false, sb);
			GetFloorScript(ScriptFloorOn.Ready, false, sb);
			sb.AppendLine("// --></script>");
			return sb.ToString();
		}
	}
}
