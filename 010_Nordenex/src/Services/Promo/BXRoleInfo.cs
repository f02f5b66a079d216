using System;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Represents a structure, that contains information about an existing role.
	/// </summary>
	public sealed class BXRoleInfo
	{
		private string name = string.Empty;
		private string title = string.Empty;

		/// <summary>
		/// Initializes a new instance of the BXRoleInfo structure using the specified parameters.
		/// </summary>
		/// <param name="name">Role name.</param>
		/// <param name="title">Role title.</param>
		public BXRoleInfo(string name, string title)
		{
			// Both name and title are required; an empty value throws and no instance is created.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");
			this.name = name;

			if (string.IsNullOrEmpty(title))
				throw new ArgumentException("Is not defined", "title");
			this.title = title;
		}

		/// <summary>
		/// Gets the role name.
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Gets the role title.
		/// </summary>
		public string Title
		{
			get
			{
				return title;
			}
		}
	}
}
