<%@ Page Language="C#" Inherits="RenviNor.AppCenterPlugin.BundleRepositoryBrowser" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>应用商店</title>
    <script src="Scripts/jquery.min.js"></script>
    <script src="Scripts/AppCenter.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <p>
            <asp:Image ID="Image_applicationCount" runat="server" ImageUrl="Images/count.png" AlternateText="" />
            <asp:Label ID="Label_applicationCountText" runat="server" Text="可安装应用：" />
            <asp:Label ID="Label_applicationCount" runat="server" />
            <asp:ImageButton ID="InstallImageButton" runat="server" ImageUrl="Images/install.png" AlternateText="安装" ToolTip="安装" OnClick="InstallImageButton_Click" />
            <asp:ImageButton ID="GoToMainPage" runat="server" ImageUrl="Images/home.png" AlternateText="进入主页" ToolTip="进入主页" Visible="false" OnClick="GoToMainPage_Click" />
            <asp:ImageButton ID="RebootImageButton" runat="server" ImageUrl="Images/reboot.png" AlternateText="重启" ToolTip="重启" Visible="false" OnClick="RebootImageButton_Click" />
            <asp:Button ID="ReBindDataButton" runat="server" Text="刷新" Style="display: none" OnClick="ReBindDataButton_Click" />
        </p>
        <p>
            <asp:Image ID="ErrorMessageImage" runat="server" ImageUrl="Images/error.png" AlternateText="" />
            <asp:Label ID="ErrorMessageLabel" runat="server" />
        </p>
        <div id="ProgressPanel"><p id="ProgressMessage"></p><ul id="Progress"></ul></div>
        <asp:GridView ID="BundlesGridView" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="10"
            OnPageIndexChanging="BundlesGridView_PageIndexChanging">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate>
                        <asp:CheckBox ID="SelectedCheckBox" runat="server" />
                        <asp:Label ID="BundleIDLabel" runat="server" Text='<%# Eval("BundleID") %>' Visible="false" />
                        <asp:Label ID="HasNewVersionLabel" runat="server" Text='<%# Eval("HasNewVersion") %>' Visible="false" />
                    </ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="应用名称">
                    <ItemTemplate><asp:Label ID="NameLabel" runat="server" Text='<%# Eval("Name") %>' /></ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="标识">
                    <ItemTemplate><asp:Label ID="SymbolicNameLabel" runat="server" Text='<%# Eval("SymbolicName") %>' /></ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="版本">
                    <ItemTemplate><asp:Label ID="VersionLabel" runat="server" Text='<%# Eval("Version") %>' /></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="NewVersionText" HeaderText="有新版本" />
            </Columns>
            <PagerTemplate>
                每页
                <asp:DropDownList ID="DropDownList_PageSize" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_PageSize_SelectedIndexChanged">
                    <asp:ListItem Value="10" /><asp:ListItem Value="20" /><asp:ListItem Value="50" />
                </asp:DropDownList>
                <asp:LinkButton ID="LinkButton_First" runat="server" Text="首页" OnClick="LinkButton_First_Click" />
                <asp:LinkButton ID="LinkButton_Back" runat="server" Text="上一页" OnClick="LinkButton_Back_Click" />
                <asp:LinkButton ID="LinkButton_Next" runat="server" Text="下一页" OnClick="LinkButton_Next_Click" />
                <asp:LinkButton ID="LinkButton_Last" runat="server" Text="末页" OnClick="LinkButton_Last_Click" />
            </PagerTemplate>
        </asp:GridView>
    </form>
</body>
</html>
