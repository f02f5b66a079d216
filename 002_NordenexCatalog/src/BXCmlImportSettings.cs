/*
 * Holds the options for a CommerceML catalog import as plain properties. Setters replace invalid
 * input with a fixed value instead of throwing. Collection properties create an empty list on
 * first read, so callers can add items without checking for null.
 */
using System;
using System.Collections.Generic;


namespace Nordenex.Catalog
{
	/// <summary>
	/// Настройки импорта из CommerceML.
	/// </summary>
	public class BXCmlImportSettings
	{
		int blockTypeId;
		List<String> siteList;
		bool resizeDetailImage = false;
		int detailImageWidth = 450;
		int detailImageHeight = 450;
		bool createPreviewImage = false;
		int previewImageWidth = 150;
		int previewImageHeight = 150;
		String[] fileNames;
		String directoryPath = String.Empty;
		/// <summary>
		/// Both omission settings default to Delete.
		/// </summary>
		BXCmlOmissionProcessing elementOmissionProcessing = BXCmlOmissionProcessing.Delete;
		BXCmlOmissionProcessing sectionOmissionProcessing = BXCmlOmissionProcessing.Delete;
		bool enableIterativeProcessing;
		int iterationLength = 30;
		String defaultDecimalSeparator = ",";
		bool defaultVATInPrice;

		List<String> ignoredCmlProperties;

		
		public int BlockTypeId
		{
			get { return blockTypeId; }
			// A negative id is stored as 0.
			set { blockTypeId = ( value >= 0 ? value : 0 ); }
		}

		public IList<String> SiteList
		{
			get
			{
				// The property is read-only; callers fill the returned list directly.
				return siteList ?? ( siteList = new List<String>() );
			}
		}

		public bool ResizeDetailImage
		{
            get { return this.resizeDetailImage; }
            set { this.resizeDetailImage = value; }
		}

		public int DetailImageWidth
		{
            get { return this.detailImageWidth; }
            // A non-positive size is stored as 0, not restored to the default of 450.
            set { this.detailImageWidth = (value > 0 ? value : 0); }
		}

		public int DetailImageHeight
		{
            get { return this.detailImageHeight; }
            set { this.detailImageHeight = (value > 0 ? value : 0); }
		}

		public bool CreatePreviewImage
		{
            get { return this.createPreviewImage; }
            set { this.createPreviewImage = value; }
		}
		
		public int PreviewImageWidth
		{
            get { return this.previewImageWidth; }
            set { this.previewImageWidth = (value > 0 ? value : 0); }
		}

		public int PreviewImageHeight
		{
            get { return this.previewImageHeight; }
            set { this.previewImageHeight = (value > 0 ? value : 0); }
		}

		public String[] FileNames
		{
            // Setting null is allowed; the next read replaces it with an empty array.
            get { return this.fileNames ?? (this.fileNames = new String[0]); }
            set { this.fileNames = value; }
		}

		public String DirectoryPath
		{
			get { return directoryPath; }
			set { directoryPath = value ?? String.Empty; }
		}

		public BXCmlOmissionProcessing ElementOmissionProcessing
		{
			get { return elementOmissionProcessing; }
			set { elementOmissionProcessing = value; }
		}

		public BXCmlOmissionProcessing SectionOmissionProcessing
		{
			get { return sectionOmissionProcessing; }
			set { sectionOmissionProcessing = value; }
		}

		public bool EnableIterativeProcessing
		{
			get { return enableIterativeProcessing; }
			set { enableIterativeProcessing = value; }
		}

		public int IterationLength
		{
			get { return iterationLength; }
			// Zero or a negative length restores the default of 30, unlike the image sizes, which
			// drop to 0.
			set { iterationLength = ( value > 0 ? value : 30 ); }
		}

		public string DefaultDecimalSeparator
		{
			get { return defaultDecimalSeparator; }
			// A null or empty value restores the default separator ",".
			set { defaultDecimalSeparator = ( !String.IsNullOrEmpty( value ) ? value : "," ); }
		}

		/// <summary>
		/// Устанавливает считать цены в каталоге включающими НДС?
		/// </summary>
		public bool DefaultVATInPrice
		{
			get { return defaultVATInPrice; }
			set { defaultVATInPrice = value; }
		}

		public IList<String> IgnoredCmlProperties
		{
			get { return ignoredCmlProperties ?? ( ignoredCmlProperties = new List<String>() ); }
		}
	}
}
