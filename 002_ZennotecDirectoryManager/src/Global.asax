<%@ Application Codebehind="Global.asax.cs" Inherits="Zennotec.DirectoryManager.Global" Language="C#" %>
