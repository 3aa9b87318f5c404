<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../AccountMgmt.ascx.cs" Inherits="Zennotec.DirectoryManager.AccountMgmt" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<telerik:RadAjaxManagerProxy ID="accountMgmtAjaxManager" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
    <asp:LinkButton ID="btnSave" runat="server" ValidationGroup="accountMgmt" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnSaveAndClose" runat="server" ValidationGroup="accountMgmt" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnRefresh" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnClose" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" OnClientClick="CloseAfterPostBack();" />
</asp:Panel>
<asp:Panel ID="accountMgmtPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="alert alert-success"><asp:Label ID="lblConfirmationMessage" runat="server" /></asp:Panel>
        <h4><asp:Label ID="lblAccountMgmtHeader" runat="server" /></h4>
        <asp:Panel ID="accountLockoutPanel" runat="server" Visible="false" CssClass="form-group">
            <label id="lblAccountLockoutLabel" runat="server"></label>
            <asp:Label ID="lblAccountLockoutStatus" runat="server" />
            <asp:Panel ID="unlockAccountPanel" runat="server" Visible="false">
                <input type="checkbox" id="cbUnlockAccount" runat="server" />
                <asp:Label ID="lblUnlockAccount" runat="server" AssociatedControlID="cbUnlockAccount" />
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="accountStatusPanel" runat="server" Visible="false" CssClass="form-group">
            <label id="lblAccountStatusLabel" runat="server"></label>
            <asp:Panel ID="editableAccountStatusPanel" runat="server" Visible="false">
                <asp:RadioButton ID="rbAccountEnabled" runat="server" GroupName="accountStatus" />
                <asp:Label ID="lblAccountEnabled" runat="server" AssociatedControlID="rbAccountEnabled" />
                <asp:RadioButton ID="rbAccountDisabled" runat="server" GroupName="accountStatus" />
                <asp:Label ID="lblAccountDisabled" runat="server" AssociatedControlID="rbAccountDisabled" />
            </asp:Panel>
            <asp:Panel ID="readOnlyAccountStatusPanel" runat="server" Visible="false"><asp:Label ID="lblAccountStatus" runat="server" /></asp:Panel>
        </asp:Panel>
        <asp:Panel ID="accountExpiresPanel" runat="server" Visible="false" CssClass="form-group">
            <label id="lblAccountExpiresLabel" runat="server"></label>
            <asp:Panel ID="editableAccountExpiresPanel" runat="server" Visible="false">
                <asp:RadioButton ID="rbNeverExpires" runat="server" GroupName="accountExpires" AutoPostBack="true" OnCheckedChanged="AccountExpires_CheckedChanged" />
                <asp:Label ID="lblNeverExpires" runat="server" AssociatedControlID="rbNeverExpires" />
                <asp:RadioButton ID="rbExpirationDate" runat="server" GroupName="accountExpires" AutoPostBack="true" OnCheckedChanged="AccountExpires_CheckedChanged" />
                <asp:Label ID="lblExpirationDate" runat="server" AssociatedControlID="rbExpirationDate" />
                <telerik:RadDatePicker ID="expirationDatePicker" runat="server" />
            </asp:Panel>
            <asp:Panel ID="readOnlyAccountExpiresPanel" runat="server" Visible="false"><asp:Label ID="lblAccountExpires" runat="server" /></asp:Panel>
        </asp:Panel>
        <asp:Panel ID="accountInfoPanel" runat="server" Visible="false">
            <asp:DetailsView ID="accountInfoView" runat="server" AutoGenerateRows="false" CssClass="table table-sm table-bordered" />
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
</asp:Panel>
<asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="3000" OnTick="ConfirmationTimer_Tick" />
