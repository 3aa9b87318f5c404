<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../LookupField.ascx.cs" Inherits="Zennotec.DirectoryUpdate.LookupField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<asp:Panel ID="controlPanel" runat="server" CssClass="col-sm-6 form-group">
    <asp:Panel ID="formPanel" runat="server">
        <asp:Panel ID="labelPanel" runat="server">
            <label id="lblLabel" runat="server"></label>
            <asp:Label ID="lblAsterisk" runat="server" Visible="false" CssClass="required" Text="*" />
            <asp:RequiredFieldValidator ID="reqValidator" runat="server" ControlToValidate="inputComboBox" Display="None" Enabled="false" Visible="false" ValidationGroup="userInfo" />
        </asp:Panel>
        <asp:Panel ID="inputPanel" runat="server">
            <asp:Label ID="inputLabel" runat="server" Visible="false" />
            <telerik:RadComboBox ID="inputComboBox" runat="server" Visible="false" EnableLoadOnDemand="true" DataTextField="DisplayName"
                OnItemsRequested="InputComboBox_ItemsRequested" OnSelectedIndexChanged="InputComboBox_SelectedIndexChanged" />
        </asp:Panel>
        <asp:Panel ID="examplePanel" runat="server" Visible="false" CssClass="example">
            <asp:Label ID="lblExample" runat="server" />
        </asp:Panel>
    </asp:Panel>
</asp:Panel>
