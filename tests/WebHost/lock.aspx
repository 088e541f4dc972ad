<%@ Page Language="C#" %>
<% if (Request["hold"] != null) Application["BundleInstalling"] = 1; else Application.Remove("BundleInstalling"); %>ok
