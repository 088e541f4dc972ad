/*
 * Event payloads of the runtime. Service and extension changes go to bundle contexts, and bundle
 * state changes and framework events go through the EventManager. Setters are internal, so only
 * the runtime's assembly fills them in.
 */
using System;

namespace RenviNor.OSGi
{
    public class ServiceEventArgs : EventArgs
    {
        /// <summary>
        /// The full name of the service type.
        /// </summary>
        public string ServiceType { get; internal set; }
    }

    public class ExtensionEventArgs : EventArgs
    {
        public string ExtensionPoint { get; internal set; }

        public Extension Extension { get; internal set; }

        public IBundle Bundle { get; internal set; }

        public CollectionChangedAction Action { get; internal set; }
    }

    public class BundleStateChangedEventArgs : EventArgs
    {
        public IBundle Bundle { get; internal set; }

        public BundleState CurrentState { get; internal set; }
    }

    public class FrameworkEventArgs : EventArgs
    {
        public FrameworkEventType EventType { get; internal set; }
    }
}
