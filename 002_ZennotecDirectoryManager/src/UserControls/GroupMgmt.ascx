<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../GroupMgmt.ascx.cs" Inherits="Zennotec.DirectoryManager.GroupMgmt" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<telerik:RadAjaxManagerProxy ID="groupMgmtAjaxManager" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="toolBarPanel" runat="server" CssClass="toolbar">
    <asp:LinkButton ID="btnSave" runat="server" ValidationGroup="groupMgmt" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnSaveAndClose" runat="server" ValidationGroup="groupMgmt" OnClick="ToolBar_OnClick" />
    <asp:LinkButton ID="btnClose" runat="server" CausesValidation="false" OnClick="ToolBar_OnClick" OnClientClick="CloseAfterPostBack();" />
</asp:Panel>
<asp:Panel ID="groupMgmtPanel" runat="server">
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="groupListPanel" runat="server">
            <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="alert alert-success"><asp:Label ID="lblConfirmationMessage" runat="server" /></asp:Panel>
            <asp:Panel ID="groupFilterPanel" runat="server">
                <telerik:RadTextBox ID="txtFilter" runat="server" onkeyup="FilterList(this.value);" />
                <asp:LinkButton ID="btnClearFilter" runat="server" CausesValidation="false" OnClick="ClearFilterButton_OnClick" />
            </asp:Panel>
            <div class="row">
                <div class="col-6">
                    <asp:Label ID="lblAvailableGroups" runat="server" /><br />
                    <telerik:RadListBox ID="rlbAvailableGroups" runat="server" SelectionMode="Multiple" AllowTransfer="true" TransferToID="rlbCurrentGroups" Rows="12" />
                </div>
                <div class="col-6">
                    <asp:Label ID="lblCurrentGroups" runat="server" /><br />
                    <telerik:RadListBox ID="rlbCurrentGroups" runat="server" SelectionMode="Multiple" Rows="12" />
                </div>
            </div>
            <p><asp:Label ID="lblNote" runat="server" /></p>
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error"><asp:Label ID="lblErrorMessage" runat="server" /></asp:Panel>
</asp:Panel>
<asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="3000" OnTick="ConfirmationTimer_Tick" />
<script type="text/javascript">
    // Shows only the available groups whose name contains the filter text.
    function FilterList(text) {
        var list = document.getElementById("<%= rlbAvailableGroups.ClientID %>").getElementsByTagName("select")[0];
        for (var i = 0; i < list.options.length; i++) {
            list.options[i].style.display = list.options[i].text.toLowerCase().indexOf(text.toLowerCase()) >= 0 ? "" : "none";
        }
    }
</script>
