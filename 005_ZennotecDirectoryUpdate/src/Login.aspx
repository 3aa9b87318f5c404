<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="Zennotec.DirectoryUpdate.Login" %>
<%@ Register Assembly="Telerik.Web.UI" Namespace="Telerik.Web.UI" TagPrefix="telerik" %>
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
            <asp:Panel ID="captchaPanel" runat="server" Visible="false">
                <p>
                    <label id="lblCaptcha" runat="server"></label><br />
                    <asp:TextBox ID="txtCaptcha" runat="server" Visible="false" />
                    <telerik:RadCaptcha ID="captcha" runat="server" EnableRefreshImage="true" />
                </p>
            </asp:Panel>
            <asp:Button ID="btnLogIn" runat="server" OnClick="LogInButton_Click" />
            <p id="forgotPasswordPanel" runat="server" visible="false">
                <asp:HyperLink ID="forgotPasswordLink" runat="server" />
            </p>
            <p><asp:Label ID="lblNote" runat="server" /></p>
        </asp:Panel>
        <asp:Panel ID="errorPanel" runat="server" Visible="false" CssClass="error">
            <asp:Label ID="lblErrorMessage" runat="server" />
        </asp:Panel>
        <div class="footer"><asp:Label ID="lblVersion" runat="server" /></div>
    </form>
</body>
</html>
