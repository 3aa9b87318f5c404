<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="Zennotec.DirectorySearch.Login" %>
<!DOCTYPE html>
<html>
<head>
    <title><%= pageTitle %></title>
    <link rel="stylesheet" href="Styles/site.css" />
</head>
<body>
    <form id="loginForm" runat="server">
        <asp:ScriptManager ID="loginScriptManger" runat="server" />
        <div class="header">
            <asp:Image ID="imgLogo" runat="server" AlternateText="" />
            <asp:Label ID="lblHeader" runat="server" CssClass="headerText" />
        </div>
        <asp:Panel ID="contentPanel" runat="server" CssClass="login" DefaultButton="btnLogIn">
            <asp:ValidationSummary ID="validationSummary" runat="server" CssClass="error" />
            <p>
                <label id="lblUserName" runat="server" for="txtUserName"></label><br />
                <asp:TextBox ID="txtUserName" runat="server" />
                <asp:RequiredFieldValidator ID="reqUserNameValidator" runat="server" ControlToValidate="txtUserName" Display="None" />
            </p>
            <p>
                <label id="lblPassword" runat="server" for="txtPassword"></label><br />
                <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="reqPasswordValidator" runat="server" ControlToValidate="txtPassword" Display="None" />
                <asp:CustomValidator ID="passwordValidator" runat="server" ControlToValidate="txtPassword" Display="None" OnServerValidate="AuthenticateUser" />
            </p>
            <asp:Panel ID="domainPanel" runat="server" Visible="false">
                <p>
                    <label id="lblDomain" runat="server" for="ddlDomain"></label><br />
                    <asp:DropDownList ID="ddlDomain" runat="server" />
                </p>
            </asp:Panel>
            <asp:Button ID="btnLogIn" runat="server" OnClick="LogInButton_Click" />
            <asp:Panel ID="errorPanel" runat="server">
                <asp:Label ID="lblErrorMessage" runat="server" Visible="false" CssClass="error" />
            </asp:Panel>
            <p><asp:Label ID="lblNote" runat="server" /></p>
        </asp:Panel>
        <div class="footer"><asp:Label ID="lblVersion" runat="server" /></div>
    </form>
</body>
</html>
