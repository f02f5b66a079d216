/*
 * Adds forum data to the user profile system through a singleton provider. The provider lists
 * three profile fields and supplies the admin editor, the public facade, and per-field public
 * editors and views. The public facade wraps a forum user, and every editor and view here casts
 * the facade back to that type to read or write values by field name. Posts is read-only and can
 * only be viewed, while Signature output goes through a signature processing chain.
 */
using System;
using System.Collections.Generic;
using Nordenex.Services.User;
using Nordenex.Services;
using Nordenex.DataTypes;
using System.Web.UI;
using Nordenex.UI;
using Nordenex.UI.Editors;
using Nordenex.Services.Text;

namespace Nordenex.Forum
{
    internal class BXForumProfileProvider : BXUserProfileExtensionProvider
    {
        /// <summary>
        /// Created once when the type initializes; the private constructor keeps Instance the only
        /// object of this class.
        /// </summary>
        private static BXForumProfileProvider instance = new BXForumProfileProvider();

        public override string UniqueKey { get { return "NordenexForum"; } }
        public override string ShortTitle { get { return BXForumModule.GetMessage("Forum.Profile.Title"); } }
        public override string LongTitle { get { return BXForumModule.GetMessage("Forum.Profile.Desc"); } }

        public static BXForumProfileProvider Instance { get { return instance; } }

        /// <summary>
        /// The first value is the id matched by the editor and view switches, the second the
        /// message key for the title, the third the read-only flag; Posts is the only read-only
        /// entry and has no editor.
        /// </summary>
        private readonly ProfileFieldInfo[] fields = new ProfileFieldInfo[] { 
            new ProfileFieldInfo("Posts", "Posts", true), 
            new ProfileFieldInfo("Signature", "Signature", false), 
            new ProfileFieldInfo("OwnPostNotification", "OwnPostNotification", false), 
        };

        private BXForumProfileProvider() { }

        public override BXUserProfileFieldInfo[] GetAvailableFields()
        {
            // Builds a new array on each call and resolves each title at call time by message
            // lookup with the field's ResourceId.
            return Array.ConvertAll<ProfileFieldInfo, BXUserProfileFieldInfo>(fields, delegate(ProfileFieldInfo input)
            {
                return new BXUserProfileFieldInfo(input.Id, BXForumModule.GetMessage("UserProfile", input.ResourceId), input.IsReadOnly);
            });
        }

        public override BXUserProfileAdminFacade CreateAdminFacade()
        {
            // Compiles and instantiates the user control at this virtual path as the admin editor;
            // a missing control or one of another type makes this throw.
            return new BXUserProfileAdminEditorAdapter((BXUserProfileAdminEditor)System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath("~/nordenex/admin/controls/Forum/ProfileEditor.ascx", typeof(BXUserProfileAdminEditor)));
        }

        public override BXUserProfilePublicFacade CreatePublicFacade()
        {
            // The editors and views in this class cast the facade to this type, so the profiles
            // passed to them must come from here.
            return new BXForumUser.PublicFacade();
        }

        public override BXUserProfileFieldPublicEditor CreateDefaultPublicEditor(string name)
        {
            // Only these two names can be edited; Posts and any unknown name fall through to the
            // exception.
            switch (name)
            {
                case "Signature":
                    return new FieldEditor<string>("Signature", new BXTextFieldEditor());
                case "OwnPostNotification":
                    return new FieldEditor<bool>("OwnPostNotification", new BXCheckBoxFieldEditor());
                default:
                    break;
            }

            throw new InvalidOperationException("The field '" + name + "' doesn't support editing.");
        }

        public override BXUserProfileFieldPublicView ProvideDefaultPublicView(string name)
        {
            switch (name)
            {
                case "Posts":
                    return new FieldView<int>("Posts", new BXTextFieldView());
                // Signature gets its own view so its text is processed rather than shown raw.
                case "Signature":
                    return new SignatureView();
                case "OwnPostNotification":
                    return new FieldView<bool>("OwnPostNotification", new BXTextFieldView());
                default:
                    break;
            }

            throw new InvalidOperationException("The field '" + name + "' doesn't support viewing.");
        }

