<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../PhotoField.ascx.cs" Inherits="Zennotec.DirectoryManager.PhotoField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<asp:Panel ID="photoFieldPanel" runat="server" CssClass="photo">
    <asp:HyperLink ID="hlAddPhoto" runat="server">
        <telerik:RadBinaryImage ID="imgPhoto" runat="server" ResizeMode="Fit" AlternateText="" />
    </asp:HyperLink>
    <asp:Panel ID="addPanel" runat="server" Visible="false"><asp:Label ID="lblAdd" runat="server" /></asp:Panel>
    <asp:Panel ID="removePanel" runat="server" Visible="false">
        <asp:LinkButton ID="btnRemove" runat="server" CausesValidation="false" OnClick="RemoveButton_Click" />
    </asp:Panel>
</asp:Panel>
