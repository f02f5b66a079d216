namespace Nordenex.Services.User
{
	using System.Collections.Generic;
	using System.IO;
	using System.Web.UI;
	using Nordenex.Security;
	using Nordenex.DataTypes;
	using Nordenex.Services;
	using Nordenex.UI;

	/// <summary>
	/// Contains information about user profile fields.
	/// </summary>
	public class BXUserProfileFieldInfo
	{
		private string name;
		private string title;
		private bool isReadOnly;

		/// <summary>
		/// Gets user profile field name.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name;
			}
		}
		/// <summary>
		/// Gets user profile field title.
		/// </summary>
		public string Title
		{
			get
			{
				return this.title;
			}
		}
		/// <summary>
		/// Returns true if field is read-only.
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				return this.isReadOnly;
			}
		}
		/// <summary>
		/// The three values are set only here and have no setters, so an instance never changes
		/// after it is built.
		/// </summary>
		public BXUserProfileFieldInfo(string name, string title, bool isReadOnly)
		{
			this.name = name;
			this.title = title;
			this.isReadOnly = isReadOnly;
		}
	}

	/// <summary>
	/// Represents a user field public editor.
	/// </summary>
	/// <remarks>
	/// This is non-generic abstract base for all user field editors.
	/// </remarks>
	public abstract class BXUserFieldPublicEditor
	{
		/// <summary>
		/// Loads user field value into the editor.
		/// </summary>
		public abstract void Load(BXUser user, BXCustomPropertyCollection properties, BXParamsBag<object> settings);
		/// <summary>
		/// Renders edit control.
		/// </summary>
		/// <param name="formFieldName">HTML form field name.</param>
		/// <param name="uniqueID">Unique ID that can be used as HTML ID</param>
		/// <returns>Rendered edit control.</returns>
		/// <remarks>
		/// Returned string contains rendered HTML.
		/// </remarks>
		public virtual string Render(string formFieldName, string uniqueID)
		{
			// The base form builds the HTML in memory from the writer overload, so a subclass only
			// has to implement the writer form.
			using (StringWriter writer = new StringWriter())
			{
				using (HtmlTextWriter htmlWriter = new HtmlTextWriter(writer))
				{
					this.Render(formFieldName, uniqueID, htmlWriter);
					// The string is read while the HtmlTextWriter is still open; the writer sits
					// over the StringWriter, so what it has written is already in the buffer it
					// wraps.
					return writer.ToString();
				}
			}
		}
		/// <summary>
		/// Renders edit control.
		/// </summary>
		/// <param name="formFieldName">HTML form field name.</param>
		/// <param name="uniqueID">Unique ID that can be used as HTML ID</param>
		/// <param name="writer">HtmlTextWriter to which output should be written.</param>
		public abstract void Render(string formFieldName, string uniqueID, HtmlTextWriter writer);
		/// <summary>
		/// Validates editor input.
		/// </summary>
		/// <param name="formFieldName">HTML form field name.</param>
		/// <returns>True if input is valid.</returns>
		/// <remarks>
		/// Use errors parameter to return error messages.
		/// </remarks>
		public abstract bool Validate(string formFieldName, ICollection<string> errors);
		/// <summary>
		/// Saves editor input to user field collection.
		/// </summary>
		/// <param name="formFieldName">HTML form field name.</param>
		public abstract void Save(string formFieldName, BXUser user, BXCustomPropertyCollection properties);

		/// <summary>
		/// Creates a new instance of BXUserFieldPublicEditor class.
		/// </summary>
		protected BXUserFieldPublicEditor()
		{
		}
	}

	/// <summary>
	/// Represents a <see cref="BXUserFieldPublicEditor"/> that holds instances of <see cref="IBXFieldEditor&lt;T&gt;"/>.
	/// </summary>
	/// <typeparam name="T">A type of field that accepts this editor.</typeparam>
	/// <seealso cref="Nordenex.UI.IBXFieldEditor&lt;T&gt;"/>
	/// <seealso cref="Nordenex.UI.BXFieldType"/>
	public sealed class BXUserFieldEditor<T> : BXUserFieldPublicEditor
	{
		private string fieldName;
		private IBXFieldEditor<T> editor;

		/// <summary>
		/// Creates a new instance of the <see cref="BXUserFieldEditor&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="fieldName">Name of a field that binds to this editor.</param>
		/// <param name="editor">An instance of <see cref="IBXFieldEditor&lt;T&gt;"/></param>
		public BXUserFieldEditor(string fieldName, IBXFieldEditor<T> editor)
		{
			// Neither argument is checked; a null editor only fails on the first call that uses
			// it.
			this.fieldName = fieldName;
			this.editor = editor;
		}

		/// <summary>
		/// Loads a field value from a user angain into the editor.
		/// </summary>
		public override void Load(BXUser user, BXCustomPropertyCollection properties, BXParamsBag<object> settings)
		{
            // With no user the editor is loaded with the default of T, which is null for reference
            // types and zero or false for value types, so one path fills both new and existing
            // profiles.
            this.editor.Load(user == null ? default(T) : (T)user.GetValue<T>(this.fieldName), settings);
		}

		/// <summary>
		/// Renders an editor.
		/// </summary>
		/// <param name="formFieldName">A name if HTML input field.</param>
		public override string Render(string formFieldName, string uniqueID)
		{
			// This overload goes straight to the wrapped editor instead of through the base
			// StringWriter path, so the editor decides how its string form is built.
			return this.editor.Render(formFieldName, uniqueID);
		}

		/// <summary>
		/// Renders an editor into specified html writer.
		/// </summary>
		/// <param name="formFieldName">A name if HTML input field.</param>
		/// <param name="uniqueID">A unique ID.</param>
		/// <param name="writer">A writer to write rendered html into.</param>
		public override void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
		{
			this.editor.Render(formFieldName, uniqueID, writer);
		}

		/// <summary>
		/// Saves an editor value into a user field value.
		/// </summary>
		public override void Save(string formFieldName, BXUser user, BXCustomPropertyCollection properties)
		{
            // Save has no null check of its own, so unlike Load it needs a user; the entry named
            // by fieldName is set and any earlier value under that name is replaced.
            user.Values[this.fieldName] = this.editor.Save(formFieldName);
		}

		/// <summary>
		/// Validates an editor value.
		/// </summary>
		public override bool Validate(string formFieldName, ICollection<string> errors)
		{
			return this.editor.Validate(formFieldName, errors);
		}
	}
}
