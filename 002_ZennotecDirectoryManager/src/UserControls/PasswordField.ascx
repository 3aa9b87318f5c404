<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../PasswordField.ascx.cs" Inherits="Zennotec.DirectoryManager.PasswordField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%-- All validators in the group "passwordField": the buttons that set a password validate it. --%>
<asp:Panel ID="passwordFieldPanel" runat="server">
    <telerik:RadAjaxManagerProxy ID="passwordFieldAjaxManager" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
    <asp:ValidationSummary ID="passwordResetValidation" runat="server" ValidationGroup="passwordField" CssClass="alert alert-danger" />
    <p><asp:Label ID="lblPasswordPolicyHeader" runat="server" /></p>
    <asp:Label ID="lblPasswordPolicies" runat="server" />
    <h4><asp:Label ID="lblPasswordResetHeader" runat="server" /></h4>
    <p>
        <label id="lblPassword" runat="server"></label><br />
        <telerik:RadTextBox ID="txtPassword" runat="server" TextMode="Password" autocomplete="new-password" />
        <asp:RequiredFieldValidator ID="reqPasswordValidator" runat="server" ControlToValidate="txtPassword" Display="None" ValidationGroup="passwordField" />
        <asp:CustomValidator ID="passwordValidator" runat="server" ControlToValidate="txtPassword" Display="None" ValidationGroup="passwordField" OnServerValidate="ValidatePassword" />
        <asp:Panel ID="randomPasswordPanel" runat="server" Visible="false" CssClass="inline">
            <asp:Button ID="btnGeneratePassword" runat="server" CausesValidation="false" OnClick="GeneratePasswordButton_Click" />
            <asp:Button ID="btnClearPassword" runat="server" CausesValidation="false" OnClick="ClearPasswordButton_Click" />
        </asp:Panel>
    </p>
    <p>
        <label id="lblConfirmPassword" runat="server"></label><br />
        <telerik:RadTextBox ID="txtConfirmPassword" runat="server" TextMode="Password" autocomplete="new-password" />
        <asp:RequiredFieldValidator ID="reqConfirmPasswordValidator" runat="server" ControlToValidate="txtConfirmPassword" Display="None" ValidationGroup="passwordField" />
        <asp:CompareValidator ID="comparePasswordValidator" runat="server" ControlToValidate="txtConfirmPassword" ControlToCompare="txtPassword" Display="None" ValidationGroup="passwordField" />
    </p>
    <asp:Panel ID="reqChangePasswordPanel" runat="server" Visible="false">
        <input type="checkbox" id="cbRequireChangePassword" runat="server" />
        <asp:Label ID="lblRequireChangePassword" runat="server" AssociatedControlID="cbRequireChangePassword" />
    </asp:Panel>
</asp:Panel>
