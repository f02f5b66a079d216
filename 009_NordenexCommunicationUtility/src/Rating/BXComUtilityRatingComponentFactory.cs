/*
 * A singleton factory that gives the rating subsystem one component type: the voting component,
 * together with its config, config editor, synchronizer and dependency. A static event listener
 * puts the singleton into the command results under this class's full name. Component type names
 * are matched against the voting component's full type name ignoring case. Config XML tags and
 * dependency names are matched against the names the voting types report; tag matching is
 * case-sensitive. Any name that does not match returns false or null.
 */
using System;

using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
	[BXMessageReceiver]
	public sealed class BXComUtilityRatingComponentFactory : IBXRatingComponentFactory
	{

		#region Constructor and Singleton

		/// <summary>
		/// Private so that Instance is the only way to get the factory.
		/// </summary>
		private BXComUtilityRatingComponentFactory()
		{
		}

		/// <summary>
		/// Double-checked locking: volatile and the second null test under syncRoot make sure only
		/// one instance is ever published, even when threads race on first access.
		/// </summary>
		private static volatile BXComUtilityRatingComponentFactory instance = null;
		private static readonly object syncRoot = new object();

		public static BXComUtilityRatingComponentFactory Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
							instance = new BXComUtilityRatingComponentFactory();
					}
				}
				return instance;
			}
		}

		#endregion

		#region IBXRatingComponentFactory Implementation

		/// <summary>
		/// A null command is ignored. Otherwise the singleton is added as an Ok result keyed by
		/// this class's full name.
		/// </summary>
		[BXEventListener("Nordenex.Main.OnBuildRatingComponentFactories")]
		public static void GetRatingComponentFactories(BXCommand command)
		{
			if (command != null)
				command.AddCommandResult(typeof(BXComUtilityRatingComponentFactory).FullName, new BXCommandResult(BXCommandResultType.Ok, BXComUtilityRatingComponentFactory.Instance));
		}

		public bool IsTypeSupported(string typeName)
		{
			return !String.IsNullOrEmpty(typeName) && String.Equals(typeof(BXRatingVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null ratedItem leaves the new component's RatedItem unset.
		/// </summary>
		public BXRatingComponent Create(string typeName, int ratingId, Nordenex.Services.Rating.BXRatedItem ratedItem)
		{
			if (String.IsNullOrEmpty(typeName) || !String.Equals(typeof(BXRatingVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
				return null;
			BXRatingVotingComponent ret = new BXRatingVotingComponent();
			if (ratedItem != null)
				ret.RatedItem = ratedItem;
			return ret;
		}

		public bool IsConfigXmlTagNameSupported(string xmlTagName)
		{
			// Case-sensitive, unlike the type-name checks, so "RatingVotingConfig" does not match
			// "ratingVotingConfig".
			return !String.IsNullOrEmpty(xmlTagName) && String.Equals(BXRatingVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal);
		}

		public BXRatingComponentConfig CreateConfigByXmlTagName(string xmlTagName)
		{
			if (String.IsNullOrEmpty(xmlTagName))
				return null;
			if (String.Equals(BXRatingVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXRatingVotingConfig();
			return null;
		}

		public BXRatingComponentConfig CreateConfigByComponentTypeName(string componentTypeName)
		{
			if (String.IsNullOrEmpty(componentTypeName))
				return null;
			if (String.Equals(typeof(BXRatingVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
				return new BXRatingVotingConfig();
			return null;
		}

		private BXRatingComponentInfo[] infos;
		/// <summary>
		/// Built on first call and cached in the instance. The descriptions come from the module's
		/// localized messages.
		/// </summary>
		public BXRatingComponentInfo[] GetInfos()
		{
			if (infos == null)
				infos = new BXRatingComponentInfo[] 
				{
					new BXRatingComponentInfo(
					new BXTypeInfo(typeof(BXRatingVotingComponent).FullName, BXCommunicationUtilityModule.GetMessage("RatingVoting.TypeDescription")),
					null, BXCommunicationUtilityModule.GetMessage("VotingComponent.DescriptionHtml", false), 10)
				};
			return infos;
		}

		public BXRatingComponentConfigEditor[] CreateConfigEditors()
		{
			return new BXRatingComponentConfigEditor[] { new BXRatingVotingConfigEditor() };
		}

		/// <summary>
		/// A null or unknown typeName gives null, because String.Equals with a null argument is
		/// false.
		/// </summary>
		public BXRatingComponentConfigEditor CreateConfigEditor(string typeName)
		{
			if (!String.Equals(typeName, typeof(BXRatingVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
				return null;
			return new BXRatingVotingConfigEditor();
		}

		public BXRatingComponentSynchronizer CreateSynchronizer(string typeName)
		{
			if (!String.Equals(typeName, typeof(BXRatingVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
				return null;
			return new BXRatingVotingSynchronizer();
		}

		/// <summary>
		/// Matches the dependency's own type name, not the component type name used by the other
		/// methods.
		/// </summary>
		public BXRatingComponentDependency CreateDependency(string typeName)
		{
			if (String.IsNullOrEmpty(typeName))
				return null;
			if (String.Equals(typeName, BXRatingVotingDependency.GetDependencyTypeName(), StringComparison.OrdinalIgnoreCase))
				return new BXRatingVotingDependency();
			return null;
		}

		#endregion
	}
}
