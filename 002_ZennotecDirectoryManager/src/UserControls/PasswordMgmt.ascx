<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../PasswordMgmt.ascx.cs" Inherits="Zennotec.DirectoryManager.PasswordMgmt" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/PasswordField.ascx" TagName="PasswordField" TagPrefix="uc" %>
<telerik:RadAjaxManagerProxy ID="passwordMgmtAjaxManager" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
    <asp:LinkButton ID="btnSave" runat="server" ValidationGroup="passwordField" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnSaveAndClose" runat="server" ValidationGroup="passwordField" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnClose" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" OnClientClick="CloseAfterPostBack();" />
</asp:Panel>
<asp:Panel ID="passwordMgmtPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="alert alert-success"><asp:Label ID="lblConfirmationMessage" runat="server" /></asp:Panel>
        <uc:PasswordField ID="passwordField" runat="server" />
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
</asp:Panel>
<asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="3000" OnTick="ConfirmationTimer_Tick" />
