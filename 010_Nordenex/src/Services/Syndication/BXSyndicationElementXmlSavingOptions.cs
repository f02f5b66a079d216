/*
 * Holds the options for writing syndication elements as XML, where UseCData is the only setting
 * and is on by default. The copy constructor and Assign copy it from another instance.
 */
using System.Linq;


namespace Nordenex.Services.Syndication
{
	public class BXSyndicationElementXmlSavingOptions
	{
		#region fields
		private bool _useCData = true;

		#endregion

		#region .ctor

		public BXSyndicationElementXmlSavingOptions()
		{
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public BXSyndicationElementXmlSavingOptions( BXSyndicationElementXmlSavingOptions source )
		{
			// A null source leaves UseCData at its default of true.
			Assign( source );
		}

		#endregion

		#region public properties

		public bool UseCData
		{
			get { return _useCData; }
			set { _useCData = value; }
		}

		#endregion

		#region methods

		/// <summary>
		/// Copies all values from given element to this element.
		/// </summary>
		public void Assign( BXSyndicationElementXmlSavingOptions source )
		{
			if( source == null )
				return;

			// Copies the field directly, bypassing the property setter.
			_useCData = source._useCData;
		}
		#endregion
	}
}
