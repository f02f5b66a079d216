using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Nordenex.IO;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.File": uploaded files, stored as BXFile ids in an int column.
	/// Files that a save no longer names are deleted by the property set (IsFile).
	/// </summary>
	public class BXCustomTypeFile : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.File"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.Int; }
		}

		public override bool IsFile
		{
			get { return true; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new PublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new PublicView();
		}

		/// <summary>
		/// A link to the file under its original name; nothing for a file that is gone.
		/// </summary>
		private static string GetLinkHtml(BXFile file)
		{
			return String.Format(
				"<a href=\"{0}\">{1}</a>",
				HttpUtility.HtmlAttributeEncode(file.TextEncoder.Decode(file.FilePath)),
				HttpUtility.HtmlEncode(file.FileNameOriginal));
		}

		/// <summary>
		/// Each stored file with a check box that keeps it (checked), then a file input for new
		/// ones. On a single field a new upload replaces the kept file.
		/// </summary>
		private sealed class PublicEdit : BXCustomTypePublicEdit
		{
			private BXCustomType type;
			private int[] ids = new int[0];

			public PublicEdit(BXCustomType type)
			{
				this.type = type;
			}

			public override void Load(BXCustomProperty property)
			{
				ids = property != null ? property.GetValuesAsInt32(true) : new int[0];
			}

			public override void Render(string uniqueId, string clientId, HtmlTextWriter writer)
			{
				foreach (int id in ids)
				{
					BXFile file = BXFile.GetById(id);
					if (file == null)
						continue;
					writer.Write(
						"<input type=\"checkbox\" name=\"{0}$keep\" value=\"{1}\" checked=\"checked\" /> {2}<br />",
						HttpUtility.HtmlAttributeEncode(uniqueId),
						id,
						GetLinkHtml(file));
				}
				writer.Write(
					"<input type=\"file\" name=\"{0}\" id=\"{1}\"{2} />",
					HttpUtility.HtmlAttributeEncode(uniqueId),
					HttpUtility.HtmlAttributeEncode(clientId),
					Field.Multiple ? " multiple=\"multiple\"" : String.Empty);
			}

			public override void DoSave(string uniqueId, BXCustomPropertyCollection storage, ICollection<string> errors)
			{
				HttpRequest request = HttpContext.Current.Request;
				List<int> saved = new List<int>();
				string[] kept = request.Form.GetValues(uniqueId + "$keep");
				if (kept != null)
				{
					foreach (string text in kept)
					{
						int id;
						if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0 && !saved.Contains(id))
							saved.Add(id);
					}
				}

				// Files are matched by name one by one: Mono has no HttpFileCollection.GetMultiple.
				HttpFileCollection files = request.Files;
				for (int i = 0; i < files.Count; i++)
				{
					HttpPostedFile posted = files[i];
					if (files.GetKey(i) != uniqueId || posted.ContentLength == 0)
						continue;
					BXFile file = new BXFile(posted, null, "main", String.Empty);
					file.Save();
					saved.Insert(Field.Multiple ? saved.Count : 0, file.Id);
				}

				storage[Field.Name] = new BXCustomProperty(
					Field.Name,
					Field.Id,
					type.DbType,
					Field.Multiple,
					Field.Multiple ? (object)saved : (saved.Count > 0 ? (object)saved[0] : null),
					type.IsFile);
			}
		}

		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			protected override string ValueToHtml(object value)
			{
				BXFile file = BXFile.GetById(Convert.ToInt32(value, CultureInfo.InvariantCulture));
				return file != null ? GetLinkHtml(file) : null;
			}
		}
	}
}
