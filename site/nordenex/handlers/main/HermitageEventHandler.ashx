<%@ WebHandler Class="Nordenex.UI.Handlers.BXHermitageEventHandler" %>
