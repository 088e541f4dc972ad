<%@ WebService Language="C#" Class="RenviNor.AppCenterPlugin.Model.QueryProgressService, RenviNor.AppCenterPlugin" %>
