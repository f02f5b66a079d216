using Nordenex.DataLayer;

namespace Nordenex.Services.Xml
{
	/// <summary>
	/// Provides information that is used during the deserialization of objects that are stored in database.
	/// </summary>
	public class BXXmlExternalizationContext
	{
		#region private fields
		/// <summary>
		/// Both may be null; the parameterless constructor leaves them unset for the caller to fill
		/// in.
		/// </summary>
		private BXSqlConnection con;
		private BXSqlTransaction tran;
		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXXmlExternalizationContext"/> class.
		/// </summary>
		public BXXmlExternalizationContext() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BXXmlExternalizationContext"/> class.
		/// </summary>
		public BXXmlExternalizationContext( BXSqlConnection con, BXSqlTransaction tran )
		{
			this.con = con;
			this.tran = tran;
		}
		#endregion

		#region public propreties
		public BXSqlConnection Connection
		{
			get { return con; }
			set { con = value; }
		}

		/// <summary>
		/// The property name is spelled Transacion; callers depend on that spelling.
		/// </summary>
		public BXSqlTransaction Transacion
		{
			get { return tran; }
			set { tran = value; }
		}

		#endregion
	}
}
