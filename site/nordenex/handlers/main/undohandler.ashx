<%@ WebHandler Class="Nordenex.UI.Handlers.BXUndoHandler" %>
