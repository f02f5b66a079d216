/*
 * A single wizard step as declared in page markup. Its content comes either from an existing
 * control, found by LinkedContentContainerID in the page's server form, or from a ContentTemplate
 * instantiated into a container the step creates. Initialize resolves both, once per instance, and
 * must run before LinkedContentContainer, ContentTemplateContainer or
 * CurrentContentContainerClientID give useful values; until then they are null or empty. The
 * owning collection sets Collection when the step is added, and IsCurrent compares the step's
 * position there with the collection's current index.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	[ParseChildren(true)]
	[PersistChildren(false)]
	public class BXPageAsDialogWizardStep
	{

	#region Fields

		/// <summary>
		/// Makes Initialize run its work at most once, so changing the linked ID or template after
		/// the first call has no effect.
		/// </summary>
		private bool _isInitialized = false;
		
		private string _id = string.Empty;
		private string _linkedContentContainerID = string.Empty;
		private Control _linkedContentContainer = null;
		private ITemplate _contentTemplate = null;
		private BXPageAsDialogWizardStepContentTemplateContainer _contentTemplateContainer = null;

		private string _onShowClientScript = string.Empty;

		private BXPageAsDialogWizardNavigationCommandCollection _navigationCommands = null;
		private bool _cancellationIsAllowed = true;
		private BXPageAsDialogWizardStepCollection _collection = null;

	#endregion

	#region Methods

		internal void Initialize()
		{
			if(_isInitialized)
				return;

			// The lookup needs a request whose current handler is a Page with a server form;
			// without either, Initialize throws instead of leaving the step without content.
			if(!string.IsNullOrEmpty(_linkedContentContainerID))
			{
				//Find server form first
				Page pg = HttpContext.Current.CurrentHandler as Page;
				if(pg == null)
					throw new InvalidOperationException("Page is not found!");
				HtmlForm serverForm = pg.Form;
				if(serverForm == null)
					throw new InvalidOperationException("Server form is not found!");
				// A linked ID that matches no control throws rather than being silently ignored.
				_linkedContentContainer = serverForm.FindControl(_linkedContentContainerID);
				if(_linkedContentContainer == null)
					throw new InvalidOperationException(
						string.Format("Could not find control with ID = '{0}'!", _linkedContentContainerID)
					);
			}

			if(_contentTemplate != null)
			{
				// The container ID is the step ID plus "_ContentContainer", so step "Step1" gives
				// "Step1_ContentContainer". Setting Step on the next line instantiates the
				// template into it.
				_contentTemplateContainer = new BXPageAsDialogWizardStepContentTemplateContainer();
				_contentTemplateContainer.ID = string.Format("{0}_ContentContainer", ID);
				_contentTemplateContainer.Step = this;
			}

			_isInitialized = true;
		}

	#endregion

	#region Properties

		public string ID
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		[PersistenceMode(PersistenceMode.Attribute)]
		public string LinkedContentContainerID
		{
			get
			{
				return _linkedContentContainerID;
			}
			set
			{
				_linkedContentContainerID = value;
			}
		}

		internal Control LinkedContentContainer
		{
			get
			{
				return _linkedContentContainer;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate ContentTemplate
		{
			get
			{
				return _contentTemplate;
			}
			set
			{
				_contentTemplate = value;
			}
		}

		internal BXPageAsDialogWizardStepContentTemplateContainer ContentTemplateContainer
		{
			get
			{
				return _contentTemplateContainer;
			}
		}

		internal Control CurrentContentContainer
		{
			get
			{
				// When both a linked control and a template exist, the linked control wins. Before
				// Initialize, or when neither is set, this is null.
				if(_linkedContentContainer != null)
					return _linkedContentContainer;
				else if(_contentTemplateContainer != null)
					return _contentTemplateContainer;
				else
					return null;
			}
		}

		internal string CurrentContentContainerClientID
		{
			get
			{
				Control ctrl = CurrentContentContainer;
				// Gives an empty string instead of null when the step has no content container.
				return ((ctrl != null) ? ctrl.ClientID : string.Empty);
			}
		}

		public string OnShowClientScript
		{
			get
			{
				return _onShowClientScript;
			}
			set
			{
				_onShowClientScript = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]		
		public BXPageAsDialogWizardNavigationCommandCollection NavigationCommands
		{
			get
			{
				// The collection is created on first read because there is no setter, so markup
				// parsing fills it through this getter.
				if(_navigationCommands == null)
					_navigationCommands = new BXPageAsDialogWizardNavigationCommandCollection();

				return _navigationCommands;
			}
		}

		public bool IsCurrent
		{
			get
			{
				// False when the step is in no collection or the collection has no current step
				// (index -1).
				if(_collection == null || _collection.CurrentIndex < 0)
					return false;

				int myIndex = _collection.IndexOf(this);
				// A step that points at a collection but is not in its list throws instead of
				// returning false.
				if(myIndex < 0)
					throw new InvalidOperationException("Collection is assigned for item but item is not in collection!");

				return (_collection.CurrentIndex == myIndex);
			}
		}

		public BXPageAsDialogWizardStepCollection Collection
		{
			get
			{
				return _collection;
			}
			// Only the collection's Add, Insert and Remove set or clear this link.
			internal set
			{
				_collection = value;
			}
		}

		[PersistenceMode(PersistenceMode.Attribute)]
		public bool CancellationIsAllowed
		{
			get
			{
				return _cancellationIsAllowed;
			}
			set
			{
				_cancellationIsAllowed = value;
			}
		}
	#endregion
	}
}
