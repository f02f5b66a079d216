namespace Nordenex.UI
{
	using System;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using Nordenex.Components;
	using Nordenex.DataTypes;

	/// <summary>
	/// Base of the editors of one component parameter: reads the value from the component on
	/// init, takes the posted value, and writes it back to the component once loaded.
	/// </summary>
	public abstract class BXComponentParameterView : WebControl
	{
		private BXComponent component;
		private string parameterKey;
		private bool arePostDataReceived;
		private bool areSettingsLoadedFromPostData;
		private bool suppressSettingsToComponent;
		private bool suppressComponentSettingsRendering;

		protected BXComponentParameterView(BXComponent component, string parameterKey)
		{
			if (component == null)
				throw new ArgumentNullException("component");
			if (string.IsNullOrEmpty(parameterKey))
				throw new ArgumentException("Is not assigned!", "parameterKey");

			this.component = component;
			this.parameterKey = parameterKey;
		}

		public BXComponent Component
		{
			get { return component; }
		}

		public string ParameterKey
		{
			get { return parameterKey; }
		}

		/// <summary>
		/// Type of the edited parameter as its definition gives it.
		/// </summary>
		public virtual BXParamType ComponentParameterType
		{
			get
			{
				BXParam parameter;
				return component.ParamsDefinition.TryGetValue(parameterKey, out parameter) && parameter != null ? parameter.Type : BXParamType.Text;
			}
		}

		/// <summary>
		/// True once the page has handed post data to this view.
		/// </summary>
		public bool ArePostDataReceived
		{
			get { return arePostDataReceived; }
			protected set { arePostDataReceived = value; }
		}

		/// <summary>
		/// True when the posted value changed the settings of this view.
		/// </summary>
		public bool AreSettingsLoadedFromPostData
		{
			get { return areSettingsLoadedFromPostData; }
			protected set { areSettingsLoadedFromPostData = value; }
		}

		/// <summary>
		/// Keeps the loaded value away from the component.
		/// </summary>
		public bool SuppressSettingsToComponent
		{
			get { return suppressSettingsToComponent; }
			set { suppressSettingsToComponent = value; }
		}

		/// <summary>
		/// Renders the editor without the values taken from the component.
		/// </summary>
		public bool SuppressComponentSettingsRendering
		{
			get { return suppressComponentSettingsRendering; }
			set { suppressComponentSettingsRendering = value; }
		}

		protected abstract void SettingsFromComponent();

		protected abstract void SettingsToComponent();

		/// <summary>
		/// Loads the value kept under this view's UniqueID; returns true when it differs from the
		/// current one.
		/// </summary>
		public virtual bool LoadData(BXParamsBag<string> paramsBag)
		{
			return false;
		}

		protected void RenderAttributes(HtmlTextWriter writer)
		{
			Attributes.Render(writer);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			SettingsFromComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (AreSettingsLoadedFromPostData)
				SettingsToComponent();
		}
	}
}
