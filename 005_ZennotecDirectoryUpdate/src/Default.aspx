<%@ Page Language="C#" MasterPageFile="~/MasterPage.Master" AutoEventWireup="true" Async="true" CodeBehind="Default.aspx.cs" Inherits="Zennotec.DirectoryUpdate.Default" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/UserControls/PasswordChange.ascx" TagName="PasswordChange" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/IdentityVerification.ascx" TagName="IdentityVerification" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/GroupManagement.ascx" TagName="GroupManagement" TagPrefix="uc" %>
<asp:Content ID="userInfoContent" ContentPlaceHolderID="userInfoHolder" runat="server">
    <telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="smallLoadingPanel" runat="server">
        <asp:Image ID="smallLoading" runat="server" ImageUrl="~/Images/loading.gif" AlternateText="" />
    </telerik:RadAjaxLoadingPanel>

    <%-- password expiration reminder --%>
    <div id="passwodExpirationModal" class="modalBox" style="display: none">
        <h3><asp:Label ID="lblPasswodExpirationTitle" runat="server" /></h3>
        <p><asp:Label ID="lblPasswodExpirationMessage" runat="server" /></p>
        <button id="btnYes" runat="server" type="button" onclick="ClosePasswodExpirationModal(); SelectTab('passwordChange');"></button>
        <button id="btnNo" runat="server" type="button" onclick="ClosePasswodExpirationModal();"></button>
    </div>

    <%-- photo upload --%>
    <div id="photoUploadPanel" runat="server" class="modalBox" style="display: none">
        <h3><asp:Label ID="lblPhotoUploadTitle" runat="server" /></h3>
        <asp:Panel ID="photoUploadContentPanel" runat="server">
            <p><asp:Label ID="lblUploadInstruction" runat="server" /></p>
            <button id="btnBrowsePhoto" runat="server" type="button" onclick="document.getElementById(photoUploadId).click();"></button>
            <asp:FileUpload ID="photoUpload" runat="server" accept="image/*" style="display: none" onchange="PhotoSelected(this);" />
            <div id="cropBox">
                <img id="cropImage" alt="" style="max-width: 380px; display: none" />
                <div id="cropRect" style="display: none"></div>
            </div>
            <p>
                <asp:Button ID="btnSetPhoto" runat="server" CausesValidation="false" OnClientClick="return CheckPhoto();" OnClick="SetPhotoButton_Click" />
                <button id="btnCancelPhoto" runat="server" type="button" onclick="ClosePhotoUploadModal();"></button>
            </p>
        </asp:Panel>
        <asp:Panel ID="photoUploadErrorPanel" runat="server" Visible="false" CssClass="error">
            <asp:Label ID="lblPhotoUploadError" runat="server" />
        </asp:Panel>
        <asp:HiddenField ID="maxFileSize" runat="server" />
        <asp:HiddenField ID="requireCrop" runat="server" />
        <asp:HiddenField ID="invalidFileExtension" runat="server" />
        <asp:HiddenField ID="invalidFileSize" runat="server" />
        <asp:HiddenField ID="X" runat="server" />
        <asp:HiddenField ID="Y" runat="server" />
        <asp:HiddenField ID="W" runat="server" />
        <asp:HiddenField ID="H" runat="server" />
    </div>

    <asp:Panel ID="userInfoPanel" runat="server">
        <asp:Panel ID="contentPanel" runat="server">
            <asp:ValidationSummary ID="validationSummary" runat="server" CssClass="error" ValidationGroup="userInfo" />
            <asp:Panel ID="confirmationMessagePanel" runat="server" Visible="false" CssClass="confirmation">
                <asp:Label ID="lblConfirmationMessage" runat="server" />
            </asp:Panel>
            <h3><asp:Label ID="lblUserInfoHeader" runat="server" /></h3>
            <p>
                <asp:LinkButton ID="btnUpdate" runat="server" ValidationGroup="userInfo" OnClick="UpdateButton_Click" />
                <asp:LinkButton ID="btnCancel" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
            </p>
            <asp:Panel ID="sectionsPanel" runat="server" />
            <asp:Panel ID="lastUpdatePanel" runat="server" Visible="false" CssClass="note">
                <asp:Label ID="lblLastUpdate" runat="server" />
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
            <asp:Label ID="lblErrorMessage" runat="server" />
        </asp:Panel>
        <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="confirmation">
            <p><asp:Label ID="lblConfirmation" runat="server" /></p>
            <asp:LinkButton ID="btnBack" runat="server" CausesValidation="false" OnClick="BackButton_Click" />
            <asp:LinkButton ID="btnLogOff" runat="server" CausesValidation="false" OnClick="LogOffButton_Click" />
        </asp:Panel>
        <asp:Timer ID="confirmationMessageTimer" runat="server" Enabled="false" Interval="5000" OnTick="ConfirmationMessageTimer_Tick" />
    </asp:Panel>
