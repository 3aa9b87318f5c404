<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../GroupManagement.ascx.cs" Inherits="Zennotec.DirectoryUpdate.GroupManagement" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<telerik:RadAjaxManagerProxy ID="groupMgmtAjaxManager" runat="server" />
<telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
<asp:Panel ID="controlPanel" runat="server">
    <%-- members of the selected group --%>
    <div id="groupMembersModal" class="modalBox" style="display: none">
        <h3><asp:Label ID="lblGroupName" runat="server" /></h3>
        <asp:Panel ID="modalBodyPanel" runat="server">
            <p><asp:Label ID="lblMemberList" runat="server" /></p>
            <asp:ListBox ID="memberListBox" runat="server" Rows="8" AutoPostBack="true" OnSelectedIndexChanged="MemberListBox_SelectedIndexChanged" />
            <asp:Button ID="btnRemoveMember" runat="server" Enabled="false" CausesValidation="false" CssClass="btn btn-sm btn-primary" OnClick="RemoveMemberButton_Click" />
            <asp:ValidationSummary ID="validationSummary" runat="server" CssClass="error" ValidationGroup="members" />
            <asp:CustomValidator ID="newMemberValidator" runat="server" Display="None" ValidationGroup="members" OnServerValidate="ValidateMemberAddition" />
            <p><asp:Label ID="lblAddMemberHeader" runat="server" /></p>
            <telerik:RadComboBox ID="objectLookupField" runat="server" EnableLoadOnDemand="true" AutoPostBack="true" DataTextField="DisplayName"
                OnItemsRequested="ObjectLookupField_ItemsRequested" OnSelectedIndexChanged="ObjectLookupField_SelectedIndexChanged" />
            <asp:Button ID="btnAddMember" runat="server" Enabled="false" ValidationGroup="members" CssClass="btn btn-sm btn-primary" OnClick="AddMemberButton_Click" />
        </asp:Panel>
        <p>
            <asp:LinkButton ID="btnUpdate" runat="server" CausesValidation="false" OnClick="UpdateButton_Click" />
            <asp:LinkButton ID="btnCancel" runat="server" CausesValidation="false" OnClick="CancelButton_Click" />
        </p>
    </div>
    <asp:Panel ID="contentPanel" runat="server">
        <asp:Panel ID="groupMgmtPanel" runat="server">
            <asp:Panel ID="confirmationPanel" runat="server" Visible="false" CssClass="confirmation">
                <asp:Label ID="lblConfirmationMessage" runat="server" />
            </asp:Panel>
            <h3><asp:Label ID="lblGroupMgmtHeader" runat="server" /></h3>
            <p id="lblGroupList" runat="server"></p>
            <telerik:RadGrid ID="groupListGrid" runat="server" AllowSorting="true" OnSortCommand="GroupListGrid_SortCommand" OnSelectedIndexChanged="GroupListGrid_SelectedIndexChanged">
                <ClientSettings EnablePostBackOnRowClick="true">
                    <Selecting AllowRowSelect="true" />
                </ClientSettings>
                <MasterTableView>
                    <Columns>
                        <telerik:GridBoundColumn UniqueName="displayName" DataField="DisplayName" SortExpression="DisplayName" />
                        <telerik:GridBoundColumn UniqueName="description" DataField="Description" SortExpression="Description" />
                        <telerik:GridBoundColumn UniqueName="distinguishedName" DataField="DistinguishedName" Display="false" />
                    </Columns>
                </MasterTableView>
            </telerik:RadGrid>
            <p><asp:Label ID="lblNote" runat="server" CssClass="note" /></p>
        </asp:Panel>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
        <asp:Label ID="lblErrorMessage" runat="server" />
    </asp:Panel>
    <asp:Timer ID="confirmationTimer" runat="server" Enabled="false" Interval="5000" OnTick="ConfirmationTimer_Tick" />
    <telerik:RadCodeBlock ID="groupMgmtCodeBlock" runat="server">
        <% if (groupListGrid.SelectedItems.Count > 0) { %>
        <script type="text/javascript">
            document.getElementById("groupMembersModal").style.display = "block";
            window.addEventListener("load", function () { SelectTab("groupManagement"); });
        </script>
        <% } %>
    </telerik:RadCodeBlock>
</asp:Panel>
