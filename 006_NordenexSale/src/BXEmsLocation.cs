/*
 * Plain data holder for a location: a type value plus a GUID and a name whose setters turn null
 * into an empty string, so their getters never return null.
 */
using System;

namespace Nordenex.Sale
{
	public class BXEmsLocation
	{
		private string guid = string.Empty;
		private string name = string.Empty;

		private BXEmsLocationType type;

		public BXEmsLocationType LocationType
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}

		public string Guid
		{
			get
			{
				return this.guid;
			}
			set
			{
				this.guid = value ?? string.Empty;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value ?? string.Empty;
			}
		}
	}
}
