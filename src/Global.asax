<%@ Application Codebehind="Global.asax.cs" Inherits="Proj.MvcApplication" Language="C#" %>
