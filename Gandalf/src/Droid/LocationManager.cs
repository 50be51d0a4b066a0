/*
 * Supplies the Android pieces the shared location logic asks for. These are a confirmation dialog
 * when a favourite's region is entered, the distance between two positions, a foreground check
 * that answers false, and circular geofence regions.
 */
using Gandalf.Location;
using Gandalf.ViewModels;
using Geofence.Plugin.Abstractions;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Plugin.Geolocator.Abstractions;
using Resources;

namespace Gandalf.Droid
{
    /// <summary>
    /// Location over the geolocator and geofence plugins. The app is always in the foreground, so
    /// entering a favourite's place asks in a dialog whether to switch to it.
    /// </summary>
    public class LocationManager : AbstractLocationManager
    {
        public override void SetupDialog(Favorite favorite)
        {
            // OK calls FavoriteRegionEnteredChangeProgram first, then applies the favourite
            // through the FavoriteManager singleton. Cancel calls only
            // FavoriteRegionEnteredChangeProgramCancel.
            DialogViewModel.ShowDialog(Strings.FavoriteDetailsLocationQueryAutoChangeHeader, favorite.FriendlyName, new[]
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonOK, new MvxCommand(() =>
                {
                    FavoriteRegionEnteredChangeProgram(favorite);
                    Mvx.GetSingleton<FavoriteManager>().ApplyFavorite(favorite);
                })),
                DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonCancel, new MvxCommand(FavoriteRegionEnteredChangeProgramCancel))
            });
        }

        public override float GetDistanceBetween(Position locationA, Position locationB)
        {
            // Converts both positions to LocationCoordinate and narrows the distance in metres
            // from double to float.
            return (float)Distance.BetweenTwoLocationsInMeters(
                new LocationCoordinate { Latitude = locationA.Latitude, Longitude = locationA.Longitude },
                new LocationCoordinate { Latitude = locationB.Latitude, Longitude = locationB.Longitude });
        }

        public override bool AppIsInBackground()
        {
            return false;
        }

        public override GeofenceCircularRegion CreateGeoFenceregion(int Id, double latitude, double longitude)
        {
            // The numeric id becomes the region's string identifier, and every region gets the
            // same radius, Distance.RegionRadius.
            return new GeofenceCircularRegion(Id.ToString(), latitude, longitude, Distance.RegionRadius);
        }
    }
}
