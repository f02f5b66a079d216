namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Provides abstract base class for typed XmlRpcValue values.
	/// </summary>
	/// <typeparam name="T">The type of the actual object</typeparam>
	public abstract class BXXmlRpcValue<T> : BXXmlRpcValue
	{
		public T Value { get; protected set; }

		internal BXXmlRpcValue(BXXmlRpcValueType valueType)
			: base(valueType)
		{ }

		internal BXXmlRpcValue(T value, BXXmlRpcValueType valueType)
			: base(valueType)
		{
			this.Value = value;
		}

		public override object GetValue()
		{
			return this.Value;
		}
		
		public static implicit operator T(BXXmlRpcValue<T> from)
		{
			// A null wrapper converts to default(T), such as 0 or null, instead of throwing.
			return from == null ? default(T) : from.Value;
		}
	}
}
