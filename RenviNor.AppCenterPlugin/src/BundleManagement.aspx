<%@ Page Language="C#" Inherits="RenviNor.AppCenterPlugin.BundleManagement" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>应用管理</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>
            <asp:Image ID="Image_applicationCount" runat="server" ImageUrl="Images/count.png" AlternateText="" />
            <asp:Label ID="Label_applicationCountText" runat="server" Text="已安装应用：" />
            <asp:Label ID="Label_applicationCount" runat="server" />
            <asp:ImageButton ID="RebootImageButton" runat="server" ImageUrl="Images/reboot.png" AlternateText="重启" ToolTip="重启" Visible="false" OnClick="RebootImageButton_Click" />
        </p>
        <p>
            <asp:Image ID="Image_errorMessage" runat="server" ImageUrl="Images/error.png" AlternateText="" Visible="false" />
            <asp:Label ID="Label_errorMessage" runat="server" Visible="false" />
        </p>
        <asp:GridView ID="GridView_applicationInfo" runat="server" AutoGenerateColumns="false" DataKeyNames="BundleID"
            AllowPaging="true" PageSize="5"
            OnRowCommand="GridView_applicationInfo_RowCommanded" OnRowDataBound="GridView_applicationInfo_RowDataBound"
            OnDataBound="GridView_applicationInfo_DataBound" OnPageIndexChanging="GridView_applicationInfo_PageIndexChanging"
            OnRowCancelingEdit="GridView_applicationInfo_OnRowCancelingEdit" OnRowUpdating="GridView_applicationInfo_RowUpdating">
            <Columns>
                <asp:BoundField DataField="Title" HeaderText="应用名称" />
                <asp:BoundField DataField="SymbolicName" HeaderText="标识" />
                <asp:BoundField DataField="Version" HeaderText="版本" />
                <asp:BoundField DataField="State" HeaderText="状态" />
                <asp:TemplateField HeaderText="操作">
                    <ItemTemplate>
                        <asp:ImageButton ID="StartImageButton" runat="server" CommandName="start" ImageUrl="Images/start.png" AlternateText="启动" ToolTip="启动" Visible='<%# Eval("CanBeStarted") %>' />
                        <asp:ImageButton ID="StopImageButton" runat="server" CommandName="stop" ImageUrl="Images/stop.png" AlternateText="停止" ToolTip="停止" Visible='<%# Eval("CanBeStopped") %>' />
                        <asp:ImageButton ID="UninstallImageButton" runat="server" CommandName="uninstall" ImageUrl="Images/uninstall.png" AlternateText="卸载" ToolTip="卸载" Visible='<%# Eval("CanBeUninstalled") %>' />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
            <PagerTemplate>
                每页
                <asp:DropDownList ID="DropDownList_PageSize" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_PageSize_SelectedIndexChanged" />
                <asp:LinkButton ID="LinkButton_First" runat="server" Text="首页" OnClick="LinkButton_First_Click" />
                <asp:LinkButton ID="LinkButton_Back" runat="server" Text="上一页" OnClick="LinkButton_Back_Click" />
                <asp:LinkButton ID="LinkButton_Next" runat="server" Text="下一页" OnClick="LinkButton_Next_Click" />
                <asp:LinkButton ID="LinkButton_Last" runat="server" Text="末页" OnClick="LinkButton_Last_Click" />
            </PagerTemplate>
        </asp:GridView>
    </form>
</body>
</html>
