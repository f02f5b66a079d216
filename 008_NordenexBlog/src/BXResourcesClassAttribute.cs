using System;

namespace Nordenex
{
	/// <summary>
	/// Names the resources (module and class) that a class's texts are taken from.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class BXResourcesClassAttribute : Attribute
	{
		public BXResourcesClassAttribute(string moduleId, string className)
		{
		}
	}
}
