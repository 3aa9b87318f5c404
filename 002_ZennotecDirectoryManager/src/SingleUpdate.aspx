<%@ Page Language="C#" MasterPageFile="~/DetailPage.Master" AutoEventWireup="true" Async="true" CodeBehind="SingleUpdate.aspx.cs" Inherits="Zennotec.DirectoryManager.SingleUpdate" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/PasswordMgmt.ascx" TagName="PasswordMgmt" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/IdentityVerification.ascx" TagName="IdentityVerification" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/AccountMgmt.ascx" TagName="AccountMgmt" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/GroupMgmt.ascx" TagName="GroupMgmt" TagPrefix="uc" %>
<%-- The update window: one person's attributes (sections built in code from DirectorySettings.xml)
     and the tabs of the master page. All tabs post back together, so each tab's buttons validate
     their own group (the attributes use the default group). --%>
<asp:Content ID="userInfoContent" ContentPlaceHolderID="userInfoHolder" runat="server">
    <telerik:RadAjaxManagerProxy ID="ajaxManagerProxy" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="smallLoadingPanel" runat="server" />
    <asp:Image ID="loadingImage" runat="server" ImageUrl="~/Images/loading.gif" AlternateText="" />
    <asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
        <asp:LinkButton ID="btnSave" runat="server" OnClick="ToolBar_OnClick" />
        <asp:LinkButton ID="btnSaveAndClose" runat="server" OnClick="ToolBar_OnClick" />
        <asp:LinkButton ID="btnReset" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" />
        <button id="btnPrint" runat="server" type="button" onclick="window.print();"></button>
        <button id="btnDelete" runat="server" type="button" visible="false" onclick="ShowModal('deleteModal', true);"></button>
        <asp:LinkButton ID="btnClose" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" OnClientClick="CloseAfterPostBack();" />
    </asp:Panel>
    <asp:Panel ID="userInfoPanel" runat="server">
        <asp:Panel ID="contentPanel" runat="server">
            <asp:ValidationSummary ID="validationSummary" runat="server" CssClass="alert alert-danger" />
            <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="alert alert-success"><asp:Label ID="lblConfirmationMessage" runat="server" /></asp:Panel>
            <asp:Panel ID="sectionsPanel" runat="server" />
            <asp:Panel ID="lastUpdatePanel" runat="server" Visible="false" CssClass="lastUpdate"><asp:Label ID="lblLastUpdate" runat="server" /></asp:Panel>
        </asp:Panel>
        <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
    </asp:Panel>
    <div id="photoUploadPanel" runat="server" clientidmode="Static" class="helpBox" style="display: none">
        <h3><asp:Label ID="lblPhotoUploadTitle" runat="server" /></h3>
        <asp:Panel ID="photoUploadContentPanel" runat="server">
            <p><asp:Label ID="lblUploadInstruction" runat="server" /></p>
            <button id="btnBrowsePhoto" runat="server" type="button" onclick="this.parentNode.querySelector('input[type=file]').click();"></button>
            <asp:FileUpload ID="photoUpload" runat="server" accept=".jpg,.jpeg,.png,.gif" onchange="CheckPhoto(this);" />
            <p id="photoCheck" class="error"></p>
        </asp:Panel>
        <asp:Panel ID="photoUploadErrorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblPhotoUploadError" runat="server" /></asp:Panel>
        <asp:Button ID="btnSetPhoto" runat="server" CausesValidation="false" OnClick="SetPhotoButton_Click" />
        <button id="btnCancelPhoto" runat="server" type="button" onclick="ClosePhotoUploadModal();"></button>
        <asp:HiddenField ID="maxFileSize" runat="server" />
        <asp:HiddenField ID="requireCrop" runat="server" />
        <asp:HiddenField ID="invalidFileExtension" runat="server" />
        <asp:HiddenField ID="invalidFileSize" runat="server" />
        <%-- The crop box in pixels of the uploaded picture; left empty, the whole picture is used. --%>
        <asp:HiddenField ID="X" runat="server" />
        <asp:HiddenField ID="Y" runat="server" />
        <asp:HiddenField ID="W" runat="server" />
        <asp:HiddenField ID="H" runat="server" />
    </div>
    <div id="deleteModal" class="helpBox" style="display: none">
        <h3><asp:Label ID="lblDeleteTitle" runat="server" /></h3>
        <p><asp:Label ID="lblDeleteMessage" runat="server" /></p>
        <asp:Button ID="btnConfirmDeletion" runat="server" CausesValidation="false" OnClick="ConfirmDeletionButton_Click" />
        <button id="btnCancelDeletion" runat="server" type="button" onclick="ShowModal('deleteModal', false);"></button>
    </div>
    <asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="3000" OnTick="ConfirmationTimer_Tick" />
