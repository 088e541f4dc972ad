<%@ Page Language="C#" Inherits="RenviNor.AppCenterPlugin.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>应用中心</title>
</head>
<body>
    <form id="form1" runat="server">
        <div id="Div_Title" runat="server"><h1>应用中心</h1></div>
        <div id="Div_View" runat="server">
            <p><a href="BundleManagement.aspx" target="view">应用管理</a> | <a href="BundleRepositoryBrowser.aspx" target="view">应用商店</a></p>
            <iframe name="view" src="BundleManagement.aspx" style="width: 100%; height: 600px; border: none;"></iframe>
        </div>
    </form>
</body>
</html>
