/*
 * Builds undo operations from the XML tag names it supports.
 */
namespace Nordenex.Services.Undo
{
	public interface IBXUndoOperationFactory
	{
		BXUndoOperation CreateOperationByXmlTagName(string xmlTagName);
		bool IsOperationXmlTagNameSupported(string xmlTagName);
	}
}
