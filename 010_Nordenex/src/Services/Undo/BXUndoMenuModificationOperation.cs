/*
 * An undo step that puts a public menu back to a saved list of items. The menu is identified by
 * site, directory and menu type, and its items are collected with SetMenuItems or the MenuItems
 * property. WriteXml stores the step as an undoMenuModification element and ReadXml restores it.
 * Process later saves the items to the menu, or deletes the menu when the list is empty, and
 * returns a result with a redirect address.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Создаёт отмену изменения меню.
	/// </summary>
	public class BXUndoMenuModificationOperation : BXUndoOperation
	{
		private string siteId = string.Empty;
		private string dirPath = string.Empty;
		private string menuTypeId = string.Empty;
		private BXPublicMenuItemCollection menuItems;

		internal static string GetXmlTagName()
		{
			return "undoMenuModification";
		}

		/// <summary>
		/// Ид сайта.
		/// </summary>
		public string SiteId
		{
			get
			{
				return this.siteId;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.siteId = value;
			}
		}

		/// <summary>
		/// Путь к каталогу, в котором лежит меню.
		/// </summary>
		public string DirectoryVirtualPath
		{
			get
			{
				return this.dirPath;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.dirPath = value;
			}
		}

		/// <summary>
		/// Ид типа меню.
		/// </summary>
		public string MenuTypeId
		{
			get
			{
				return this.menuTypeId;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				this.menuTypeId = value;
			}
		}

		/// <summary>
		/// Коллекция пунктов меню.
		/// </summary>
		public BXPublicMenuItemCollection MenuItems
		{
			get
			{
				// Created on first access with the ID "menuItems", the same ID that ReadXml gives
				// it.
				if (this.menuItems == null)
				{
					this.menuItems = new BXPublicMenuItemCollection();
					this.menuItems.ID = "menuItems";
				}

				return this.menuItems;
			}
		}

		/// <summary>
		/// Задаёт изменяемые пункты меню.
		/// </summary>
		/// <param name="items">Перечислитель пунктов.</param>
		public void SetMenuItems(IEnumerable<BXPublicMenuItem> items)
		{
			// Old items are always removed; a null argument leaves the collection empty.
			if (this.menuItems != null && this.menuItems.Count > 0)
			{
				this.menuItems.Clear();
			}

			if (items == null)
				return;

			(this.menuItems ?? (this.menuItems = new BXPublicMenuItemCollection())).AddRange(items);
		}

		public override BXUndoOperationResult Process(BXUndoOperationContext context)
		{
			// Without a directory or a menu type there is nothing to restore, and the step still
			// reports success.
			if (string.IsNullOrEmpty(this.dirPath) || string.IsNullOrEmpty(this.menuTypeId))
			{
				return new BXUndoOperationResult(true);
			}

			try
			{
				// проверяем права
				bool canCheckMenuItems = string.IsNullOrEmpty(this.siteId) ? BXPrincipal.Current.IsCanOperate("MenuItemsEdit") : BXPrincipal.Current.IsCanOperate("MenuItemsEdit", "main", this.siteId);
				// Users lacking the MenuItemsEdit operation (checked for the site when SiteId is
				// set) need write access to the menu file instead; for directory "/about" and type
				// "left", the file is "/about/left.menu". Any exception here or while saving
				// becomes a failed result carrying its message.
				if (!canCheckMenuItems)
				{
					// проверяем доступ к файлу меню
					string filePath = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(this.dirPath), this.menuTypeId + ".menu");
					BXSecureIO.DemandWrite(filePath);
				}

				if (this.menuItems != null && this.menuItems.Count > 0)
				{
					BXPublicMenu.Menu.Save(this.dirPath, this.menuTypeId, this.menuItems);
				}
				else
				{
					BXPublicMenu.Menu.Delete(this.dirPath, this.menuTypeId);
				}

				// Redirects back to the referring page when the request has one, otherwise to the
				// menu's directory.
				return new BXUndoOperationResult(true)
				{
					RedirectUrl = (context != null && context.HttpContext != null && context.HttpContext.Request.UrlReferrer != null ? context.HttpContext.Request.UrlReferrer.PathAndQuery : VirtualPathUtility.ToAbsolute(this.dirPath))
				};
			}
			catch (Exception exc)
			{
				return new BXUndoOperationResult(false, exc.Message);
			}
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Fields are reset first, so an element with another name, or with missing attributes,
			// leaves the operation empty rather than half filled with old values.
			this.siteId = this.dirPath = this.menuTypeId = string.Empty;

			if (this.menuItems == null)
			{
				this.menuItems = new BXPublicMenuItemCollection();
				this.menuItems.ID = "menuItems";
			}

			if (this.menuItems.Count > 0)
			{
				this.menuItems.Clear();
			}

			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, BXUndoMenuModificationOperation.GetXmlTagName(), StringComparison.Ordinal))
				return;

			// siteId
			if (reader.MoveToAttribute("siteId"))
			{
				this.siteId = reader.Value;
				// Returns the reader to the element so that ReadSubtree covers the whole element
				// and not just the attribute.
				reader.MoveToElement();
			}

			// dirPath
			if (reader.MoveToAttribute("dirPath"))
			{
				this.dirPath = reader.Value;
				reader.MoveToElement();
			}

			using (XmlReader sub = reader.ReadSubtree())
			{
				sub.MoveToContent();
				sub.ReadStartElement();

				do
				{
					if (sub.NodeType == XmlNodeType.Element)
					{
						// menu
						if (string.Equals(sub.Name, "menu", StringComparison.Ordinal))
						{
							// menuTypeId
							if (sub.MoveToAttribute("menuTypeId"))
							{
								this.menuTypeId = sub.Value;
								sub.MoveToElement();
							}

							// Items from every menu element are appended to the one collection,
							// and a later menu element's menuTypeId replaces an earlier one.
							using (XmlReader subSub = sub.ReadSubtree())
							{
								subSub.MoveToContent();
								subSub.ReadStartElement();

								do
								{
									if (subSub.NodeType == XmlNodeType.Element)
									{
										// m
										if (string.Equals(subSub.Name, BXPublicMenuItem.GetXmlTagName(), StringComparison.Ordinal))
										{
											BXPublicMenuItem mi = new BXPublicMenuItem();
											mi.ReadXml(subSub);
											this.menuItems.Add(mi);
										}
									}
								}
								while (subSub.Read());
							}
						}
					}
				}
				while (sub.Read());
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Empty string fields are left out as attributes, and ReadXml reads them back as empty
			// strings. One menu element is always written, even with no items.
			writer.WriteStartElement(BXUndoMenuModificationOperation.GetXmlTagName());

			// siteId
			if (!string.IsNullOrEmpty(this.siteId))
			{
				writer.WriteAttributeString("siteId", this.siteId);
			}

			// dirPath
			if (!string.IsNullOrEmpty(this.dirPath))
			{
				writer.WriteAttributeString("dirPath", this.dirPath);
			}

			// menu
			writer.WriteStartElement("menu");

			// menuTypeId
			if (!string.IsNullOrEmpty(this.menuTypeId))
			{
				writer.WriteAttributeString("menuTypeId", this.menuTypeId);
			}

			// menuItems
			if (this.menuItems != null && this.menuItems.Count > 0)
			{
				foreach (BXPublicMenuItem mi in this.menuItems)
				{
					mi.WriteXml(writer);
				}
			}

			writer.WriteEndElement(); // menu
			writer.WriteEndElement(); // undoMenuModification
		}
	}
}
