<%@ Page Language="C#" %>
<% Nordenex.Services.BXError404Manager.Set404Status(Response); %>
<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1></body></html>
