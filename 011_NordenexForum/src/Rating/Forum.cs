/*
 * Plugs the forum's rating components into the rating service and builds the pipeline that renders
 * forum signatures. A singleton factory answers a build event by adding itself to the command's
 * results. It then maps component type names, compared case-insensitively, and config XML tag
 * names, compared ordinally, to the matching component, config, editor or synchronizer for
 * activity, topic voting and post voting. A separate chain turns signature BBCode into output
 * through linked processors and can also strip BBCode tags with a regex built on first use.
 */
using System;
using System.Linq;
using System.Text;
using Nordenex;
using Nordenex.Modules;
using Nordenex.Services.Rating;
using Nordenex.Services;

namespace Nordenex.Forum.Rating
{
	#region Factory Class

	/// <summary>
	/// Only reachable through Instance, since the constructor is private.
	/// </summary>
	[BXMessageReceiver]
	public class BXForumRatingComponentFactory : IBXRatingComponentFactory
	{
		#region Own Members

		private BXForumRatingComponentFactory() { }

		/// <summary>
		/// Volatile so a thread that skips the lock still sees a fully constructed instance once
		/// the field is non-null.
		/// </summary>
		static private volatile BXForumRatingComponentFactory instance = null;
		static private readonly object syncRoot = new object();

		static public BXForumRatingComponentFactory Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						// Checked again inside the lock because another thread may have created
						// the instance while this one waited.
						if (instance == null)
						{
							instance = new BXForumRatingComponentFactory();
						}
					}
				}

				return instance;
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Registers the singleton under this class's full type name; a null command is ignored and
		/// nothing is added.
		/// </summary>
		[BXEventListener("Nordenex.Main.OnBuildRatingComponentFactories")]
		static public void GetRatingComponentFactories(Nordenex.Modules.BXCommand command)
		{
			if (command != null)
			{
				command.AddCommandResult(typeof(BXForumRatingComponentFactory).FullName, new Nordenex.Modules.BXCommandResult(Nordenex.Modules.BXCommandResultType.Ok, Instance));
			}
		}

		#endregion

		#region IBXRatingComponentFactory Interface

		/// <summary>
		/// Built by the first GetInfos call and returned as the same array afterwards.
		/// </summary>
		private BXRatingComponentInfo[] infos;

		/// <summary>
		/// Type names match regardless of case, so "nordenex.forum.rating.bxforumactivitycomponent"
		/// is accepted; null or empty gives false.
		/// </summary>
		public bool IsTypeSupported(string typeName)
		{
			if (string.IsNullOrEmpty(typeName))
			{
				return false;
			}

			return
				string.Equals(typeof(BXForumActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(typeof(BXForumTopicVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(typeof(BXForumPostVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase); 
		}

		/// <summary>
		/// Only the activity component receives ratingId; the two voting components are built from
		/// the rated item alone. An unknown or empty name gives null.
		/// </summary>
		public BXRatingComponent Create(string typeName, int ratingId, BXRatedItem ratedItem)
		{
			if (string.IsNullOrEmpty(typeName))
			{
				return null;
			}
			else if (string.Equals(typeof(BXForumActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumActivityComponent(ratingId, ratedItem);
			}
			else if (string.Equals(typeof(BXForumTopicVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumTopicVotingComponent(ratedItem);
			}
			else if (string.Equals(typeof(BXForumPostVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumPostVotingComponent(ratedItem);
			}
			return null;
		}

		/// <summary>
		/// Tag names are compared ordinally, so unlike type names they must match case exactly.
		/// </summary>
		public bool IsConfigXmlTagNameSupported(string xmlTagName)
		{
			if (string.IsNullOrEmpty(xmlTagName))
			{
				return false;
			}

			return string.Equals(BXForumActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal) || string.Equals(BXForumTopicVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal) || string.Equals(BXForumPostVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal);
		}

		public BXRatingComponentConfig CreateConfigByXmlTagName(string xmlTagName)
		{
			if (string.IsNullOrEmpty(xmlTagName))
			{
				return null;
			}
			else if (string.Equals(BXForumActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
			{
				return new BXForumActivityConfig();
			}
			else if (string.Equals(BXForumTopicVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
			{
				return new BXForumTopicVotingConfig();
			}
			else if(string.Equals(BXForumPostVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
			{
				return new BXForumPostVotingConfig();
			}
			return null;
		}

		/// <summary>
		/// Uses the same case-insensitive type names as Create but returns a new, empty config for
		/// the component instead.
		/// </summary>
		public BXRatingComponentConfig CreateConfigByComponentTypeName(string componentTypeName)
		{
			if (string.IsNullOrEmpty(componentTypeName))
			{
				return null;
			}
			else if (string.Equals(typeof(BXForumActivityComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumActivityConfig();
			}
			else if (string.Equals(typeof(BXForumTopicVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumTopicVotingConfig();
			}
			else if (string.Equals(typeof(BXForumPostVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumPostVotingConfig();
			}
			return null;
		}

		/// <summary>
		/// Each entry lists the user type as the only ratable entity type for its component.
		/// </summary>
		public BXRatingComponentInfo[] GetInfos()
		{
			if (infos == null)
			{
				infos = new BXRatingComponentInfo[] {
					new BXRatingComponentInfo(new BXTypeInfo(typeof(BXForumActivityComponent).FullName, BXForumModule.GetMessage("ForumActivity.TypeDescription")), new BXRatableEntityTypeInfo[]
						{
							BXUserRatableTypeInfo.Current
						}, BXForumModule.GetMessage("ForumActivityComponent.DescriptionHtml", false), 100),
					new BXRatingComponentInfo(new BXTypeInfo(typeof(BXForumTopicVotingComponent).FullName, BXForumModule.GetMessage("ForumTopicVotingRatingComponent.TypeDescription")), new BXRatableEntityTypeInfo[]
						{
							BXUserRatableTypeInfo.Current
						}, BXForumModule.GetMessage("ForumTopicVotingComponent.DescriptionHtml"), 50),
					new BXRatingComponentInfo(new BXTypeInfo(typeof(BXForumPostVotingComponent).FullName, BXForumModule.GetMessage("ForumPostVotingRatingComponent.TypeDescription")), new BXRatableEntityTypeInfo[]
						{
							BXUserRatableTypeInfo.Current
						}, BXForumModule.GetMessage("ForumPostVotingComponent.DescriptionHtml"), 51)
				};
			}
			return infos;
		}

		/// <summary>
		/// Builds new editors on every call, one for each of the three component types, in the same
		/// order as GetInfos.
		/// </summary>
		public BXRatingComponentConfigEditor[] CreateConfigEditors()
		{
			return new BXRatingComponentConfigEditor[] {
				new BXForumActivityConfigEditor(),
				new BXForumTopicVotingConfigEditor(),
				new BXForumPostVotingConfigEditor()
			};
		}

		/// <summary>
		/// A null typeName matches none of the branches and gives null, because string.Equals with
		/// one null argument returns false.
		/// </summary>
		public BXRatingComponentConfigEditor CreateConfigEditor(string typeName)
		{
			if (string.Equals(typeName, typeof(BXForumActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumActivityConfigEditor();
			}
			else if (string.Equals(typeName, typeof(BXForumTopicVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumTopicVotingConfigEditor();
			}
			else if (string.Equals(typeName, typeof(BXForumPostVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumPostVotingConfigEditor();
			}
			return null;
		}

		/// <summary>
		/// Follows the same lookup as CreateConfigEditor; unknown names give null.
		/// </summary>
		public BXRatingComponentSynchronizer CreateSynchronizer(string typeName)
		{
			if (string.Equals(typeName, typeof(BXForumActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumActivitySynchronizer();
			}
			else if (string.Equals(typeName, typeof(BXForumTopicVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumTopicVotingSynchronizer();
			}
			else if (string.Equals(typeName, typeof(BXForumPostVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXForumPostVotingSynchronizer();
			}
			return null;
		}

		/// <summary>
		/// No component of this factory declares a dependency, whatever the type name.
		/// </summary>
		public BXRatingComponentDependency CreateDependency(string typeName)
		{
			return null;
		}

		#endregion
	}

	#endregion
}

namespace Nordenex.Forum
{
	using System.Text.RegularExpressions;
	using Nordenex.CommunicationUtility;
	using System.IO;
	using System.Text;
	using System.Web;

	/// <summary>
	/// Instances keep the regex they build, so one chain can be reused for many signatures.
	/// </summary>
	public class BXForumSignatureChain
	{
		BXStandardBBCodeSet bbCodeSet;

		BXBBCodeProcessor bbCode;
		BXTextUrlProcessor textUrl;
		BXWordBreakingProcessor wordBreaking;
		BXHtmlEncodingProcessor htmlEncoding;

		Regex codeStripper;

		public BXForumSignatureChain()
		{
			this.bbCodeSet = new BXStandardBBCodeSet();
			// Adds a deny filter for the quote, code, list and img tags to the BBCode set the
			// processor uses.
			this.bbCodeSet.Filters.Add(new BXBBCodeTagDenyFilter("quote", "code", "list", "img"));

			this.bbCode = new BXBBCodeProcessor(this.bbCodeSet);
			this.textUrl = new BXTextUrlProcessor();
			this.wordBreaking = new BXWordBreakingProcessor(20);
			this.htmlEncoding = new BXHtmlEncodingProcessor();

			// Links the processors so input flows BBCode, then URL text, then word breaking, then
			// HTML encoding; callers only call the BBCode processor at the head.
			this.bbCode.Next = this.textUrl;
			this.textUrl.Next = this.wordBreaking;
			this.wordBreaking.Next = this.htmlEncoding;
		}

		public void Process(string input, TextWriter writer)
		{
			this.bbCode.Process(input, writer);
		}

		/// <summary>
		/// Collects the chain's output in memory and returns it as one string.
		/// </summary>
		public string Process(string input)
		{
			using (StringWriter writer = new StringWriter())
			{
                this.bbCode.Process(input, writer);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Delegates to the BBCode processor's own correction step without running the rest of the
		/// chain.
		/// </summary>
		public string CorrectBBCode(string input)
		{
			return this.bbCode.Correct(input);
		}

		/// <summary>
		/// Null or empty input comes back as it was, before any regex is built.
		/// </summary>
		public string StripBBCode(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			// The pattern is built from the set's tag names once and kept for later calls.
			if (this.codeStripper == null)
			{
				StringBuilder pattern = new StringBuilder();
				pattern.Append(@"\[(/)?(?:");

				// Despite its name, this flag turns true after the first tag name, so '|' goes
				// only between names.
				bool first = false;

				foreach (string name in this.bbCode.BBCodeSet.GetTagNames())
				{
					if (first)
					{
						pattern.Append('|');
					}
					else
					{
						first = true;
					}

					pattern.Append(Regex.Escape(name));
				}

				// If group 1 caught a slash, nothing may follow the name; otherwise an optional
				// "=value" is allowed. With b and url among the tag names, "[url=x]a[/url]
				// [b]c[/b]" becomes "a c".
				pattern.Append(@")(?(1)|(?:=[^\]]+)?)\]");

				this.codeStripper = new Regex(pattern.ToString(), RegexOptions.IgnoreCase);
			}

			return this.codeStripper.Replace(input, string.Empty);
		}

		/// <summary>
		/// Reads and writes the word-breaking processor's limit, set to 20 by the constructor.
		/// </summary>
		public int MaxWordLength
		{
			get
			{
				return this.wordBreaking.MaxLength;
			}
			set
			{
				this.wordBreaking.MaxLength = value;
			}
		}
	}
}

namespace Nordenex.Forum.Rating
{
	using Nordenex.CommunicationUtility.Rating;

	/// <summary>
	/// The base generic class supplies all editing for the post voting component and its config.
	/// </summary>
	public class BXForumPostVotingConfigEditor : BXRatingVotingConfigEditor<BXForumPostVotingComponent, BXForumPostVotingConfig> { }
}
