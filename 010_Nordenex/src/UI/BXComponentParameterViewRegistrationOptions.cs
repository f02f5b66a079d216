namespace Nordenex.UI
{
	/// <summary>
	/// Names the component and the parameter for which a client-side parameter view is being
	/// registered in the visual editor.
	/// </summary>
	public class BXComponentParameterViewRegistrationOptions
	{
		private BXComponent component;
		private string parameterName;
		private BXComponentParameterViewRegistrationOptionsFlags flags;

		public BXComponentParameterViewRegistrationOptions(BXComponent component, string parameterName)
		{
			this.component = component;
			this.parameterName = parameterName;
		}

		public BXComponent Component
		{
			get { return component; }
		}

		public string ParameterName
		{
			get { return parameterName; }
		}

		internal BXComponentParameterViewRegistrationOptionsFlags Flags
		{
			get { return flags; }
			set { flags = value; }
		}
	}
}
