<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../IdentityVerification.ascx.cs" Inherits="Zennotec.DirectoryUpdate.IdentityVerification" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/SecurityQuestionField.ascx" TagName="SecurityQuestionField" TagPrefix="uc" %>
<telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<div id="disableAuthenticatorModal" class="modalBox" style="display: none">
    <asp:Panel ID="disableAuthenticatorPanel" runat="server">
        <p><asp:Label ID="lblDisableAuthenticatorMessage" runat="server" /></p>
        <asp:Button ID="btnDisableAuthenticator" runat="server" CausesValidation="false" OnClick="DisableAuthenticatorButton_Click" />
        <button id="btnCancelDisableAuthenticator" runat="server" type="button" onclick="document.getElementById('disableAuthenticatorModal').style.display = 'none';"></button>
    </asp:Panel>
</div>
<asp:Panel ID="controlPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="verificationOptionPanel" runat="server">
            <h3><asp:Label ID="lblVerificationOptions" runat="server" /></h3>
            <asp:Panel ID="authenticatorOptionPanel" runat="server" Visible="false">
                <p>
                    <strong><asp:Label ID="lblAuthenticatorOption" runat="server" /></strong>
                    <asp:Label ID="lblAuthenticatorEnabledStatus" runat="server" Visible="false" />
                    <asp:Label ID="lblAuthenticatorNotEnabledStatus" runat="server" Visible="false" />
                </p>
                <p><asp:Label ID="lblAuthenticatorDespription" runat="server" /></p>
                <asp:LinkButton ID="linkSetUpAuthenticator" runat="server" Visible="false" CausesValidation="false" OnClick="SetUpAuthenticatorLink_Click" />
                <asp:LinkButton ID="linkDisableAuthenticator" runat="server" Visible="false" CausesValidation="false" OnClientClick="document.getElementById('disableAuthenticatorModal').style.display = 'block'; return false;" />
            </asp:Panel>
            <asp:Panel ID="dividerPanel" runat="server" Visible="false"><hr /></asp:Panel>
            <asp:Panel ID="securityQuestionOptionPanel" runat="server" Visible="false">
                <p>
                    <strong><asp:Label ID="lblSecurityQuestionOption" runat="server" /></strong>
                    <asp:Label ID="lblSecurityQuestionEnabledStatus" runat="server" Visible="false" />
                    <asp:Label ID="lblSecurityQuestionNotEnabledStatus" runat="server" Visible="false" />
                </p>
                <p><asp:Label ID="lblSecurityQuestionDescription" runat="server" /></p>
                <asp:LinkButton ID="linkSetUpSecurityQuestions" runat="server" Visible="false" CausesValidation="false" OnClick="SetUpSecurityQuestionLink_Click" />
                <asp:LinkButton ID="linkEditSecurityQuestions" runat="server" Visible="false" CausesValidation="false" OnClick="EditSecurityQuestionLink_Click" />
            </asp:Panel>
        </asp:Panel>

        <asp:Panel ID="securityCheckpointPanel" runat="server" Visible="false" DefaultButton="btnContinue">
            <asp:ValidationSummary ID="securityCheckpointValidation" runat="server" CssClass="error" ValidationGroup="checkpoint" />
            <h3><asp:Label ID="lblSecurityCheckpointHeader" runat="server" /></h3>
            <p>
                <label id="lblPassword" runat="server"></label><br />
                <telerik:RadTextBox ID="txtPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="reqPasswordValidator" runat="server" ControlToValidate="txtPassword" Display="None" ValidationGroup="checkpoint" />
                <asp:CustomValidator ID="securityCheckpointValidator" runat="server" ControlToValidate="txtPassword" Display="None" ValidationGroup="checkpoint" OnServerValidate="ValidatePassword" />
            </p>
            <asp:LinkButton ID="btnContinue" runat="server" ValidationGroup="checkpoint" OnClick="SecurityCheckpointButton_Click" />
        </asp:Panel>

        <asp:Panel ID="authenticatorPanel" runat="server" Visible="false">
            <h3><asp:Label ID="lblAuthenticatorHeader" runat="server" /></h3>
            <p><asp:Label ID="lblDownloadInstruction" runat="server" /></p>
            <p><asp:Label ID="lblAccountInstruction" runat="server" /></p>
            <p><asp:Label ID="lblBarcodeInstruction" runat="server" /></p>
            <asp:Image ID="imgBarcode" runat="server" AlternateText="QR code" Width="200" Height="200" />
            <p><asp:Label ID="lblVerificationCodeInstruction" runat="server" /></p>
            <asp:ValidationSummary ID="authenticationCodeValidation" runat="server" CssClass="error" ValidationGroup="authenticator" />
            <p>
                <label id="lblVerificationCode" runat="server"></label><br />
                <telerik:RadTextBox ID="txtVerificationCode" runat="server" MaxLength="6" />
                <asp:RequiredFieldValidator ID="reqVerificationCode" runat="server" ControlToValidate="txtVerificationCode" Display="None" ValidationGroup="authenticator" />
                <asp:CustomValidator ID="verificationCodeValidator" runat="server" ControlToValidate="txtVerificationCode" Display="None" ValidationGroup="authenticator" OnServerValidate="ValidateAuthenticationCode" />
            </p>
            <asp:LinkButton ID="btnEnableAuthenticator" runat="server" ValidationGroup="authenticator" OnClick="EnableAuthenticatorButton_Click" />
            <asp:LinkButton ID="btnCancelAuthenticator" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
        </asp:Panel>

        <asp:Panel ID="securityQuestionPanel" runat="server" Visible="false">
            <asp:ValidationSummary runat="server" CssClass="error" ValidationGroup="securityQuestions" />
            <asp:Panel ID="securityQuestionValidationPanel" runat="server" Visible="false" CssClass="error">
                <asp:Label ID="lblSecurityQuestionValidation" runat="server" />
            </asp:Panel>
            <h3><asp:Label ID="lblSecurityQuestionHeader" runat="server" /></h3>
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
            <asp:CustomValidator ID="securityAnswerValidator" runat="server" Display="None" ValidationGroup="securityQuestions" OnServerValidate="ValidateSecurityAnswers" />
            <asp:LinkButton ID="btnUpdateSecurityQuestions" runat="server" ValidationGroup="securityQuestions" OnClick="UpdateSecurityQuestionButton_Click" />
            <asp:LinkButton ID="btnCancelSecurityQuestions" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
        <asp:Label ID="lblError" runat="server" />
    </asp:Panel>
    <asp:Timer ID="securityCheckpointTimer" runat="server" Enabled="false" OnTick="SecurityCheckpointTimer_Tick" />
</asp:Panel>
