<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../SecurityQuestionField.ascx.cs" Inherits="Zennotec.DirectoryManager.SecurityQuestionField" %>
<p>
    <asp:Label ID="lblQuestion" runat="server" /><br />
    <asp:TextBox ID="txtAnswer" runat="server" autocomplete="off" />
</p>
