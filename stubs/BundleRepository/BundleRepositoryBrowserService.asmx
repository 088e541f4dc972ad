<%@ WebService Language="C#" Class="BundleRepositoryStub.BundleRepositoryBrowserService, BundleRepositoryStub" %>
