/*
 * Finds undo operations by XML tag name, using factories gathered by broadcasting a build command,
 * and starts the undo synchronizer when the application starts. The factory list is built once on
 * first use, under a lock with a second check, and is then cached for the process. Only results
 * that answered Ok and implement the factory interface are kept.
 */
using System;
using System.Collections.Generic;
using Nordenex.Modules;

namespace Nordenex.Services.Undo
{
	[BXMessageReceiver]
	public static class BXUndoManager
	{
		#region Static members and methods
		static List<IBXUndoOperationFactory> operationFactories = null;
		static object operationFactorySync = new object();
		#endregion

		static List<IBXUndoOperationFactory> OperationFactories
		{
			get
			{
				if (operationFactories != null)
					return operationFactories;

				lock (operationFactorySync)
				{
					if (operationFactories != null)
						return operationFactories;

					List<IBXUndoOperationFactory> list = new List<IBXUndoOperationFactory>();

					BXCommand resulter = new BXCommand("Nordenex.Main.OnBuildUndoOperationFactories").Send();
					foreach (BXCommandResult cmr in resulter.CommandResultDictionary.Values)
						if (cmr.CommandResult == BXCommandResultType.Ok)
						{
							IBXUndoOperationFactory opFactory = cmr.Result as IBXUndoOperationFactory;
							if (opFactory != null)
								list.Add(opFactory);
						}

					return operationFactories = list;
				}
			}
		}

		public static BXUndoOperation CreateOperationByXmlTagName(String xmlTagName)
		{
			if (String.IsNullOrEmpty(xmlTagName))
				return null;

			BXUndoOperation result = null;
			// Factories are asked in the order they were collected and the first non-null
			// operation wins. A null result means no factory recognizes the tag.
			foreach (IBXUndoOperationFactory opFactory in OperationFactories)
				if ((result = opFactory.CreateOperationByXmlTagName(xmlTagName)) != null)
					break;

			return result;
		}

		#region Handle events

		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		public static void HandleApplicationStart(BXCommand command)
		{
			BXUndoSynchronizer.Start();
		}
		#endregion
	}
}
