/*
 * Renders one field of a user for public display. The non-generic base stores the user and renders
 * to a writer by writing its own string output. The generic view reads the named field from the
 * user as T and passes it, with the settings, to a field view that does all the rendering.
 */
using System.Web.UI;

using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex.Services.User
{
	public abstract class BXUserFieldPublicView
	{
		protected BXUser user;

		public virtual void Init(BXUser user, BXParamsBag<object> settings)
		{
			this.user = user;
		}

		public abstract string Render(string uniqueID);

		public virtual void Render(string uniqueID, HtmlTextWriter writer)
		{
			writer.Write(Render(uniqueID));
		}

		public abstract bool IsEmpty { get; }
	}

	public sealed class BXUserFieldView<T> : BXUserFieldPublicView
	{
		string fieldName;
		IBXFieldView<T> view;

		public BXUserFieldView(string fieldName, IBXFieldView<T> view)
		{
			this.fieldName = fieldName;
			this.view = view;
		}

		public override void Init(BXUser user, BXParamsBag<object> settings)
		{
			base.Init(user, settings);
			// Init must run before any Render or IsEmpty call, since the field view receives its
			// value only here.
			view.Init(user.GetValue<T>(fieldName), settings);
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
}
