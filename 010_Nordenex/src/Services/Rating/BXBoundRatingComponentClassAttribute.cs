using System;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Binds a class (for example a config editor) to the rating component type it serves.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class BXBoundRatingComponentClassAttribute : Attribute
	{
		public BXBoundRatingComponentClassAttribute(Type componentType)
		{
		}
	}
}
