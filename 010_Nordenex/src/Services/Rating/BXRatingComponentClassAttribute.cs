using System;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Marks a class as a rating component and gives the component's name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class BXRatingComponentClassAttribute : Attribute
	{
		public BXRatingComponentClassAttribute(string name)
		{
		}
	}
}
