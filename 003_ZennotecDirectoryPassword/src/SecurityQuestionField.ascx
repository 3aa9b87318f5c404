<%@ Control Language="C#" AutoEventWireup="true" Inherits="Zennotec.DirectoryPassword.SecurityQuestionField" %>
<div class="row">
    <label id="lblQuestion" runat="server"></label>
    <asp:TextBox ID="txtAnswer" runat="server" AutoCompleteType="Disabled" />
</div>
