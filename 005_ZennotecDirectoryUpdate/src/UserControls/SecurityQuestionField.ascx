<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../SecurityQuestionField.ascx.cs" Inherits="Zennotec.DirectoryUpdate.SecurityQuestionField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<asp:Panel ID="controlPanel" runat="server" CssClass="form-group">
    <telerik:RadComboBox ID="cbQuestion" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cbQuestion_SelectedIndexChanged" />
    <asp:RequiredFieldValidator ID="reqQuestionValidator" runat="server" ControlToValidate="cbQuestion" Display="None" ValidationGroup="securityQuestions" />
    <telerik:RadTextBox ID="txtAnswer" runat="server" />
    <asp:RequiredFieldValidator ID="reqAnswerValidator" runat="server" ControlToValidate="txtAnswer" Display="None" ValidationGroup="securityQuestions" />
</asp:Panel>
