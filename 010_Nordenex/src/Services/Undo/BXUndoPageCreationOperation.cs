/*
 * Undoes the creation of a page. Process deletes the created .aspx file, removes menu entries that
 * link to it, and returns the nearest existing default.aspx above it as the redirect URL. The
 * state is three strings that are never null. ReadXml and WriteXml move these strings to and from
 * a single undoPageCreation element, writing only non-empty values as attributes.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
	public class BXUndoPageCreationOperation : BXUndoOperation
	{
		/// <summary>
		/// Shared by ReadXml and WriteXml, so the element that is written is the one that is read
		/// back.
		/// </summary>
		internal static string GetXmlTagName()
		{
			return "undoPageCreation";
		}

		private string siteId = string.Empty;
		private string filePath = string.Empty;
		private string menuTypeId = string.Empty;

		/// <summary>
		/// Gets or sets the site id.
		/// </summary>
		public string SiteId
		{
			get { return siteId; }
			// Null is stored as an empty string, here and in the setters below, so the rest of the
			// class only tests for empty.
			set { siteId = value ?? string.Empty; }
		}

		/// <summary>
		/// Gets or sets the file virt path.
		/// </summary>
		public string FileVirtualPath
		{
			get { return filePath; }
			set { filePath = value ?? string.Empty; }
		}

		/// <summary>
		/// Gets or sets the menu type id.
		/// </summary>
		public string MenuTypeId
		{
			get { return menuTypeId; }
			set { menuTypeId = value ?? string.Empty; }
		}

		/// <summary>
		/// Processes the undo operation.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public override BXUndoOperationResult Process(BXUndoOperationContext context)
		{
			// With no path there is nothing to undo, and that counts as success.
			if (string.IsNullOrEmpty(filePath))
				return new BXUndoOperationResult(true);

			// Any exception from here on, including one from the permission demand, becomes a
			// failed result carrying its message.
			try
			{
				BXPrincipal.Current.DemandOperations("FileManage");

				string path = HostingEnvironment.MapPath(filePath);

				string dir = string.Empty; // abs virt
				string file = string.Empty;
				string fileName = string.Empty;

				// A directory target means the created page was that directory's default.aspx, and
				// that page file is deleted below.
				if(Directory.Exists(path))
				{
					// For example, a filePath of "~/news" that names a directory gives dir
					// "~/news/" and file "~/news/default.aspx". A file "~/news/item.aspx" gives
					// dir "~/news/".
					fileName = "default.aspx";
					dir = VirtualPathUtility.AppendTrailingSlash(filePath);
					file = VirtualPathUtility.Combine(dir, fileName);
				}
				else if(File.Exists(path))
				{
					fileName = VirtualPathUtility.GetFileName(filePath);
					file = filePath;
					dir = VirtualPathUtility.GetDirectory(filePath);
				}
				else
				{
					return new BXUndoOperationResult(false, string.Format(BXMain.GetModuleMessage("Error.CouldNotFindFileOrDir"), filePath));
				}

				var fi = new FileInfo(HostingEnvironment.MapPath(file));
				// Only .aspx pages are deleted; any other extension returns a failed result before
				// anything is changed.
				if (string.Compare(fi.Extension, ".aspx", StringComparison.OrdinalIgnoreCase) != 0)
				{
					return new BXUndoOperationResult(false, string.Format(BXMain.GetModuleMessage("Error.ExtIsNotSupported"), fi.Extension));
				}

				// For a deleted default.aspx the search starts one directory above the page;
				// otherwise it starts in the page's own directory. The loop climbs until a
				// default.aspx exists or the root "~" is reached. Deleting "~/news/default.aspx"
				// starts the search at "~/", and at the root "~/default.aspx" is returned even if
				// it does not exist.
				string fetchDir = VirtualPathUtility.AppendTrailingSlash(string.Equals(fileName, "default.aspx", StringComparison.InvariantCultureIgnoreCase) ? VirtualPathUtility.GetDirectory(dir) : dir);
				string fetchFile = VirtualPathUtility.Combine(fetchDir, "default.aspx");

				while ((!BXSecureIO.FileExists(fetchFile)) && !(string.Equals(VirtualPathUtility.RemoveTrailingSlash(fetchDir), "~", StringComparison.Ordinal)))
				{
					fetchDir = VirtualPathUtility.GetDirectory(fetchDir);
					fetchFile = VirtualPathUtility.Combine(fetchDir, "default.aspx");
				}

				BXSecureIO.FileDelete(HostingEnvironment.MapPath(file));

				if (!string.IsNullOrEmpty(menuTypeId))
				{
					BXPublicMenuItemCollection items = null;
					// Menu items are fetched by the original filePath. Each item's link has its
					// query string dropped before it is compared.
					items = BXPublicMenu.Menu.GetMenuByUri(menuTypeId, filePath);
					if (items != null)
					{
						bool changed = false;

						// The index moves only past items that do not match, because RemoveAt
						// shifts the next item into position i.
						for (int i = 0; i < items.Count; )
						{
							var item = items[i];
							string itemVirtPath = null;
							if (!string.IsNullOrEmpty(item.Link))
							{
								int qmarkPos = item.Link.IndexOf('?');
								itemVirtPath = qmarkPos < 0 ? BXPath.ToVirtualRelativePath(item.Link) : BXPath.ToVirtualRelativePath(item.Link.Substring(0, qmarkPos));
							}

							bool isEqual = false;
							if (!string.IsNullOrEmpty(itemVirtPath))
							{
								// For a default.aspx page, a link to its directory also matches:
								// an item path of "~/news" becomes "~/news/" and equals dir. Any
								// page also matches a link to the file itself.
								if (string.Equals(fileName, "default.aspx", StringComparison.OrdinalIgnoreCase))
									isEqual = string.Equals(VirtualPathUtility.AppendTrailingSlash(itemVirtPath), dir, StringComparison.OrdinalIgnoreCase);

								if (!isEqual)
									isEqual = string.Equals(VirtualPathUtility.RemoveTrailingSlash(itemVirtPath), file, StringComparison.OrdinalIgnoreCase);
							}

							if (!isEqual)
							{
								i++;
								continue;
							}

							items.RemoveAt(i);
							changed = true;
						}

						if (changed)
						{
							// A menu left with no items is deleted rather than saved empty; both
							// calls act on the menu of dir.
							if (items.Count > 0)
								BXPublicMenu.Menu.Save(dir, menuTypeId, items);
							else
								BXPublicMenu.Menu.Delete(dir, menuTypeId);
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
		/// <param name="reader">The reader.</param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Fields are reset first, so a missing attribute, or an element with another name,
			// leaves an empty string rather than an earlier value.
			siteId = string.Empty;
			filePath = string.Empty;
			menuTypeId = string.Empty;

			if (reader.MoveToContent() != System.Xml.XmlNodeType.Element || !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
				return;

			if (reader.MoveToAttribute("siteId"))
			{
				siteId = reader.Value;
				// Moving back to the element after each attribute lets the next MoveToAttribute
				// search the same element. The reader ends on the element, not past it.
				reader.MoveToElement();
			}

			if (reader.MoveToAttribute("filePath"))
			{
				filePath = reader.Value;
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
		/// <param name="writer">The writer.</param>
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(GetXmlTagName());

			// Empty values are left out, and ReadXml reads a missing attribute back as empty, so a
			// write followed by a read keeps the same state.
			if (!string.IsNullOrEmpty(siteId))
				writer.WriteAttributeString("siteId", siteId);

			if (!string.IsNullOrEmpty(filePath))
				writer.WriteAttributeString("filePath", filePath);

			if (!string.IsNullOrEmpty(menuTypeId))
				writer.WriteAttributeString("menuTypeId", menuTypeId);

			writer.WriteEndElement();
		}
	}
}
