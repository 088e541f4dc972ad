/*
 * Registers a bundle management service for the starting bundle into the context on Start; Stop is
 * empty and registers nothing.
 */
using System;
using RenviNor.OSGi;
using RenviNor.BundleManagementService.Impl;

namespace RenviNor.BundleManagementService
{
	public class Activator : IBundleActivator
	{
		#region IBundleActivator Members

		public void Start(IBundleContext context)
		{
			context.AddService<IBundleManagementService>(
				new BundleManagementServiceImpl(context.Bundle));
		}

		public void Stop(IBundleContext context)
		{
		}

		#endregion
	}
}
