<%@ Application Codebehind="Global.asax.cs" Inherits="Zennotec.DirectorySearch.Global" Language="C#" %>
