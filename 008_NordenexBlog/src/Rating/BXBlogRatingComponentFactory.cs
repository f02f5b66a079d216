/*
 * Registers one shared factory that tells the rating service which blog rating components exist
 * and builds their objects. The factory is handed out on the OnBuildRatingComponentFactories
 * event, keyed by its own full type name. Every lookup checks the same five component types.
 * Component type names are matched by full name ignoring case, and config XML tag names are
 * matched exactly. An empty or unknown name gives false or null. Component infos are built once
 * and cached on the instance.
 */
namespace Nordenex.Blog.Rating
{
	using System;
	using Nordenex;
	using Nordenex.Services;
	using Nordenex.Services.Rating;
	using Nordenex.Modules;

	[BXMessageReceiver]
	public class BXBlogRatingComponentFactory : IBXRatingComponentFactory
	{
		/// <summary>
		/// Built on the first GetInfos call; every later call returns the same array.
		/// </summary>
		private BXRatingComponentInfo[] infos;

        /// <summary>
        /// Private, so the only instance is the one that Instance creates.
        /// </summary>
        private BXBlogRatingComponentFactory() { }

		/// <summary>
		/// volatile, so a thread that sees a non-null reference outside the lock also sees the
		/// fully built object.
		/// </summary>
		private static volatile BXBlogRatingComponentFactory instance = null;
		private static readonly object syncRoot = new object();

        public static BXBlogRatingComponentFactory Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists. The
                // inner test stops two threads that both passed the outer test from each creating
                // an instance.
                if (BXBlogRatingComponentFactory.instance == null)
                {
                    lock (BXBlogRatingComponentFactory.syncRoot)
                    {
                        if (BXBlogRatingComponentFactory.instance == null)
                        {
                            BXBlogRatingComponentFactory.instance = new BXBlogRatingComponentFactory();
                        }
                    }
                }

