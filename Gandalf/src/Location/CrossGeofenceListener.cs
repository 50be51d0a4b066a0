/*
 * Receives geofence plugin callbacks and hands region state changes, errors and location updates
 * to the ILocationManager singleton from MvvmCross, running each on the main thread through the
 * MvvmCross dispatcher. The location manager is resolved lazily inside the dispatched action, so
 * it need not be registered when this listener is built. If no dispatcher can be resolved, the
 * callback is dropped without error. The monitoring start/stop and app-start callbacks do nothing.
 */
using System;
using Geofence.Plugin.Abstractions;
using Geofence.Plugin;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;

namespace Gandalf.Location
{
    public class CrossGeofenceListener : IGeofenceListener
    {
        /// <summary>
        /// Not readonly, because the LocationManager getter swaps in a new Lazy after a failed
        /// resolution.
        /// </summary>
        Lazy<ILocationManager> locationManagerLazy = new Lazy<ILocationManager>(
                                                          () => Mvx.GetSingleton<ILocationManager>()
                                                      );

        public CrossGeofenceListener()
        {
            Init();
        }

        void Init()
        {
            // GeofencePriority is a static plugin setting, so each new listener sets it again for
            // the whole plugin.
            CrossGeofence.GeofencePriority = GeofencePriority.BalancedPower;
        }

        public IMvxMainThreadDispatcher MvxDispatcher
        {
            get
            {
                IMvxMainThreadDispatcher dispatcher;
                // A failed TryResolve yields null, and the callers' ?. then skips the dispatch
                // entirely.
                return Mvx.TryResolve<IMvxMainThreadDispatcher>(out dispatcher) ? dispatcher : null;
            }
        }

        public ILocationManager LocationManager
        {
            get
            {
                try
                {
                    var _locationManager = locationManagerLazy.Value;
                    return _locationManager;
                }
                catch (Exception)
                {
                    // Retries once with a fresh Lazy, because Lazy caches a factory exception and
                    // would rethrow it on every later read.
                    locationManagerLazy = new Lazy<ILocationManager>(
                                              () => Mvx.GetSingleton<ILocationManager>()
                                          );
                    // If this second resolution also throws, the exception leaves the getter and
                    // surfaces inside the dispatched action.
                    var _locationManager = locationManagerLazy.Value;
                    return _locationManager;
                }
            }
        }

        #region IGeofenceListener implementation

        public void OnMonitoringStarted(string identifier)
        {
        }

        public void OnMonitoringStopped()
        {
        }

        public void OnMonitoringStopped(string identifier)
        {
        }

        public void OnRegionStateChanged(GeofenceResult result)
        {
            MvxDispatcher?.RequestMainThreadAction(() =>
            {
                LocationManager.GeoRegionStateChanged(result);
            });

        }

        public void OnError(string error)
        {
            MvxDispatcher?.RequestMainThreadAction(() =>
            {
                LocationManager.GeoErrorChanged(error);
            });

        }

        public void OnLocationChanged(GeofenceLocation location)
        {
            //update everywhere
            MvxDispatcher?.RequestMainThreadAction(() =>
            {
                // The null check runs on the main thread after dispatch, so a null location is
                // still queued but never forwarded.
                if (location == null)
                    return;

                LocationManager.GeoLocationChanged(location);
                
            });

        }

        public void OnAppStarted()
        {
        }

        #endregion
    }
}
