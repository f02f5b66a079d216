using System.Diagnostics.Contracts;
using Nordenex.DataTypes;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Synchronizer of rating component. Implements external (out of component's interface) synchronization logic
	/// </summary>
	public class BXRatingComponentSynchronizer
	{
		/// <summary>
		/// Engages the component (called on a first access)
		/// </summary>
		/// <param name="parameters"></param>
		public virtual bool Engage(BXParamsBag<object> parameters)
		{
			// By default every step reports success. Subclasses override only the steps that need
			// external work and return false on failure.
			return true;
		}

		/// <summary>
		/// Calculates the component
		/// </summary>
		/// <param name="parameters"></param>
		public virtual bool Calculate(BXParamsBag<object> parameters)
		{
			return true;
		}

		/// <summary>
		/// Disengages the component (called when component is removed from cache)
		/// </summary>
		/// <param name="parameters"></param>
		public virtual bool Disengage(BXParamsBag<object> parameters)
		{
			return true;
		}

		/// <summary>
		/// Runs a custom action over component
		/// </summary>
		public virtual bool RunCustomAction(BXRatingComponentAction customAction)
		{
			// The default does nothing and reports success for any action.
			return true;
		}
	}


}
