<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UserInfo.aspx.cs" Inherits="Zennotec.DirectorySearch.UserInfo" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title id="tilte" runat="server"></title>
    <link rel="stylesheet" href="Styles/site.css" />
    <script type="text/javascript">
        function OpenChildUserInfoWindow(domainName, userId) {
            window.open("UserInfo.aspx?domainName=" + domainName + "&userId=" + userId, "secondUserInfoWindow", "width=820,height=700,scrollbars=yes,resizable=yes");
        }
        function ShowTab(orgChart) {
            document.getElementById("userInfoPanel").style.display = orgChart ? "none" : "block";
            document.getElementById("orgChartPanel").style.display = orgChart ? "block" : "none";
        }
    </script>
</head>
<body>
    <form id="detailsForm" runat="server">
        <asp:ScriptManager ID="detailScriptManager" runat="server" />
        <telerik:RadAjaxManager ID="AjaxManager" runat="server" />
        <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
        <asp:Panel ID="toolBarPanel" runat="server" CssClass="header">
            <button id="btnPrint" runat="server" type="button" onclick="window.print();"></button>
            <button id="btnClose" runat="server" type="button" onclick="window.close();"></button>
        </asp:Panel>
        <asp:Panel ID="contentPanel" runat="server">
            <ul id="tabStrip" runat="server" class="tabStrip">
                <li><a id="userInfoTab" runat="server" href="#" onclick="ShowTab(false); return false;"></a></li>
                <li><a id="orgChartTab" runat="server" href="#" visible="false" onclick="ShowTab(true); return false;"></a></li>
            </ul>
            <asp:Panel ID="userInfoPanel" runat="server">
                <asp:Panel ID="sectionsPanel" runat="server" />
            </asp:Panel>
            <asp:Panel ID="orgChartPanel" runat="server" style="display: none">
                <telerik:RadOrgChart ID="userOrgChart" runat="server" />
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
            <asp:Label ID="lblErrorMessage" runat="server" />
        </asp:Panel>
    </form>
</body>
</html>
