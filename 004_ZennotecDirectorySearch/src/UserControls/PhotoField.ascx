<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../PhotoField.ascx.cs" Inherits="Zennotec.DirectorySearch.PhotoField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<asp:Panel ID="photoFieldPanel" runat="server" CssClass="photo">
    <telerik:RadBinaryImage ID="imgPhoto" runat="server" ResizeMode="Fit" AlternateText="" />
</asp:Panel>
