<%@ Application Language="C#" Inherits="RenviNor.OSGi.WebExtension.BundleRuntimeHttpHost" %>
