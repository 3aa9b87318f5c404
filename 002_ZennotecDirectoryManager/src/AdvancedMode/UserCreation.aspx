<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../UserCreation.aspx.cs" Inherits="Zennotec.DirectoryManager.UserCreation" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/PasswordField.ascx" TagName="PasswordField" TagPrefix="uc" %>
<%-- The user creation window, a wizard: information (fields built in code from the template), the
     generated account names (checked to be unique), the password (users), review, create. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= pageTitle %></title>
    <link rel="stylesheet" href="../Styles/site.css" />
    <script type="text/javascript">
        // The manager's window (this window's opener) rebinds its grid for any argument but
        // "edit" and "add"; an update window opened from here asks through this window.
        function AjaxRequest(argument) {
            if (window.opener && !window.opener.closed && window.opener.AjaxRequest) {
                window.opener.AjaxRequest(argument);
            }
        }
        function Rebind(argument) {
            AjaxRequest(argument);
        }
        function OpenNewUpdateWindow(queryString) {
            window.open("../SingleUpdate.aspx?" + queryString, "userUpdateWindow", "width=900,height=750,scrollbars=yes,resizable=yes");
        }
        function OpenNewUserCreationWindow(queryString) {
            window.location.href = "UserCreation.aspx?" + queryString;
        }
    </script>
</head>
<body>
    <form id="userCreationForm" runat="server">
        <asp:ScriptManager ID="userCreationScriptManager" runat="server" />
        <telerik:RadAjaxManager ID="ajaxManager" runat="server" />
        <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
        <telerik:RadAjaxLoadingPanel ID="smallLoadingPanel" runat="server" />
        <asp:Image ID="loadingImage" runat="server" ImageUrl="~/Images/loading.gif" AlternateText="" />
        <asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
            <asp:LinkButton ID="btnGeneralFields" runat="server" Visible="false" ValidationGroup="generatedFields" OnClick="GeneralFieldButton_OnClick" />
            <asp:LinkButton ID="btnBack" runat="server" Visible="false" CausesValidation="false" OnClick="BackButton_OnClick" />
            <asp:LinkButton ID="btnGeneratedFields" runat="server" Visible="false" ValidationGroup="generatedFields" OnClick="GeneratedFieldButton_OnClick" />
            <asp:LinkButton ID="btnSetPassword" runat="server" Visible="false" ValidationGroup="passwordField" OnClick="SetPasswordButton_Click" />
            <asp:LinkButton ID="btnCreate" runat="server" Visible="false" CausesValidation="false" OnClick="CreateButton_OnClick" />
            <button id="btnPrint" runat="server" type="button" visible="false" onclick="window.print();"></button>
            <asp:LinkButton ID="btnEdit" runat="server" Visible="false" CausesValidation="false" OnClick="EditButton_OnClick" />
            <asp:LinkButton ID="btnAdd" runat="server" Visible="false" CausesValidation="false" OnClick="NewUserButton_OnClick" />
            <button id="btnClose" runat="server" type="button" onclick="window.close();"></button>
        </asp:Panel>
        <asp:Panel ID="userCreationPanel" runat="server">
            <asp:Panel ID="contentPanel" runat="server">
                <asp:Panel ID="generalFields" runat="server">
                    <asp:ValidationSummary ID="generalFieldValidation" runat="server" ValidationGroup="generatedFields" CssClass="alert alert-danger" />
                </asp:Panel>
                <asp:Panel ID="generatedFields" runat="server" Visible="false">
                    <asp:ValidationSummary ID="generatedFieldValidation" runat="server" ValidationGroup="generatedFields" CssClass="alert alert-danger" />
                    <%-- Named <field id>Validator: each checks that its generated name is not taken. --%>
                    <asp:CustomValidator ID="commonNameValidator" runat="server" Display="None" ValidationGroup="generatedFields" OnServerValidate="ValidateGeneratedField" />
                    <asp:CustomValidator ID="userNameValidator" runat="server" Display="None" ValidationGroup="generatedFields" OnServerValidate="ValidateGeneratedField" />
                    <asp:CustomValidator ID="userPrincipalNameValidator" runat="server" Display="None" ValidationGroup="generatedFields" OnServerValidate="ValidateGeneratedField" />
                    <asp:CustomValidator ID="emailValidator" runat="server" Display="None" ValidationGroup="generatedFields" OnServerValidate="ValidateGeneratedField" />
                    <asp:CustomValidator ID="homeDirectoryValidator" runat="server" Display="None" ValidationGroup="generatedFields" OnServerValidate="ValidateHomeDirectory" />
                </asp:Panel>
                <asp:Panel ID="passwordPanel" runat="server" Visible="false">
                    <uc:PasswordField ID="passwordField" runat="server" />
                </asp:Panel>
                <asp:Panel ID="reviewPanel" runat="server" Visible="false">
                    <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="alert alert-success"><asp:Label ID="lblConfirmationMessage" runat="server" /></asp:Panel>
                    <telerik:RadListView ID="accountInfoView" runat="server" Visible="false">
                        <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
                    </telerik:RadListView>
                    <telerik:RadListView ID="generalInfoView" runat="server" Visible="false">
                        <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
                    </telerik:RadListView>
                    <asp:Panel ID="notePanel" runat="server" Visible="false" CssClass="note"><asp:Label ID="lblNoteMessage" runat="server" /></asp:Panel>
                </asp:Panel>
            </asp:Panel>
            <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
        </asp:Panel>
        <asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="3000" OnTick="ConfirmationTimer_Tick" />
    </form>
</body>
</html>
