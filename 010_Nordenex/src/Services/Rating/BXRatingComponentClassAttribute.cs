using System;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Marks a class as a rating component and gives the component's name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class BXRatingComponentClassAttribute : Attribute
	{
		private string name;

		public BXRatingComponentClassAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}
	}
}