</asp:Content>
<asp:Content ID="passwordChangeContent" ContentPlaceHolderID="passwordChangeHolder" runat="server">
    <uc:PasswordChange ID="passwordChange" runat="server" />
</asp:Content>
<asp:Content ID="identityVerificationContent" ContentPlaceHolderID="identityVerificationHolder" runat="server">
    <uc:IdentityVerification ID="identityVerification" runat="server" />
</asp:Content>
<asp:Content ID="groupManagementContent" ContentPlaceHolderID="groupManagementHolder" runat="server">
    <uc:GroupManagement ID="groupManagement" runat="server" />
</asp:Content>
<asp:Content ID="userInfoScriptContent" ContentPlaceHolderID="userInfoScriptHolder" runat="server">
    <script type="text/javascript">
        var photoUploadId = "<%= photoUpload.ClientID %>";
        function Field(id) { return document.getElementById(id); }
        var photoFields = { X: "<%= X.ClientID %>", Y: "<%= Y.ClientID %>", W: "<%= W.ClientID %>", H: "<%= H.ClientID %>" };

        function OpenPasswodExpirationModal() { Field("passwodExpirationModal").style.display = "block"; }
        function ClosePasswodExpirationModal() { Field("passwodExpirationModal").style.display = "none"; }
        function OpenPhotoUploadModal() { Field("<%= photoUploadPanel.ClientID %>").style.display = "block"; }
        function ClosePhotoUploadModal() { Field("<%= photoUploadPanel.ClientID %>").style.display = "none"; }

        // The crop box, in the picture's own pixels.
        function SetCrop(x, y, w, h) {
            var img = Field("cropImage"), rect = Field("cropRect"), scale = img.naturalWidth / img.clientWidth;
            Field(photoFields.X).value = Math.round(x); Field(photoFields.Y).value = Math.round(y);
            Field(photoFields.W).value = Math.round(w); Field(photoFields.H).value = Math.round(h);
            rect.style.left = (x / scale) + "px"; rect.style.top = (y / scale) + "px";
            rect.style.width = (w / scale) + "px"; rect.style.height = (h / scale) + "px";
            rect.style.display = "block";
        }
        function ClearCrop() {
            for (var k in photoFields) Field(photoFields[k]).value = "";
            Field("cropRect").style.display = "none";
        }
        function PhotoSelected(input) {
            var file = input.files[0], img = Field("cropImage");
            ClearCrop();
            if (!file) return;
            if (!/\.(jpe?g|png|gif|bmp)$/i.test(file.name)) { alert(Field("<%= invalidFileExtension.ClientID %>").value); input.value = ""; return; }
            if (file.size > parseInt(Field("<%= maxFileSize.ClientID %>").value, 10)) { alert(Field("<%= invalidFileSize.ClientID %>").value); input.value = ""; return; }
            img.onload = function () {
                if (Field("<%= requireCrop.ClientID %>").value == "true") {
                    var s = Math.min(img.naturalWidth, img.naturalHeight);
                    SetCrop((img.naturalWidth - s) / 2, (img.naturalHeight - s) / 2, s, s);
                }
            };
            img.src = URL.createObjectURL(file);
            img.style.display = "inline";
        }
        function CheckPhoto() {
            if (!Field(photoUploadId).value) return false;
            return Field("<%= requireCrop.ClientID %>").value != "true" || Field(photoFields.W).value != "";
        }
        // Drag on the picture to choose the crop box.
        (function () {
            var img = Field("cropImage"), start = null;
            function point(e) { var r = img.getBoundingClientRect(), s = img.naturalWidth / img.clientWidth; return { x: (e.clientX - r.left) * s, y: (e.clientY - r.top) * s }; }
            img.addEventListener("mousedown", function (e) { e.preventDefault(); start = point(e); });
            img.addEventListener("mousemove", function (e) {
                if (!start) return;
                var p = point(e);
                SetCrop(Math.min(start.x, p.x), Math.min(start.y, p.y), Math.abs(p.x - start.x), Math.abs(p.y - start.y));
            });
            document.addEventListener("mouseup", function () { start = null; });
        })();
    </script>
    <% if (photoUploadErrorPanel.Visible) { %><script type="text/javascript">OpenPhotoUploadModal();</script><% } %>
</asp:Content>
