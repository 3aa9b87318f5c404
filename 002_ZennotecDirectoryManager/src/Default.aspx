<%@ Page Language="C#" MasterPageFile="~/MasterPage.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Zennotec.DirectoryManager.Default" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/SearchBox.ascx" TagName="SearchBox" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/PhotoField.ascx" TagName="PhotoField" TagPrefix="uc" %>
<asp:Content ID="content" ContentPlaceHolderID="contentPlaceHolder" runat="server">
    <input type="hidden" id="domainName" runat="server" />
    <input type="hidden" id="loggedInUserName" runat="server" />
    <input type="hidden" id="queryString" runat="server" />
    <telerik:RadAjaxManagerProxy ID="AjaxManagerProxy" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
    <telerik:RadCodeBlock ID="defaultRadCodeBlock" runat="server">
        <script type="text/javascript">
            function ShowTemplateDialog(show) {
                document.getElementById("templateDialog").style.display = show ? "block" : "none";
            }
        </script>
    </telerik:RadCodeBlock>
    <asp:Panel ID="contentPanel" runat="server">
        <uc:SearchBox ID="searchBox" runat="server" Visible="false" />
        <telerik:RadToolBar ID="gridToolbar" runat="server" OnButtonClick="GridToolbar_OnClick">
            <Items>
                <telerik:RadToolBarButton ID="btnAdd" runat="server" Visible="false" PostBack="false" NavigateUrl="javascript:ShowTemplateDialog(true);" />
                <telerik:RadToolBarButton ID="btnEdit" runat="server" PostBack="false" NavigateUrl="javascript:AjaxRequest('edit');" />
                <telerik:RadToolBarButton ID="btnSeparator" runat="server" IsSeparator="true" Visible="false" />
                <telerik:RadToolBarDropDown ID="btnExport" runat="server" Visible="false">
                    <Buttons>
                        <telerik:RadToolBarButton ID="btnExportToExcel" runat="server" CommandArgument="Excel" />
                        <telerik:RadToolBarButton ID="btnExportToCsv" runat="server" CommandArgument="CSV" />
                        <telerik:RadToolBarButton ID="btnExportToPdf" runat="server" CommandArgument="PDF" />
                    </Buttons>
                </telerik:RadToolBarDropDown>
            </Items>
        </telerik:RadToolBar>
        <telerik:RadGrid ID="userGrid" runat="server" AutoGenerateColumns="false" AllowPaging="true" AllowSorting="true"
            OnInit="UserGrid_Init" OnNeedDataSource="UserGrid_NeedDataSource" OnItemCommand="UserGrid_ItemCommand"
            OnPreRender="UserGrid_PreRender" OnInfrastructureExporting="ExportGrid_InfrastructureExporting">
            <ExportSettings IgnorePaging="true" OpenInNewWindow="true" />
            <ClientSettings EnablePostBackOnRowClick="true">
                <Selecting AllowRowSelect="true" />
            </ClientSettings>
            <MasterTableView>
                <Columns>
                    <telerik:GridBinaryImageColumn UniqueName="photoColumn" DataField="photo" Visible="false" ImageWidth="48px" ImageHeight="48px" ResizeMode="Fit" DefaultImageUrl="~/Images/noPhoto.jpg" />
                    <telerik:GridTemplateColumn UniqueName="objectTypeColumn">
                        <ItemTemplate><asp:Image ID="imgObjectType" runat="server" AlternateText="" ImageUrl='<%# Eval("objectTypeImage") %>' /></ItemTemplate>
                    </telerik:GridTemplateColumn>
                </Columns>
                <NestedViewTemplate>
                    <telerik:RadListView ID="listView" runat="server">
                        <LayoutTemplate>
                            <div>
                                <asp:Label ID="lblDisplayName" runat="server" Font-Bold="true" />
                                <button id="btnEditUser" runat="server" type="button" onclick="AjaxRequest('edit');"></button>
                            </div>
                            <asp:Panel ID="photoPanel" runat="server" CssClass="photo"><uc:PhotoField ID="photoField" runat="server" /></asp:Panel>
                            <asp:Panel ID="infoPanel" runat="server"><asp:PlaceHolder ID="userInfoContainer" runat="server" /></asp:Panel>
                        </LayoutTemplate>
                    </telerik:RadListView>
                </NestedViewTemplate>
            </MasterTableView>
        </telerik:RadGrid>
        <div id="templateDialog" class="helpBox" style="display: none">
            <h3><asp:Label ID="lblTemplateTitle" runat="server" /></h3>
            <p>
                <label id="lblTemplate" runat="server" for="cbTemplates"></label>
                <telerik:RadComboBox ID="cbTemplates" runat="server" />
            </p>
            <button id="btnOk" runat="server" type="button" onclick="ShowTemplateDialog(false); AjaxRequest('add');"></button>
            <button id="btnCancel" runat="server" type="button" onclick="ShowTemplateDialog(false);"></button>
        </div>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
        <asp:Label ID="lblErrorMessage" runat="server" />
    </asp:Panel>
</asp:Content>
