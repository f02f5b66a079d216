/*
 * Restores a deleted page from the site id, virtual path, encoding name and content this operation
 * holds. WriteXml stores them as attributes of one element with the content in a CDATA child, and
 * ReadXml fills them back from that element. Process writes the content to the path. Process does
 * not pass exceptions on: any exception inside it, the permission demand included, comes back as
 * an unsuccessful result carrying the exception message.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Hosting;
using System.Xml;

using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services.Xml;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Undoes the deletion of a page by writing its saved content back.
	/// </summary>
	public class BXUndoPageDeletionOperation : BXUndoOperation
	{
		/// <summary>
		/// ReadXml and WriteXml both use this name, and ReadXml compares it ordinally, so an
		/// element whose name differs even in case is ignored.
		/// </summary>
		internal static string GetXmlTagName()
		{
			return "undoPageDeletion";
		}

		private string siteId = string.Empty;
		private string filePath = string.Empty;
		private string fileEncodingName = string.Empty;
		private string fileContent = string.Empty;

		/// <summary>
		/// Processes the undo operation: the file is written again, unless a file with the same
		/// path exists by now.
		/// </summary>
		public override BXUndoOperationResult Process(BXUndoOperationContext context)
		{
			// With no stored path there is nothing to restore, so this counts as success.
			if (string.IsNullOrEmpty(filePath))
				return new BXUndoOperationResult(true);

			try
			{
				BXPrincipal.Current.DemandOperations("FileManage");

				// An existing file at the path is never overwritten; the failure message is
				// formatted with the path.
				if (BXSecureIO.FileExists(filePath))
					return new BXUndoOperationResult(false, string.Format(BXMain.GetModuleMessage("Error.FileAlreadyExists"), filePath));

				// An empty name falls back to UTF-8, and an unknown name makes GetEncoding throw,
				// which the catch turns into a failed result.
				Encoding encoding = string.IsNullOrEmpty(fileEncodingName) ? Encoding.UTF8 : Encoding.GetEncoding(fileEncodingName);
				// The path is mapped only to read its extension, which is matched without regard
				// to case. For example "~/about/index.ASPX" gives ".ASPX", so it goes through
				// SaveAspx with the site found by siteId.
				FileInfo fi = new FileInfo(HostingEnvironment.MapPath(filePath));
				if (string.Equals(fi.Extension, ".aspx", StringComparison.OrdinalIgnoreCase) ||
					string.Equals(fi.Extension, ".master", StringComparison.OrdinalIgnoreCase))
				{
					BXSecureIO.SaveAspx(filePath, fileContent, BXSite.GetById(siteId), encoding);
				}
				else
				{
					BXSecureIO.FileWriteAllText(filePath, fileContent, encoding);
				}

				return new BXUndoOperationResult(true)
				{
					RedirectUrl = filePath,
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
		public override void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// The fields are reset first, so an element that is not ours leaves the operation
			// empty instead of keeping earlier values.
			siteId = filePath = fileEncodingName = fileContent = string.Empty;

			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
				return;

			if (reader.MoveToAttribute("siteId"))
			{
				siteId = reader.Value;
				// This returns to the element node, which IsEmptyElement and ReadSubtree below
				// need.
				reader.MoveToElement();
			}
			if (reader.MoveToAttribute("filePath"))
			{
				filePath = reader.Value;
				reader.MoveToElement();
			}
			if (reader.MoveToAttribute("fileEncodingName"))
			{
				fileEncodingName = reader.Value;
				reader.MoveToElement();
			}
			if (!reader.IsEmptyElement)
			{
				using (XmlReader innerReader = reader.ReadSubtree())
				{
					innerReader.MoveToContent();
					// This steps past the outer start tag. The do-while tests the current node
					// before calling Read because ReadStartElement has already moved onto the
					// first child.
					innerReader.ReadStartElement();
					do
					{
						if (innerReader.NodeType == XmlNodeType.Element && string.Equals(innerReader.Name, "fileContent", StringComparison.Ordinal))
							fileContent = BXXmlHelper.ReadXmlElementString(innerReader, string.Empty);
					} while (innerReader.Read());
				}
			}
		}

		/// <summary>
		/// Writes the XML element; the content goes as CDATA.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(GetXmlTagName());

			if (!string.IsNullOrEmpty(siteId))
				writer.WriteAttributeString("siteId", siteId);

			if (!string.IsNullOrEmpty(filePath))
				writer.WriteAttributeString("filePath", filePath);

			if (!string.IsNullOrEmpty(fileEncodingName))
				writer.WriteAttributeString("fileEncodingName", fileEncodingName);

			// Empty content writes no child element, and ReadXml then leaves fileContent empty.
			if (!string.IsNullOrEmpty(fileContent))
			{
				writer.WriteStartElement("fileContent");
				writer.WriteCData(fileContent);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}
	}
}
