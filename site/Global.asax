<%@ Application Language="C#" %>
<%@ Import Namespace="Nordenex" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		BXApplicationHelper.ApplicationStart((HttpApplication)sender);
	}

	void Application_End(object sender, EventArgs e)
	{
		BXApplicationHelper.ApplicationEnd((HttpApplication)sender);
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
