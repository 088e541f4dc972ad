/*
 * Contract for publishing MarshalByRefObject types as remoting services by name and port, with
 * overloads supplying defaults, and for withdrawing them.
 */
using System;
using System.Runtime.Remoting;

namespace RenviNor.WebServiceWrapperService {
	public interface IWebServiceWrapperService:IDisposable{
		int DefaultPort { get; }
		void WrapWebService(string name, Type type);
		void WrapWebService(int port, string name, Type type);
		void WrapWebService(int port, string name, Type type, WellKnownObjectMode deployMode);
		void UnWrapWebService(int port, string name);
	}
}
