using System;
using Nordenex.Modules;

namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Defines the operation factory used to support the undo flow out of the box.
	/// </summary>
	[BXMessageReceiver]
	internal sealed class BXUndoOperationFactory : IBXUndoOperationFactory
	{
		/// <summary>
		/// Private so that callers can only reach the factory through Instance.
		/// </summary>
		private BXUndoOperationFactory()
		{ }

		/// <summary>
		/// The only singleton instance for the current application domain.
		/// You need to use this instance instead of a constructor to avoid creating
		/// multiple copies of this factory in the system.
		/// </summary>
		public static BXUndoOperationFactory Instance
		{
			get
			{
				// The first check skips the lock once the instance exists; the second one inside
				// the lock stops two threads that both saw null from each creating a copy.
				if (instance == null)
				{
					lock (syncRoot)
					{ // Another thread could stop here and could receive null for instance
						if (instance == null) // Avoid the race conditions
							instance = new BXUndoOperationFactory();
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Registers this factory under its full type name whenever the undo factories are built; a
		/// null command is ignored.
		/// </summary>
		[BXEventListener("Nordenex.Main.OnBuildUndoOperationFactories")]
		public static void GetUndoOperationFactories(BXCommand command)
		{
			if (command != null)
				command.AddCommandResult(typeof(BXUndoOperationFactory).FullName, new BXCommandResult(BXCommandResultType.Ok, BXUndoOperationFactory.Instance));
		}

		#region IBXUndoOperationFactory Members

		/// <summary>
		/// Creates an <see cref="BXUndoOperation"/> instance by its serialized XML tag name.
		/// </summary>
		/// <param name="xmlTagName">Serialized XML tag name.</param>
		/// <returns>Undo operation instance.</returns>
		public BXUndoOperation CreateOperationByXmlTagName(string xmlTagName)
		{
			// Tag names are compared ordinally, so case must match exactly. This list must match
			// IsOperationXmlTagNameSupported, or a supported tag would come back as null.
			if (string.Equals(BXUndoPageCreationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoPageCreationOperation();
			if (string.Equals(BXUndoPageModificationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoPageModificationOperation();
			if (string.Equals(BXUndoPageDeletionOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoPageDeletionOperation();
			if (string.Equals(BXUndoSectionCreationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoSectionCreationOperation();
			if (string.Equals(BXUndoMenuModificationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoMenuModificationOperation();
			if (string.Equals(BXUndoCTCopyOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal))
				return new BXUndoCTCopyOperation();


			// Unknown tags return null rather than throwing, so the caller can ask another
			// factory.
			return null;
		}

		/// <summary>
		/// Verifies if the undo operations of the supplied type can be created by 
		/// the current factory.
		/// </summary>
		/// <param name="xmlTagName">Serialized XML tag name.</param>
		/// <returns>True if the operation is supported by this factory.</returns>
		public bool IsOperationXmlTagNameSupported(string xmlTagName)
		{
			// Keep in step with CreateOperationByXmlTagName when adding an operation type.
			return string.Equals(BXUndoPageCreationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
			 || string.Equals(BXUndoPageModificationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
			 || string.Equals(BXUndoPageDeletionOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
			 || string.Equals(BXUndoSectionCreationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
			 || string.Equals(BXUndoMenuModificationOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal)
			 || string.Equals(BXUndoCTCopyOperation.GetXmlTagName(), xmlTagName, StringComparison.Ordinal);
		}

		#endregion

		/// <summary>
		/// Volatile so that a thread reading without the lock never sees a reference to a
		/// half-built instance.
		/// </summary>
		private static volatile BXUndoOperationFactory instance = null;
		private static readonly object syncRoot = new object();
	}
}
