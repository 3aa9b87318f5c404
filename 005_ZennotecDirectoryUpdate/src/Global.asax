<%@ Application Codebehind="Global.asax.cs" Inherits="Zennotec.DirectoryUpdate.Global" Language="C#" %>