        public override void FillPublicEditorSettings(string name, BXParamsBag<object> settings)
        {
            // Requests a multi-line input for the signature editor; other fields get no extra
            // settings.
            if (name == "Signature")
                settings["multiLine"] = true;
        }

        private struct ProfileFieldInfo
        {
            public string Id;
            public string ResourceId;
            public bool IsReadOnly;

            public ProfileFieldInfo(string id, string resourceId, bool isReadOnly)
            {
                Id = id;
                ResourceId = resourceId;
                IsReadOnly = isReadOnly;
            }
        }

        /// <summary>
        /// Binds a generic field editor to one forum user field: Load reads the typed value, Save
        /// writes the editor's result back under the same name, and Validate and Render pass
        /// straight through.
        /// </summary>
        private class FieldEditor<T> : BXUserProfileFieldPublicEditor
        {
            private string fieldName;
            private IBXFieldEditor<T> editor;

            public FieldEditor(string fieldName, IBXFieldEditor<T> editor)
            {
                this.fieldName = fieldName;
                this.editor = editor;
            }

            public override void Load(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                BXForumUser user = ((BXForumUser.PublicFacade)profile).ForumUser;
                // With no forum user, the editor starts from the type default: null for a string
                // and false for a bool.
                editor.Load(user == null ? default(T) : user.GetValue<T>(fieldName), settings);
            }

            public override bool Validate(string formFieldName, ICollection<string> errors)
            {
                return editor.Validate(formFieldName, errors);
            }

            public override void Save(string formFieldName, BXUserProfilePublicFacade profile)
            {
                BXForumUser user = ((BXForumUser.PublicFacade)profile).ForumUser;
                // Only sets the entry in the user's Values; nothing in this method saves the user.
                user.Values[fieldName] = editor.Save(formFieldName);
            }

            public override string Render(string formFieldName, string uniqueID)
            {
                return editor.Render(formFieldName, uniqueID);
            }

            public override void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
            {
                editor.Render(formFieldName, uniqueID, writer);
            }
        }

        /// <summary>
        /// Read-only counterpart of FieldEditor: Init loads the typed value into the wrapped view,
        /// which also decides rendering and emptiness.
        /// </summary>
        private class FieldView<T> : BXUserProfileFieldPublicView
        {
            private string fieldName;
            private IBXFieldView<T> view;

            public FieldView(string fieldName, IBXFieldView<T> view)
            {
                this.fieldName = fieldName;
                this.view = view;
            }

            public override void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                base.Init(profile, settings);
                BXForumUser user = ((BXForumUser.PublicFacade)profile).ForumUser;
                view.Init(user == null ? default(T) : user.GetValue<T>(fieldName), settings);
            }

            public override string Render(string uniqueID)
            {
                return view.Render(uniqueID);
            }

            public override void Render(string uniqueID, HtmlTextWriter writer)
            {
                view.Render(uniqueID, writer);
            }

            public override bool IsEmpty
            {
                get { return view.IsEmpty; }
            }
        }
        /// <summary>
        /// Shows the stored signature after running it through a signature chain that is created on
        /// first render and then reused.
        /// </summary>
        private class SignatureView : BXUserProfileFieldPublicView
        {
            private string content;
            private BXForumSignatureChain chain;

            private BXForumSignatureChain Chain
            {
                get { return chain ?? (chain = new BXForumSignatureChain()); }
            }

            public override void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
            {
                base.Init(profile, settings);

                BXForumUser user = ((BXForumUser.PublicFacade)profile).ForumUser;
                content = user == null ? null : user.GetValue<string>("Signature");
            }

            public override string Render(string uniqueID)
            {
                // An empty or whitespace-only signature renders as an empty string and never
                // touches the chain, so the chain is not created for it.
                if (IsEmpty)
                    return string.Empty;

                return Chain.Process(content);
            }

            public override void Render(string uniqueID, HtmlTextWriter writer)
            {
                if (!IsEmpty)
                    Chain.Process(content, writer);
            }

            public override bool IsEmpty
            {
                get { return BXStringUtility.IsNullOrTrimEmpty(content); }
            }
        }
    }
}
