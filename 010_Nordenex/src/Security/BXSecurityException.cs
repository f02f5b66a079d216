using System;
using System.Runtime.Serialization;

namespace Nordenex.Security
{
	/// <summary>
	/// Базовый класс для для исключений безопасности. Обычно в случае, если пришло исключение такого типа
	/// нужно вывести информацию в log.
	/// </summary>
	[Serializable]
	public class BXSecurityException : Exception
	{
		public BXSecurityException()
			: base()
		{
		}

		public BXSecurityException(string message)
			: base(message)
		{
		}

		public BXSecurityException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Lets the runtime formatter rebuild this Serializable exception when deserializing;
		/// without it, deserialization fails. No extra fields exist, so the base restores
		/// everything.
		/// </summary>
		protected BXSecurityException(
		  SerializationInfo info,
		  StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Исключение означает, что проверка токена на стороне сервера завершилась неудачно 
	/// </summary>
	[Serializable]
	public class BXCsrfTokenValidationException : BXSecurityException
	{
		public BXCsrfTokenValidationException()
			: base()
		{
		}

		public BXCsrfTokenValidationException(string message)
			: base(message)
		{
		}

		public BXCsrfTokenValidationException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Same deserialization constructor; this type adds no fields to restore.
		/// </summary>
		protected BXCsrfTokenValidationException(
		  SerializationInfo info,
		  StreamingContext context)
			: base(info, context)
		{
		}

	
	}
}
