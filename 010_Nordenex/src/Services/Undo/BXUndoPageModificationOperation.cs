/*
 * Holds a saved copy of a file (its site, virtual path, encoding name and text) and writes it back
 * when the undo is processed. The four properties never hold null, because their setters store
 * empty instead. WriteXml and ReadXml store this state as an undoPageModification element with
 * attributes and a CDATA child, so an operation can be persisted and restored before Process runs.
 */
using System;
using System.Configuration.Provider;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Web.Hosting;
using System.Xml;

using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Xml;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
    public class BXUndoPageModificationOperation : BXUndoOperation
    {
        /// <summary>
        /// Element name shared by WriteXml and the check in ReadXml; both rely on this one value.
        /// </summary>
        internal static string GetXmlTagName()
        {
            return "undoPageModification";
        }

        private string siteId = string.Empty;
        private string filePath = string.Empty;
        private string fileEncodingName = string.Empty;
        private string fileContent = string.Empty;

        public string SiteId
        {
            get { return siteId; }
            set { siteId = value ?? string.Empty; }
        }

        public string FileVirtualPath
        {
            get { return filePath; }
            set { filePath = value ?? string.Empty; }
        }
        public string FileEncodingName
        {
            get { return fileEncodingName; }
            set { fileEncodingName = value ?? string.Empty; }
        }
        public string FileContent
        {
            get { return fileContent; }
            set { fileContent = value ?? string.Empty; }
        }

        public override BXUndoOperationResult Process(BXUndoOperationContext context)
        {
            // An empty path counts as success with nothing to write.
            if (string.IsNullOrEmpty(filePath))
            {
                return new BXUndoOperationResult(true);
            }

            // Any exception from the permission demand, path mapping, encoding lookup or write is
            // caught and returned as a failed result carrying its message.
            try
            {
                BXPrincipal.Current.DemandOperations("FileManage");

                // Only the extension is used here. .aspx and .master files, matched
                // case-insensitively, go through SaveAspx with the site; every other file gets a
                // plain text write.
                FileInfo fi = new FileInfo(HostingEnvironment.MapPath(filePath));
                if (string.Equals(fi.Extension, ".aspx", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fi.Extension, ".master", StringComparison.OrdinalIgnoreCase))
                {

                    // Encoding.GetEncoding throws for an empty or unknown name, so a missing
                    // encoding name makes the whole undo fail.
                    BXSecureIO.SaveAspx(filePath, fileContent, BXSite.GetById(siteId), Encoding.GetEncoding(this.fileEncodingName));
                }
                else
                {
                    BXSecureIO.FileWriteAllText(filePath, fileContent, Encoding.GetEncoding(this.fileEncodingName));
                }

                return new BXUndoOperationResult(true) { Refresh = true };
            }
            catch (Exception e)
            {
                return new BXUndoOperationResult(false, e.Message);
            }
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Resets all four values first, so a reader that is not on an undoPageModification
            // element leaves an empty operation, which Process treats as a successful no-op.
            this.SiteId = this.FileVirtualPath = this.FileEncodingName = this.FileContent = string.Empty;

            if (reader.MoveToContent() != XmlNodeType.Element ||
                !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal))
            {
                return;
            }

            if (reader.MoveToAttribute("siteId"))
            {
                this.siteId = reader.Value;
                // Returns to the element after each attribute, so the next MoveToAttribute and
                // IsEmptyElement see the element itself.
                reader.MoveToElement();
            }
            if (reader.MoveToAttribute("filePath"))
            {
                this.FileVirtualPath = reader.Value;
                reader.MoveToElement();
            }
            if (reader.MoveToAttribute("fileEncodingName"))
            {
                this.FileEncodingName = reader.Value;
                reader.MoveToElement();
            }
            if (!reader.IsEmptyElement)
            {
                // ReadSubtree confines reading to this element. After ReadStartElement skips the
                // opening tag, the loop scans the nodes and takes the text of a fileContent
                // element.
                using (XmlReader innerReader = reader.ReadSubtree())
                {
                    innerReader.MoveToContent();
                    innerReader.ReadStartElement();
                    do
                    {
                        if (innerReader.NodeType == XmlNodeType.Element && string.Equals(innerReader.Name, "fileContent", StringComparison.Ordinal))
                        {
                            this.FileContent = BXXmlHelper.ReadXmlElementString(innerReader, string.Empty);
                        }
                    } while (innerReader.Read());
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement(GetXmlTagName());

            // Empty values are omitted; ReadXml restores them as empty strings, since it resets
            // every field first.
            if (!string.IsNullOrEmpty(this.siteId))
            {
                writer.WriteAttributeString("siteId", this.siteId);
            }

            if (!string.IsNullOrEmpty(this.filePath))
            {
                writer.WriteAttributeString("filePath", this.filePath);
            }

            if (!string.IsNullOrEmpty(this.fileEncodingName))
            {
                writer.WriteAttributeString("fileEncodingName", this.fileEncodingName);
            }

            if (!string.IsNullOrEmpty(this.fileContent))
            {
                writer.WriteStartElement("fileContent");
                // Page text is stored as a CDATA section inside a fileContent child element.
                writer.WriteCData(this.fileContent);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
