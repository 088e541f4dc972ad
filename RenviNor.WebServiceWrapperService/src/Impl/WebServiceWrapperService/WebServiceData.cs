/*
 * Holds one parsed service entry: owning bundle, port, name, loaded type and remoting activation
 * mode.
 */
using System;
using RenviNor.OSGi;
using System.Runtime.Remoting;

namespace RenviNor.Impl.WebServiceWrapperService {
	internal class WebServiceData {
		public IBundle Owner { get; set; }
		public int Port { get; set; }
		public string Name { get; set; }
		public Type Type { get; set; }
		public WellKnownObjectMode Mode { get; set; }
	}
}
