/*
 * Undoes a section creation. Process deletes the stored folder recursively, then removes from the
 * parent folder's menu of the stored type any item that links to that folder or to its
 * default.aspx. Before deleting, it picks the nearest existing default.aspx at or above the parent
 * and returns it as the redirect target. ReadXml and WriteXml keep the three values as attributes
 * of one element. Empty values are not written and read back as empty.
 */
using System;
using System.Web;

using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Undoes the creation of a section: the folder is deleted and its menu items are removed.
	/// </summary>
	public class BXUndoSectionCreationOperation : BXUndoOperation
	{
		internal static string GetXmlTagName()
		{
			return "undoSectionCreation";
		}

		private string siteId = string.Empty;
		private string directoryPath = string.Empty;
		private string menuTypeId = string.Empty;

		/// <summary>
		/// Processes the undo operation.
		/// </summary>
		public override BXUndoOperationResult Process(BXUndoOperationContext context)
		{
			// An empty folder path counts as nothing to undo and is reported as success.
			if (string.IsNullOrEmpty(directoryPath))
				return new BXUndoOperationResult(true);

			try
			{
				BXPrincipal.Current.DemandOperations("FileManage");

				// The trailing slash makes, for example, "~/news/local" into "~/news/local/".
				// GetDirectory then yields the parent "~/news/", and menu links are compared
				// against this form.
				string dir = VirtualPathUtility.AppendTrailingSlash(directoryPath);
				if (!BXSecureIO.DirectoryExists(dir))
					return new BXUndoOperationResult(false, string.Format(BXMain.GetModuleMessage("Error.CouldNotFindFileOrDir"), directoryPath));

				string parentDir = VirtualPathUtility.GetDirectory(dir);

				// The nearest existing default.aspx above the removed folder is shown after the undo.
				string fetchDir = parentDir;
				string fetchFile = VirtualPathUtility.Combine(fetchDir, "default.aspx");
				// The search climbs one folder at a time until a default.aspx exists or the
				// application root "~" is reached. For "~/news/" it checks "~/news/default.aspx",
				// then "~/default.aspx". At the root, fetchFile stays "~/default.aspx" whether or
				// not that file exists.
				while ((!BXSecureIO.FileExists(fetchFile)) && !(string.Equals(VirtualPathUtility.RemoveTrailingSlash(fetchDir), "~", StringComparison.Ordinal)))
				{
					fetchDir = VirtualPathUtility.GetDirectory(fetchDir);
					fetchFile = VirtualPathUtility.Combine(fetchDir, "default.aspx");
				}

				// Anything that throws after this line is reported as a failure, although the
				// folder is already gone.
				BXSecureIO.DirectoryDelete(dir, true);

				if (!string.IsNullOrEmpty(menuTypeId))
				{
					// The links to the section live in the menu of the parent folder, not of the
					// deleted one.
					BXPublicMenuItemCollection items = BXPublicMenu.Menu.GetMenuByUri(menuTypeId, parentDir);
					if (items != null)
					{
						bool changed = false;
						// The index advances only when an item is kept, because RemoveAt shifts
						// the next item into slot i.
						for (int i = 0; i < items.Count; )
						{
							var item = items[i];
							string itemVirtPath = null;
							if (!string.IsNullOrEmpty(item.Link))
							{
								// The query string is cut off before the path is converted, so
								// "/news/local/?page=2" is compared as "/news/local/".
								int qmarkPos = item.Link.IndexOf('?');
								itemVirtPath = BXPath.ToVirtualRelativePath(qmarkPos < 0 ? item.Link : item.Link.Substring(0, qmarkPos));
							}

							// A link to the folder itself or to its default page points to the section.
							if (string.IsNullOrEmpty(itemVirtPath) ||
								(!string.Equals(VirtualPathUtility.AppendTrailingSlash(itemVirtPath), dir, StringComparison.OrdinalIgnoreCase) &&
								!string.Equals(itemVirtPath, VirtualPathUtility.Combine(dir, "default.aspx"), StringComparison.OrdinalIgnoreCase)))
							{
								i++;
								continue;
							}

							items.RemoveAt(i);
							changed = true;
						}

						if (changed)
						{
							// An emptied menu is deleted rather than saved with no items. Nothing
							// is written when no item matched.
							if (items.Count > 0)
								BXPublicMenu.Menu.Save(parentDir, menuTypeId, items);
							else
								BXPublicMenu.Menu.Delete(parentDir, menuTypeId);
						}
					}
				}

				return new BXUndoOperationResult(true)
				{
					RedirectUrl = fetchFile,
				};
			}
			catch (Exception ex)
			{
				return new BXUndoOperationResult(false, ex.Message);
			}
		}

		/// <summary>
		/// Reads the XML element.
		/// </summary>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// The fields are reset first, so an element with another name leaves all three empty.
			siteId = directoryPath = menuTypeId = string.Empty;

			if (reader.MoveToContent() != System.Xml.XmlNodeType.Element || !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
				return;

			if (reader.MoveToAttribute("siteId"))
			{
				siteId = reader.Value;
				reader.MoveToElement();
			}
			if (reader.MoveToAttribute("directoryPath"))
			{
				directoryPath = reader.Value;
				reader.MoveToElement();
			}
			if (reader.MoveToAttribute("menuTypeId"))
			{
				menuTypeId = reader.Value;
				reader.MoveToElement();
			}
		}

		/// <summary>
		/// Writes the XML element.
		/// </summary>
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(GetXmlTagName());

			if (!string.IsNullOrEmpty(siteId))
				writer.WriteAttributeString("siteId", siteId);

			if (!string.IsNullOrEmpty(directoryPath))
				writer.WriteAttributeString("directoryPath", directoryPath);

			if (!string.IsNullOrEmpty(menuTypeId))
				writer.WriteAttributeString("menuTypeId", menuTypeId);

			writer.WriteEndElement();
		}
	}
}
