/*
 * Holds a type's upper-cased name and its description, and requires both to be non-empty. The
 * public constructor checks the name before the description. Derived classes can start empty
 * through the protected constructor and then fill both through the protected setters, which apply
 * the same checks.
 */
using System;

namespace Nordenex.Services
{
	public class BXTypeInfo
	{
		/*<summary>Предотвращаем прямое использование BXTypeInfo</summary>*/
		protected BXTypeInfo() { }

		public BXTypeInfo(string name, string description)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined!", "name");

			// Upper-casing with the invariant culture makes "Blog" and "BLOG" the same name on any
			// server locale.
			this.name = name.ToUpperInvariant();

			if (String.IsNullOrEmpty(description))
				throw new ArgumentException("Is not defined!", "description");

			this.description = description;
		}

		string name = String.Empty;
		public string Name
		{
			get { return name; }
			protected set
			{
				if (String.IsNullOrEmpty(value))
					throw new ArgumentException("Is not defined!", "value");

				name = value.ToUpperInvariant();
			}
		}

		string description = String.Empty;
		public string Description
		{
			get { return description; }
			protected set
			{
				if (String.IsNullOrEmpty(value))
					throw new ArgumentException("Is not defined!", "value");

				description = value;
			}
		}
	}
}
