<%@ Page Language="C#" %>
<% ((RenviNor.OSGi.WebExtension.IBundleRuntimeHttpHost)Context.ApplicationInstance).RestartAppDomain(w => w.Write("restarting")); %>
