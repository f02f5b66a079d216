<%@ Application Language="C#" %>
<%@ Import Namespace="Nordenex" %>
<%@ Import Namespace="Nordenex.Services" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		// IIS runs Application_Start once and keeps the application when it throws (BXApplicationHelper.Started
		// stays false); Mono's host would run it again on every request, so here its error is logged instead.
		try
		{
			BXApplicationHelper.ApplicationStart((HttpApplication)sender);
		}
		catch (Exception ex)
		{
			BXLogService.LogAll(ex, BXLogMessageType.Error, "Application_Start");
		}
	}

	void Application_End(object sender, EventArgs e)
	{
		// Mono's host ends the application with a sender that is no HttpApplication.
		BXApplicationHelper.ApplicationEnd(sender as HttpApplication);
	}

	void Application_Error(object sender, EventArgs e)
	{
		BXApplicationHelper.ApplicationError((HttpApplication)sender);
	}

	void Session_Start(object sender, EventArgs e)
	{
		BXApplicationHelper.SessionStart();
	}

	void Session_End(object sender, EventArgs e)
	{
		BXApplicationHelper.SessionEnd();
	}

	void RoleManager_GetRoles(object sender, RoleManagerEventArgs e)
	{
		BXApplicationHelper.RoleManagerGetRoles(e);
	}
</script>
