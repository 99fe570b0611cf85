<%@ Application Codebehind="Global.asax.cs" Inherits="IMUpdate.UpdateClient.MvcApplication" Language="C#" %>
