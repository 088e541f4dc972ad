/*
 * Empty MarshalByRefObject subclass that wrapped service types can derive from.
 */
using System;

namespace RenviNor.WebServiceWrapperService {
	public class ServiceObject : MarshalByRefObject {

	}
}
