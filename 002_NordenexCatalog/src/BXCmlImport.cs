/*
 * Imports an XML exchange package into info-blocks, sections, elements, custom fields, catalog
 * items, price types and prices. Process drives each file. ProcessContext reads the root's format
 * attributes and decides the content type. A catalog file then runs ProcessCatalog,
 * ProcessSections, ProcessProperties and ProcessCatalogItems in that order, while an offers file
 * runs ProcessPriceTypes and then ProcessSKUItems. All stages share one BXCmlImportContext holding
 * block ids, language, number formats, price type infos and a Progress record, which lets the item
 * stages resume across calls when iterative processing is on. Every stage reopens the file through
 * OpenXml, and saved sections and elements are recorded under an import id so that omitted ones
 * can be deactivated or deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Schema;

using Nordenex;
using Nordenex.Catalog;
using Nordenex.Configuration;
using Nordenex.Currency;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Image;
using Nordenex.Services.Text;
using Nordenex.Services.Xml;
using Nordenex.IBlock;
using Nordenex.IO;
using Nordenex.Security;
using BXXmlHelper = Nordenex.Services.Xml.BXXmlHelper;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Per-instance state is the context, the section list used to link items to groups, and the
	/// running sort index for new sections; the custom field, enum and VAT caches are static and
	/// are shared by every instance and every import in the process.
	/// </summary>
	public class BXCmlImport
	{
		#region Consts & Class members

		/// <summary>
		/// Working directory for file names that are not app-relative: the configured upload folder
		/// plus a fixed sub-folder, with a trailing slash so that VirtualPathUtility.Combine with a
		/// bare file name lands inside it. It is built on the first read and reused afterwards.
		/// </summary>
		public static string UploadPath
		{
			get
			{
				if (uploadPath == null)
				{
					uploadPath = VirtualPathUtility.Combine(BXConfigurationUtility.Options.UploadFolderPath, "1c_catalog");
					uploadPath = VirtualPathUtility.AppendTrailingSlash(uploadPath);
				}
				return uploadPath;
			}
		}

		/// <summary>
		/// Decides whether imported text is stored as Html or Text by matching a tag, a numeric
		/// entity or a lower-case named entity. For example "a &amp;amp; b" and
		/// "&lt;b&gt;x&lt;/b&gt;" match and give Html, while "5 &lt; 6" does not match because
		/// "&lt;" must be followed directly by a word character.
		/// </summary>
		private static Regex htmlRegex = new Regex(@"(?:</?\w+[^>]*>)|(?:\&\#\d+;)|(?:\&[a-z]+;)", RegexOptions.Compiled);

		/// <summary>
		/// Stays null until UploadPath is first read.
		/// </summary>
		private static string uploadPath = null;

		#region Enums
		/// <summary>
		/// Lock object guarding every read and write of enums.
		/// </summary>
		private static object enumSync = new object();
		/// <summary>
		/// Enum values per custom field id, filled lazily by GetEnumList and dropped per field by
		/// RemoveEnumList; null until the first lookup.
		/// </summary>
		private static Dictionary<int, List<BXCustomFieldEnum>> enums = null;
		#endregion

		#region Custom Fields Methods
		/// <summary>
		/// Lock object serialising cache misses and additions in customFields.
		/// </summary>
		private static object customFieldSync = new object();
		/// <summary>
		/// Custom field collections keyed by the custom-field key of a block, as returned by
		/// BXIBlockElement.GetCustomFieldsKey; lookups by name or XmlId go through this cache
		/// rather than the database.
		/// </summary>
		private static Dictionary<string, BXCustomFieldCollection> customFields = null;
		#endregion

		#region VAT
		/// <summary>
		/// All VAT rates ordered by id; null means the next GetVATRates call reloads them, which
		/// AddVATRate forces after saving a new rate.
		/// </summary>
		private static BXCatalogVATRateCollection vatRates = null;
		private static object vatRateSync = new object();
		#endregion

		#endregion

		#region Class members

		/// <summary>
		/// Backing field for Context; it is used only when a method is handed a null context.
		/// </summary>
		private BXCmlImportContext context;
		/// <summary>
		/// Sections of the current block holding only ID and XmlId, loaded by ProcessCatalogItems
		/// and searched by InnerProcessCatalogItem to attach elements to groups by XmlId.
		/// </summary>
		private BXIBlockSectionCollection blockSections;
		/// <summary>
		/// Starts at 100; InnerProcessSections resets it from the highest existing sort in the
		/// block and hands it to new sections in steps of 10.
		/// </summary>
		private int currentSectionSortIndex = 0x0064;
		#endregion

		#region Class properties

		/// <summary>
		/// Lazily creates an empty context, so calls without a caller-supplied context share one
		/// instance for the lifetime of this importer.
		/// </summary>
		public BXCmlImportContext Context
		{
			get
			{
				if (context == null)
					context = new BXCmlImportContext();
				return context;
			}
		}

		public int CurrentSectionSortIndex
		{
			get { return currentSectionSortIndex; }
			// Negative values are clamped, so setting -5 stores 0.
			set { currentSectionSortIndex = value < 0 ? 0 : value; }
		}

		/// <summary>
		/// Set by ProcessCatalogItems before items are read; if it is null, InnerProcessCatalogItem
		/// leaves elements without sections.
		/// </summary>
		public BXIBlockSectionCollection BlockSections
		{
			get { return blockSections; }
			set { blockSections = value; }
		}

		#endregion

		#region Class .ctors

		#endregion

		#region Main Methods

		/// <summary>
		/// Runs one import call over settings.FileNames. Pass the same context on each call so that
		/// ImportId, block ids and Progress survive, letting an iterative import continue where the
		/// previous call stopped. The import record is deleted only once the offers item stage
		/// reports completion.
		/// </summary>
		public void Process(BXCmlImportSettings settings, BXCmlImportContext context)
		{
			// validate parameters

			if (settings == null)
				throw new ArgumentNullException("settings");

			// A null context falls back to the lazily created Context, so repeated calls on one
			// importer continue the same import.
			if (context == null)
				context = this.Context;

			// prepare tables for load

			using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportPrepareTables", CommandType.StoredProcedure))
			{
				// The preparation procedure runs on every call, before any import record is read
				// or created.
				dbCommand.ExecuteNonQuery();
			}

			// A new import record is created only when the context has none yet; a resumed call
			// keeps its id, so sections and elements registered earlier still count as seen.
			if (context.ImportId <= 0)
			{
				using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportCreate", CommandType.StoredProcedure))
				{
					context.ImportId = Convert.ToInt32(dbCommand.ExecuteScalar());
				}
			}

			// proccess files

			foreach (string fileName in settings.FileNames)
			{
				// Empty entries in the file list are ignored.
				if (string.IsNullOrEmpty(fileName))
					continue;

				// An app-relative name is split into file and folder. For example
				// "~/exchange/import.xml" gives CurrentFileName "import.xml" and WorkingDir
				// "~/exchange/".
				if (VirtualPathUtility.IsAppRelative(fileName))
				{
					context.CurrentFileName = VirtualPathUtility.GetFileName(fileName);
					context.WorkingDir = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.GetDirectory(fileName));

				}
				else
				{
					context.CurrentFileName = fileName;
					// Other names are taken as they stand and looked up in settings.DirectoryPath,
					// or in UploadPath when no directory is configured.
					context.WorkingDir = !String.IsNullOrEmpty(settings.DirectoryPath) ? VirtualPathUtility.AppendTrailingSlash(settings.DirectoryPath) : UploadPath;
				}

				// ProcessContext must run before the progress check below, because that check
				// compares against the ContentType it sets.
				this.ProcessContext(context, settings);

				// A different file or content type than the stored progress means a fresh stage.
				// Progress is reset to Intermediate with zero processed, so the item stages start
				// from the first item instead of skipping.
				if (!string.Equals(context.Progress.FileName, context.CurrentFileName, StringComparison.InvariantCultureIgnoreCase) || context.Progress.ContentType != context.ContentType)
				{
					// if current content type is new - reset progress

					context.Progress.FileName = context.CurrentFileName;
					context.Progress.ContentType = context.ContentType;
					context.Progress.Stage = BXCmlImportStage.Intermediate;
					context.Progress.Status = string.Empty;
					context.Progress.Processed = 0;
					context.Progress.IsStageCompleted = false;
				}

				// When a resumed call already stands at the CatalogItems stage, the structure
				// stages are not rerun; ProcessCatalogItems then relies on the BlockId kept in the
				// context and throws if it is missing.
				if (context.ContentType == BXCmlContentType.Catalog)
				{
					if (context.Progress.Stage != BXCmlImportStage.CatalogItems)
					{
						this.ProcessCatalog(context, settings);
						this.ProcessSections(context, settings);
						this.ProcessProperties(context, settings);
					}

					this.ProcessCatalogItems(context, settings);
				}
				else if (context.ContentType == BXCmlContentType.Offers)
				{
					// Price types are loaded only when the offers item stage has not started, so
					// resumed calls go straight on to the offers.
					if (context.Progress.Stage != BXCmlImportStage.SKUItems)
						this.ProcessPriceTypes(context, settings);

					this.ProcessSKUItems(context, settings);
				}
			}

			// delete import if finished

			if (context.Progress.Stage == BXCmlImportStage.SKUItems && context.Progress.IsStageCompleted)
			{
				// The import record and what was registered under it are removed only after the
				// offers stage completes; a run that ends after the catalog keeps the record.
				using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportDelete", CommandType.StoredProcedure))
				{
					dbCommand.AddParameter("@ImportId", SqlDbType.Int, context.ImportId);
					dbCommand.ExecuteNonQuery();
				}
			}

		}

		/// <summary>
		/// Convenience overload that uses the importer's own Context.
		/// </summary>
		public void Process(BXCmlImportSettings settings)
		{
			Process(settings, null);
		}

		/// <summary>
		/// Reads the root element's schema version, date, time, sum and quantity format attributes
		/// into context.Info, then fills the classifier and detects the content type. The file must
		/// exist under WorkingDir, otherwise InvalidOperationException is thrown before any
		/// reading.
		/// </summary>
		public void ProcessContext(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters

			if (context == null)
				context = this.Context;

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");

			// The virtual path is mapped to a physical one; a missing file stops the import with
			// an exception rather than skipping the file.
			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				// Each found attribute is read and the reader is moved back to the element with
				// MoveToElement, so the next MoveToAttribute lookup starts from the element again.
				if (reader.MoveToAttribute("ВерсияСхемы"))
				{
					context.Info.SchemaVersion = reader.Value;
					reader.MoveToElement();
				}

				if (reader.MoveToAttribute("ФорматДаты"))
				{
					context.Info.ParseDateFormat(reader.Value);
					reader.MoveToElement();
				}

				if (reader.MoveToAttribute("ФорматВремени"))
				{
					context.Info.ParseTimeFormat(reader.Value);
					reader.MoveToElement();
				}

				if (reader.MoveToAttribute("РазделительДатаВремя"))
				{
					context.Info.DateTimeSeparator = reader.Value;
					reader.MoveToElement();
				}

				// With no sum format attribute, only the decimal separator is taken from
				// settings.DefaultDecimalSeparator; the quantity format below follows the same
				// rule.
				if (reader.MoveToAttribute("ФорматСуммы"))
				{
					context.Info.SumFormatInfo.Parse(reader.Value);
					reader.MoveToElement();
				}
				else
				{
					context.Info.SumFormatInfo.DecimalSeparator = settings.DefaultDecimalSeparator;
				}

				if (reader.MoveToAttribute("ФорматКоличества"))
				{
					context.Info.QuantityFormatInfo.Parse(reader.Value);
					reader.MoveToElement();
				}
				else
				{
					context.Info.QuantityFormatInfo.DecimalSeparator = settings.DefaultDecimalSeparator;
				}
			}

			// Both calls below open their own reader from the start of the file, so their order
			// only matters in that the content type is decided last.
			this.ProcessClassifier(context, settings);
			this.ProcessContentType(context, settings);
		}

		/// <summary>
		/// Stores Ид and Наименование of the first Классификатор element in context.Classifier;
		/// either value becomes an empty string when its child is absent, and nothing is changed
		/// when there is no classifier.
		/// </summary>
		private void ProcessClassifier(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			if (context == null)
				context = this.Context;

			if (settings == null)
				throw new ArgumentNullException("settings");

			using (XmlReader reader = OpenXml(context, settings))
			{
				// ReadToDescendant searches the whole tree below the current node, not only direct
				// children.
				if (!reader.ReadToDescendant("Классификатор"))
					return;

				using (XmlReader xReader = reader.ReadSubtree())
				{
					xReader.MoveToContent();
					// The subtree is loaded into memory so that its child values can be read by
					// name.
					BXXmlElement xClassifier = new BXXmlElement(xReader);
					context.Classifier.Id = xClassifier.GetElementValueAsString("Ид", string.Empty);
					context.Classifier.Name = xClassifier.GetElementValueAsString("Наименование", string.Empty);
				}
			}
		}

		/// <summary>
		/// Sets context.ContentType to Catalog, Offers or Documents, checked in that priority, by
		/// looking for a Каталог, ПакетПредложений or Документ element anywhere in the document. It
		/// stays Unknown when none is found.
		/// </summary>
		private void ProcessContentType(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			if (context == null)
				context = this.Context;

			if (settings == null)
				throw new ArgumentNullException("settings");

			// Reset first so that a value left from a previous file cannot survive when no marker
			// element is found.
			context.ContentType = BXCmlContentType.Unknown;

			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				if (reader.ReadToDescendant("Каталог"))
				{
					context.ContentType = BXCmlContentType.Catalog;
				}
			}

			// A fresh reader is needed for each search because ReadToDescendant consumes the
			// stream up to its end when the name is not found.
			if (context.ContentType == BXCmlContentType.Unknown)
			{
				using (XmlReader reader = OpenXml(context, settings))
				{
					if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
						return;

					if (reader.ReadToDescendant("ПакетПредложений"))
					{
						context.ContentType = BXCmlContentType.Offers;
					}
				}
			}

			if (context.ContentType == BXCmlContentType.Unknown)
			{
				using (XmlReader reader = OpenXml(context, settings))
				{
					if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
						return;

					if (reader.ReadToDescendant("Документ"))
					{
						context.ContentType = BXCmlContentType.Documents;
					}
				}
			}
		}

		#endregion

		#region Catalog
		/// <summary>
		/// Finds or creates the info-block whose XmlId equals the catalog's Ид, updates its name,
		/// texts, captions, image and sites, and ensures a catalog row and the standard custom
		/// fields exist. It stores BlockId and LanguageId in the context, which every later catalog
		/// stage needs. It throws unless the content type is Catalog.
		/// </summary>
		public void ProcessCatalog(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			#region Prevalidation

			if (context == null)
				context = this.Context;

			if (context.ContentType != BXCmlContentType.Catalog)
				throw new InvalidOperationException(string.Format("BXCmlContentType: {0} is illegal in current context", context.ContentType.ToString("F")));

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			// The stage is marked started and not completed; it is marked completed only at the
			// end, so an early return leaves it incomplete.
			context.Progress.Stage = BXCmlImportStage.Catalog;
			context.Progress.IsStageCompleted = false;

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				if (!reader.ReadToDescendant("Каталог"))
					return;

				// Only the text "true", compared case-insensitively, makes the catalog
				// differential; when the attribute is absent, the value already in the context is
				// kept.
				if (reader.MoveToAttribute("СодержитТолькоИзменения"))
				{
					context.Catalog.Differential = string.Equals(reader.Value.ToUpperInvariant(), "TRUE", StringComparison.Ordinal);
					reader.MoveToContent();
				}

				// Empty defaults mean that a missing child element clears the corresponding block
				// property below, because those properties are assigned unconditionally.
				string ID = string.Empty;
				string name = string.Empty;
				string description = string.Empty;
				string code = string.Empty;
				string sectionsName = string.Empty;
				string sectionName = string.Empty;
				string elementsName = string.Empty;
				string elementName = string.Empty;
				int imageId = 0;
				bool indexContent = false;
				BXXmlElement xCaptions = null;

				// Steps from the Каталог start tag to its first child before matching children by
				// name.
				reader.Read();
				// Known child elements are read by name, non-element nodes are stepped over, and
				// any other element is skipped together with its subtree; the loop runs until the
				// reader reaches the end of the document.
				do
				{
					if (reader.NodeType != XmlNodeType.Element)
					{
						reader.Read();
					}
					else if (string.Equals(reader.Name, "Ид", StringComparison.Ordinal))
					{
						ID = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "Наименование", StringComparison.Ordinal))
					{
						name = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "Описание", StringComparison.Ordinal))
					{
						description = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксКод", StringComparison.Ordinal))
					{
						code = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксСортировка", StringComparison.Ordinal))
					{
						BXXmlHelper.ReadXmlElementInt32(reader, 0);
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксИндексироватьЭлементы", StringComparison.Ordinal))
					{
						indexContent = BXXmlHelper.ReadXmlElementBoolean(reader, false);
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксНазваниеРазделов", StringComparison.Ordinal))
					{
						sectionsName = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксНазваниеРаздела", StringComparison.Ordinal))
					{
						sectionName = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксНазваниеЭлементов", StringComparison.Ordinal))
					{
						elementsName = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксНазваниеЭлемента", StringComparison.Ordinal))
					{
						elementName = reader.ReadString();
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксКартинка", StringComparison.Ordinal))
					{
						// CombineWorkingPath returns null for an empty value or for a path outside
						// the working directory; LoadImage then returns 0, so the block ends up
						// with no image.
						imageId = LoadImage(CombineWorkingPath(context.WorkingDir, reader.ReadString()), string.Empty, string.Empty, false, 0, 0);
						reader.Read();
					}
					else if (string.Equals(reader.Name, "БитриксПодписи", StringComparison.Ordinal))
					{
						// The captions subtree is kept in memory and applied to the block after it
						// has been found or created.
						using (XmlReader xReader = reader.ReadSubtree())
						{
							xReader.MoveToContent();
							xCaptions = new BXXmlElement(xReader);
						}

						reader.Read();
					}
					else
					{
						// Skip moves past the whole unknown element, so a nested element with a
						// matching name inside it is never read as a catalog property.
						reader.Skip();
					}

				} while (!reader.EOF);

				// prepare info-block
				BXFilter filter = new BXFilter(new BXFilterItem(BXIBlock.Fields.XmlId, BXSqlFilterOperators.Equal, (object)ID));
				// The block is looked up by XmlId within the configured sites, or within the
				// default site when none are configured.
				if (settings.SiteList.Count > 0)
					filter.Add(new BXFilterItem(BXIBlock.Fields.Sites.SiteId, BXSqlFilterOperators.In, settings.SiteList));
				else
					filter.Add(new BXFilterItem(BXIBlock.Fields.Sites.SiteId, BXSqlFilterOperators.Equal, BXSite.DefaultSite.Id));
				// The configured type id is copied into the context, and any value of zero or more
				// also restricts the search to that type.
				if ((context.BlockTypeId = settings.BlockTypeId) >= 0)
					filter.Add(new BXFilterItem(BXIBlock.Fields.Type.ID, BXSqlFilterOperators.Equal, context.BlockTypeId));
				// Only the first match is used when several blocks share the XmlId.
				BXIBlockCollection iBlocks = BXIBlock.GetList(filter, null, null, new BXQueryParams(BXPagingOptions.Top(1)));

				BXIBlock iBlock = null;
				BXIBlockType iBlockType;
				BXIBlockTypeCollection iBlockTypes;
				// An existing block keeps its own type, and the context adopts that type for later
				// stages such as the offers block.
				if (iBlocks.Count > 0)
				{
					iBlock = iBlocks[0];
					context.BlockTypeId = iBlock.TypeId;
				}
				else
				{
					// Without a usable configured type, the type whose XmlId is CML_IMPORT is
					// reused, or created once, so that repeated imports share one type.
					if (context.BlockTypeId <= 0)
					{
						iBlockType = null;
						iBlockTypes = BXIBlockType.GetList(new BXFilter(new BXFilterItem(BXIBlockType.Fields.XmlId, BXSqlFilterOperators.Equal, "CML_IMPORT")), null, null, new BXQueryParams(BXPagingOptions.Top(1)));
						if (iBlockTypes.Count > 0)
							iBlockType = iBlockTypes[0];

						if (iBlockType == null)
						{
							// The new type gets a translation for every locale, using the module's
							// localized captions and falling back to fixed English texts where a
							// message is empty.
							iBlockType = new BXIBlockType("CMLImport", true, 100);
							iBlockType.XmlId = "CML_IMPORT";
							foreach (string lId in BXLoc.Locales)
							{
								string blockTypeName = BXCatalogModule.GetMessageForLocale(lId, "CMLCatalogueBlockTypeName", false);
								string blockSectionName = BXCatalogModule.GetMessageForLocale(lId, "CMLCatalogueBlockSectionName", false);
								string blockElementName = BXCatalogModule.GetMessageForLocale(lId, "CMLCatalogueBlockElementName", false);

								iBlockType.Translations.Add(new BXIBlockType.BXInfoBlockTypeLang(
									lId,
									blockTypeName.Length > 0 ? blockTypeName : "CML Catalues",
									blockSectionName.Length > 0 ? blockSectionName : "Group",
									blockElementName.Length > 0 ? blockElementName : "Product"));
							}

							iBlockType.Save();
						}

						context.BlockTypeId = iBlockType.Id;
					}

					// A new block is only built here; it is saved below once its properties and
					// sites are set.
					iBlock = new BXIBlock();
					iBlock.TypeId = context.BlockTypeId;
					iBlock.XmlId = ID;
				}

				// Name and description are changed only when present and non-empty, so a file
				// without them keeps the existing values.
				if (!string.IsNullOrEmpty(name))
					iBlock.Name = name.Trim();

				if (!string.IsNullOrEmpty(description))
				{
					iBlock.Description = description.Trim();
					iBlock.DescriptionType = htmlRegex.IsMatch(iBlock.Description) ? BXTextType.Html : BXTextType.Text;
				}

				// These values are assigned even when empty, so a missing child element clears
				// what was stored before.
				iBlock.Code = code;
				iBlock.IndexContent = indexContent;
				iBlock.SectionsName = sectionsName;
				iBlock.SectionName = sectionName;
				iBlock.ElementsName = elementsName;
				iBlock.ElementName = elementName;
				iBlock.ImageId = imageId;

				// Each caption entry is matched by its Ид text to one caption property; entries
				// with another Ид, or without a Значение child, are ignored.
				if (xCaptions != null)
				{
					string s;

					foreach (BXXmlElement xCaption in xCaptions.Elements)
					{
						if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "ELEMENT_NAME", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.ElementName = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "ELEMENTS_NAME", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.ElementsName = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "ELEMENT_ADD", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.AddElement = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "ELEMENT_EDIT", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.ModifyingElement = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "ELEMENT_DELETE", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.DeleteElement = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "SECTION_NAME", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.SectionName = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "SECTIONS_NAME", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.SectionsName = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "SECTION_ADD", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.AddSection = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "SECTION_EDIT", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.ModifyingSection = s;
						else if (string.Equals(xCaption.GetElementValueAsString("Ид", string.Empty), "SECTION_DELETE", StringComparison.Ordinal) && xCaption.TryGetElementValueAsString("Значение", out s))
							iBlock.CaptionsInfo.DeleteSection = s;
					}
				}

				// The block is always activated, and its sites are rebuilt from settings.SiteList,
				// keeping only sites that exist.
				iBlock.Active = true;
				iBlock.Sites.Clear();
				foreach (string siteId in settings.SiteList)
				{
					if (null != BXSite.GetById(siteId))
					{
						iBlock.Sites.Add(siteId);
					}
				}

				// A block must have a site, so the default site is used when none of the
				// configured ones exist.
				if (iBlock.Sites.Count == 0)
				{
					iBlock.Sites.Add(BXSite.DefaultSite.Id);
				}

				// The first site's language becomes the language for every caption and
				// localization written later in this import, with the default site's language as
				// fallback.
				BXSite site = BXSite.GetById(iBlock.Sites[0].SiteId);
				context.LanguageId = (null != site) ? site.LanguageId : BXSite.DefaultSite.LanguageId;

				// The block must be saved before its id is read for the context and the catalog
				// row.
				iBlock.Save();

				context.BlockId = iBlock.Id;

				// prepare catalog

				BXCatalog catalog = BXCatalog.GetById(iBlock.Id);
				// A catalog row with the same id as the block is created only when missing; an
				// existing catalog keeps its settings.
				BXCatalogVATRateCollection vatRates;
				if (null == catalog)
				{
					catalog = new BXCatalog();
					catalog.Id = iBlock.Id;
					catalog.CheckStockAvailability = true;
					// Picks among active VAT rates whose value is 0 or 18; with the descending
					// order, 18 wins when both exist, and the catalog gets no VAT rate when
					// neither exists.
					BXFilter vatRateFilter = new BXFilter(
						new BXFilterItem(BXCatalogVATRate.Fields.Active, BXSqlFilterOperators.Equal, true),
						new BXFilterOr(
						new BXFilterItem(BXCatalogVATRate.Fields.Value, BXSqlFilterOperators.Equal, (decimal)0),
						new BXFilterItem(BXCatalogVATRate.Fields.Value, BXSqlFilterOperators.Equal, (decimal)18)));
					BXOrderBy vatRateOrder = new BXOrderBy(new BXOrderByPair(BXCatalogVATRate.Fields.Value, BXOrderByDirection.Desc));
					vatRates = BXCatalogVATRate.GetList(vatRateFilter, vatRateOrder, new BXSelect(BXCatalogVATRate.Fields.Id), null);
					if (vatRates.Count > 0)
					{
						catalog.VATRateId = vatRates[0].Id;
					}
					catalog.Save();
				}

				// prepare custom field set

				#region Create custom properties if need
				BXParamsBag<object> fieldParams = new BXParamsBag<object>();
				// One parameter bag is reused for all fields below: BlockId is set once and the
				// other keys are overwritten before each call.
				fieldParams["BlockId"] = iBlock.Id;
				// Each standard property is created unless its code is listed in
				// settings.IgnoredCmlProperties; CreateCustomProprtyIfNeed returns an existing
				// field with that name or XmlId, so reruns add nothing.
				if (settings.IgnoredCmlProperties.IndexOf("CML2_BAR_CODE") < 0)
				{
					fieldParams["Code"] = "CML2_BAR_CODE";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = false;
					fieldParams["Descr"] = "ШтрихКод";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				if (settings.IgnoredCmlProperties.IndexOf("CML2_ARTICLE") < 0)
				{
					fieldParams["Code"] = "CML2_ARTICLE";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = false;
					fieldParams["Descr"] = "Артикул";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				if (settings.IgnoredCmlProperties.IndexOf("CML2_ATTRIBUTES") < 0)
				{
					fieldParams["Code"] = "CML2_ATTRIBUTES";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = true;
					fieldParams["Descr"] = "Характеристики";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				if (settings.IgnoredCmlProperties.IndexOf("CML2_TRAITS") < 0)
				{
					fieldParams["Code"] = "CML2_TRAITS";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = true;
					fieldParams["Descr"] = "Реквизиты";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				if (settings.IgnoredCmlProperties.IndexOf("CML2_BASE_UNIT") < 0)
				{
					fieldParams["Code"] = "CML2_BASE_UNIT";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = false;
					fieldParams["Descr"] = "Базовая единица";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				if (settings.IgnoredCmlProperties.IndexOf("CML2_TAXES") < 0)
				{
					fieldParams["Code"] = "CML2_TAXES";
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = true;
					fieldParams["Descr"] = "Ставки налогов";
					CreateCustomProprtyIfNeed(context, fieldParams);
				}
				// MORE_PHOTO and FILES are created regardless of the ignore list;
				// InnerProcessCatalogItem writes attachments into FILES.
				fieldParams["Code"] = "MORE_PHOTO";
				fieldParams["TypeId"] = "Nordenex.System.File";
				fieldParams["Multiple"] = true;
				fieldParams["Descr"] = "Картинки";
				CreateCustomProprtyIfNeed(context, fieldParams);
				fieldParams["Code"] = "FILES";
				fieldParams["TypeId"] = "Nordenex.System.File";
				fieldParams["Multiple"] = true;
				fieldParams["Descr"] = "Файлы";
				CreateCustomProprtyIfNeed(context, fieldParams);
				#endregion
			}

			// Reached only when the Каталог element was found; every early return above leaves the
			// stage incomplete.
			context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.CatalogStructurePrepared");
			context.Progress.IsStageCompleted = true;
		}
		#endregion

		#region Price-Types
		/// <summary>
		/// Creates or updates one price type per ТипЦены element of the offer pack, keyed by its
		/// Ид. It records in context.PriceTypeInfos whether VAT is included in each type's prices,
		/// which InnerProcessSKU reads for every price. It throws unless the content type is
		/// Offers.
		/// </summary>
		public void ProcessPriceTypes(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			#region Prevalidation
			if (context == null)
				context = this.Context;

			if (context.ContentType != BXCmlContentType.Offers)
				throw new InvalidOperationException(string.Format("BXCmlContentType: {0} is illegal in current context", context.ContentType.ToString("F")));

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			context.Progress.Stage = BXCmlImportStage.PriceTypes;
			context.Progress.IsStageCompleted = false;

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				if (!reader.ReadToDescendant("ПакетПредложений"))
					return;

				// The price type list is searched for below the ПакетПредложений element; the
				// stage returns incomplete when either element is missing.
				if (!reader.ReadToDescendant("ТипыЦен"))
					return;

				// The whole price type list is read into memory before any database work starts.
				BXXmlElement xTypes = new BXXmlElement();

				using (XmlReader xReader = reader.ReadSubtree())
				{
					xReader.MoveToContent();
					xTypes.ReadFromXml(xReader);
				}

				// Sort values grow by 100 in file order, so three types get 100, 200 and 300.
				int sort = 0;
				// Every imported price type is made viewable by, and assigned to, the role named
				// Guest.
				BXRole[] roles = new BXRole[] { BXRoleManager.GetByName("Guest") };
				foreach (BXXmlElement xCatalogType in xTypes.GetElements("ТипЦены"))
				{
					// load required data
					string Id = xCatalogType.GetElementValueAsString("Ид", string.Empty);
					string name = xCatalogType.GetElementValueAsString("Наименование", string.Empty).Trim();
					string currencyCode = xCatalogType.GetElementValueAsString("Валюта", string.Empty);
					// An unknown currency code falls back to the national currency; the type is
					// skipped with a warning only when neither exists.
					BXCurrency priceCurrency = BXCurrency.GetByAlphaCode(currencyCode);
					if (null == priceCurrency)
						priceCurrency = BXCurrency.NationalCurrency;
					if (null == priceCurrency)
					{
						Log(string.Format(BXCatalogModule.GetMessageRaw("CMLImport.PriceTypeImportFailed"), name), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindCurrency"), currencyCode), BXLogMessageType.Warning);
						continue;
					}

					// Types are matched by XmlId, so a rerun updates the same record instead of
					// creating another.
					BXCatalogPriceType priceType = BXCatalogPriceType.GetByXmlId(Id);
					if (null == priceType)
					{
						priceType = new BXCatalogPriceType();
						priceType.XmlId = Id;
					}

					// set properties and store
					priceType.Code = name;
					// The display name doubles as the code, and the localization list is replaced
					// by a single entry in the import language.
					priceType.CurrencyId = priceCurrency.Id;
					priceType.LocalizationInfos = new BXCatalogPriceTypeLocalizationInfo[] { new BXCatalogPriceTypeLocalizationInfo(context.LanguageId, name) };
					priceType.SetAllowedToViewRoles(roles);
					priceType.SetAssignedToRoles(roles);
					priceType.Sort = sort += 100;

					priceType.Save();

					// VAT
					bool vatInPrice = settings.DefaultVATInPrice;
					// The first tax named НДС, compared after upper-casing, decides VAT inclusion
					// from УчтеноВСумме; without such a tax, or without that child,
					// settings.DefaultVATInPrice applies.
					foreach (BXXmlElement xTax in xCatalogType.GetElements("Налог"))
					{
						if (string.Equals(xTax.GetElementValueAsString("Наименование", string.Empty).ToUpperInvariant(), "НДС", StringComparison.InvariantCulture))
						{
							vatInPrice = xTax.GetElementValueAsBoolean("УчтеноВСумме", settings.DefaultVATInPrice);
							break;
						}
					}
					// Entries are appended on every call; they are not deduplicated against
					// earlier calls on the same context.
					context.PriceTypeInfos.Add(new BXCmlPriceTypeInfo(priceType, Id, vatInPrice));
				}
			}

			context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.CatalogPriceTypeLoadingCompleted");
			context.Progress.IsStageCompleted = true;
		}
		#endregion

		#region SKUItems

		/// <summary>
		/// Imports the Предложение elements of an offer pack. It first resolves the product block
		/// from ИдКаталога and finds, binds or creates the linked SKU block, then processes offers
		/// either all at once or in slices of settings.IterationLength, keeping the count in
		/// context.Progress. Every failure to find the root, the pack or the catalog is logged and
		/// ends the stage as unsuccessful but completed.
		/// </summary>
		public void ProcessSKUItems(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			#region Prevalidation
			if (context == null)
				context = this.Context;

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (context.ContentType != BXCmlContentType.Offers)
				throw new InvalidOperationException(string.Format("BXCmlContentType: {0} is illegal in current context", context.ContentType.ToString("F")));

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			// The stage is reset only on first entry, so a resumed call keeps IsStageCompleted and
			// Processed from the previous slice.
			if (context.Progress.Stage != BXCmlImportStage.SKUItems)
			{
				context.Progress.Stage = BXCmlImportStage.SKUItems;
				context.Progress.IsStageCompleted = false;
			}

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			// The pack header is read only when neither guid is known yet, which in iterative mode
			// means only on the first slice.
			if (context.OfferPack.Guid.Length == 0 && context.OfferPack.CatalogGuid.Length == 0)
			{
				#region Prepare - we have to define the catalog block
				using (XmlReader reader = OpenXml(context, settings))
				{
					if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					{
						Log(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailed"), BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindCommerceInfoElement"), BXLogMessageType.Error);
						context.Progress.IsSuccessful = false;
						context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindCommerceInfoElement");
						context.Progress.IsStageCompleted = true;
						return;
					}

					if (!reader.ReadToDescendant("ПакетПредложений"))
					{
						Log(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailed"), BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindOfferPackElement"), BXLogMessageType.Error);
						context.Progress.IsSuccessful = false;
						context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindOfferPackElement");
						context.Progress.IsStageCompleted = true;
						return;
					}

					// Only the text "true", compared case-insensitively, marks the pack
					// differential; an absent attribute explicitly clears it.
					if (reader.MoveToAttribute("СодержитТолькоИзменения"))
					{
						context.OfferPack.Differential = string.Equals(reader.Value.ToUpperInvariant(), "TRUE", StringComparison.Ordinal);
						reader.MoveToContent();
					}
					else
					{
						context.OfferPack.Differential = false;
					}

					// Scans the pack's children for Ид, ИдКаталога and Наименование, skipping
					// every other element with its subtree, and stops as soon as all three have
					// been seen so that the offer list is not walked.
					reader.Read();
					bool foundId = false;
					bool foundCatalogId = false;
					bool foundName = false;
					do
					{
						if (foundId && foundCatalogId && foundName)
							break;

						if (reader.NodeType != XmlNodeType.Element)
						{
							reader.Read();
						}
						else if (string.Equals(reader.Name, "Ид", StringComparison.Ordinal))
						{
							context.OfferPack.Guid = reader.ReadString();
							foundId = true;
							reader.Read();
						}
						else if (string.Equals(reader.Name, "ИдКаталога", StringComparison.Ordinal))
						{
							context.OfferPack.CatalogGuid = reader.ReadString();
							foundCatalogId = true;
							reader.Read();
						}
						else if (string.Equals(reader.Name, "Наименование", StringComparison.Ordinal))
						{
							context.OfferPack.Name = reader.ReadString();
							foundName = true;
							reader.Read();
						}
						else
						{
							reader.Skip();
						}

					} while (!reader.EOF);
				}
				#endregion
			}

			// Block resolution runs until both ids are known; after that, later slices reuse the
			// ids stored in the context.
			if (context.BlockId == 0 || context.SKUBlockId == 0)
			{
				#region Define the catalog block
				// The product block is found by the pack's catalog guid, optionally restricted to
				// the configured type when it is greater than zero; without a catalog guid, the
				// BlockId already in the context is used.
				if (context.OfferPack.CatalogGuid.Length > 0)
				{
					BXFilter filter = new BXFilter(new BXFilterItem(BXIBlock.Fields.XmlId, BXSqlFilterOperators.Equal, (object)context.OfferPack.CatalogGuid));
					if ((context.BlockTypeId = settings.BlockTypeId) > 0)
						filter.Add(new BXFilterItem(BXIBlock.Fields.Type.ID, BXSqlFilterOperators.Equal, context.BlockTypeId));

					BXIBlockCollection iBlocks = BXIBlock.GetList(filter, null, new BXSelect(BXIBlock.Fields.ID, BXIBlock.Fields.Type.ID), new BXQueryParams(BXPagingOptions.Top(1)));
					if (iBlocks.Count == 0)
					{
						// No match clears both ids, which leads to the failure below.
						context.BlockId = context.BlockTypeId = 0;
					}
					else
					{
						context.BlockId = iBlocks[0].Id;
						context.BlockTypeId = iBlocks[0].TypeId;
					}
				}

				// The offers cannot be stored unless the product block is also a catalog;
				// otherwise the failure is logged with the pack name and block id.
				BXCatalog catalog = context.BlockId > 0 ? BXCatalog.GetById(context.BlockId) : null;
				if (null == catalog)
				{
					string msg = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailedCouldNotFindCatalog"), context.OfferPack.Name, context.BlockId.ToString());
					Log(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailed"), msg, BXLogMessageType.Error);
					context.Progress.IsSuccessful = false;
					context.Progress.Status = msg;
					context.Progress.IsStageCompleted = true;
					return;
				}

				#region Load or Create SKU Block
				BXCatalog skuCatalog = null;
				BXIBlock skuBlock = null;

				#region Load current SKU
				// An SKU catalog already linked to the product catalog is reused, but its
				// info-block must still exist.
				skuCatalog = catalog.GetSKUCatalog();
				if (null != skuCatalog)
				{
					skuBlock = skuCatalog.IBlock;

					if (null == skuBlock)
					{
						string msg = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailedCouldNotFindIBlock"), context.OfferPack.Name, skuCatalog.IBlockId.ToString());
						Log(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailed"), msg, BXLogMessageType.Error);
						context.Progress.IsSuccessful = false;
						context.Progress.Status = msg;
						context.Progress.IsStageCompleted = true;
						return;
					}
				}
				#endregion

				// With no linked SKU catalog, a block whose XmlId equals the pack's Ид, within the
				// current type and the configured sites, is adopted.
				if (null == skuBlock)
				{
					#region Try to bind to existing block
					if (!string.IsNullOrEmpty(context.OfferPack.Guid))
					{
						BXFilter filter = new BXFilter(new BXFilterItem(BXIBlock.Fields.XmlId, BXSqlFilterOperators.Equal, (object)context.OfferPack.Guid));
						if (context.BlockTypeId >= 0)
							filter.Add(new BXFilterItem(BXIBlock.Fields.Type.ID, BXSqlFilterOperators.Equal, context.BlockTypeId));
						if (settings.SiteList.Count > 0)
							filter.Add(new BXFilterItem(BXIBlock.Fields.Sites.SiteId, BXSqlFilterOperators.In, settings.SiteList));

						BXIBlockCollection iBlocks = BXIBlock.GetList(filter, null, null, new BXQueryParams(BXPagingOptions.Top(1)));
						if (iBlocks.Count > 0)
						{
							skuBlock = iBlocks[0];
						}
					}
					#endregion
				}

				// Otherwise a new block of the product block's type is created, with the pack's Ид
				// as XmlId.
				if (null == skuBlock)
				{
					#region Create Block
					skuBlock = new BXIBlock();
					skuBlock.TypeId = context.BlockTypeId;
					skuBlock.XmlId = context.OfferPack.Guid;
					#endregion
				}

				// The pack name replaces the block name only when present; sites are then rebuilt
				// as for the product block.
				if (context.OfferPack.Name.Length > 0)
					skuBlock.Name = context.OfferPack.Name;

				skuBlock.Sites.Clear();
				foreach (string siteId in settings.SiteList)
				{
					if (null != BXSite.GetById(siteId))
					{
						skuBlock.Sites.Add(siteId);
					}
				}

				if (skuBlock.Sites.Count == 0)
				{
					skuBlock.Sites.Add(BXSite.DefaultSite.Id);
				}

				// As in ProcessCatalog, the first site's language becomes the import language.
				BXSite site = BXSite.GetById(skuBlock.Sites[0].SiteId);
				context.LanguageId = (null != site) ? site.LanguageId : BXSite.DefaultSite.LanguageId;

				// The SKU block must be saved before its id is used for the catalog row and the
				// link.
				skuBlock.Save();

				// The catalog row is created or reused for the SKU block and linked to the product
				// catalog only when the block differs from the previously linked SKU catalog.
				if (null == skuCatalog || skuCatalog.Id != skuBlock.Id)
				{
					if (null == (skuCatalog = BXCatalog.GetById(skuBlock.Id)))
					{
						skuCatalog = new BXCatalog();
					}

					skuCatalog.Id = skuBlock.Id;
					skuCatalog.Save();

					catalog.SetSKUCatalog(skuCatalog.Id);
				}

				#endregion
				context.SKUBlockId = skuBlock.Id;
				#endregion
			}

			// Iterative mode applies only when it is enabled and the stored progress belongs to
			// this file and content type, which Process guarantees by resetting progress
			// beforehand.
			bool iterative = settings.EnableIterativeProcessing && string.Equals(context.Progress.FileName, context.CurrentFileName ,StringComparison.InvariantCultureIgnoreCase) && context.Progress.ContentType == context.ContentType;
			using (XmlReader reader = OpenXml(context, settings))
			{
				// This check requires the root to be an element named КоммерческаяИнформация and
				// otherwise ends the stage as unsuccessful.
				if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
				{
					Log(BXCatalogModule.GetMessageRaw("CMLImport.OffersImportFailed"), BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindCommerceInfoElement"), BXLogMessageType.Error);
					context.Progress.IsSuccessful = false;
					context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.CouldNotFindCommerceInfoElement");
					context.Progress.IsStageCompleted = true;
					return;
				}

				// Positions the reader on the first offer; without a Предложения element or any
				// offer, the call returns without marking the stage completed.
				if (!reader.ReadToDescendant("Предложения") || !reader.ReadToDescendant("Предложение"))
					return;

				// Offers handled by earlier slices are skipped by sibling count. For example, with
				// Processed 200 the reader advances 200 siblings and the first processed offer is
				// the 201st.
				if (iterative && context.Progress.Processed > 0)
				{
					// skip previously processed
					for (int i = 0, count = context.Progress.Processed; i < count; i++)
					{
						if (!reader.ReadToNextSibling("Предложение"))
							break;
					}
				}

				// index counts offers handled in this call only; in iterative mode it is added to
				// Processed below.
				int index = 0;
				if (reader.NodeType == XmlNodeType.Element)
				{
					do
					{
						// Each offer is loaded as its own subtree, so only one offer is held in
						// memory at a time.
						using (XmlReader xReader = reader.ReadSubtree())
						{
							xReader.MoveToContent();
							BXXmlElement xElement = new BXXmlElement(xReader);
							this.InnerProcessSKU(xElement, context, settings);
						}

						++index;
						// In iterative mode a slice ends after settings.IterationLength offers,
						// leaving the rest for the next call.
						if (iterative && index >= settings.IterationLength)
						{
							break;
						}
					} while (reader.ReadToNextSibling("Предложение"));
				}

				// A slice that handled no offers marks the stage completed. For example, with
				// IterationLength 100 and 250 offers, calls add 100, 100 and 50 to Processed, and
				// a fourth call finds nothing and completes the stage with Processed 250.
				if (iterative)
				{
					if (!(context.Progress.IsStageCompleted = index == 0))
					{
						context.Progress.Processed += index;
						context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.SkuLoadingProgress"), context.Progress.Processed.ToString());
					}
					else
					{
						context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.SkuLoadingCompleted"), context.Progress.Processed.ToString());
					}
				}
				else
				{
					// Without iteration, one call handles every offer and completes the stage.
					context.Progress.IsStageCompleted = true;
					context.Progress.Processed = index;
					context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.SkuLoadingCompleted"), context.Progress.Processed.ToString());
				}
			}
		}

		/// <summary>
		/// Imports one Предложение: splits its Ид into product and offer parts, stores
		/// characteristics as numbered text fields, saves the offer or product element, sets the
		/// catalog item quantity, and upserts one price per price type. Problems with the offer or
		/// one of its prices are logged as warnings and skip only that offer or price.
		/// </summary>
		private void InnerProcessSKU(BXXmlElement xElement, BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Prevalidation
			if (null == xElement)
				throw new ArgumentNullException("xElement");

			if (context == null)
				context = this.Context;

			if (context.BlockId <= 0)
				throw new InvalidOperationException("Could not find BlockId");

			if (context.SKUBlockId <= 0)
				throw new InvalidOperationException("Could not find SKUBlockId");

			if (context.ContentType != BXCmlContentType.Offers)
				throw new InvalidOperationException(string.Format("BXCmlContentType: {0} is illegal in current context", context.ContentType.ToString("F")));

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion
			// "<?>" stands in for a missing name only in log messages.
			string name = xElement.GetElementValueAsString("Наименование", "<?>");
			string lGuid;
			// Offers without a non-empty Ид are logged and skipped.
			if (!xElement.TryGetElementValueAsString("Ид", out lGuid) || string.IsNullOrEmpty(lGuid))
			{
				Log(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailedCouldNotFindId"), name), BXLogMessageType.Warning);
				return;
			}

			string productGuid = lGuid;
			string offerGuid = string.Empty;

			// An Ид with "#" names a trade offer of a product. For example "abc#x1" gives product
			// guid "abc", and the whole "abc#x1" becomes the SKU element's XmlId; without "#", the
			// Ид names the product itself.
			int id = lGuid.IndexOf('#');
			if (id >= 0)
			{
				productGuid = lGuid.Substring(0, id);
				offerGuid = lGuid;
			}

			// An Ид starting with "#", such as "#x1", leaves an empty product guid and is
			// rejected.
			if (productGuid.Length == 0)
			{
				Log(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailedInvalidId"), name, lGuid), BXLogMessageType.Warning);
				return;
			}

			Dictionary<string, string> customValues = null;
			// Characteristics become text fields on the SKU block for trade offers, or on the
			// product block otherwise.
			BXXmlElement[] xCharacteristics = xElement.GetElements("ХарактеристикиТовара/ХарактеристикаТовара");
			if (xCharacteristics.Length > 0)
			{
				int iblockId = offerGuid.Length > 0 ? context.SKUBlockId : context.BlockId;

				customValues = new Dictionary<string, string>();
				BXParamsBag<object> fieldParams = new BXParamsBag<object>();
				for (int i = 0; i < xCharacteristics.Length; i ++)
				{
					BXXmlElement xChar = xCharacteristics[i];
					string propName = xChar.GetElementValueAsString("Наименование", string.Empty);
					string propValue = xChar.GetElementValueAsString("Значение", string.Empty);
					fieldParams["BlockId"] = iblockId;
					// Fields are matched by position, not by name. For example the second
					// characteristic always goes to CML2_SKU_PROP_2, and its Наименование is only
					// used as the label when that field is first created.
					fieldParams["Code"] = "CML2_SKU_PROP_" + (i + 1).ToString();
					fieldParams["TypeId"] = "Nordenex.System.Text";
					fieldParams["Multiple"] = false;
					fieldParams["Descr"] = propName;
					BXCustomField field = CreateCustomProprtyIfNeed(context, fieldParams);
					// Values are keyed by the field's stored name and applied after the target
					// element is known.
					customValues[field.Name] = propValue;
				}
			}

			// The product must already exist from the catalog import; offers are never allowed to
			// create products.
			BXIBlockElement productElement = ResolveBlockElement(productGuid, context.BlockId, false);
			if (null == productElement)
			{
				Log(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.OfferImportFailedCouldNotFindIBlockElement"), name, productGuid), BXLogMessageType.Warning);
				return;
			}

			// A trade offer's element is created in the SKU block when missing, and it is active
			// unless Статус equals "Удален" ignoring case.
			BXIBlockElement skuElement = offerGuid.Length > 0 ? ResolveBlockElement(offerGuid, context.SKUBlockId, true) : null;
			if (null != skuElement)
			{
				skuElement.Name = xElement.GetElementValueAsString("Наименование", string.Empty);
				skuElement.Active = !string.Equals(xElement.GetElementValueAsString("Статус", string.Empty), "Удален", StringComparison.OrdinalIgnoreCase);
			}

			// Characteristic values and the quantity go to the SKU element when there is one,
			// otherwise to the product element.
			BXIBlockElement element = skuElement ?? productElement;
			if (customValues != null)
			{
				foreach (KeyValuePair<string, string> pair in customValues)
					element.CustomPublicValues[pair.Key] = pair.Value;
			}
			element.Save();

			// Registration under the import id marks the element as seen in this import.
			RegisterBlockElement(context.ImportId, element.Id);

			string priceName;
			string priceTypeGuid;
			string priceCurrencyAlphaCode;
			decimal magnitude;
			decimal priceValue;
			decimal minQuantity;
			BXCatalogPriceType priceType;
			BXCurrency priceCurrency;
			BXCatalogPrice price;
			BXCmlPriceTypeInfo priceTypeInfo;
			NumberFormatInfo numberInfo;

			// Quantity, coefficient and minimum quantity are parsed with the quantity decimal
			// separator, and unit prices with the sum separator; group separators are not
			// accepted.
			numberInfo = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
			numberInfo.NumberGroupSeparator = string.Empty;
			numberInfo.NumberDecimalSeparator = context.Info.QuantityFormatInfo.DecimalSeparator;

			NumberFormatInfo numberInfo2;
			numberInfo2 = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
			numberInfo2.NumberGroupSeparator = string.Empty;
			numberInfo2.NumberDecimalSeparator = context.Info.SumFormatInfo.DecimalSeparator;

			// catalog item
			BXCatalogItem item = ResolveCatalogItem(element.Id, element.IBlockId, true);

			// The parsed quantity is rounded to an int with banker's rounding, so 2.5 becomes 2
			// and 3.7 becomes 4; a missing value gives 0.
			item.Quantity = Convert.ToInt32(xElement.GetElementValueAsDouble("Количество", NumberStyles.Float, numberInfo, 0));

			item.Save();

			// A trade offer's catalog item is linked to its product's element id after the item
			// has been saved.
			if (element == skuElement)
				item.SetProductId(productElement.Id, null);

			// Each price is checked for a type id, a known price type and a currency, in that
			// order, and is skipped with a warning at the first failure.
			foreach (BXXmlElement xPrice in xElement.GetElements("Цены/Цена"))
			{
				priceName = xPrice.GetElementValueAsString("Представление", "<?>");
				priceTypeGuid = xPrice.GetElementValueAsString("ИдТипаЦены", string.Empty);
				priceCurrencyAlphaCode = xPrice.GetElementValueAsString("Валюта", string.Empty);
				// Defaults are 1 for coefficient and minimum quantity and 0 for the unit price.
				magnitude = xPrice.GetElementValueAsDecimal("Коэффициент", NumberStyles.Float, numberInfo, (decimal)1);
				priceValue = xPrice.GetElementValueAsDecimal("ЦенаЗаЕдиницу", NumberStyles.Float, numberInfo2, (decimal)0);
				minQuantity = xPrice.GetElementValueAsDecimal("МинКоличество", NumberStyles.Float, numberInfo, (decimal)1);

				if (priceTypeGuid.Length == 0)
				{
					Log(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailedCouldNotFindTypeId"), priceName, lGuid), BXLogMessageType.Warning);
					continue;
				}
				// Price types are looked up in the database by XmlId, so types saved by an earlier
				// call still resolve.
				priceType = BXCatalogPriceType.GetByXmlId(priceTypeGuid);
				if (null == priceType)
				{
					Log(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailedCouldNotFindType"), priceName, priceTypeGuid), BXLogMessageType.Warning);
					continue;
				}

				// As for price types, an unknown currency falls back to the national currency.
				priceCurrency = BXCurrency.GetByAlphaCode(priceCurrencyAlphaCode);
				if (null == priceCurrency)
					priceCurrency = BXCurrency.NationalCurrency;
				if (null == priceCurrency)
				{
					Log(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailed"), string.Format(BXCatalogModule.GetMessageRaw("CMLImport.PriceImportFailedCouldNotFindCurrency"), priceName, priceCurrencyAlphaCode), BXLogMessageType.Warning);
					continue;
				}

				// There is one price per item and price type; an existing one is overwritten.
				price = BXCatalogPrice.GetPrice(item.Id, priceType.Id);
				if (null == price)
				{
					price = new BXCatalogPrice();
					price.ItemId = item.Id;
					price.PriceTypeId = priceType.Id;
				}

				price.CurrencyId = priceCurrency.Id;
				// The stored value is the unit price times the coefficient. For example "12,50"
				// with coefficient 2 gives 25.00.
				price.Value = priceValue * magnitude;
				// The minimum quantity is rounded to an int the same way as the quantity, so 1.5
				// becomes 2.
				price.QuantityFrom = Convert.ToInt32(minQuantity);

				// VAT inclusion comes from the price type info recorded by ProcessPriceTypes in
				// this context, otherwise from settings.DefaultVATInPrice.
				priceTypeInfo = context.GetPriceTypeIfoByGuid(priceTypeGuid);
				price.VATIncluded = null != priceTypeInfo ? priceTypeInfo.VATInPrice : settings.DefaultVATInPrice;

				price.Save();
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Turns each Свойство of the classifier into a custom field of the catalog block, matched
		/// by БитриксКод name or by XmlId, and fills enumeration variants. Type and multiplicity
		/// are set only for fields created here; existing fields keep them. It needs BlockId and
		/// LanguageId from ProcessCatalog.
		/// </summary>
		public void ProcessProperties(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Prevalidation
			if (context == null)
				context = this.Context;

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			context.Progress.Stage = BXCmlImportStage.Properties;
			context.Progress.IsStageCompleted = false;

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			BXXmlElement xProperties = new BXXmlElement();
			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				if (!reader.ReadToDescendant("Классификатор"))
					return;

				if (!reader.ReadToDescendant("Свойства"))
					return;

				using (XmlReader xReader = reader.ReadSubtree())
				{
					xReader.MoveToContent();
					xProperties.ReadFromXml(xReader);
				}
			}

			// Every property is saved in the same pass as its enum values; there is no batching
			// across properties.
			foreach (BXXmlElement xProperty in xProperties.GetElements("Свойство"))
			{
				// load required data
				string ID = xProperty.GetElementValueAsString("Ид", string.Empty);
				// These ids are mapped onto built-in element fields by InnerProcessCatalogItem, so
				// no custom field is created for them.
				if (string.Equals("CML2_ACTIVE", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_SORT", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_CODE", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_ACTIVE_FROM", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_ACTIVE_TO", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_PREVIEW_TEXT", ID, StringComparison.Ordinal)
					|| string.Equals("CML2_PREVIEW_PICTURE", ID, StringComparison.Ordinal))
				{
					// skip this property
					continue;
				}

				// The key ties the field to elements of the current catalog block.
				string customFieldKey = BXIBlockElement.GetCustomFieldsKey(context.BlockId);

				// Lookup order: the БитриксКод name first, then the XmlId, then a new field named
				// by БитриксКод or, failing that, by the Ид.
				string name = xProperty.GetElementValueAsString("БитриксКод", string.Empty);
				BXCustomField field = null;
				if (!string.IsNullOrEmpty(name))
				{
					field = GetCustomFieldByName(customFieldKey, name);
				}
				if (null == field)
				{
					field = GetCustomFieldByXmlId(customFieldKey, ID);
				}
				if (null == field)
				{
					field = new BXCustomField(customFieldKey, string.Empty, string.Empty);
					field.Name = !string.IsNullOrEmpty(name) ? name : ID;
				}
				// The XmlId is always set to the Ид, so a field found by name is re-bound to this
				// property's id.
				field.XmlId = ID;

				// update field info
				string s;
				// Labels are replaced for the import language only; other languages keep theirs.
				if (xProperty.TryGetElementValueAsString("Наименование", out s))
				{
					BXCustomFieldLocalization l = new BXCustomFieldLocalization();
					l.EditFormLabel = l.ListColumnLabel = l.ListFilterLabel = s;
					field.Localization[context.LanguageId] = l;
				}
				bool b;
				// Multiplicity is taken only for new fields, because changing it on an existing
				// field would not match its stored values.
				if (xProperty.TryGetElementValueAsBoolean("Множественное", false, out b) && field.IsNew)
				{
					field.Multiple = b;
				}
				int key;
				// Sort is updated on existing fields as well.
				if (xProperty.TryGetElementValueAsInt32("БитриксСортировка", false, out key))
				{
					field.Sort = key;
				}
				// The one-letter type code maps S to Text, or to DateTime when the extension is
				// DateTime, L to Enumeration, E to element id, G to section id, F to File and N to
				// Int; other letters leave the type empty.
				if (field.IsNew && xProperty.TryGetElementValueAsString("БитриксТипСвойства", false, out s))
				{
					string t = xProperty.GetElementValueAsString("БитриксРасширениеТипа", string.Empty);
					#region TypeActions
					if (string.Equals(s, "S", StringComparison.OrdinalIgnoreCase))
					{
						if (string.Equals(t, "DateTime", StringComparison.OrdinalIgnoreCase))
						{
							field.CustomTypeId = "Nordenex.System.DateTime";
						}
						else
						{
							field.CustomTypeId = "Nordenex.System.Text";
						}
					}
					else if (string.Equals(s, "L", StringComparison.OrdinalIgnoreCase))
					{
						field.CustomTypeId = "Nordenex.System.Enumeration";
					}
					else if (string.Equals(s, "E", StringComparison.OrdinalIgnoreCase))
					{
						field.CustomTypeId = "Nordenex.IBlock.ElementId";
					}
					else if (string.Equals(s, "G", StringComparison.OrdinalIgnoreCase))
					{
						field.CustomTypeId = "Nordenex.IBlock.SectionId";
					}
					else if (string.Equals(s, "F", StringComparison.OrdinalIgnoreCase))
					{
						field.CustomTypeId = "Nordenex.System.File";
					}
					else if (string.Equals(s, "N", StringComparison.OrdinalIgnoreCase))
					{
						field.CustomTypeId = "Nordenex.System.Int";
					}
					#endregion
				}
				// Fields still without a type become Text.
				if (string.IsNullOrEmpty(field.CustomTypeId))
				{
					field.CustomTypeId = "Nordenex.System.Text";
				}
				object defaultValue;
				// The default value is converted for the field type: an Int that fails to parse
				// becomes 0, and a DateTime that fails becomes DateTime.MinValue, because the
				// failed parse leaves the out variable at its default.
				if (xProperty.TryGetElementValueAsString("БитриксЗначениеПоУмолчанию", false, out s))
				{
					defaultValue = null;
					if (string.Equals(field.CustomTypeId, "Nordenex.System.Int"))
					{
						int i;
						int.TryParse(s, out i);
						defaultValue = i;
					}
					else if (string.Equals(field.CustomTypeId, "Nordenex.System.DateTime"))
					{
						DateTime d;
						TryParseDateTime(s, context.Info, out d);
						defaultValue = d;
					}
					else
					{
						defaultValue = s;
					}

					field.SetDefaultValue(defaultValue);
				}
				if (xProperty.TryGetElementValueAsBoolean("БитриксПоискРазрешен", false, out b))
				{
					field.IsSearchable = b;
				}
				if (xProperty.TryGetElementValueAsBoolean("БитриксОбязательное", false, out b))
				{
					field.Mandatory = b;
				}
				if (xProperty.TryGetElementValueAsBoolean("БитриксФильтрРазрешен", false, out b))
				{
					field.ShowInFilter = BXCustomFieldFilterVisibility.ShowInCollapsedForm;
				}
				// For new fields, the first ТипЗначений can change the type chosen above:
				// Справочник gives Enumeration, Строка gives Text and Число gives Int.
				BXXmlElement xType = xProperty.GetFirstElement("ТипыЗначений/ТипЗначений");
				BXXmlElement xValues = null;
				if (null != xType)
				{
					string typeName = xType.GetElementValueAsString("Тип", string.Empty);
					if (field.IsNew && !string.IsNullOrEmpty(typeName))
					{
						#region TypeActions
						if (string.Equals(typeName, "Справочник", StringComparison.Ordinal))
						{
							field.CustomTypeId = "Nordenex.System.Enumeration";
						}
						else if (string.Equals(typeName, "Строка", StringComparison.Ordinal))
						{
							field.CustomTypeId = "Nordenex.System.Text";
						}
						else if (string.Equals(typeName, "Число", StringComparison.Ordinal))
						{
							field.CustomTypeId = "Nordenex.System.Int";
						}
						#endregion
					}
					xValues = xType.GetFirstElement("ВариантыЗначений");
				}
				// import enums
				if (!context.IsDifferential() && !field.IsNew)
				{
					// In a full import, all enum values of an existing field are deleted and
					// rebuilt from the file, including the cached list; differential imports keep
					// them.
					RemoveEnumList(field.Id);
				}
				// Stays null when there are no variants or they describe a boolean, so nothing is
				// saved below.
				List<BXCustomFieldEnum> enumValues = null;
				// Variants may sit under the value type or directly under the property.
				if (null == xValues)
				{
					xValues = xProperty.GetFirstElement("ВариантыЗначений");
				}
				if (null != xValues)
				{
					// Both Вариант and ВариантЗначения element names are accepted, Вариант first.
					BXXmlElement[] xVariants = xValues.GetElements("Вариант");
					if (xVariants.Length == 0)
					{
						xVariants = xValues.GetElements("ВариантЗначения");
					}
					if (xVariants.Length > 0)
					{
						bool isBool = false;
						// A single variant whose value is "ДА" or "YES", ignoring case, marks a
						// yes/no property. A new field then becomes Boolean and no enum values are
						// stored.
						if (xVariants.Length == 1)
						{
							isBool = xVariants[0].TryGetElementValueAsString("Значение", out s)
								&& !string.IsNullOrEmpty(s)
								&& (s.ToUpperInvariant().Equals("ДА") || s.ToUpperInvariant().Equals("YES"));
						}
						if (isBool)
						{
							if (field.IsNew)
							{
								field.CustomTypeId = "Nordenex.System.Boolean";
							}
						}
						else
						{
							if (field.IsNew)
							{
								field.CustomTypeId = "Nordenex.System.Enumeration";
							}
							// Every other variant list turns a new field into an Enumeration.
							enumValues = new List<BXCustomFieldEnum>();
							for (int i = 0; i < xVariants.Length; i++)
							{
								BXXmlElement xVariant = xVariants[i];
								string variantId;
								// Variants without an Ид are dropped.
								if (xVariant.TryGetElementValueAsString("Ид", out variantId) && !string.IsNullOrEmpty(variantId))
								{
									// Variants are deduplicated by Ид; a later duplicate
									// overwrites the value, sort and default flag of the earlier
									// one.
									BXCustomFieldEnum ifield = enumValues.Find(delegate(BXCustomFieldEnum x)
									{
										return string.Equals(x.XmlId, variantId, StringComparison.Ordinal);
									});
									if (null == ifield)
									{
										ifield = new BXCustomFieldEnum();
										ifield.XmlId = variantId;
										enumValues.Add(ifield);
									}
									string value;
									if (xVariant.TryGetElementValueAsString("Значение", out value))
									{
										ifield.Value = value;
									}
									int sort;
									if (xVariant.TryGetElementValueAsInt32("Сортировка", out sort))
									{
										ifield.Sort = sort;
									}
									// The default flag is reset to false when ПоУмолчанию is
									// absent.
									ifield.Default = xVariant.GetElementValueAsBoolean("ПоУмолчанию", false);
								}
							}
						}
					}
				}
				// Enumeration fields are shown as a list.
				if (field.CustomTypeId == "Nordenex.System.Enumeration")
				{
					field.Settings["ViewMode"] = "list";
				}
				// The field is saved before its enum values, so they can take its id, and it is
				// added to the static cache so later lookups by name or XmlId find it.
				field.Save();
				AddCustomField(customFieldKey, field);
				if (null != enumValues)
				{
					foreach (BXCustomFieldEnum ienum in enumValues)
					{
						ienum.FieldId = field.Id;
						ienum.FieldType = field.FieldType;

						ienum.Save();
					}
				} 
			}

			context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.ProductCustomPropertyStructurePrepared");
			context.Progress.IsStageCompleted = true;
		}
		#endregion

		#region Sections

		/// <summary>
		/// Loads the classifier's group tree into memory, imports it recursively as sections of the
		/// catalog block, then deactivates or deletes sections that were not part of this import.
		/// It returns without completing the stage when there is no Классификатор or Группы
		/// element.
		/// </summary>
		public void ProcessSections(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Prevalidation
			if (context == null)
				context = this.Context;

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			context.Progress.Stage = BXCmlImportStage.Sections;
			context.Progress.IsStageCompleted = false;

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			BXXmlElement xGroups = new BXXmlElement();
			using (XmlReader reader = OpenXml(context, settings))
			{
				if (reader.MoveToContent() != XmlNodeType.Element && string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.InvariantCulture))
					return;

				if (!reader.ReadToDescendant("Классификатор"))
					return;

				if (!reader.ReadToDescendant("Группы"))
					return;

				using (XmlReader xReader = reader.ReadSubtree())
				{
					xReader.MoveToContent();
					xGroups.ReadFromXml(xReader);
				}
			}

			#region Import Sections
			// Top-level groups are imported with no parent section.
			this.InnerProcessSections(xGroups.GetElements("Группа"), null, context, settings);
			#endregion

			#region Remove Omitted Sections
			// Omitted sections are handled only after the whole tree has been registered under the
			// import id.
			this.InnerProcessOmittedSections(context, settings);
			#endregion

			context.Progress.Status = BXCatalogModule.GetMessageRaw("CMLImport.ProductGroupLoadingCompleted");
			context.Progress.IsStageCompleted = true;
		}
		
		/// <summary>
		/// Imports one level of groups and recurses into each group's Группы/Группа children with
		/// the saved section as parent. Each section is registered under the import id, which is
		/// what keeps it out of the omitted set.
		/// </summary>
		private void InnerProcessSections(BXXmlElement[] elements, BXIBlockSection parent, BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// An empty level ends the recursion.
			if (null == elements || elements.Length == 0)
				return;

			#region Prevalidation
			if (null == context)
				throw new ArgumentNullException("context");

			if (null == settings)
				throw new ArgumentNullException("settings");
			#endregion

			// define the next sort index
			BXIBlockSectionCollection minSortCollection = BXIBlockSection.GetList(new BXFilter(new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, context.BlockId)), new BXOrderBy(new BXOrderByPair(BXIBlockSection.Fields.Sort, BXOrderByDirection.Desc)),
				new BXSelect(BXIBlockSection.Fields.ID, BXIBlockSection.Fields.Sort), new BXQueryParams(BXPagingOptions.Top(1)));
			// New sections continue after the highest existing sort. For example, with a maximum
			// sort of 250 the first new section gets 260 and the next 270. The query runs again at
			// every level, so each level restarts from the current maximum.
			if (minSortCollection.Count > 0)
			{
				this.CurrentSectionSortIndex = minSortCollection[0].Sort + 10;
			}

			// iterate sections
			foreach (BXXmlElement xSection in elements)
			{
				// Groups without an Ид are skipped together with their children.
				string id = xSection.GetElementValueAsString("Ид", string.Empty);
				if (string.IsNullOrEmpty(id))
					continue;

				BXIBlockSection section = null;
				// Sections are matched by XmlId within the block, and below the top level also by
				// parent; a top-level group therefore matches a section with that XmlId under any
				// parent.
				BXFilter filter = new BXFilter(new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, context.BlockId), new BXFilterItem(BXIBlockSection.Fields.XmlId, BXSqlFilterOperators.Equal, id));
				if (null != parent)
					filter.Add(new BXFilterItem(BXIBlockSection.Fields.SectionId, BXSqlFilterOperators.Equal, parent.Id));

				BXIBlockSectionCollection sections = BXIBlockSection.GetList(filter);
				if (sections.Count > 0)
				{
					section = sections[0];
				}
				else
				{
					// New sections are attached to the current parent and keyed by the group's Ид.
					section = new BXIBlockSection();
					section.IBlockId = context.BlockId;
					if (null != parent)
						section.SectionId = parent.Id;
					section.XmlId = id;
				}

				string s;
				// Name and description change only when present; the description type follows
				// htmlRegex.
				if (xSection.TryGetElementValueAsString("Наименование", out s))
					section.Name = s;

				if (xSection.TryGetElementValueAsString("Описание", out s))
				{
					section.Description = s;
					section.DescriptionType = htmlRegex.IsMatch(section.Description) ? BXTextType.Html : BXTextType.Text;
				}

				int i;
				// An explicit БитриксСортировка sets the sort first.
				if (xSection.TryGetElementValueAsInt32("БитриксСортировка", out i))
					section.Sort = i;

				// A new section without БитриксКод takes the running sort index, which replaces
				// any value set just above, and advances the index by 10.
				if (xSection.TryGetElementValueAsString("БитриксКод", out s))
				{
					section.Code = s;
				}
				else if (section.IsNew)
				{
					section.Sort = CurrentSectionSortIndex;
					CurrentSectionSortIndex += 10;
				}

				// The section image is resized to the preview dimensions; a failed load stores 0.
				if (xSection.TryGetElementValueAsString("БитриксКартинка", out s) && !string.IsNullOrEmpty(s))
				{
					section.ImageId = LoadImage(CombineWorkingPath(context.WorkingDir, s), string.Empty, string.Empty, true, settings.PreviewImageWidth, settings.PreviewImageHeight);
				}

				// The detail image is resized only when settings.ResizeDetailImage is set.
				if (xSection.TryGetElementValueAsString("БитриксКартинкаДетальная", out s) && !string.IsNullOrEmpty(s))
				{
					string virtPathName = CombineWorkingPath(context.WorkingDir, s);
					section.DetailImageId = LoadImage(virtPathName, string.Empty, string.Empty, settings.ResizeDetailImage, settings.DetailImageWidth, settings.DetailImageHeight);
					// When enabled and the section still has no preview image, a preview is made
					// from the same detail source file.
					if (settings.CreatePreviewImage && section.ImageId <= 0 && !string.IsNullOrEmpty(virtPathName))
					{
						string pattern = VirtualPathUtility.GetExtension(virtPathName);
						string previewFileName = Guid.NewGuid().ToString();
						// The preview's stored file name is a new GUID with the source extension,
						// regenerated until no file of that name exists in the working directory.
						while (File.Exists(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, previewFileName + pattern))))
							previewFileName = Guid.NewGuid().ToString();
						section.ImageId = LoadImage(virtPathName, previewFileName + pattern, string.Empty, true, settings.PreviewImageWidth, settings.PreviewImageHeight);
					}
				}

				bool b;
				// Activity comes from БитриксАктивность when present; new sections default to
				// active and existing ones keep their state.
				if (xSection.TryGetElementValueAsBoolean("БитриксАктивность", out b))
				{
					section.Active = b;
				}
				else if (section.IsNew)
				{
					section.Active = true;
				}

				section.Save();

				// Registers the saved section under the import id so the omission pass treats it
				// as seen.
				using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportAddSection", CommandType.StoredProcedure))
				{
					dbCommand.AddParameter("@ImportId", SqlDbType.Int, context.ImportId);
					dbCommand.AddParameter("@SectionId", SqlDbType.Int, section.Id);
					dbCommand.ExecuteNonQuery();
				}

				// Children are processed after the parent is saved, because they need its id.
				this.InnerProcessSections(xSection.GetElements("Группы/Группа"), section, context, settings);
			}
		}

		/// <summary>
		/// Deactivates or deletes, inside one transaction, the sections that the omitted-sections
		/// procedure returns for this import and block. Inactive sections are left untouched in
		/// deactivate mode.
		/// </summary>
		private void InnerProcessOmittedSections(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Prevalidation
			if (null == context)
				throw new ArgumentNullException("context");

			if (null == settings)
				throw new ArgumentNullException("settings");
			#endregion

			// Nothing happens when omission handling is off or when the catalog file contains only
			// changes.
			if (settings.SectionOmissionProcessing == BXCmlOmissionProcessing.None || context.Catalog.Differential)
				return;

			// Every delete or update shares the helper's transaction.
			using (BXSqlTransactionHelper dbHelper = new BXSqlTransactionHelper(null, null))
			{
				bool delete = settings.SectionOmissionProcessing == BXCmlOmissionProcessing.Delete;
				using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportGetOmittedSectionIds", CommandType.StoredProcedure).InTransaction(dbHelper.Transaction))
				{
					dbCommand.AddParameter("@ImportId", SqlDbType.Int, context.ImportId);
					dbCommand.AddParameter("@BlockId", SqlDbType.Int, context.BlockId);
					using (BXSqlDataReader dbReader = dbCommand.ExecuteReader())
					{
						while (dbReader.Read())
						{
							BXIBlockSection section = BXIBlockSection.GetById(dbReader.GetInt32(0));
							if (null != section)
							{
								if (delete)
								{
									section.Delete(dbHelper.Connection, dbHelper.Transaction);
								}
								else if (section.Active)
								{
									// Only active sections are updated, which avoids a write for
									// sections that are already inactive.
									section.Active = false;
									section.Update(dbHelper.Connection, dbHelper.Transaction);
								}
							}
						}
					}
				}

				// The commit runs only after every returned id has been handled.
				dbHelper.Commit();
			}

		}
		#endregion

		#region CatalogItems

		/// <summary>
		/// Imports Товар elements of the catalog into elements and catalog items of the catalog
		/// block, either in one pass or in slices of settings.IterationLength, as ProcessSKUItems
		/// does for offers. When the stage completes, omitted elements are deactivated or deleted.
		/// It needs BlockId from ProcessCatalog and throws without it.
		/// </summary>
		public void ProcessCatalogItems(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			// validate parameters
			#region Prevalidation
			if (context == null)
				context = this.Context;

			if (context.ContentType != BXCmlContentType.Catalog)
				throw new InvalidOperationException(string.Format("ContentType '{0}' is invalid in current context", context.ContentType.ToString("G")));

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (settings == null)
				throw new ArgumentNullException("settings");

			// On a resumed call the structure stages are skipped, so this id must come from the
			// stored context.
			if (context.BlockId <= 0)
				throw new InvalidOperationException("Could not find infoblock id");
			#endregion

			// The stage is reset only on first entry, so Processed survives between slices.
			if (context.Progress.Stage != BXCmlImportStage.CatalogItems)
			{
				context.Progress.Stage = BXCmlImportStage.CatalogItems;
				context.Progress.IsStageCompleted = false;
			}

			// load section collection
			BXFilter sectionFilter = new BXFilter(new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, context.BlockId));
			BXOrderBy sectionOrder = new BXOrderBy(new BXOrderByPair(BXIBlockSection.Fields.ID, BXOrderByDirection.Asc));
			// Only ID and XmlId are loaded, ordered by id, and used to link elements to groups in
			// memory.
			this.BlockSections = BXIBlockSection.GetList(sectionFilter, sectionOrder, new BXSelect(BXIBlockSection.Fields.ID, BXIBlockSection.Fields.XmlId), null);

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));

			// Iterative Processing
			bool iterative = settings.EnableIterativeProcessing && string.Equals(context.Progress.FileName, context.CurrentFileName, StringComparison.InvariantCultureIgnoreCase) && context.Progress.ContentType == context.ContentType;
			// The same iterative rule as for offers applies: progress must belong to this file and
			// content type.
			using (XmlReader reader = OpenXml(context, settings))
			{
				// The root must be an element named КоммерческаяИнформация; items are then reached
				// through Каталог, Товары and the first Товар, and the call returns with the stage
				// incomplete when any of them is missing.
				if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, "КоммерческаяИнформация", StringComparison.Ordinal))
					return;

				if (!reader.ReadToDescendant("Каталог"))
					return;

				if (!reader.ReadToDescendant("Товары"))
					return;

				if (!reader.ReadToDescendant("Товар"))
					return;

				// Skips the items handled by earlier slices by counting Товар siblings.
				if (iterative && context.Progress.Processed > 0)
				{
					// skip previously processed
					for (int i = 0, count = context.Progress.Processed; i < count; i++)
					{
						if (!reader.ReadToNextSibling("Товар"))
							break;
					}
				}

				int index = 0;
				if (reader.NodeType == XmlNodeType.Element)
				{
					do
					{
						using (XmlReader xReader = reader.ReadSubtree())
						{
							// Items are only processed when the subtree starts on an element, but
							// each one still counts toward the slice size.
							if (xReader.MoveToContent() == XmlNodeType.Element)
							{
								BXXmlElement xElement = new BXXmlElement(xReader);
								this.InnerProcessCatalogItem(xElement, context, settings);
							}
						}

						++index;
						if (iterative && index >= settings.IterationLength)
						{
							break;
						}
					} while (reader.ReadToNextSibling("Товар"));
				}

				if (iterative)
				{
					// As for offers, a slice that handled nothing marks the stage completed;
					// otherwise the handled count is added to Processed.
					if (!(context.Progress.IsStageCompleted = index == 0))
					{
						context.Progress.Processed += index;
						context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.ProductLoadingProgress"), context.Progress.Processed.ToString());
					}
					else
					{
						context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.ProductLoadingCompleted"), context.Progress.Processed.ToString());
					}
				}
				else
				{
					context.Progress.IsStageCompleted = true;
					context.Progress.Processed = index;
					context.Progress.Status = string.Format(BXCatalogModule.GetMessageRaw("CMLImport.ProductLoadingCompletion"), context.Progress.Processed.ToString());
				}
			}

			// Omitted elements are processed only once the stage is completed, which in iterative
			// mode happens on the call that finds no more items.
			if (context.Progress.IsStageCompleted)
				this.InnerProcessOmittedItems(context, settings);
		}

		/// <summary>
		/// Imports one Товар into an info-block element and its catalog item. It sets texts,
		/// images, files, sections, weight, built-in CML2_* properties and custom field values,
		/// then VAT. Items marked "Удален" are only deactivated when they exist. Every saved
		/// element is registered under the import id.
		/// </summary>
		private void InnerProcessCatalogItem(BXXmlElement xElement, BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Prevalidation
			if (null == xElement)
				throw new ArgumentNullException("element");

			if (context == null)
				context = this.Context;

			if (settings == null)
				throw new ArgumentNullException("settings");
			#endregion

			string id;
			// Items without a non-empty Ид are ignored.
			if (!xElement.TryGetElementValueAsString("Ид", out id) || string.IsNullOrEmpty(id))
				return;

			// The block id is checked after the Ид so that items without an id are ignored
			// silently.
			if (context.BlockId <= 0)
				throw new InvalidOperationException("Could not find BlockId");

			// An unknown Ид produces a new, unsaved element in the catalog block.
			BXIBlockElement element = ResolveBlockElement(id, context.BlockId, true);

			// check removal status
			string status = xElement.GetElementValueAsString("Статус", string.Empty);
			// The status is read from the child element, or from the attribute when the child is
			// empty or missing.
			if (string.IsNullOrEmpty(status))
				status = xElement.GetAttributeAsString("Статус", string.Empty);
			// A removed item deactivates and registers an existing element; a new element is never
			// saved, so no record is created for it.
			if (string.Equals(status, "Удален", StringComparison.OrdinalIgnoreCase))
			{
				// element has been mark as remove
				if (!element.IsNew)
				{
					element.Active = false;
					element.Save();
					RegisterBlockElement(context.ImportId, element.Id);
				}
				return;
			}

			// Name and tags change only when present in the file.
			string s;
			// set element data
			if (xElement.TryGetElementValueAsString("Наименование", out s))
				element.Name = s;

			if (xElement.TryGetElementValueAsString("БитриксТеги", out s))
				element.Tags = s;

			// read description
			if (xElement.TryGetElementValueAsString("Описание", out s))
			{
				// The description is trimmed and typed as Html or Text by htmlRegex.
				element.DetailText = s.Trim();
				element.DetailTextType = htmlRegex.IsMatch(element.DetailText) ? BXTextType.Html : BXTextType.Text;
			}

			// read preview text
			if (xElement.TryGetElementValueAsString("ПолноеНаименование", out s))
			{
				// ПолноеНаименование sets the preview text and, when the element has no detail
				// text yet, also the detail text and its type.
				element.PreviewText = s.Trim();
				element.PreviewTextType = htmlRegex.IsMatch(element.PreviewText) ? BXTextType.Html : BXTextType.Text;

				if (string.IsNullOrEmpty(element.DetailText))
				{
					element.DetailText = element.PreviewText;
					element.DetailTextType = element.PreviewTextType;
				}
			}

			// read barcode and article

			if (xElement.TryGetElementValueAsString("ШтрихКод", true, out s))
				element.CustomPublicValues.TrySet("CML2_BAR_CODE", s);

			// TrySet is used for values of the CML2_* fields, which exist only when they were not
			// ignored in ProcessCatalog.
			if (xElement.TryGetElementValueAsString("Артикул", out s))
				element.CustomPublicValues.TrySet("CML2_ARTICLE", s);

			// read detail image
			BXXmlElement[] xElements = xElement.GetElements("Картинка");
			// Only the first Картинка is used: it becomes the detail image and, when enabled, also
			// the source of a resized preview with a fresh GUID name.
			if (xElements.Length > 0)
			{
				BXXmlElement xMainImage = xElements[0];
				string description = xMainImage.GetAttributeAsString("Описание", string.Empty);
				string virtualPathName = CombineWorkingPath(context.WorkingDir, xMainImage.Value);
				if (!string.IsNullOrEmpty(virtualPathName))
				{
					element.DetailImageId = LoadImage(virtualPathName, string.Empty, description, settings.ResizeDetailImage, settings.DetailImageWidth, settings.DetailImageHeight);
					if (settings.CreatePreviewImage)
					{
						string pattern = VirtualPathUtility.GetExtension(virtualPathName);
						string previewFileName = Guid.NewGuid().ToString();
						while (File.Exists(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, previewFileName + pattern))))
							previewFileName = Guid.NewGuid().ToString();
						element.PreviewImageId = LoadImage(virtualPathName, previewFileName + pattern, description, true, settings.PreviewImageWidth, settings.PreviewImageHeight);
					}
				}
			}
			else if (!element.IsNew)
			{
				// An existing element with no Картинка loses both images.
				element.DetailImageId = element.PreviewImageId = 0;
			}

			// load file attachments

			xElements = xElement.GetElements("Файл");
			// Attachments are stored only when the block has a FILES field; files that fail to
			// load are left out of the list.
			if (xElements.Length > 0)
			{
				BXCustomField field = GetCustomFieldByName(BXIBlockElement.GetCustomFieldsKey(context.BlockId), "FILES");
				if (null != field)
				{
					List<int> fileIds = new List<int>();
					for (int i = 0; i < xElements.Length; i++)
					{
						int fileId = LoadFile(CombineWorkingPath(context.WorkingDir, xElements[i].Value), xElements[i].GetAttributeAsString("Описание", string.Empty));
						if (fileId > 0)
							fileIds.Add(fileId);
					}

					// Set replaces the whole list, so attachments not in the file are dropped from
					// the element.
					element.CustomPublicValues.Set(field.Name, fileIds);
				}
			}

			// update categories
			xElements = xElement.GetElements("Группы");
			// Any Группы element clears the element's sections; each Группы then contributes the
			// section named by its Ид child, and Ids not in BlockSections are dropped.
			if (xElements.Length > 0)
			{
				element.Sections.Clear();
				for (int i = 0; i < xElements.Length; i++)
				{
					string sectionGuid;
					if (xElements[i].TryGetElementValueAsString("Ид", out sectionGuid) && !string.IsNullOrEmpty(sectionGuid))
					{
						BXIBlockSection section = null != this.BlockSections ? this.BlockSections.Find(delegate(BXIBlockSection x) { return string.Equals(x.XmlId, sectionGuid, StringComparison.Ordinal); }) : null;
						if (null != section)
						{
							element.Sections.Add(section.Id);
						}
					}
				}
			}

			// Weight stays null unless a Вес requisite parses, so an item without it keeps its
			// stored weight.
			decimal? weight = null;

			// properties
			xElements = xElement.GetElements("ЗначенияРеквизитов/ЗначениеРеквизита");
			if (xElements.Length > 0)
			{
				for (int i = 0; i < xElements.Length; i++)
				{
					BXXmlElement xValue = xElements[i];
					string reqName = string.Empty;
					string reqValue = string.Empty;
					if (xValue.TryGetElementValueAsString("Наименование", out reqName) && xValue.TryGetElementValueAsString("Значение", out reqValue))
					{
						// The "Полное наименование" requisite overrides the preview text set from
						// ПолноеНаименование.
						if (string.Equals(reqName, "Полное наименование", StringComparison.Ordinal))
						{
							element.PreviewText = reqValue;
							element.PreviewTextType = htmlRegex.IsMatch(reqValue) ? BXTextType.Html : BXTextType.Text;
						}
						else if (string.Equals(reqName, "Вес"))
						{
							decimal d;
							// Weight is parsed with the quantity format and multiplied by 1000.
							// For example "1,5" with separator "," gives 1500.
							if (TryParseDecimal(reqValue, context.Info.QuantityFormatInfo, out d))
								weight = 1000 * d;
						}
					}
				}
			}

			if (xElement.TryGetElementValueAsString("БазоваяЕдиница", out s))
				element.CustomPublicValues.TrySet("CML2_BASE_UNIT", s);

			// Property values are applied in file order, so a later value for the same field or
			// built-in property overwrites an earlier one.
			xElements = xElement.GetElements("ЗначенияСвойств/ЗначенияСвойства");
			if (xElements.Length > 0)
			{
				for (int i = 0; i < xElements.Length; i++)
				{
					BXXmlElement xValue = xElements[i];
					string propId;
					// Values without an Ид are skipped.
					if (!xValue.TryGetElementValueAsString("Ид", out propId) || string.IsNullOrEmpty(propId))
						continue;

					// The reserved ids skipped by ProcessProperties are written to built-in
					// element fields here.
					if (string.Equals(propId, "CML2_CODE", StringComparison.Ordinal))
					{
						element.Code = xValue.GetElementValueAsString("Значение", string.Empty);
					}
					else if (string.Equals(propId, "CML2_ACTIVE", StringComparison.Ordinal))
					{
						// A missing or unparsable value makes the element inactive, and a missing
						// sort becomes 0.
						element.Active = xValue.GetElementValueAsBoolean("Значение", false);
					}
					else if (string.Equals(propId, "CML2_SORT", StringComparison.Ordinal))
					{
						element.Sort = xValue.GetElementValueAsInt32("Значение", 0);
					}
					else if (string.Equals(propId, "CML2_ACTIVE_FROM", StringComparison.Ordinal))
					{
						DateTime d;
						// Dates use the format from the root attributes and are taken as local
						// time; unparsable dates leave the field unchanged.
						if (xValue.TryGetElementValueAsDateTime("Значение", false, context.Info.GetDateTimeFormat(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
						{
							element.ActiveFromDate = d;
						}
					}
					else if (string.Equals(propId, "CML2_ACTIVE_TO", StringComparison.Ordinal))
					{
						DateTime d;
						if (xValue.TryGetElementValueAsDateTime("Значение", false, context.Info.GetDateTimeFormat(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
						{
							element.ActiveToDate = d;
						}
					}
					else if (string.Equals(propId, "CML2_PREVIEW_TEXT", StringComparison.Ordinal))
					{
						element.PreviewText = xValue.GetElementValueAsString("Значение", string.Empty).Trim();
						element.PreviewTextType = htmlRegex.IsMatch(element.PreviewText) ? BXTextType.Html : BXTextType.Text;
					}
					else if (string.Equals(propId, "CML2_PREVIEW_PICTURE", StringComparison.Ordinal))
					{
						string fileName = xValue.GetElementValueAsString("Значение", string.Empty);
						// The preview picture is used when preview creation is off or did not
						// produce an image, and only when the file loads.
						if (!string.IsNullOrEmpty(fileName) &&(!settings.CreatePreviewImage || element.PreviewImageId <= 0))
						{
							int fileId = LoadFile(CombineWorkingPath(context.WorkingDir, fileName), string.Empty);
							if (fileId > 0)
								element.PreviewImageId = fileId;
						}
					}
					else
					{
						// Other ids are matched to custom fields of the block by XmlId; unknown
						// ones are ignored.
						BXCustomField field = GetCustomFieldByXmlId(BXIBlockElement.GetCustomFieldsKey(context.BlockId), propId);
						if (null == field)
						{
							// custom property not found
							continue;
						}
						if (string.Equals(field.CustomTypeId, "Nordenex.System.Enumeration", StringComparison.Ordinal))
						{
							#region Enum Type
							// Enumeration values are matched by ИдЗначения against the cached enum
							// list's XmlId, and the enum row id is stored; unknown ids leave the
							// field unchanged.
							List<BXCustomFieldEnum> enumTypes = GetEnumList(field);
							if (null != enumTypes)
							{
								string enumValueId;
								if (xValue.TryGetElementValueAsString("ИдЗначения", out enumValueId)
									&& !string.IsNullOrEmpty(enumValueId))
								{
									BXCustomFieldEnum enumType = enumTypes.Find(delegate(BXCustomFieldEnum x) { return string.Equals(x.XmlId, enumValueId, StringComparison.Ordinal); });
									if (null != enumType)
									{
										element.CustomPublicValues[field.Name] = enumType.Id;
									}
								}
							}
							#endregion
						}
						else if (string.Equals(field.CustomTypeId, "Nordenex.System.Int", StringComparison.Ordinal))
						{
							#region Int Type
							// Int values that are missing become 0.
							element.CustomPublicValues[field.Name] = xValue.GetElementValueAsInt32("Значение", 0);
							#endregion
						}
						else if (string.Equals(field.CustomTypeId, "Nordenex.System.Double", StringComparison.Ordinal))
						{
							#region Double Type
							// Double values use the quantity decimal separator.
							NumberFormatInfo numberInfo = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
							numberInfo.NumberGroupSeparator = string.Empty;
							numberInfo.NumberDecimalSeparator = context.Info.QuantityFormatInfo.DecimalSeparator;

							element.CustomPublicValues[field.Name] = xValue.GetElementValueAsDouble("Значение", NumberStyles.Float, numberInfo, (double)0);
							#endregion
						}
						else if (string.Equals(field.CustomTypeId, "Nordenex.System.Text", StringComparison.Ordinal))
						{
							#region Text Type
							element.CustomPublicValues[field.Name] = xValue.GetElementValueAsString("Значение", string.Empty);
							#endregion
						}
						else if (string.Equals(field.CustomTypeId, "Nordenex.System.Boolean", StringComparison.Ordinal))
						{
							#region Bool Type
							// Any non-empty value gives true; only an empty or missing value gives
							// false.
							element.CustomPublicValues[field.Name] = !string.IsNullOrEmpty(xValue.GetElementValueAsString("Значение", string.Empty));
							#endregion
						}
						else if (string.Equals(field.CustomTypeId, "Nordenex.System.File", StringComparison.Ordinal))
						{
							#region File Type
							// File values are read from ЗначениеСвойства children, or else from
							// Значение children.
							BXXmlElement[] xMedias = xValue.GetElements("ЗначениеСвойства");
							if (xMedias.Length == 0)
							{
								xMedias = xValue.GetElements("Значение");
							}
							if (xMedias.Length > 0)
							{
								if (field.Multiple)
								{
									List<int> images = new List<int>();
									for (int iM = 0; iM < xMedias.Length; iM ++)
									{
										BXXmlElement xMedia = xMedias[iM];
										// Each entry's file name is its nested Значение, or its
										// own text when there is none.
										string fileName = xMedia.GetElementValueAsString("Значение", null) ?? xMedia.Value;
										if (!string.IsNullOrEmpty(fileName))
										{
											int imgId = LoadImage(CombineWorkingPath(context.WorkingDir, fileName), string.Empty, xMedia.GetElementValueAsString("Описание", string.Empty), false, 0, 0);
											if (imgId > 0)
											{
												images.Add(imgId);
											}
										}
									}

									// A multiple field gets the list of loaded ids, which replaces
									// the previous one; a single field takes only the first entry
									// and is left unchanged when loading fails.
									element.CustomPublicValues.Set(field.Name, images);
								}
								else
								{
									string fileName = xMedias[0].GetElementValueAsString("Значение", null) ?? xMedias[0].Value;
									if (!string.IsNullOrEmpty(fileName))
									{
										int imgId = LoadImage(CombineWorkingPath(context.WorkingDir, fileName), string.Empty, xMedias[0].GetElementValueAsString("Описание", string.Empty), false, 0, 0);
										if (imgId > 0)
										{
											element.CustomPublicValues.Set(field.Name, imgId);
										}
									}
								}
							}
							#endregion
						}
					}
				}
			}

			// The element is saved and registered before the catalog item, because the item shares
			// the element's id.
			element.Save();
			RegisterBlockElement(context.ImportId, element.Id);

			BXCatalogItem item = null;

			// The catalog item is looked up by element id within the catalog block and created
			// when missing.
			BXCatalogItemCollection items = BXCatalogItem.GetList(new BXFilter(new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.Equal, element.Id), new BXFilterItem(BXCatalogItem.Fields.CatalogId, BXSqlFilterOperators.Equal, context.BlockId)), null, null, new BXQueryParams(BXPagingOptions.Top(1)), BXTextEncoder.EmptyTextEncoder);
			if (items.Count > 0)
				item = items[0];

			if (null == item)
			{
				item = new BXCatalogItem();
			}
			item.Id = element.Id;
			item.CatalogId = context.BlockId;
			// Weight is written only when it was parsed above.
			if (null != weight)
				item.Weight = weight.Value;

			// vat
			xElements = xElement.GetElements("СтавкиНалогов/СтавкаНалога");
			// Only the first tax named НДС, compared after upper-casing, is considered; a missing
			// or unparsable rate leaves the item's VAT rate unchanged.
			if (xElements.Length > 0)
			{
				for (int i = 0; i < xElements.Length; i++)
				{
					BXXmlElement xVATRate = xElements[i];
					if (string.Equals(xVATRate.GetElementValueAsString("Наименование", string.Empty).ToUpperInvariant(), "НДС"))
					{
						string rateValue = xVATRate.GetElementValueAsString("Ставка", string.Empty);
						decimal rate;
						if (string.IsNullOrEmpty(rateValue) || !TryParseDecimal(rateValue, context.Info.SumFormatInfo, out rate))
							break;
						BXCatalogVATRate vatRate = null;
						BXCatalogVATRateCollection vatRates = GetVATRates();
						if (vatRates.Count > 0)
						{
							// The rate is matched against the cached list by exact value, so 18
							// and 18.0 match the same rate.
							vatRate = vatRates.Find(delegate(BXCatalogVATRate obj) { return obj.Value == rate; });
						}
						if (null == vatRate)
						{
							// An unknown rate is created active and named after its value; saving
							// it clears the cache so the next lookup sees it.
							vatRate = new BXCatalogVATRate();
							vatRate.Name = rate.ToString();
							vatRate.Active = true;
							vatRate.Value = rate;
							AddVATRate(vatRate);
						}
						item.VATRateId = vatRate.Id;
						// Processing stops after the first matching tax.
						break;
					}
				}
			}
			
			item.Save();
		}

		/// <summary>
		/// Like InnerProcessOmittedSections, but for elements: deletes, or deactivates when active,
		/// the elements returned by the omitted-elements procedure for this import and block,
		/// inside one transaction.
		/// </summary>
		private void InnerProcessOmittedItems(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			#region Perevalidation
			if (null == context)
				throw new ArgumentNullException("context");

			if (null == settings)
				throw new ArgumentNullException("settings");
			#endregion

			// Skipped when omission handling is off or the catalog file contains only changes.
			if (settings.ElementOmissionProcessing == BXCmlOmissionProcessing.None || context.Catalog.Differential)
				return;

			using (BXSqlTransactionHelper dbHelper = new BXSqlTransactionHelper(null, null))
			{
				bool delete = settings.ElementOmissionProcessing == BXCmlOmissionProcessing.Delete;
				using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportGetOmittedElementIds", CommandType.StoredProcedure).InTransaction(dbHelper.Transaction))
				{
					dbCommand.AddParameter("@ImportId", SqlDbType.Int, context.ImportId);
					dbCommand.AddParameter("@BlockId", SqlDbType.Int, context.BlockId);
					using (BXSqlDataReader dbReader = dbCommand.ExecuteReader())
					{
						while (dbReader.Read())
						{
							BXIBlockElement element = BXIBlockElement.GetById(dbReader.GetInt32(0));
							if (null != element)
							{
								if (delete)
								{
									element.Delete(dbHelper.Connection, dbHelper.Transaction);
								}
								else if (element.Active)
								{
									element.Active = false;
									element.Update(dbHelper.Connection, dbHelper.Transaction);
								}
							}
						}
					}
				}

				// The commit runs only after every returned id has been handled.
				dbHelper.Commit();
			}
		}
		#endregion

		#region Private Methods
		#region Enum values
		/// <summary>
		/// Returns the enum values of a saved field, loading them from the database on the first
		/// request and caching them per field id for all later items.
		/// </summary>
		private static List<BXCustomFieldEnum> GetEnumList(BXCustomField field)
		{
			#region validate parameters
			if (null == field)
				throw new ArgumentNullException("field");

			// A new field has no id to look values up by.
			if (field.IsNew)
				throw new InvalidOperationException("Is not supported for new custom field");
			#endregion

			lock (enumSync)
			{
				List<BXCustomFieldEnum> fieldEnums;
				// The cached list is returned as it is, so values saved after caching appear only
				// after RemoveEnumList drops the entry.
				if (null != enums && enums.TryGetValue(field.Id, out fieldEnums))
				{
					return fieldEnums;
				}
				else
				{
					fieldEnums = new List<BXCustomFieldEnum>();
					foreach (BXCustomFieldEnum fieldEnum in BXCustomFieldEnum.GetList(field.Id, field.FieldType, BXTextEncoder.EmptyTextEncoder))
					{
						fieldEnums.Add(fieldEnum);
					}

					if (null == enums)
						enums = new Dictionary<int, List<BXCustomFieldEnum>>();

					enums[field.Id] = fieldEnums;
				}
				return fieldEnums;
			}
		}

		/// <summary>
		/// Deletes every enum value of the field from the database and drops the cached list; ids
		/// of zero or below are ignored.
		/// </summary>
		private static void RemoveEnumList(int fieldId)
		{
			#region Prevalidation
			if (fieldId <= 0)
				return;
			#endregion

			lock (enumSync)
			{
				BXCustomFieldEnum.Delete(new BXFilter(new BXFilterItem(BXCustomFieldEnum.Fields.FieldId, BXSqlFilterOperators.Equal, fieldId)));
				if (null != enums && enums.ContainsKey(fieldId))
				{
					enums.Remove(fieldId);
				}
			}
		}
		#endregion

		#region Custom Field Methods
		/// <summary>
		/// Returns the cached fields for a key, loading them from the database on a miss. The first
		/// lookup runs without the lock, and the miss is checked again under the lock so that only
		/// one thread loads a given key.
		/// </summary>
		private static BXCustomFieldCollection GetCustomFields(string key)
		{
			#region Prevalidation
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined", "key");
			#endregion

			BXCustomFieldCollection fields;
			if (null != customFields && customFields.TryGetValue(key, out fields))
			{
				return fields;
			}
			else
			{
				lock (customFieldSync)
				{
					if (null != customFields && customFields.TryGetValue(key, out fields))
					{
						return fields;
					}
					else
					{
						fields = BXCustomField.GetEntityFields(key);
						if (null == customFields)
							customFields = new Dictionary<string, BXCustomFieldCollection>();
						customFields[key] = fields;
					}
				}
				return fields;
			}
		}

		/// <summary>
		/// Adds a newly saved field to the cached collection for its key, so that later name and
		/// XmlId lookups find it without reloading from the database.
		/// </summary>
		private static void AddCustomField(string key, BXCustomField field)
		{
			#region Prevalidation
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined", "key");
			if (null == field)
				throw new ArgumentNullException("field");
			#endregion

			BXCustomFieldCollection field_s = GetCustomFields(key);
			// The first add is skipped when a field with the same corrected name is already
			// cached.
			if (null == field_s.Find(delegate(BXCustomField x) { return string.Equals(x.CorrectedName, field.CorrectedName, StringComparison.Ordinal); }))
			{
				field_s.Add(field);
			}

			// Under the lock, the collection is loaded for the key when it is missing from the
			// cache, before the field is added to it.
			lock (customFieldSync)
			{
				BXCustomFieldCollection xfields;
				if (null == customFields || !customFields.TryGetValue(key, out xfields))
				{
					xfields = BXCustomField.GetEntityFields(key);
					if (null == customFields)
						customFields = new Dictionary<string, BXCustomFieldCollection>();
					customFields[key] = xfields;
				}

				xfields.Add(field);
			}
		}

		/// <summary>
		/// Returns the block field whose name or XmlId equals the Code parameter, or creates and
		/// saves a new one. The new field uses Code as both name and XmlId, TypeId as type (Text by
		/// default), Multiple, and Descr as label in the import language.
		/// </summary>
		private static BXCustomField CreateCustomProprtyIfNeed(BXCmlImportContext context, BXParamsBag<object> fieldParams)
		{
			#region Prevalidation
			if (null == context)
				throw new ArgumentNullException("context");

			if (null == fieldParams)
				throw new ArgumentNullException("fieldParams");
			#endregion
			string code;
			// A missing or empty Code is an error rather than a skip.
			if (!fieldParams.TryGetValue("Code", out code) || string.IsNullOrEmpty(code))
				throw new InvalidOperationException("Could not find code");

			int blockId;
			// BlockId is optional and falls back to context.BlockId; an error is raised only when
			// neither is positive.
			if (!fieldParams.TryGetValue("BlockId", out blockId) || blockId <= 0)
				blockId = context.BlockId;
			if (blockId <= 0)
				throw new InvalidOperationException("Could not find InfoBlock Id");
			string key = BXIBlockElement.GetCustomFieldsKey(blockId);

			// Existing fields are matched first by corrected name, then by XmlId.
			BXCustomField field = GetCustomFieldByName(key, code);
			if (null == field)
				field = GetCustomFieldByXmlId(key, code);
			if (null != field)
			{
				return field;
			}

			field = new BXCustomField(key, string.Empty, string.Empty);
			field.Name = field.XmlId = code;
			string propTypeId;
			if (!fieldParams.TryGetValue("TypeId", out propTypeId) || string.IsNullOrEmpty(propTypeId))
				propTypeId = "Nordenex.System.Text";
			field.CustomTypeId = propTypeId;
			bool multiple;
			// A missing Multiple entry leaves the flag false.
			fieldParams.TryGetValue("Multiple", out multiple);
			field.Multiple = multiple;
			string descr;
			if (fieldParams.TryGetValue("Descr", out descr) && !string.IsNullOrEmpty(descr))
			{
				BXCustomFieldLocalization loc = new BXCustomFieldLocalization(context.LanguageId);
				loc.EditFormLabel = loc.ListColumnLabel = loc.ListFilterLabel = descr;
				field.Localization.Add(loc);
			}

			// store field
			field.Save();

			// The new field is added to the static cache so that later calls return it instead of
			// creating a duplicate.
			AddCustomField(key, field);
			return field;
		}

		/// <summary>
		/// Compares corrected names, so the given name is corrected the same way the stored names
		/// were.
		/// </summary>
		private static BXCustomField GetCustomFieldByName(string key, string name)
		{
			#region Prevalidation
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined", "key");
			#endregion

			string corName = BXCustomField.CorrectName(name);
			BXCustomFieldCollection xCustomFields = GetCustomFields(key);
			if (xCustomFields.Count <= 0)
				return null;

			return xCustomFields.Find(delegate(BXCustomField x) { return string.Equals(x.CorrectedName, corName, StringComparison.Ordinal); });
		}

		/// <summary>
		/// Compares XmlIds by exact ordinal match.
		/// </summary>
		private static BXCustomField GetCustomFieldByXmlId(string key, string xmlId)
		{
			#region Prevalidation
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined", "key");
			#endregion

			BXCustomFieldCollection xCustomFields = GetCustomFields(key);
			if (xCustomFields.Count <= 0)
				return null;

			return xCustomFields.Find(delegate(BXCustomField x) { return string.Equals(x.XmlId, xmlId, StringComparison.Ordinal); });
		}
		#endregion

		/// <summary>
		/// Parses a number with the file's decimal separator and no group separator, using "," and
		/// 2 digits when no format is given. For example "1234,5" gives 1234.5, while "1 234,5"
		/// fails because NumberStyles.Float does not allow thousands separators.
		/// </summary>
		private static bool TryParseDouble(string s, BXCmlNumberFormatInfo info, out double d)
		{
			NumberFormatInfo instance = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
			instance.NumberGroupSeparator = string.Empty;
			instance.NumberDecimalSeparator = null != info ? info.DecimalSeparator : ",";
			instance.NumberDecimalDigits = null != info ? info.DecimalDigits : 2;

			return double.TryParse(s, NumberStyles.Float, instance, out d);
		}

		/// <summary>
		/// Same rules as TryParseDouble, but returns a decimal; weights and VAT rates are parsed
		/// with it.
		/// </summary>
		private static bool TryParseDecimal(string s, BXCmlNumberFormatInfo info, out decimal d)
		{
			NumberFormatInfo instance = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
			instance.NumberGroupSeparator = string.Empty;
			instance.NumberDecimalSeparator = null != info ? info.DecimalSeparator : ",";
			instance.NumberDecimalDigits = null != info ? info.DecimalDigits : 2;

			return decimal.TryParse(s, NumberStyles.Float, instance, out d);
		}

		/// <summary>
		/// Parses exactly the date-time format from the root attributes, or the default format,
		/// allowing extra whitespace and treating the value as local time.
		/// </summary>
		private static bool TryParseDateTime(string s, BXCmlCommercialInfo info, out DateTime d)
		{
			return DateTime.TryParseExact(s, null != info ? info.GetDateTimeFormat() : BXCmlCommercialInfo.DefaultDateTimeFormat
				, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out d);
		}

		/// <summary>
		/// Stores an image file from the working directory as a BXFile and returns its id, or 0
		/// when the path is empty, the file is missing, or any step throws. With resize set, the
		/// image is scaled to width and height before saving; fileName overrides the stored name,
		/// which is how preview copies get their GUID names.
		/// </summary>
		private static int LoadImage(string virtPath, string fileName, string description, bool resize, int width, int height)
		{
			if (string.IsNullOrEmpty(virtPath))
				return 0;
			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(virtPath));
			if (!fileInfo.Exists)
				return 0;

			if (string.IsNullOrEmpty(fileName))
				fileName = fileInfo.Name;

			// load mime type
			string contentType;
			// Files whose image MIME type is unknown are still stored, with the generic content
			// type "image".
			if (!BXFileInfo.TryGetImageMimeType(fileInfo.Name, out contentType))
			{
				// fall back to a generic image type
				contentType = "image";
			}

			try
			{
				using (Stream fileStream = fileInfo.OpenRead())
				{
					BXFile file;
					// Without resizing, the source stream is saved directly.
					if (!resize)
					{
						file = new BXFile(fileStream, fileName, null, BXIBlockModuleConfiguration.ModuleId, description ?? string.Empty);
						file.ContentType = contentType;
						file.Save();
						return file.Id;
					}

					// The resized copy goes into a memory stream that is closed after saving.
					MemoryStream destStream = new MemoryStream();
					try
					{
						// resize image
						BXImageUtility.Resize(fileStream, destStream, width, height);

						// create instance
						file = new BXFile(destStream, fileName, null, BXIBlockModuleConfiguration.ModuleId, description ?? string.Empty);

						file.ContentType = contentType;

						// save file
						file.Save();

						return file.Id;
					}
					finally
					{
						destStream.Close();
					}
				}
			}
			catch
			{
			}

			// Every failure, including exceptions swallowed above, ends as 0, which callers treat
			// as no image.
			return 0;
		}

		/// <summary>
		/// Stores any file from the working directory under its own name and returns its id, or 0
		/// when the path is empty, the file is missing or saving throws.
		/// </summary>
		private static int LoadFile(string virtPath, string description)
		{
			if (string.IsNullOrEmpty(virtPath))
				return 0;
			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(virtPath));
			if (!fileInfo.Exists)
				return 0;

			BXFile file = null;

			try
			{
				using (Stream fileStream = fileInfo.OpenRead())
				{
					file = new BXFile(fileStream, fileInfo.Name, null, BXIBlockModuleConfiguration.ModuleId, description ?? string.Empty);

					// save file
					file.Save();
				}
			}
			catch
			{
			}

			// File stays null when the constructor throws; when Save throws, the id of the unsaved
			// file is returned.
			if (null == file)
				return 0;

			return file.Id;
		}

		/// <summary>
		/// Combines a file name from the XML with the working directory and returns the virtual
		/// path only when the mapped physical path stays inside that directory. For example
		/// "../other/x.jpg" resolves outside it and returns null, and so does an empty name or a
		/// path that MapPath rejects.
		/// </summary>
		private static string CombineWorkingPath(string workingDir, string relativePath)
		{
			if (string.IsNullOrEmpty(relativePath))
				return null;

			try
			{
				string virtPath = VirtualPathUtility.Combine(workingDir, relativePath);
				// The trailing separator stops a sibling folder from passing the prefix test: a
				// base ending in "\cat\" does not match "\cat2\x.jpg".
				string basePath = Path.GetFullPath(HostingEnvironment.MapPath(workingDir)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(HostingEnvironment.MapPath(virtPath));
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? virtPath : null;
			}
			catch (HttpException)
			{
				return null;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
		/// <summary>
		/// Opens a new XmlReader over the current file positioned at the document start; each call
		/// reads from the beginning, and the caller owns and disposes the reader.
		/// </summary>
		private static XmlReader OpenXml(BXCmlImportContext context, BXCmlImportSettings settings)
		{
			if (null == context)
				throw new ArgumentNullException("context");

			if (string.IsNullOrEmpty(context.CurrentFileName))
				throw new InvalidOperationException("Could not find file name");

			if (null == settings)
				throw new ArgumentNullException("settings");

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName)));
			if (!fileInfo.Exists)
				throw new InvalidOperationException(string.Format("Could not find file '{0}' in upload foder", context.CurrentFileName));
			// The file encoding is detected on the first open and cached in the context, so later
			// opens reuse it; a file whose encoding cannot be found stops the import.
			if (string.IsNullOrEmpty(context.FileEncodingName))
			{
				context.FileEncodingName = BXXmlHelper.GetXmlFileEcodingName(VirtualPathUtility.Combine(context.WorkingDir, context.CurrentFileName));
				if (string.IsNullOrEmpty(context.FileEncodingName))
					throw new InvalidOperationException("Could not find file encoding");
			}

			Stream stream = null;
			StreamReader xReader = null;
			try
			{
				XmlReaderSettings xSettings = new XmlReaderSettings();
				// CloseInput makes disposing the reader also close the StreamReader and the file
				// stream.
				xSettings.CloseInput = true;
				xSettings.ConformanceLevel = ConformanceLevel.Document;
				xSettings.IgnoreComments = true;
				// Whitespace and comments are dropped, so Read and ReadString see only elements
				// and text.
				xSettings.IgnoreWhitespace = true;
				xSettings.ValidationFlags = XmlSchemaValidationFlags.None;
				xSettings.ValidationType = ValidationType.None;

				// The stream is decoded with the cached encoding instead of letting the reader
				// detect it.
				stream = fileInfo.OpenRead();
				xReader = new StreamReader(stream, Encoding.GetEncoding(context.FileEncodingName));
				return XmlReader.Create(xReader, xSettings);
			}
			catch
			{
				// Closing the StreamReader also closes the stream, so the stream is closed
				// directly only when the StreamReader was never created.
				if (null != xReader)
				{
					xReader.Close();
				}
				else if (null != stream)
				{
					stream.Close();
				}
			}

			// Reached only when creating the reader threw.
			return null;
		}
		/// <summary>
		/// Finds the element with the given XmlId in the given block, taking the first when several
		/// match. When none is found it returns a new unsaved element, or null when
		/// createIfNotFound is false. An empty guid or a block id of zero or below throws.
		/// </summary>
		private static BXIBlockElement ResolveBlockElement(string guid, int blockId, bool createIfNotFound)
		{
			#region Validate parameters
			if (String.IsNullOrEmpty(guid))
				throw new ArgumentException("Is not defined", "guid");

			if (blockId <= 0)
				throw new ArgumentException("Must be greater than zero", "blockId");
			#endregion

			BXIBlockElementCollection elements = BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.XmlId, BXSqlFilterOperators.Equal, guid), new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, blockId)), null, null, new BXQueryParams(BXPagingOptions.Top(1)), BXTextEncoder.EmptyTextEncoder);
			BXIBlockElement element = null;
			if (elements.Count > 0)
			{
				element = elements[0];
			}
			else if (createIfNotFound)
			{
				element = new BXIBlockElement();
				element.IBlockId = blockId;
				element.XmlId = guid;
			}

			return element;
		}
		/// <summary>
		/// Records the element id under the import id; the omitted-elements procedure is later
		/// queried with the same import id.
		/// </summary>
		private static void RegisterBlockElement(int importId, int elementId)
		{
			using (BXSqlCommand dbCommand = new BXSqlCommand("Catalog_CmlImportAddElement", CommandType.StoredProcedure))
			{
				dbCommand.AddParameter("@ImportId", SqlDbType.Int, importId);
				dbCommand.AddParameter("@ElementId", SqlDbType.Int, elementId);
				dbCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Finds the catalog item with the given id in the given catalog, or returns a new unsaved
		/// one with that id and catalog when asked to create it; the item id is the element id it
		/// describes.
		/// </summary>
		private static BXCatalogItem ResolveCatalogItem(int id, int blockId, bool createIfNotFound)
		{
			#region Prevalidation
			if (id <= 0)
				throw new ArgumentException("Must be greater than zero", "id");

			if (blockId <= 0)
				throw new ArgumentException("Must be greater than zero", "blockId");
			#endregion

			BXCatalogItemCollection catalogItems = BXCatalogItem.GetList(new BXFilter(new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.Equal, id), new BXFilterItem(BXCatalogItem.Fields.CatalogId, BXSqlFilterOperators.Equal, blockId)), null, null, new BXQueryParams(BXPagingOptions.Top(1)), BXTextEncoder.EmptyTextEncoder);
			BXCatalogItem catalogItem = null;
			if (catalogItems.Count > 0)
			{
				catalogItem = catalogItems[0];
			}
			else if (createIfNotFound)
			{
				catalogItem = new BXCatalogItem();
				catalogItem.Id = id;
				catalogItem.CatalogId = blockId;
			}

			return catalogItem;
		}

		/// <summary>
		/// Writes every import message under the same log category.
		/// </summary>
		private static void Log(string title, string message, BXLogMessageType type)
		{
			BXLogService.LogAll(title, message, type, "Catalog.Import.1C");
		}
		#region VAT
		/// <summary>
		/// Returns the cached VAT rates, loading all of them ordered by id on the first call or
		/// after AddVATRate cleared the cache, with a second check under the lock.
		/// </summary>
		private static BXCatalogVATRateCollection GetVATRates()
		{
			if (null != vatRates)
			{
				return vatRates;
			}
			else
			{
				lock (vatRateSync)
				{
					if (null != vatRates)
						return vatRates;
					else
					{
						BXCatalogVATRateCollection vr = BXCatalogVATRate.GetList(null, new BXOrderBy(new BXOrderByPair(BXCatalogVATRate.Fields.Id, BXOrderByDirection.Asc)));
						vatRates = vr;
						return vr;
					}
				}
			}
		}

		/// <summary>
		/// Saves a new VAT rate and clears the cache so that the next GetVATRates call includes it;
		/// both happen under the lock so that no reader keeps a list without the new rate.
		/// </summary>
		private static void AddVATRate(BXCatalogVATRate vatRate)
		{
			#region Prevalidation
			if (null == vatRate)
				throw new ArgumentNullException("vatRate");
			#endregion

			lock (vatRateSync)
			{
				vatRate.Save();
				vatRates = null;
			}
		}

		#endregion
		#endregion
	}
}
