using System;

namespace Nordenex.IO
{
	/// <summary>
	/// Специальное исключение, которое генерируется при
	/// нарушении безопасности операции с файловой системой
	/// </summary>
	public class BXSecureIOException : Nordenex.Security.BXSecurityException
	{
		//Обычные конструкторы

		/// <summary>
		/// Создает новый объект исключения с указанным сообщением
		/// </summary>
		/// <param name="message">Строка сообщения </param>
		/// <param name="innerException">Внутренняя причина возникновения исключения</param>
		public BXSecureIOException(string message, Exception innerException) : base(message, innerException) {}

		/// <summary>
		/// Создает новый объект исключения с указанным сообщением
		/// </summary>
		/// <param name="message">Строка сообщения </param>
		public BXSecureIOException(string message) : base(message) {}
	}
}
