<%@ Application Codebehind="Global.asax.cs" Inherits="Zennotec.DirectoryPassword.Global" Language="C#" %>
