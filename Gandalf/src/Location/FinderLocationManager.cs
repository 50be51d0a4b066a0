/*
 * Records where a hearing instrument was when it becomes paired. It listens to PropertyChanged on
 * the left and right instruments of the model's current hearing system, and moves those handlers
 * when the model reports a new current system. On a change to Paired, outside demo mode it goes on
 * only if discovery is idle and the entry flow setting is true; demo mode skips both checks. It
 * then awaits a position from the location manager, stamps the instrument's last known location
 * with the current time, and replaces that location with a new place holding the coordinates.
 * Shutdown detaches the handlers and drops the references.
 */
using System;
using Common;
using Persistence;
using Model;
using Plugin.Geolocator.Abstractions;
using System.ComponentModel;

namespace Gandalf.Location
{
    public class FinderLocationManager : IManager
    {
        private IPersistenceManager _persistenceManager;
        private Model.IHearingModel _hearingModel;
        internal IHearingSystem _hearingSystem;
        private IHearingInstrument _HiLeft;
        private IHearingInstrument _HiRight;
        private IConnectionManager _connectionManager;
        internal ILocationManager _locationManager;

        public FinderLocationManager(IPersistenceManager persistenceManager, IConnectionManager connectionManager, ILocationManager locationManager, Model.IHearingModel hearingModel)
        {
            this._persistenceManager = persistenceManager;
            this._connectionManager = connectionManager;
            this._locationManager = locationManager;
            this._hearingModel = hearingModel;

            // Init must run after the fields are set, since it reads _hearingModel and attaches to
            // its current system.
            Init();
        }

        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            this._hearingSystem = newHearingSystem;
            this._HiLeft = this._hearingSystem.HILeft;
            this._HiRight = this._hearingSystem.HIRight;

            // Both instruments share one handler; the sender tells them apart.
            this._HiLeft.PropertyChanged += HiPropertyChanged;
            this._HiRight.PropertyChanged += HiPropertyChanged;
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            // Works from the system passed in, not from the cached _HiLeft/_HiRight fields.
            oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChanged;
        }

        private void Init()
        {
            this._hearingModel.CurrentHearingSystemChanged += (oldHearingSystem, newHearingSystem) =>
                {
                    // Detaching before attaching keeps the old instruments from still driving
                    // location updates after the switch.
                    DetachFromHearingSystem(oldHearingSystem);
                    AttachToHearingSystem(newHearingSystem);
                };

            // Attaches at construction, so CurrentHearingSystem and both of its instruments must
            // already be non-null here.
            AttachToHearingSystem(this._hearingModel.CurrentHearingSystem);
        }

        private async void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;
            switch (e.PropertyName)
            {
                case "State":
                    if (hi.State == HearingInstrumentState.Paired)
                    {
                        bool inDemo = this._hearingModel.DemoMode;
                        bool entryFlowNotCompleted = !this._persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
                        // Example: not in demo, discovery Idle, entry flow completed: the check
                        // passes. Not in demo and discovery not Idle: it returns. In demo mode it
                        // always passes, whatever the other two values are.
                        if (!inDemo && (!(this._connectionManager.DiscoverState == ConnectionManagerDiscoverState.Idle)
                            || entryFlowNotCompleted))
                            return;

                        //record the knowing location
                        if (this._locationManager!=null && this._locationManager.IsConnected)
                        {
                            // The time is taken after the await, so it reflects when the position
                            // arrived, not when pairing was reported.
                            Position position = await this._locationManager.GetPosAsync();
                            var time = DateTimeOffset.Now;

                            //update geofence region
                            hi.LastKnownLocation.Timestamp = time;

                            //for plugin
                            if (position != null)
                            {
                                // Starts from a default place but keeps the existing name. If
                                // position is null, only the old location's timestamp is changed.
                                var tempPlace = Model.Place.Default();
                                tempPlace.Name = hi.LastKnownLocation.Name;
                                tempPlace.Latitude = position.Latitude;
                                tempPlace.Longitude = position.Longitude;
                                tempPlace.Timestamp = time;

                                hi.LastKnownLocation = tempPlace;
                            }

                        }
                    }
                    break;
                default:
                    break;
            }
        }

        #region IManager Members

        public void OnManagerSystemShutdown()
        {
            // Detaches first, because the handlers need _hearingSystem before it is cleared.
            this.DetachFromHearingSystem(this._hearingSystem);
            this._HiLeft = null;
            this._HiRight = null;
            this._hearingSystem = null;
            this._hearingModel = null;
        }

        public void OnManagerSystemReady()
        {
        }

        #endregion
    }
}
