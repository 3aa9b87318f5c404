<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../NoteField.ascx.cs" Inherits="Zennotec.DirectoryManager.NoteField" %>
<asp:Panel ID="noteBox" runat="server" CssClass="note" Visible="false"><asp:Label ID="lblNote" runat="server" /></asp:Panel>