</asp:Content>
<asp:Content ID="identityVerificationContent" ContentPlaceHolderID="identityVerificationHolder" runat="server">
    <uc:IdentityVerification ID="IdentityVerification" runat="server" />
</asp:Content>
<asp:Content ID="passwordMgmtContent" ContentPlaceHolderID="passwordMgmtHolder" runat="server">
    <uc:PasswordMgmt ID="passwordMgmt" runat="server" />
</asp:Content>
<asp:Content ID="accountMgmtContent" ContentPlaceHolderID="accountMgmtHolder" runat="server">
    <uc:AccountMgmt ID="accountMgmt" runat="server" />
</asp:Content>
<asp:Content ID="groupMgmtContent" ContentPlaceHolderID="groupMgmtHolder" runat="server">
    <uc:GroupMgmt ID="groupMgmt" runat="server" />
</asp:Content>
<asp:Content ID="userInfoScriptContent" ContentPlaceHolderID="userInfoScriptHolder" runat="server">
    <telerik:RadCodeBlock ID="userInfoCodeBlock" runat="server">
        <script type="text/javascript">
            // Asks the window that opened this one to show the directory as it is now: the
            // manager's AjaxRequest rebinds its grid for any argument but "edit" and "add".
            function Rebind(argument) {
                if (window.opener && !window.opener.closed && window.opener.AjaxRequest) {
                    window.opener.AjaxRequest(argument);
                }
            }
            function RebindAndClose(argument) {
                Rebind(argument);
                window.close();
            }
            function CloseRadWindow() {
                window.close();
            }
            // Close buttons post back first (the server forgets the person), then close the window.
            function CloseAfterPostBack() {
                window.setTimeout(function () { window.close(); }, 500);
            }
            function ShowModal(id, show) {
                document.getElementById(id).style.display = show ? "block" : "none";
            }
            function ClosePhotoUploadModal() {
                ShowModal("photoUploadPanel", false);
            }
            // Refuses a picture of another type or larger than the settings allow before it is sent.
            function CheckPhoto(input) {
                var message = "", file = input.files && input.files[0];
                if (file && !/\.(jpe?g|png|gif)$/i.test(file.name)) {
                    message = document.getElementById("<%= invalidFileExtension.ClientID %>").value;
                } else if (file && file.size > parseInt(document.getElementById("<%= maxFileSize.ClientID %>").value, 10)) {
                    message = document.getElementById("<%= invalidFileSize.ClientID %>").value;
                }
                document.getElementById("photoCheck").innerHTML = message;
                document.getElementById("<%= btnSetPhoto.ClientID %>").disabled = message.length > 0;
            }
            // The photo's link opens the upload box; the box stays open to show an upload error.
            document.addEventListener("click", function (e) {
                var link = e.target.closest ? e.target.closest("[data-toggle=modal]") : null;
                if (link) {
                    e.preventDefault();
                    ShowModal("photoUploadPanel", true);
                }
            });
            if (document.getElementById("<%= photoUploadErrorPanel.ClientID %>")) {
                ShowModal("photoUploadPanel", true);
            }
        </script>
    </telerik:RadCodeBlock>
</asp:Content>
