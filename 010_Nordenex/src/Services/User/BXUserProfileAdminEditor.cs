/*
 * Lets an admin user-profile editor control stand in for the admin profile facade. The adapter
 * exposes the control as the editor and forwards load, save and validation-group calls to it. The
 * base control's methods do nothing unless a subclass overrides them.
 */
using Nordenex.UI;
using Nordenex.Security;
using System.Web.UI;
using Nordenex.DataLayer;

namespace Nordenex.Services.User
{
	public abstract class BXUserProfileAdminEditor: BXControl
	{
		public virtual void Load(BXUser user) { }
		public virtual void Save(BXUser user, BXSqlTransaction tran) { }
		public virtual void SetValidationGroup(string value) { }
	}

	public sealed class BXUserProfileAdminEditorAdapter : BXUserProfileAdminFacade
	{
		BXUserProfileAdminEditor control;

		public BXUserProfileAdminEditorAdapter(BXUserProfileAdminEditor control)
		{
			this.control = control;
		}

		public override Control EditorControl
		{
			get { return control; }
		}

		public override void Load(BXUser user)
		{
			control.Load(user);
		}

		public override void Save(BXUser user, BXSqlTransaction tran)
		{
			control.Save(user, tran);
		}

		public override void SetValidationGroup(string value)
		{
			control.SetValidationGroup(value); 
		}
	}
}
