<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../PasswordChange.ascx.cs" Inherits="Zennotec.DirectoryUpdate.PasswordChange" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="controlPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="passwordChangePanel" runat="server">
            <p><asp:Label ID="lblPasswordPolicyHeader" runat="server" /></p>
            <asp:Label ID="lblPasswordPolicies" runat="server" />
            <asp:ValidationSummary ID="passwordChangeValidation" runat="server" CssClass="error" ValidationGroup="passwordChange" />
            <asp:Panel ID="confirmationMessagePanel" runat="server" Visible="false" CssClass="confirmation">
                <asp:Label ID="lblConfirmationMessage" runat="server" />
            </asp:Panel>
            <h3><asp:Label ID="lblPasswordChangeHeader" runat="server" /></h3>
            <p>
                <label id="lblCurrentPassword" runat="server"></label><br />
                <telerik:RadTextBox ID="txtCurrentPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="reqCurrentPasswordValidator" runat="server" ControlToValidate="txtCurrentPassword" Display="None" ValidationGroup="passwordChange" />
            </p>
            <p>
                <label id="lblNewPassword" runat="server"></label><br />
                <telerik:RadTextBox ID="txtNewPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="reqNewPasswordValidator" runat="server" ControlToValidate="txtNewPassword" Display="None" ValidationGroup="passwordChange" />
                <asp:CustomValidator ID="passwordValidator" runat="server" ControlToValidate="txtCurrentPassword" Display="None" ValidationGroup="passwordChange" OnServerValidate="ValidatePassword" />
            </p>
            <p>
                <label id="lblConfirmNewPassword" runat="server"></label><br />
                <telerik:RadTextBox ID="txtConfirmNewPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="reqConfirmNewPasswordValidator" runat="server" ControlToValidate="txtConfirmNewPassword" Display="None" ValidationGroup="passwordChange" />
                <asp:CompareValidator ID="compareValidator" runat="server" ControlToValidate="txtConfirmNewPassword" ControlToCompare="txtNewPassword" Display="None" ValidationGroup="passwordChange" />
            </p>
            <p>
                <asp:LinkButton ID="btnUpdatePassword" runat="server" ValidationGroup="passwordChange" OnClick="UpdatePasswordButton_Click" />
                <asp:LinkButton ID="btnCancelPasswordChange" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
            </p>
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
        <asp:Label ID="lblError" runat="server" />
    </asp:Panel>
    <asp:Timer ID="confirmationMessageTimer" runat="server" Enabled="false" Interval="5000" OnTick="ConfirmationMessageTimer_Tick" />
</asp:Panel>
