<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SearchBox.ascx.cs" Inherits="Zennotec.DirectorySearch.SearchBox" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<asp:Panel ID="searchBox" runat="server" CssClass="searchBox" DefaultButton="btnSearch">
    <asp:DropDownList ID="ddlSearchField" runat="server" AutoPostBack="true" OnSelectedIndexChanged="SearchFieldDropDownList_SelectedIndexChanged" />
    <asp:Panel ID="searchValuePanel" runat="server" CssClass="searchValue">
        <asp:TextBox ID="txtSearchValue" runat="server" />
        <asp:DropDownList ID="ddlSearchValue" runat="server" Visible="false" AutoPostBack="true" OnSelectedIndexChanged="SearchValueDropDownList_SelectedIndexChanged" />
        <telerik:RadComboBox ID="cbSearchValue" runat="server" Visible="false" EnableLoadOnDemand="true" AutoPostBack="true"
            OnItemsRequested="SearchValueComboBox_ItemsRequested" OnSelectedIndexChanged="SearchValueComboBox_SelectedIndexChanged" />
    </asp:Panel>
    <asp:LinkButton ID="btnSearch" runat="server" Text="Search" OnClick="SearchButton_Click" />
    <asp:Button ID="btnClear" runat="server" OnClick="ClearButton_Click" />
    <telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
</asp:Panel>
