/*
 * Publishes types as .NET Remoting well-known services over HTTP server channels, one channel per
 * port. A thread-safe dictionary maps each (name, port) key to its channel, and every method holds
 * that dictionary's lock while reading or changing it and the remoting registrations. Wrapping
 * reuses an existing channel on the same port or opens a new one. Unwrapping and Dispose
 * unregister channels that no service still needs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using RenviNor.OSGi.Utility;
using System.Threading;
using RenviNor.OSGi.Collection;

namespace RenviNor.WebServiceWrapperService.Impl {
	public class RemotingWebServiceWrapperService : IWebServiceWrapperService {
		public const int DEFAULT_PORT = 9090;
		/// <summary>
		/// Several keys can map to the same channel object when services share a port.
		/// </summary>
		private ThreadSafeDictionary<ServiceKey, HttpServerChannel> _channels = new ThreadSafeDictionary<ServiceKey, HttpServerChannel>();

		public int DefaultPort { get; private set; }

		public RemotingWebServiceWrapperService() {
			this.DefaultPort = RemotingWebServiceWrapperService.DEFAULT_PORT;
		}

		#region IWebServiceWrapperService

		public void WrapWebService(string name, Type type) {
			this.WrapWebService(DefaultPort, name, type, WellKnownObjectMode.Singleton);
		}

		public void WrapWebService(int port, string name, Type type) {
			this.WrapWebService(port, name, type, WellKnownObjectMode.Singleton);
		}

		public void WrapWebService(int port, string name, Type type, WellKnownObjectMode deployMode) {
			AssertUtility.ArgumentHasText(name, "WebService name must be specified.");
			// Remoting can only publish well-known types derived from MarshalByRefObject, so other
			// types are refused before anything is registered.
			if(!typeof(MarshalByRefObject).IsAssignableFrom(type))
				throw new Exception("The type to be wrapped must be assignable from MarshalByRefObject.");
			using (var locker = _channels.Lock()) {
				HttpServerChannel channel = null;
				ServiceKey key = new ServiceKey { Name = name, Port = port, ServiceType = type, DeployMode = deployMode };
				// Because ServiceKey equality uses only name and port, this also rejects a second
				// service with the same name and port but a different type or mode.
				if (locker.TryGetValue(key, out channel)) {
					throw new Exception(string.Format("There is a registered service[name: {0}, port: {1}]. You need to change another name or port.", name, port));
				}
				// Services on one port share its channel.
				_channels.ForEach(p => { if (p.Key.Port == port) channel = p.Value; });
				if (channel == null) {
					// The channel name joins the first service's name and the port, e.g. "Calc" on
					// 9090 gives "Calc9090", so the channel name stays unique per port.
					channel = new HttpServerChannel(name + port.ToString(), port);
					ChannelServices.RegisterChannel(channel, false);
				}
				RemotingConfiguration.RegisterWellKnownServiceType(type, name, deployMode);
				locker.Add(key, channel);
			}
		}

		public void UnWrapWebService(int port, string name) {
			using (var locker = _channels.Lock()) {
				HttpServerChannel channel = null;
				ServiceKey key = new ServiceKey { Port = port, Name = name };
				if(locker.TryGetValue(key, out channel)) {
					_channels.Remove(key);
					bool shared = false;
					// The channel is unregistered only when no remaining entry points at it; e.g.
					// with "Calc" and "Math" on 9090, removing "Calc" keeps the channel open for
					// "Math".
					_channels.ForEach(p => shared |= p.Value == channel);
					if (!shared)
						ChannelServices.UnregisterChannel(channel);
				}
			}
		}

		#endregion

		#region IDisposable

		public void Dispose() {
			using (var locker = _channels.Lock()) {
				_channels.ForEach(p => {
					// Entries that share a channel repeat it here; after the first unregistering,
					// GetChannel no longer finds that name, so the check avoids unregistering it
					// twice.
					if (ChannelServices.GetChannel(p.Value.ChannelName) != null)
						ChannelServices.UnregisterChannel(p.Value);
				});
				_channels.Clear();
			}
		}

		#endregion
		class ServiceKey {
			public string Name { get; set; }
			public int Port { get; set; }
			public Type ServiceType { get; set; }
			public WellKnownObjectMode DeployMode { get; set; }
			public override bool Equals(object obj) {
				if (obj == null || !(obj is ServiceKey))
					return false;
				ServiceKey target = obj as ServiceKey;
				// Type and mode are left out of equality so a key holding only port and name, as
				// built in UnWrapWebService, finds the stored entry.
				return object.Equals(this.Name, target.Name) && object.Equals(this.Port, target.Port);
			}
			public override int GetHashCode() {
				int hashName = string.IsNullOrEmpty(this.Name) ? 0 : this.Name.GetHashCode();
				// Hashes only port and name to match Equals; a null or empty name contributes 0.
				return this.Port.GetHashCode() ^ hashName;
			}

		}
	}
}
