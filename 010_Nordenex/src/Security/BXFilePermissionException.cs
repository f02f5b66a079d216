/*
 * An exception that carries the file name and the operation refused on it. It writes both values
 * into the serialized data and reads them back, so they survive being passed across serialization
 * boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace Nordenex.Security
{
	/// <summary>
	/// The user may not perform the operation on the file.
	/// </summary>
	[Serializable]
	public class BXFilePermissionException : BXSecurityException
	{
		private string fileName;
		private string operation;

		public BXFilePermissionException(string fileName, string operation)
			: base(string.Format("Operation '{0}' on file '{1}' is not permitted.", operation, fileName))
		{
			this.fileName = fileName;
			this.operation = operation;
		}

		protected BXFilePermissionException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			fileName = info.GetString("fileName");
			operation = info.GetString("operation");
		}

		/// <summary>
		/// The keys written here must match the ones the serialization constructor reads, or
		/// deserialization fails.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("fileName", fileName);
			info.AddValue("operation", operation);
		}
	}
}
