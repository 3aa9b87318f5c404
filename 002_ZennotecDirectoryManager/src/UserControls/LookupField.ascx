<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../LookupField.ascx.cs" Inherits="Zennotec.DirectoryManager.LookupField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%-- A person picked by name: typing posts the text back and the matching people are offered
     (value = distinguished name, text = display name). --%>
<asp:Panel ID="controlPanel" runat="server" CssClass="col-sm-6 form-group"><asp:Panel ID="formPanel" runat="server">
    <asp:Panel ID="labelPanel" runat="server">
        <label id="lblLabel" runat="server"></label>
        <asp:Label ID="lblAsterisk" runat="server" Text="*" CssClass="asterisk" Visible="false" />
        <asp:RequiredFieldValidator ID="reqValidator" runat="server" ControlToValidate="inputComboBox" Display="None" Enabled="false" Visible="false" />
    </asp:Panel>
    <asp:Panel ID="inputPanel" runat="server">
        <asp:Label ID="inputLabel" runat="server" Visible="false" />
        <telerik:RadComboBox ID="inputComboBox" runat="server" Visible="false" EnableLoadOnDemand="true"
            DataTextField="DisplayName" OnItemsRequested="InputComboBox_ItemsRequested" OnSelectedIndexChanged="InputComboBox_SelectedIndexChanged" />
    </asp:Panel>
    <asp:Panel ID="examplePanel" runat="server" Visible="false" CssClass="example"><asp:Label ID="lblExample" runat="server" /></asp:Panel>
</asp:Panel></asp:Panel>
