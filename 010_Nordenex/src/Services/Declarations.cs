/*
 * Enumerations for cache tags, log levels, mailer status, template body kind, context lifetime and
 * serialization stages, plus contracts for running scheduler agents and for custom serialization.
 */
using System.Runtime.Serialization;
using Nordenex.DataTypes;

namespace Nordenex.Services
{
	public enum BXCacheSpecialTagType
	{
		Undefined = 0,
		All = 1,
		New = 2
	}

	public enum BXLogMessageType
	{
		Unknown = 0,
		Info = 1,
		Comment = 2,
		Warning = 3,
		Error = 4,
		Critical = 5,
		Debug = 6,
		Security = 7
	}

	/// <summary>
	/// NotProcessed is zero, so a default-initialised status means the event is unhandled.
	/// </summary>
	public enum BXMailerEventStatus
	{
		NotProcessed = 0,
		AllSent = 1,
		NoneSent = 2,
		SomeSent = 3,
		NoTemplate = 4
	}

	public enum BXMailerTemplateBodyType
	{
		Text = 0,
		Html = 1
	}

	public enum ContextExpiration
	{
		Undefined = 0,
		Application = 1,
		SessionContext = 2,
		RequestContext = 2
	}

	/// <summary>
	/// Stages run from 0 to 3: before and after serializing, then before and after deserializing.
	/// </summary>
	public enum SerializationControlState
	{
		BeforeSerialization = 0,
		Serialized = 1,
		BeforeDeserialization = 2,
		Deserialized = 3
	}

	public interface IBXAgentExecutor
	{
		bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters);
	}

	public interface IBXSerializable
	{
		/// <summary>
		/// Same signature as the framework's ISerializable.GetObjectData, but without deriving from
		/// it.
		/// </summary>
		void GetObjectData(SerializationInfo info, StreamingContext context);
	}

	public interface IBXSerializationControl
	{
		void ProcessSerializationState(SerializationControlState state);
	}
}
