<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Zennotec.DirectoryPassword.Default" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/SecurityQuestionField.ascx" TagName="SecurityQuestionField" TagPrefix="uc" %>
<asp:Content ID="content" ContentPlaceHolderID="DefaultContentPlaceHolder" runat="server">
    <telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="defaultLoadingPanel" runat="server" />
    <asp:Timer ID="sessionTimer" runat="server" Enabled="false" OnTick="SessionTimer_Tick" />
    <asp:Panel ID="pagePanel" runat="server" CssClass="page">
        <asp:Panel ID="contentPanel" runat="server">

            <asp:Panel ID="userIdentityPanel" runat="server" DefaultButton="btnUserIdentity">
                <asp:ValidationSummary ID="userIdentityValidation" runat="server" ValidationGroup="userIdentity" CssClass="error" />
                <asp:ValidationSummary ID="accountStatusValidation" runat="server" ValidationGroup="accountStatus" CssClass="error" />
                <asp:ValidationSummary ID="identityVerificationValidation" runat="server" ValidationGroup="identityVerification" CssClass="error" />
                <p><asp:Label ID="lblUserIdentityHeader" runat="server" /></p>
                <div class="row">
                    <label id="lblUserName" runat="server"></label>
                    <asp:TextBox ID="txtUserName" runat="server" />
                    <asp:RequiredFieldValidator ID="reqUserNameValidator" runat="server" ControlToValidate="txtUserName" ValidationGroup="userIdentity" Display="None" />
                    <asp:CustomValidator ID="userIdentityValidator" runat="server" ControlToValidate="txtUserName" ValidationGroup="userIdentity" Display="None" OnServerValidate="ValidateUserIdentity" />
                    <asp:CustomValidator ID="accountStatusValidator" runat="server" ValidationGroup="accountStatus" Display="None" OnServerValidate="ValidateAccountStatus" />
                    <asp:CustomValidator ID="identityVerificationValidator" runat="server" ValidationGroup="identityVerification" Display="None" OnServerValidate="ValidateIdentityVerification" />
                </div>
                <div id="domainRow" runat="server" class="row">
                    <label id="lblDomain" runat="server"></label>
                    <asp:DropDownList ID="ddlDomain" runat="server" />
                </div>
                <div id="captcharRow" runat="server" class="row" visible="false">
                    <label id="lblCaptcha" runat="server"></label>
                    <telerik:RadCaptcha ID="radCaptcha" runat="server" ValidationGroup="userIdentity" EnableRefreshImage="true" />
                </div>
                <asp:LinkButton ID="btnUserIdentity" runat="server" CausesValidation="false" OnClick="UserIdentityButton_Click" />
            </asp:Panel>

            <asp:Panel ID="identityVerificationPanel" runat="server" Visible="false">
                <p><asp:Label ID="lblIdentityVerificationHeader" runat="server" /></p>
                <div class="row">
                    <input type="radio" id="rbAuthenticator" runat="server" name="verificationOption" />
                    <label id="lblAuthenticator" runat="server"></label>
                </div>
                <p class="description"><asp:Label ID="lblAuthenticatorDescription" runat="server" /></p>
                <div class="row">
                    <input type="radio" id="rbSecurityQuestions" runat="server" name="verificationOption" />
                    <label id="lblSecurityQuestions" runat="server"></label>
                </div>
                <p class="description"><asp:Label ID="lblSecurityQuestionDescription" runat="server" /></p>
                <asp:LinkButton ID="btnCancelVerification" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:LinkButton ID="btnIdentityVerification" runat="server" ValidationGroup="verificationOption" OnClick="IdentityVerificationButton_Click" />
            </asp:Panel>

            <asp:Panel ID="authenticatorPanel" runat="server" Visible="false" DefaultButton="btnAuthenticator">
                <asp:ValidationSummary ID="authenticatorValidation" runat="server" ValidationGroup="authenticator" CssClass="error" />
                <p><asp:Label ID="lblAuthenticatorHeader" runat="server" /></p>
                <div class="row">
                    <label id="lblVerificationCode" runat="server"></label>
                    <telerik:RadTextBox ID="txtVerificationCode" runat="server" MaxLength="6" autocomplete="off" />
                    <asp:RequiredFieldValidator ID="reqVerificationCode" runat="server" ControlToValidate="txtVerificationCode" ValidationGroup="authenticator" Display="None" />
                    <asp:CustomValidator ID="verificationCodeValidator" runat="server" ControlToValidate="txtVerificationCode" ValidationGroup="authenticator" Display="None" OnServerValidate="ValidateVerificationCode" />
                </div>
                <asp:LinkButton ID="btnCancelAuthenticator" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:LinkButton ID="btnAuthenticator" runat="server" ValidationGroup="authenticator" OnClick="VerificationButton_Click" />
            </asp:Panel>

            <asp:Panel ID="securityQuestionPanel" runat="server" Visible="false" DefaultButton="btnSecurityQuestions">
                <asp:ValidationSummary ID="securityQuestionValidation" runat="server" ValidationGroup="securityQuestions" CssClass="error" />
                <asp:CustomValidator ID="securityQuestionValidator" runat="server" ValidationGroup="securityQuestions" Display="None" OnServerValidate="ValidateSecurityQuestions" />
                <p><asp:Label ID="lblQuestionHeader" runat="server" /></p>
            <uc:SecurityQuestionField ID="securityQuestion1" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion2" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion3" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion4" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion5" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion6" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion7" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion8" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion9" runat="server" Visible="false" />
            <uc:SecurityQuestionField ID="securityQuestion10" runat="server" Visible="false" />
                <asp:LinkButton ID="btnCancelSecurityQuestions" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:LinkButton ID="btnSecurityQuestions" runat="server" ValidationGroup="securityQuestions" OnClick="VerificationButton_Click" />
            </asp:Panel>

            <asp:Panel ID="accountUnlockPanel" runat="server" Visible="false">
                <p><asp:Label ID="lblAccountUnlockHeader" runat="server" /></p>
                <div class="row">
                    <input type="radio" id="rbUnlockAccount" runat="server" name="unlockOption" />
                    <label id="lblUnlockAccount" runat="server"></label>
                </div>
                <div class="row">
                    <input type="radio" id="rbResetPassword" runat="server" name="unlockOption" />
                    <label id="lblResetPassword" runat="server"></label>
                </div>
                <asp:LinkButton ID="btnCancelAccountUnlock" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:LinkButton ID="btnAccountUnlock" runat="server" CausesValidation="false" OnClick="AccountUnlockButton_Click" />
            </asp:Panel>

            <asp:Panel ID="passwordResetPanel" runat="server" Visible="false" DefaultButton="btnPasswordReset">
                <div class="policies">
                    <asp:Label ID="lblPasswordPolicyHeader" runat="server" />
                    <asp:Label ID="lblPasswordPolicies" runat="server" />
                </div>
                <asp:ValidationSummary ID="passwordResetValidation" runat="server" ValidationGroup="passwordReset" CssClass="error" />
                <p><asp:Label ID="lblPasswordResetHeader" runat="server" /></p>
                <div class="row">
                    <label id="lblPassword" runat="server"></label>
                    <telerik:RadTextBox ID="txtPassword" runat="server" TextMode="Password" autocomplete="off" />
                    <asp:RequiredFieldValidator ID="reqPasswordValidator" runat="server" ControlToValidate="txtPassword" ValidationGroup="passwordReset" Display="None" />
                    <asp:CustomValidator ID="passwordValidator" runat="server" ControlToValidate="txtPassword" ValidationGroup="passwordReset" Display="None" OnServerValidate="ValidatePassword" />
                </div>
                <div class="row">
                    <label id="lblConfirmPassword" runat="server"></label>
                    <telerik:RadTextBox ID="txtConfirmPassword" runat="server" TextMode="Password" autocomplete="off" />
                    <asp:RequiredFieldValidator ID="reqConfirmPasswordValidator" runat="server" ControlToValidate="txtConfirmPassword" ValidationGroup="passwordReset" Display="None" />
                    <asp:CompareValidator ID="compareValidator" runat="server" ControlToValidate="txtConfirmPassword" ControlToCompare="txtPassword" ValidationGroup="passwordReset" Display="None" />
                </div>
                <asp:LinkButton ID="btnCancelPasswordReset" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:LinkButton ID="btnPasswordReset" runat="server" ValidationGroup="passwordReset" OnClick="PasswordResetButton_Click" />
            </asp:Panel>

            <asp:Panel ID="confirmationPanel" runat="server" Visible="false">
                <p><asp:Label ID="lblConfirmation" runat="server" /></p>
                <asp:LinkButton ID="btnFinish" runat="server" CausesValidation="false" OnClick="FinishButton_Click" />
            </asp:Panel>

        </asp:Panel>
        <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
            <asp:Label ID="lblErrorMessage" runat="server" />
        </asp:Panel>
    </asp:Panel>
</asp:Content>
