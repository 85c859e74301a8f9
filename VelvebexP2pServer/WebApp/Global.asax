<%@ Application Inherits="Velvebex.P2pServer.WebApp.WebApiApplication" Language="C#" %>
