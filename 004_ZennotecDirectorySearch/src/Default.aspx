<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="Zennotec.DirectorySearch.Default" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%@ Register Src="~/SearchBox.ascx" TagName="SearchBox" TagPrefix="uc" %>
<%@ Register Src="~/UserControls/PhotoField.ascx" TagName="PhotoField" TagPrefix="uc" %>
<asp:Content ID="content" ContentPlaceHolderID="contentPlaceHolder" runat="server">
    <input type="hidden" id="domainName" runat="server" />
    <telerik:RadAjaxManager ID="AjaxManagerProxy" runat="server" />
    <telerik:RadAjaxLoadingPanel ID="loadingPanel" runat="server" />
    <telerik:RadCodeBlock ID="defaultRadCodeBlock" runat="server">
        <script type="text/javascript">
            function OpenUserInfoWindow(domainName, userId) {
                window.open("UserInfo.aspx?domainName=" + domainName + "&userId=" + userId, "userInfoWindow", "width=820,height=700,scrollbars=yes,resizable=yes");
            }
            // The person of an expanded row: the one holding the given element, or the first one.
            function OpenExpandedUserInfoWindow(element) {
                var details = element ? element.closest(".userDetails") : document.querySelector(".userDetails");
                if (details) {
                    OpenUserInfoWindow(document.getElementById("<%= domainName.ClientID %>").value,
                                       encodeURIComponent(details.querySelector("input[type=hidden]").value));
                }
            }
        </script>
    </telerik:RadCodeBlock>
    <asp:Panel ID="contentPanel" runat="server">
        <uc:SearchBox ID="searchBox" runat="server" />
        <telerik:RadToolBar ID="gridToolBar" runat="server" OnButtonClick="GridToolBar_OnClick">
            <Items>
                <telerik:RadToolBarButton ID="btnA" runat="server" Text="A" CommandName="A" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnB" runat="server" Text="B" CommandName="B" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnC" runat="server" Text="C" CommandName="C" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnD" runat="server" Text="D" CommandName="D" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnE" runat="server" Text="E" CommandName="E" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnF" runat="server" Text="F" CommandName="F" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnG" runat="server" Text="G" CommandName="G" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnH" runat="server" Text="H" CommandName="H" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnI" runat="server" Text="I" CommandName="I" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnJ" runat="server" Text="J" CommandName="J" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnK" runat="server" Text="K" CommandName="K" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnL" runat="server" Text="L" CommandName="L" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnM" runat="server" Text="M" CommandName="M" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnN" runat="server" Text="N" CommandName="N" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnO" runat="server" Text="O" CommandName="O" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnP" runat="server" Text="P" CommandName="P" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnQ" runat="server" Text="Q" CommandName="Q" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnR" runat="server" Text="R" CommandName="R" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnS" runat="server" Text="S" CommandName="S" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnT" runat="server" Text="T" CommandName="T" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnU" runat="server" Text="U" CommandName="U" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnV" runat="server" Text="V" CommandName="V" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnW" runat="server" Text="W" CommandName="W" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnX" runat="server" Text="X" CommandName="X" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnY" runat="server" Text="Y" CommandName="Y" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnZ" runat="server" Text="Z" CommandName="Z" Group="letter" CheckOnClick="true" />
                <telerik:RadToolBarButton ID="btnView" runat="server" PostBack="false" NavigateUrl="javascript:OpenExpandedUserInfoWindow();" />
                <telerik:RadToolBarDropDown ID="btnExport" runat="server" Visible="false">
                    <Buttons>
                        <telerik:RadToolBarButton runat="server" Value="excel">
                            <ItemTemplate><asp:LinkButton ID="btnExcel" runat="server" CommandName="Excel" OnClick="ExportButton_Clicked" /></ItemTemplate>
                        </telerik:RadToolBarButton>
                        <telerik:RadToolBarButton runat="server" Value="csv">
                            <ItemTemplate><asp:LinkButton ID="btnCsv" runat="server" CommandName="CSV" OnClick="ExportButton_Clicked" /></ItemTemplate>
                        </telerik:RadToolBarButton>
                        <telerik:RadToolBarButton runat="server" Value="pdf">
                            <ItemTemplate><asp:LinkButton ID="btnPdf" runat="server" CommandName="PDF" OnClick="ExportButton_Clicked" /></ItemTemplate>
                        </telerik:RadToolBarButton>
                    </Buttons>
                </telerik:RadToolBarDropDown>
            </Items>
        </telerik:RadToolBar>
        <telerik:RadGrid ID="userGrid" runat="server" AutoGenerateColumns="false" AllowPaging="true" AllowSorting="true"
            OnInit="UserGrid_Init" OnNeedDataSource="UserGrid_NeedDataSource" OnItemCommand="UserGrid_ItemCommand"
            OnPreRender="UserGrid_PreRender" OnInfrastructureExporting="UserGrid_InfrastructureExporting">
            <ExportSettings IgnorePaging="true" />
            <ClientSettings EnablePostBackOnRowClick="true">
                <Selecting AllowRowSelect="true" />
            </ClientSettings>
            <MasterTableView>
                <Columns>
                    <telerik:GridBinaryImageColumn UniqueName="photoColumn" DataField="photo" Visible="false" ImageWidth="48px" ImageHeight="48px" ResizeMode="Fit" DefaultImageUrl="~/Images/noPhoto.jpg" />
                    <telerik:GridTemplateColumn UniqueName="objectTypeColumn">
                        <ItemTemplate><asp:Image ID="imgObjectType" runat="server" AlternateText="" ImageUrl='<%# Eval("objectTypeImage") %>' /></ItemTemplate>
                    </telerik:GridTemplateColumn>
                    <telerik:GridBoundColumn UniqueName="objectType" DataField="objectType" HeaderText="Object type" Display="false" />
                    <telerik:GridBoundColumn UniqueName="accountStatus" DataField="accountStatus" HeaderText="Account status" Display="false" />
                </Columns>
                <NestedViewTemplate>
                    <div class="userDetails">
                        <input type="hidden" id="userId" runat="server" value='<%# Eval("userId") %>' />
                        <telerik:RadListView ID="listView" runat="server">
                            <LayoutTemplate>
                                <div>
                                    <asp:Label ID="lblDisplayName" runat="server" Font-Bold="true" />
                                    <asp:LinkButton ID="btnViewDetails" runat="server" OnClientClick="OpenExpandedUserInfoWindow(this); return false;" />
                                </div>
                                <asp:Panel ID="photoPanel" runat="server"><uc:PhotoField ID="photoField" runat="server" /></asp:Panel>
                                <asp:Panel ID="infoPanel" runat="server"><asp:PlaceHolder ID="userInfoContainer" runat="server" /></asp:Panel>
                            </LayoutTemplate>
                        </telerik:RadListView>
                    </div>
                </NestedViewTemplate>
            </MasterTableView>
        </telerik:RadGrid>
    </asp:Panel>
    <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
        <asp:Label ID="lblErrorMessage" runat="server" />
    </asp:Panel>
</asp:Content>
