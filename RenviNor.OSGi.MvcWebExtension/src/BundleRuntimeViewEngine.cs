/*
 * Routes MVC view lookups to a per-bundle Razor engine chosen by the "plugin" route value. A
 * thread-safe map from bundle symbolic name to engine is filled at construction with engines for
 * the bundles already active. Bundle events then keep the map current: an engine is added when a
 * bundle is starting and dropped when it is stopping. When the framework stops, both event
 * listeners are unsubscribed. Requests without a plugin value get an empty result, so MVC moves on
 * to the other registered engines.
 */
namespace RenviNor.OSGi.MvcWebExtension {
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Mvc;

    using RenviNor.OSGi.Collection;

    public class BundleRuntimeViewEngine : IViewEngine {
        /// <summary>
        /// Keyed by bundle symbolic name, so a later bundle with the same name replaces the earlier
        /// entry.
        /// </summary>
        private ThreadSafeDictionary<string, BundleViewEngine> bundleViewEngines;

        public BundleRuntimeViewEngine()
        {
            this.bundleViewEngines = new ThreadSafeDictionary<string, BundleViewEngine>();
            BundleRuntime.Instance.Framework.EventManager.AddBundleEventListener(this.OnBundleStateChanged, true);
            BundleRuntime.Instance.Framework.EventManager.AddFrameworkEventListener(this.OnFrameworkEvent);

            // Of the bundles already there, only active ones get engines.
            BundleRuntime.Instance.Framework.Bundles.ForEach(e => { if (e.State == BundleState.Active) this.CreateViewEngine(e); });
        }

        private void OnFrameworkEvent(object sender, FrameworkEventArgs e)
        {
            if (e.EventType != FrameworkEventType.Stopped)
                return;
            // These removals mirror the two subscriptions made in the constructor, with the same
            // arguments.
            BundleRuntime.Instance.Framework.EventManager.RemoveBundleEventListener(this.OnBundleStateChanged, true);
            BundleRuntime.Instance.Framework.EventManager.RemoveFrameworkEventListener(this.OnFrameworkEvent);
        }

        private void OnBundleStateChanged(object sender, BundleStateChangedEventArgs e)
        {
            // Engines are created at Starting, before the bundle reaches Active, so its views
            // resolve while it starts; all other states leave the map unchanged.
            if (e.CurrentState == BundleState.Starting)
                this.CreateViewEngine(e.Bundle);
            else if (e.CurrentState == BundleState.Stopping)
                this.RemoveViewEngine(e.Bundle);
        }

        private void CreateViewEngine(IBundle bundle)
        {
            // Assigning through the indexer overwrites an existing entry for the same name instead
            // of throwing, as Add would.
            using (var bundleViewEngines = this.bundleViewEngines.Lock())
            {
                bundleViewEngines[bundle.SymbolicName] = new BundleViewEngine(bundle);
            }
        }

        private void RemoveViewEngine(IBundle bundle)
        {
            this.bundleViewEngines.Remove(bundle.SymbolicName);
        }

        private BundleViewEngine FindBundleViewEngine(ControllerContext controllerContext)
        {
            // The route value indexer yields null when the key is absent, which marks a request
            // that is not for a plugin.
            object pluginValue = controllerContext.RouteData.Values["plugin"];
            if (pluginValue == null)
            {
                return null;
            }

            BundleViewEngine viewEngine = null;

            using (var bundleViewEngines = this.bundleViewEngines.Lock())
            {
                string pluginName = pluginValue.ToString();
                // A plugin value with no engine throws instead of returning null. For example,
                // plugin "Shop" requested before that bundle starts fails with "The bundle 'Shop'
                // is not active yet."
                if (!bundleViewEngines.ContainsKey(pluginName)) {
                    throw new Exception(string.Format("The bundle '{0}' is not active yet.", pluginValue));
                }
                // Read inside the same lock as the check, so a concurrent Remove cannot slip in
                // between them.
                viewEngine = bundleViewEngines[pluginName];
            }

            return viewEngine;
        }

        public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            BundleViewEngine viewEngine = this.FindBundleViewEngine(controllerContext);

            if (viewEngine != null) {
                return viewEngine.FindPartialView(controllerContext, partialViewName, useCache);
            }

            // An empty searched-locations list with no view lets MVC try the next engine.
            return new ViewEngineResult(new string[0]);
        }

        public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
        {
            BundleViewEngine viewEngine = this.FindBundleViewEngine(controllerContext);

            if (viewEngine != null) {
                return viewEngine.FindView(controllerContext, viewName, masterName, useCache);
            }

            return new ViewEngineResult(new string[0]);
        }

        public void ReleaseView(ControllerContext controllerContext, IView view)
        {
            // Uses the same lookup, so releasing a view for an unknown plugin throws as well.
            BundleViewEngine viewEngine = this.FindBundleViewEngine(controllerContext);

            if (viewEngine != null) {
                viewEngine.ReleaseView(controllerContext, view);
            }
        }
    }
}