                return BXBlogRatingComponentFactory.instance;
            }
        }

        /// <summary>
        /// Runs when the event is raised and adds the singleton as a result under this class's full
        /// type name. A null command adds nothing.
        /// </summary>
        [BXEventListener( "Nordenex.Main.OnBuildRatingComponentFactories" )]
		public static void GetRatingComponentFactories(BXCommand command)
		{
			if (command != null)
			{
				// The result is marked Ok and carries Instance, so every raise of the event hands
				// out the same object.
				command.AddCommandResult(typeof(BXBlogRatingComponentFactory).FullName, new BXCommandResult(BXCommandResultType.Ok, BXBlogRatingComponentFactory.Instance));
			}
		}

        #region IBXRatingComponentFactory Members

        /// <summary>
        /// Tells whether Create and the other type-name lookups handle a component type. Null or
        /// empty gives false.
        /// </summary>
        public bool IsTypeSupported(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return false;
            }

            // Case is ignored, so a name that differs from a full type name only in letter case is
            // still accepted.
            return string.Equals(typeof(BXBloggingActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeof(BXBlogPostingActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeof(BXBlogVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeof(BXBlogPostVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeof(BXBlogCommentVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The two activity components get both the rating id and the rated item. The three voting
        /// components are built from the rated item alone, so ratingId is not used for them.
        /// </summary>
        public BXRatingComponent Create(string typeName, int ratingId, BXRatedItem ratedItem)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            if (string.Equals(typeof(BXBloggingActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBloggingActivityComponent(ratingId, ratedItem);
            }

            if (string.Equals(typeof(BXBlogPostingActivityComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostingActivityComponent(ratingId, ratedItem);
            }

            if (string.Equals(typeof(BXBlogVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogVotingComponent(ratedItem);
            }

            if (string.Equals(typeof(BXBlogPostVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostVotingComponent(ratedItem);
            }

            if (string.Equals(typeof(BXBlogCommentVotingComponent).FullName, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogCommentVotingComponent(ratedItem);
            }

            // Any name outside the five known types gives null.
            return null;
        }

        /// <summary>
        /// Tag names come from each config class's static GetXmlTagName and are compared with
        /// ordinal, case-sensitive matching, unlike the type names. For example,
        /// "blogVotingRatingConfig" matches but "BlogVotingRatingConfig" does not.
        /// </summary>
        public bool IsConfigXmlTagNameSupported(string xmlTagName)
        {
            if (string.IsNullOrEmpty(xmlTagName))
            {
                return false;
            }

            return string.Equals(BXBloggingActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
                || string.Equals(BXBlogPostingActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
                || string.Equals(BXBlogVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
                || string.Equals(BXBlogPostVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
                || string.Equals(BXBlogCommentVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns a new config of the class whose XML tag name equals the given one, with the same
        /// exact matching as IsConfigXmlTagNameSupported. Null or empty gives null.
        /// </summary>
        public BXRatingComponentConfig CreateConfigByXmlTagName(string xmlTagName)
        {
            if (string.IsNullOrEmpty(xmlTagName))
            {
                return null;
            }

            if (string.Equals(BXBloggingActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
            {
                return new BXBloggingActivityConfig();
            }

            if (string.Equals(BXBlogPostingActivityConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
            {
                return new BXBlogPostingActivityConfig();
            }

            if (string.Equals(BXBlogVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
            {
                return new BXBlogVotingConfig();
            }

            if (string.Equals(BXBlogPostVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
            {
                return new BXBlogPostVotingConfig();
            }

            if (string.Equals(BXBlogCommentVotingConfig.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
            {
                return new BXBlogCommentVotingConfig();
            }

            return null;
        }

        /// <summary>
        /// Maps a component type name, matched ignoring case, to a new default config of that
        /// component's config class.
        /// </summary>
        public BXRatingComponentConfig CreateConfigByComponentTypeName(string componentTypeName)
        {
            if (string.IsNullOrEmpty(componentTypeName))
            {
                return null;
            }

            if (string.Equals(typeof(BXBloggingActivityComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBloggingActivityConfig();
            }

            if (string.Equals(typeof(BXBlogPostingActivityComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostingActivityConfig();
            }

            if (string.Equals(typeof(BXBlogVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogVotingConfig();
            }

            if (string.Equals(typeof(BXBlogPostVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostVotingConfig();
            }

            if (string.Equals(typeof(BXBlogCommentVotingComponent).FullName, componentTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogCommentVotingConfig();
            }

            return null;
        }

        /// <summary>
        /// Each info pairs a component's full type name and localized description with the entity
        /// type it rates and an HTML description. Only the posting activity component rates blogs;
        /// the other four rate users.
        /// </summary>
        public BXRatingComponentInfo[] GetInfos()
        {
            if (infos == null)
            {
                infos = new BXRatingComponentInfo[] {
                    new BXRatingComponentInfo(new BXTypeInfo(typeof(BXBloggingActivityComponent).FullName, BXBlogModule.GetMessage("BloggingActivity.TypeDescription")),
                        new BXRatableEntityTypeInfo[] { BXUserRatableTypeInfo.Current }, BXBlogModule.GetMessageRaw("BloggingActivityComponent.DescriptionHtml"), 105),
                    new BXRatingComponentInfo(new BXTypeInfo(typeof(BXBlogPostingActivityComponent).FullName, BXBlogModule.GetMessage("BlogPostingActivityComponent.TypeDescription")),
                        new BXRatableEntityTypeInfo[] { BXBlogRatableTypeInfo.Current }, BXBlogModule.GetMessageRaw("BlogPostingActivityComponent.DescriptionHtml"), 105),
                    new BXRatingComponentInfo(new BXTypeInfo(typeof(BXBlogVotingComponent).FullName, BXBlogModule.GetMessage("BlogVotingRatingComponent.TypeDescription")),
                        new BXRatableEntityTypeInfo[] { BXUserRatableTypeInfo.Current }, BXBlogModule.GetMessageRaw("BlogVotingComponent.DescriptionHtml"), 55),
                    new BXRatingComponentInfo(new BXTypeInfo(typeof(BXBlogPostVotingComponent).FullName, BXBlogModule.GetMessage("BlogPostVotingRatingComponent.TypeDescription")),
                        new BXRatableEntityTypeInfo[] { BXUserRatableTypeInfo.Current }, BXBlogModule.GetMessageRaw("BlogPostVotingComponent.DescriptionHtml"), 56),
                    new BXRatingComponentInfo(new BXTypeInfo(typeof(BXBlogCommentVotingComponent).FullName, BXBlogModule.GetMessage("BlogCommentVotingRatingComponent.TypeDescription")),
                        new BXRatableEntityTypeInfo[] { BXUserRatableTypeInfo.Current }, BXBlogModule.GetMessageRaw("BlogCommentVotingComponent.DescriptionHtml"), 57)
                };
            }

            return infos;
        }

        /// <summary>
        /// Returns new editors for all five components on each call. The posting activity editor
        /// comes last here, unlike in the other lookups.
        /// </summary>
        public BXRatingComponentConfigEditor[] CreateConfigEditors()
        {
            return new BXRatingComponentConfigEditor[] {
                new BXBloggingActivityConfigEditor(),
                new BXBlogVotingConfigEditor(),
                new BXBlogPostVotingConfigEditor(),
                new BXBlogCommentVotingConfigEditor(),
				new BXBlogPostingActivityConfigEditor()
            };
        }

        /// <summary>
        /// There is no explicit empty check here. string.Equals with a null typeName is false in
        /// every branch, so null still gives null.
        /// </summary>
        public BXRatingComponentConfigEditor CreateConfigEditor(string typeName)
        {
            if (string.Equals(typeName, typeof(BXBloggingActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBloggingActivityConfigEditor();
            }

			if (string.Equals(typeName, typeof(BXBlogPostingActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXBlogPostingActivityConfigEditor();
			}

            if (string.Equals(typeName, typeof(BXBlogVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogVotingConfigEditor();
            }

            if (string.Equals(typeName, typeof(BXBlogPostVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostVotingConfigEditor();
            }

            if (string.Equals(typeName, typeof(BXBlogCommentVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogCommentVotingConfigEditor();
            }

            return null;
        }

        /// <summary>
        /// Returns a new synchronizer for the matching component type, matched ignoring case. Null
        /// or unknown names fall through to null, as in CreateConfigEditor.
        /// </summary>
        public BXRatingComponentSynchronizer CreateSynchronizer(string typeName)
        {
            if (string.Equals(typeName, typeof(BXBloggingActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBloggingActivitySynchronizer();
            }

			if (string.Equals(typeName, typeof(BXBlogPostingActivityComponent).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXBlogPostingActivitySynchronizer();
			}

            if (string.Equals(typeName, typeof(BXBlogVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogVotingSynchronizer();
            }

            if (string.Equals(typeName, typeof(BXBlogPostVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogPostVotingSynchronizer();
            }

            if (string.Equals(typeName, typeof(BXBlogCommentVotingComponent).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return new BXBlogCommentVotingSynchronizer();
            }

            return null;
        }

        /// <summary>
        /// Returns null for every type name, including the five supported ones.
        /// </summary>
        public BXRatingComponentDependency CreateDependency(string typeName)
        {
            return null;
        }

        #endregion
    }
}
