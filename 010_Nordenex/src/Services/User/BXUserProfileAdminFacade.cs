using System.Web.UI.HtmlControls;
using System.Diagnostics.CodeAnalysis;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.UI;
using System.Web.UI;

namespace Nordenex.Services.User
{
    /// <summary>
    /// Mostly abstract, responsible not for the whole page layout 
    /// but only for rendering IsAdmin switch and other user features
    /// available only to admin.
    /// </summary>
    public abstract class BXUserProfileAdminFacade
    {
        /// <summary>
        /// The default editor is an empty Control, built anew on every read. Subclasses override it
        /// to supply the admin-only UI.
        /// </summary>
        public virtual Control EditorControl
        {
            get { return new Control(); }
        }

        /// <summary>
        /// These defaults do nothing, so a subclass overrides only what it needs. Save runs inside
        /// the caller's transaction.
        /// </summary>
        public virtual void Load(BXUser user)
        {
        }
        public virtual void Save(BXUser user, BXSqlTransaction tran)
        {
        }
        public virtual void SetValidationGroup(string value)
        {
        }
    }
}
