/*
 * Publishes types that bundles declare under the web service extension point as remoting services,
 * and withdraws them when those extensions go away. Start creates the remoting wrapper, offers it
 * to other bundles through the context, subscribes to extension changes and then wraps every
 * extension already present. Each extension's XML is turned into WebServiceData entries by
 * BuildWebServiceDatas, and both wrapping and unwrapping run off those entries. Stop undoes Start
 * and disposes the wrapper, so no method here may run after Stop.
 */
using System;
using System.Collections.Generic;
using RenviNor.OSGi;
using RenviNor.OSGi.Utility;
using RenviNor.Impl.WebServiceWrapperService;
using System.Xml;
using RenviNor.WebServiceWrapperService.Impl;
using System.Runtime.Remoting;

namespace RenviNor.WebServiceWrapperService {
	public class Activator : IBundleActivator {
		private const string WEBSERVICE_EXTENSIONPOINT = "RenviNor.WebServiceWrapperService.WebService";
		private const string WEBSERVICE_ATTR_PORT = "Port";
		private const string WEBSERVICE_ATTR_NAME = "Name";
		private const string WEBSERVICE_ATTR_TYPE = "Type";
		private const string WEBSERVICE_ATTR_MODE = "Mode";

		/// <summary>
		/// Set in Start and cleared in Stop; the wrap and unwrap helpers use it without a null
		/// check.
		/// </summary>
		IWebServiceWrapperService _webServiceWrapperService = null;

		private void WrapServiceForExtension(Extension extension) {
			WrapWebService(BuildWebServiceDatas(extension));
		}

		private List<WebServiceData> BuildWebServiceDatas(Extension extension) {
			// A null or empty extension gives null rather than an empty list, and both callers
			// treat that as "nothing to do".
			if (extension == null || extension.Data == null || extension.Data.Count == 0)
				return null;
			WebServiceData webServiceData = null;
			List<WebServiceData> webServiceDatas = new List<WebServiceData>();
			foreach (XmlNode node in extension.Data) {
				// Comment nodes and nodes without attributes are skipped silently; every other
				// rejected node is logged and skipped, so one bad entry never blocks its siblings.
				if (node is XmlComment || node.Attributes == null)
					continue;
				if (node.Attributes[WEBSERVICE_ATTR_NAME] == null || string.IsNullOrEmpty(node.Attributes[WEBSERVICE_ATTR_NAME].Value)) {
					FileLogUtility.Error(string.Format("Wrap ther service failed for bundle '{0}, {1}' since the {2} attribute of service is not specified.", extension.Owner.SymbolicName, extension.Owner.Version, WEBSERVICE_ATTR_NAME));
					continue;
				}
				Type type = null;
				if (node.Attributes[WEBSERVICE_ATTR_TYPE] == null || string.IsNullOrEmpty(node.Attributes[WEBSERVICE_ATTR_TYPE].Value)) {
					FileLogUtility.Error(string.Format("Wrap ther service failed for bundle '{0}, {1}' since the {2} attribute of service is not specified.", extension.Owner.SymbolicName, extension.Owner.Version, WEBSERVICE_ATTR_TYPE));
					continue;
				}
				string typeName = node.Attributes[WEBSERVICE_ATTR_TYPE].Value.Trim();
				try {
					// The type is resolved through the declaring bundle, so the name only needs to
					// be visible to that bundle.
					type = extension.Owner.LoadClass(typeName);
				}
				catch (Exception ex) {
					FileLogUtility.Error(string.Format("Wrap ther service failed for bundle '{0}, {1}' since the exceptio occurs when loading type '{2}'. The exception is: {3}.", extension.Owner.SymbolicName, extension.Owner.Version, typeName, ex.Message));
					FileLogUtility.Error(ex);
					continue;
				}
				if (type == null) {
					FileLogUtility.Error(string.Format("Wrap ther service failed for bundle '{0}, {1}' since the specified {2} '{3}' of service can not be loaded.", extension.Owner.SymbolicName, extension.Owner.Version, WEBSERVICE_ATTR_TYPE, typeName));
					continue;
				}
				// A missing or empty Port falls back to 9090; a value such as "abc" fails TryParse
				// and drops the whole entry instead of using the default.
				int port = RemotingWebServiceWrapperService.DEFAULT_PORT;
				if (node.Attributes[WEBSERVICE_ATTR_PORT] != null && !string.IsNullOrEmpty(node.Attributes[WEBSERVICE_ATTR_PORT].Value)) {
					if (!int.TryParse(node.Attributes[WEBSERVICE_ATTR_PORT].Value.Trim(), out port)) {
						FileLogUtility.Error(string.Format("Wrap ther service failed for bundle '{0}, {1}' since the {2} attribute of service must be a number.", extension.Owner.SymbolicName, extension.Owner.Version, WEBSERVICE_ATTR_PORT));
						continue;
					}
				}
				webServiceData = new WebServiceData { Owner = extension.Owner, Port = port, Name = node.Attributes[WEBSERVICE_ATTR_NAME].Value.Trim(), Type = type };
				// Mode must be a WellKnownObjectMode name such as "SingleCall"; a value Enum.Parse
				// rejects is logged as a warning and falls back to Singleton, as does a missing
				// one.
				if (node.Attributes[WEBSERVICE_ATTR_MODE] != null && !string.IsNullOrEmpty(node.Attributes[WEBSERVICE_ATTR_MODE].Value)) {
					try {
						webServiceData.Mode = (WellKnownObjectMode)Enum.Parse(typeof(WellKnownObjectMode), node.Attributes[WEBSERVICE_ATTR_MODE].Value.Trim());
					}
					catch {
						webServiceData.Mode = WellKnownObjectMode.Singleton;
						FileLogUtility.Warn(string.Format("Wrap ther service Singleton mode for bundle '{0}, {1}' since specified {2} '{3}' is not a validate value.", extension.Owner.SymbolicName, extension.Owner.Version, WEBSERVICE_ATTR_MODE, node.Attributes[WEBSERVICE_ATTR_MODE].Value.Trim()));
					}
				}
				else
					webServiceData.Mode = WellKnownObjectMode.Singleton;
				webServiceDatas.Add(webServiceData);
			}
			return webServiceDatas;
		}

