<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../IdentityVerification.ascx.cs" Inherits="Zennotec.DirectoryManager.IdentityVerification" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/SecurityQuestionField.ascx" TagName="SecurityQuestionField" TagPrefix="uc" %>
<%-- Two validation groups: "authenticator" (the code) and "securityQuestions" (the answers). The
     result of a check, right or wrong, is shown by the group's validation summary. --%>
<telerik:RadAjaxManagerProxy ID="identityVerificationAjaxManager" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
    <asp:LinkButton ID="btnNext" runat="server" Visible="false" CausesValidation="false" OnClick="VerificationOptionButton_Click" />
    <asp:LinkButton ID="btnVerifyCode" runat="server" Visible="false" ValidationGroup="authenticator" />
    <asp:LinkButton ID="btnVerifyAnswers" runat="server" Visible="false" ValidationGroup="securityQuestions" />
    <asp:LinkButton ID="btnRemoveQuestions" runat="server" Visible="false" CausesValidation="false" OnClientClick="ShowModal('removeQuestionsModal', true); return false;" />
    <asp:LinkButton ID="btnCancel" runat="server" Visible="false" CausesValidation="false" OnClick="CancelButton_Click" />
    <asp:LinkButton ID="btnClose" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" OnClientClick="CloseAfterPostBack();" />
</asp:Panel>
<asp:Panel ID="identityVerificationPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="noVerificationPanel" runat="server" Visible="false"><asp:Label ID="lblNoVerification" runat="server" /></asp:Panel>
        <asp:Panel ID="verificationOptionPanel" runat="server" Visible="false">
            <p><asp:Label ID="lblVerificationOptionHeader" runat="server" /></p>
            <p>
                <input type="radio" id="rbAuthenticator" runat="server" name="verificationOption" />
                <label id="lblAuthenticator" runat="server" for="rbAuthenticator"></label><br />
                <asp:Label ID="lblAuthenticatorDescription" runat="server" />
            </p>
            <p>
                <input type="radio" id="rbSecurityQuestions" runat="server" name="verificationOption" />
                <label id="lblSecurityQuestions" runat="server" for="rbSecurityQuestions"></label><br />
                <asp:Label ID="lblSecurityQuestionDescription" runat="server" />
            </p>
        </asp:Panel>
        <asp:Panel ID="authenticatorPanel" runat="server" Visible="false">
            <asp:ValidationSummary ID="authenticatorValidation" runat="server" ValidationGroup="authenticator" />
            <p><asp:Label ID="lblAuthenticatorHeader" runat="server" /></p>
            <p>
                <label id="lblVerificationCode" runat="server" for="txtVerificationCode"></label><br />
                <asp:TextBox ID="txtVerificationCode" runat="server" autocomplete="off" MaxLength="6" />
                <asp:RequiredFieldValidator ID="reqVerificationCode" runat="server" ControlToValidate="txtVerificationCode" Display="None" ValidationGroup="authenticator" />
                <asp:CustomValidator ID="verificationCodeValidator" runat="server" ControlToValidate="txtVerificationCode" Display="None" ValidationGroup="authenticator" OnServerValidate="ValidateVerificationCode" />
            </p>
        </asp:Panel>
        <asp:Panel ID="securityQuestionPanel" runat="server" Visible="false">
            <asp:Panel ID="invalidSecurityQuestionPanel" runat="server" Visible="false"><asp:Label ID="lblInvalidSecurityQuestions" runat="server" /></asp:Panel>
            <asp:Panel ID="validSecurityQuestionPanel" runat="server" Visible="false">
                <asp:ValidationSummary ID="securityQuestionsValidation" runat="server" ValidationGroup="securityQuestions" />
                <asp:CustomValidator ID="securityQuestionsValidator" runat="server" Display="None" ValidationGroup="securityQuestions" OnServerValidate="ValidateSecurityQuestions" />
                <p><asp:Label ID="lblSecurityQuestionsHeader" runat="server" /></p>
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
            </asp:Panel>
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
</asp:Panel>
<div id="removeQuestionsModal" class="helpBox" style="display: none">
    <h3><asp:Label ID="lblRemoveConfirmationTitle" runat="server" /></h3>
    <p><asp:Label ID="lblRemoveConfirmationMessage" runat="server" /></p>
    <asp:Button ID="btnOK" runat="server" CausesValidation="false" OnClick="OkButton_Click" />
    <button id="btnCancel2" runat="server" type="button" onclick="ShowModal('removeQuestionsModal', false);"></button>
</div>
