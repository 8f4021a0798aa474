<%@ Application Codebehind="Global.asax.cs" Inherits="Fab2ApprovalSystem.MvcApplication" Language="C#" %>
