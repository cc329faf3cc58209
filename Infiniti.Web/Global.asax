<%@ Application Inherits="Infiniti.Web.MvcApplication" Language="C#" %>
