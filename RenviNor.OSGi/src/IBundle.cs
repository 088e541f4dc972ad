using System;

namespace RenviNor.OSGi
{
    public interface IBundle
    {
        long BundleID { get; }

        string Name { get; }

        string SymbolicName { get; }

        Version Version { get; }

        BundleState State { get; }

        BundleType BundleType { get; }

        /// <summary>
        /// The full path of the bundle's folder.
        /// </summary>
        string Location { get; }

        IBundleContext Context { get; }

        void Start(BundleStartOptions options);

        void Stop(BundleStopOptions options);

        void Uninstall();

        /// <summary>
        /// Finds a type in the bundle's own assemblies; null when none holds it.
        /// </summary>
        Type LoadClass(string className);
    }
}