		private void WrapWebService(List<WebServiceData> webServiceDatas) {
			// Each entry is wrapped in its own try block, so a rejected entry (for example a
			// duplicate name and port, or a type not derived from MarshalByRefObject) is logged
			// and the rest are still published.
			if (webServiceDatas == null || webServiceDatas.Count == 0)
				return;
			foreach (WebServiceData item in webServiceDatas) {
				try {
					_webServiceWrapperService.WrapWebService(item.Port, item.Name, item.Type, item.Mode);
				}
				catch (Exception ex) {
					FileLogUtility.Error(string.Format("Wrap service '{0}, {1}' for bundle '{2}, {3}' failed.", item.Name, item.Port, item.Owner.SymbolicName, item.Owner.Version));
					FileLogUtility.Error(ex);
				}
			}
		}

		/// <summary>
		/// The extension's XML is parsed again here and its types are loaded once more, so an entry
		/// whose type cannot be loaded at removal time is not unwrapped.
		/// </summary>
		private void UnWrapServiceForExtension(Extension extension) {
			UnWrapWebService(BuildWebServiceDatas(extension));
		}

		private void UnWrapWebService(List<WebServiceData> webServiceDatas) {
			if (webServiceDatas == null || webServiceDatas.Count == 0)
				return;
			foreach (WebServiceData item in webServiceDatas) {
				// Only port and name reach the wrapper, because those two fields alone identify a
				// published service.
				_webServiceWrapperService.UnWrapWebService(item.Port, item.Name);
			}
		}

		#region IBundleActivator

		public void Start(IBundleContext context) {
			_webServiceWrapperService = new RemotingWebServiceWrapperService();
			context.AddService<IWebServiceWrapperService>(_webServiceWrapperService);
			// The handler is attached before existing extensions are processed, so extensions
			// added after Start are wrapped through the event.
			context.ExtensionChanged += new EventHandler<ExtensionEventArgs>(WebServiceExtensionChanged);
			List<Extension> extensions = context.GetExtensions(WEBSERVICE_EXTENSIONPOINT);
			if (extensions != null) {
				foreach (Extension extension in extensions) {
					WrapServiceForExtension(extension);
				}
			}
		}

		private void WebServiceExtensionChanged(object sender, ExtensionEventArgs e) {
			// Only Add and Remove on this extension point matter; other actions and extension
			// points are ignored.
			if (e.ExtensionPoint.Equals(WEBSERVICE_EXTENSIONPOINT)
				&& e.Action == CollectionChangedAction.Add) {
				WrapServiceForExtension(e.Extension);
			}
			else if (e.ExtensionPoint.Equals(WEBSERVICE_EXTENSIONPOINT)
				&& e.Action == CollectionChangedAction.Remove) {
				UnWrapServiceForExtension(e.Extension);
			}
		}

		public void Stop(IBundleContext context) {
			context.ExtensionChanged -= new EventHandler<ExtensionEventArgs>(WebServiceExtensionChanged);
			context.RemoveService<IWebServiceWrapperService>(_webServiceWrapperService);
			// Disposing unregisters every HTTP channel the wrapper opened, freeing their ports.
			_webServiceWrapperService.Dispose();
			_webServiceWrapperService = null;
		}

		#endregion
	}
}
