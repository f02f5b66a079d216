/*
 * Plain data holders that describe a component and each of its views. All state is public fields,
 * and the empty constructors let callers create an instance and fill the fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.DataTypes;

namespace Nordenex.Components
{
	#region Summaries

	public class ComponentViewSummary
	{
		public string ViewName;
		public string RelativePath;
		public Type ViewType;

		public ComponentViewSummary()
		{
		}
	}

	public class ComponentSummary
	{
		public string Name;
		public string FullName;
		public string Namespace;
		public string GroupPath;

		public string Title;
		public string Description;
		public int SortIndex;

		public string IconPath;

		public bool IsGroup;
		public bool Complex;

		public Type ComponentType;
		public UI.BXComponent Instance;
		/// <summary>
		/// Holds one entry per view of the component. It stays null until a caller assigns a list.
		/// </summary>
		public List<ComponentViewSummary> ViewsSummary;

		public ComponentSummary()
		{
		}
	}

	#endregion

}
