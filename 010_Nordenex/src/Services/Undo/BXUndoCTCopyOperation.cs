/*
 * Undoes a template copy by deleting the copied template directory and then running an optional
 * nested page modification undo. The operation is stored as an undoCTCopy XML element. Process
 * returns failures, including a denied permission check and I/O errors, as a BXUndoOperationResult
 * rather than throwing. ReadXml and WriteXml form a pair: the path goes in the templatePath
 * attribute, and the page undo, when present, goes in as a child element.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.IO;
using Nordenex.Security;

namespace Nordenex.Services.Undo {
	public class BXUndoCTCopyOperation : BXUndoOperation {
		internal static string GetXmlTagName() { return "undoCTCopy"; }

		private string templatePath = string.Empty;
		public string TemplateVirtualPath {
			get { return this.templatePath; }
			set { this.templatePath = value ?? string.Empty; }
		}

		private BXUndoPageModificationOperation pageUndo;
		public BXUndoPageModificationOperation PageUndo {
			get { return pageUndo; }
			set { pageUndo = value; }
		}

		public override BXUndoOperationResult Process(BXUndoOperationContext context) {
			// An empty path means there is nothing to undo, so this reports success.
			if (string.IsNullOrEmpty(this.templatePath)) {
				return new BXUndoOperationResult(true);
			}

			try {
                // The permission demand sits inside the try, so a denial becomes a failed result
                // carrying the exception message.
                BXPrincipal.Current.DemandOperations("FileManage");
				//* Checking if template operation already undone
				string templatePhysicalPath = HostingEnvironment.MapPath(this.templatePath);
				// A missing directory yields a failure rather than success, and the page undo is
				// not run.
				if (!Directory.Exists(templatePhysicalPath)) {
                    return new BXUndoOperationResult(false, string.Format(Main.BXMain.GetModuleMessage("Error.CouldFindDir"), this.templatePath));
				}

				//* Removing template
				IO.BXSecureIO.DirectoryDelete(VirtualPathUtility.AppendTrailingSlash(this.templatePath), true);

				// The page undo runs only after the template is deleted, so if it fails the
				// deletion stays. Refresh is set on whichever result comes back.
				BXUndoOperationResult result = this.pageUndo != null ? this.pageUndo.Process(context) : new BXUndoOperationResult(true);
				result.Refresh = true;
				return result;
			} catch (Exception exc) {
				return new BXUndoOperationResult(false, exc.Message);
			}
		}

		public override void ReadXml(XmlReader reader) {
			if (reader == null) {
				throw new ArgumentNullException("reader");
			}

			// State is reset first, so a reader not positioned on an undoCTCopy element leaves an
			// empty path, and Process then does nothing.
			this.templatePath = string.Empty;
			this.pageUndo = null;

			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, GetXmlTagName(), StringComparison.Ordinal)) {
				return;
			}

			if (reader.MoveToAttribute("templatePath")) {
				this.templatePath = reader.Value;
				reader.MoveToElement();
			}

			using (XmlReader subreader = reader.ReadSubtree()) {
				subreader.MoveToContent();
				subreader.ReadStartElement();
				// Scans the whole subtree; only the first page modification element is read, and
				// any later ones are skipped.
				do {
					if (pageUndo == null && subreader.NodeType == XmlNodeType.Element && string.Equals(subreader.Name, BXUndoPageModificationOperation.GetXmlTagName(), StringComparison.Ordinal)) {
						this.pageUndo = new BXUndoPageModificationOperation();
						this.pageUndo.ReadXml(subreader);
					}
				} while (subreader.Read());
			}
		}

		public override void WriteXml(XmlWriter writer) {
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}

			// When the path is empty the attribute is omitted, and ReadXml reads that back as an
			// empty path.
			writer.WriteStartElement(GetXmlTagName());
			if (!string.IsNullOrEmpty(this.templatePath)) {
				writer.WriteAttributeString("templatePath", this.templatePath);
			}

			if (this.pageUndo != null) {
				this.pageUndo.WriteXml(writer);
			}

			writer.WriteEndElement();
		}
	}
}
