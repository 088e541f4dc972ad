<%@ Page Language="C#" %>
<% foreach (var b in RenviNor.OSGi.BundleRuntime.Instance.Framework.Bundles) { %><%= b.SymbolicName %>:<%= b.State %>;<% } %>
runtime:<%= RenviNor.OSGi.BundleRuntime.Instance.GetHashCode() %>
