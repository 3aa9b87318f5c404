<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../NoteField.ascx.cs" Inherits="Zennotec.DirectoryUpdate.NoteField" %>
<asp:Panel ID="noteBox" runat="server" CssClass="note">
    <asp:Label ID="lblNote" runat="server" />
</asp:Panel>
