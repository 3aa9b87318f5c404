<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="../CommonField.ascx.cs" Inherits="Zennotec.DirectoryManager.CommonField" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
<%-- The input controls sit exactly five parents below the user control (inputPanel, inputColumn,
     formPanel, controlPanel): UserCreation walks up from the combo box to find the field. --%>
<asp:Panel ID="controlPanel" runat="server" CssClass="col-sm-6 form-group"><asp:Panel ID="formPanel" runat="server">
    <asp:Panel ID="labelColumn" runat="server">
        <label id="lblLabel" runat="server"></label>
        <asp:Label ID="lblAsterisk" runat="server" Text="*" CssClass="asterisk" Visible="false" />
        <asp:RequiredFieldValidator ID="reqValidator" runat="server" ControlToValidate="inputTextBox" Display="None" Enabled="false" Visible="false" />
        <asp:RegularExpressionValidator ID="regexValidator" runat="server" ControlToValidate="inputTextBox" Display="None" Enabled="false" Visible="false" />
    </asp:Panel>
    <asp:Panel ID="inputColumn" runat="server"><asp:Panel ID="inputPanel" runat="server">
        <asp:Label ID="inputLabel" runat="server" Visible="false" />
        <telerik:RadTextBox ID="inputTextBox" runat="server" Visible="false" />
        <telerik:RadMaskedTextBox ID="inputMaskedTextBox" runat="server" Visible="false" />
        <telerik:RadComboBox ID="inputComboBox" runat="server" Visible="false"
            OnSelectedIndexChanged="InputComboBox_SelectedIndexChanged" OnItemDataBound="InputComboBox_ItemDataBound" />
        <asp:CheckBox ID="inputCheckBox" runat="server" Visible="false" />
        <telerik:RadDatePicker ID="inputDatePicker" runat="server" Visible="false" />
    </asp:Panel></asp:Panel>
    <asp:Panel ID="examplePanel" runat="server" Visible="false" CssClass="example"><asp:Label ID="lblExample" runat="server" /></asp:Panel>
</asp:Panel></asp:Panel>
