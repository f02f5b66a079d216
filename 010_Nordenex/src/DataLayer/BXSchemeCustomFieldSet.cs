/*
 * Finds the custom-field property-set scheme that belongs to an owner scheme and hands out clones
 * of it made with the owner's AssignField. Each lookup picks an owner entity id, either one
 * supplied by the caller or the owner scheme's default. It fetches the scheme through
 * BXCustomEntityManager and clones it before returning it or searching it for a field. In the
 * public lookups, a missing id, a missing default or a missing scheme gives null rather than an
 * exception.
 */
using System;

namespace Nordenex.DataLayer
{
	#region predsignature
	public class BXSchemeCustomFieldSet
	{
		#region predsignature
		/// <summary>
		/// The owner is required because every lookup reads its default owner entity id and its
		/// AssignField.
		/// </summary>
		public BXSchemeCustomFieldSet(BXSchemeBase ownerScheme)
		{
			if (ownerScheme == null)
				throw new ArgumentNullException("ownerScheme");

			this.ownerScheme = ownerScheme;
		}

		#endregion
		private BXSchemeBase ownerScheme;

		#region predsignature
		public BXSchemeBase OwnerScheme
		{
			get
			{
				return ownerScheme;
			}
		}

		#endregion
		#region predsignature
		protected virtual string PrepareOwnerEntityId(string sourceOwnerEntityId)
		{
			// The base version only maps null to an empty string; overrides can reshape ids before
			// the scheme lookup.
			return sourceOwnerEntityId ?? string.Empty;
		}

		#endregion
		#region predsignature
		public virtual BXSchemeFieldBase[] OwnerEntityRelatedFields
		{
			// The base returns null; overrides supply the array.
			get { return null; }
		}

		#endregion

		#region predsignature
		internal BXSchemeBase GetPropertySetScheme(string ownerEntityId, bool preserveOwnerEntityId)
		{
			// Unlike the public lookups, this throws on a null or empty id instead of returning
			// null.
			if (string.IsNullOrEmpty(ownerEntityId))
				throw new ArgumentException("Is not defined!", "ownerEntityId");

			// The callers in this class pass true, having already run PrepareOwnerEntityId on a
			// supplied id or taken the default, so no id is prepared twice.
			return BXCustomEntityManager.GetPropertySetScheme(preserveOwnerEntityId ? ownerEntityId : this.PrepareOwnerEntityId(ownerEntityId), ownerScheme);
		}

		#endregion
		#region predsignature
		internal BXSchemeFieldBase GetField(BXCustomFieldIdentifier id)
		{
			if (id == null)
				return null;

			// An id that carries its own OwnerEntityId is prepared and used; otherwise the owner
			// scheme's default id selects the property set.
			string ownerEntityId = !string.IsNullOrEmpty(id.OwnerEntityId) ?
				this.PrepareOwnerEntityId(id.OwnerEntityId) : ownerScheme.GetDefaultCustomFieldOwnerEntityId();
			if (string.IsNullOrEmpty(ownerEntityId))
				return null;

			BXSchemeBase psScheme = this.GetPropertySetScheme(ownerEntityId, true);
			if (psScheme == null)
				return null;

			// The name is searched in the clone returned with AssignField, not in the scheme as
			// fetched.
			return psScheme.Clone(this.ownerScheme.AssignField).GetFieldByName(id.Name);
		}

		#endregion

		#region predsignature
		public BXSchemeFieldBase GetField(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;

			// Always uses the default owner entity id; the name plays no part in choosing the
			// property set.
			string ownerEntityId = ownerScheme.GetDefaultCustomFieldOwnerEntityId();
			if (string.IsNullOrEmpty(ownerEntityId))
				return null;

			BXSchemeBase psScheme = this.GetPropertySetScheme(ownerEntityId, true);
			if (psScheme == null)
				return null;

			return psScheme.Clone(this.ownerScheme.AssignField).GetFieldByName(name);
		}

		#endregion

		#region predsignature
		public BXSchemeBase DefaultFields
		{
			get
			{
				string ownerEntityId = ownerScheme.GetDefaultCustomFieldOwnerEntityId();
				if (string.IsNullOrEmpty(ownerEntityId))
					return null;

				BXSchemeBase psScheme = this.GetPropertySetScheme(ownerEntityId, true);
				if (psScheme == null)
					return null;

				return psScheme.Clone(this.ownerScheme.AssignField);
			}
		}

		#endregion
		#region predsignature
		public BXSchemeBase this[object id]
		{
			get
			{
				// Any id object is turned into text with ToString, so the int 5 and the string "5"
				// select the same property set, and null or empty text falls back to the default
				// id.
				string strId = (id != null) ? id.ToString() : string.Empty;
				string ownerEntityId = !string.IsNullOrEmpty(strId) ?
					this.PrepareOwnerEntityId(strId) : ownerScheme.GetDefaultCustomFieldOwnerEntityId();

				if (string.IsNullOrEmpty(ownerEntityId))
					return null;

				BXSchemeBase psScheme = this.GetPropertySetScheme(ownerEntityId, true);
				if (psScheme == null)
					return null;
				
				return psScheme.Clone(this.ownerScheme.AssignField);
			}
		}

		#endregion
	}
	#endregion
}
