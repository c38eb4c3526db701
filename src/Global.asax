<%@ Application Codebehind="Global.asax.cs" Inherits="NorvoRo.WebApiApplication" Language="C#" %>
