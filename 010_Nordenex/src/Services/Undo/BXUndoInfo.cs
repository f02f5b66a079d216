using System;
using System.IO;
using System.Xml;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Main;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Information for the undo operations
	/// </summary>
	public class BXUndoInfo : BXEntity<BXUndoInfo, BXUndoInfoCollection, BXUndoInfo.Scheme>
	{
		/// <summary>
		/// Module name.
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return "Main";
			}
		}

		/// <summary>
		/// Entity name.
		/// </summary>
		public override string EntityId
		{
			get
			{
				return "Undo";
			}
		}

		/// <summary>
		/// Prepares the entity fields on add/modify operation.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			// A zero UserId means no user was given, so the record is assigned to the current
			// principal when there is one.
			if (this.UserId == 0 && BXPrincipal.Current != null)
				this.UserId = ((BXIdentity)BXPrincipal.Current.Identity).Id;

			// The operation is serialized again on every save, so changes made to the operation
			// object after it was loaded reach the stored XML.
			if (this.Operation != null)
			{
				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				using (StringWriter stringWriter = new StringWriter(builder))
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					// The StringWriter is disposed by its own using block.
					settings.CloseOutput = false;
					// An operation writes a single element with no document wrapper, which a
					// Document-level writer would reject.
					settings.ConformanceLevel = ConformanceLevel.Fragment; // Be able to write a fragment
					settings.OmitXmlDeclaration = true;
					settings.Indent = false;
					using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
					{
						this.operation.WriteXml(xmlWriter);
					}
				}
				// The column is typed Xml, so the string must be well-formed; the XML declaration
				// is left out to keep it a plain fragment.
				this.SetValue("OperationXml", builder.ToString());
			}
			else
			{
				// Clear the stored XML
				this.SetValue("OperationXml", null);
			}

			return base.VerifyEntry();
		}

		#region Scheme

		/// <summary>
		/// <see cref="BXEntity{T, TCollection, TScheme}"/> field declarations.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Undo", "Undo");

				AddField("Id", new BXTableField("ID", System.Data.SqlDbType.Int, 0, false, true, true));
				AddField("UserId", new BXTableField("UserId", System.Data.SqlDbType.Int, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", System.Data.SqlDbType.DateTime, false));
				AddField("OperationXml", new BXTableField("OperationXml", System.Data.SqlDbType.Xml, true));
				AddField("User", new BXSchemeField("User", typeof(Nordenex.Security.BXUser),
					new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "UU", false)));
			}

			/// <summary>
			/// Primary key.
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get
				{
					return GetField("Id");
				}
			}

			/// <summary>
			/// User identifier.
			/// </summary>
			public BXSchemeFieldBase UserId
			{
				get
				{
					return GetField("UserId");
				}
			}

			/// <summary>
			/// User scheme.
			/// </summary>
			public BXUser.Scheme User
			{
				get
				{
					return (BXUser.Scheme)((BXSchemeField)GetField("User")).Scheme;
				}
			}

			/// <summary>
			/// Creation date and time. Not to be taken as exact date, since the order is not garanteed.
			/// </summary>
			public BXSchemeFieldBase CreatedUtc
			{
				get
				{
					return GetField("CreatedUtc");
				}
			}

			/// <summary>
			/// Actual serialized operation.
			/// </summary>
			internal BXSchemeFieldBase OperationXml
			{
				get
				{
					return GetField("OperationXml");
				}
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// See <see cref="BXEntity{T, TCollection, TScheme}.BXEntity()"/> for more information.
		/// </summary>
		public BXUndoInfo()
		{
			this.UserId = 0;
			// Set once at construction; see the summary on why this is not an exact ordering key.
			this.CreatedUtc = DateTime.UtcNow;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Primary key.
		/// </summary>
		public int Id
		{
			get
			{
				return this.GetValueOrDefault<int>("Id");
			}
			set
			{
				this.SetValue("Id", value);
			}
		}

		/// <summary>
		/// User identifier.
		/// </summary>
		public int UserId
		{
			get
			{
				return this.GetValueOrDefault<int>("UserId");
			}
			set
			{
				this.SetValue("UserId", value);
			}
		}

		/// <summary>
		/// User entity.
		/// </summary>
		public BXUser User
		{
			get
			{
				return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId");
			}
		}

		/// <summary>
		/// Creation date and time. Not to be taken as exact date, since the order is not garanteed.
		/// </summary>
		public DateTime CreatedUtc
		{
			get
			{
				return this.GetDateTime("CreatedUtc", DateTimeKind.Utc);
			}
			set
			{
				this.SetValue("CreatedUtc", value);
			}
		}

		/// <summary>
		/// Undo operation instance.
		/// </summary>
		public BXUndoOperation Operation
		{
			get
			{
				// The parsed operation is cached, so the XML is read at most once per entity
				// instance.
				if (this.operation != null)
					return this.operation;

				string serializedOperation = this.GetValueOrDefault<string>("OperationXml", string.Empty);
				if (!string.IsNullOrEmpty(serializedOperation))
				{
					using (StringReader stringReader = new StringReader(serializedOperation))
					{
						XmlReaderSettings settings = new XmlReaderSettings();
						settings.CloseInput = false;
						settings.ConformanceLevel = ConformanceLevel.Fragment; // Be able to read a fragment
						settings.IgnoreComments = true;
						settings.IgnoreWhitespace = true;
						settings.ValidationType = ValidationType.None;
						settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
						using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
						{
							// MoveToContent skips any leading whitespace and comments, so the
							// first element's name is the tag that selects the operation type.
							if (xmlReader.MoveToContent() == XmlNodeType.Element)
							{
								this.operation = BXUndoManager.CreateOperationByXmlTagName(xmlReader.Name);
								// If no factory knows the tag, Operation stays null and the next
								// access parses the XML again.
								if (this.operation != null)
									this.operation.ReadXml(xmlReader);
							}
						}
					}
				}

				return this.operation;
			}
			set
			{
				// The stored XML is cleared, so a save writes the new operation instead of keeping
				// stale XML.
				this.operation = value;
				this.SetValue("OperationXml", null);
			}
		}

		/// <summary>
		/// Get the javascript call to perform an undo operation for an edit control.
		/// </summary>
		/// <returns>javascript call.</returns>
		public string GetClientScript()
		{
			// The message and the URL are JS-encoded because both are placed inside single-quoted
			// script strings. The CSRF pair is added so the handler can check that the request
			// came from this site.
			return "if(window.confirm('" + BXJSUtility.Encode(BXMain.GetModuleMessage("Message.UndoConfirmation", false))
				+ "')) BX.undo('"
				+ BXJSUtility.Encode(System.Web.VirtualPathUtility.ToAbsolute("~/nordenex/handlers/main/undohandler.ashx"))
				+ "?id=" + this.Id.ToString() + "&" + Nordenex.Security.BXCsrfToken.BuildQueryStringPair() + "');";
		}

		#endregion

		#region Private

		private BXUndoOperation operation;

		#endregion
	}

	/// <summary>
	/// <see cref="BXEntityCollection{T, TCollection, TScheme}"/> declaration.
	/// </summary>
	public class BXUndoInfoCollection : BXEntityCollection<BXUndoInfo, BXUndoInfoCollection, BXUndoInfo.Scheme>
	{
	}
}
