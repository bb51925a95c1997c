<%@ Application Language="C#" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		Parrot.Core.Configurator.Instance.SetCacheStorageFolder(Server.MapPath("~/App_Data/cache"));
		new EPiServer.Framework.Initialization.InitializationEngine().Initialize();
	}
</script>
