using System;
using System.Linq;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    /// <summary>
    /// Item cache specific to pair viewmodels.
    /// </summary>
    public class BlePairingCache : Classes.AbstractItemCache<BlePairingCacheItem>
    {
        #region Constructors

        //Set the local file to store the paired devices
        private const string LocalDataFileName = "BlePairingCache.json";

        /// <summary>
        /// Initializes a new instance of the <see cref="Gandalf.ViewModels.EntryFlow.Elements.BlePairingCache"/> class.
        /// </summary>
        public BlePairingCache() :
            this(LocalDataFileName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Gandalf.ViewModels.EntryFlow.Elements.BlePairingCache"/> class.
        /// </summary>
        /// <param name="filename">Filename.</param>
        protected BlePairingCache(string filename) :
            base(LocalDataFileName)
        {
            // The file is read when the cache is constructed, so Items reflects disk contents from
            // then on.
            Items = Load();
        }

        #endregion

        #region API

        /// <summary>
        /// Returns null when no cached item has this DeviceUuid.
        /// </summary>
        public BlePairingCacheItem GetByRsrId(Guid deviceUuid)
        {
            return Items.FirstOrDefault(x => x.DeviceUuid == deviceUuid);
        }

        #endregion

        #region Internal logic

        /// <summary>
        /// Cached items count as the same device when their DeviceUuid matches, whatever their
        /// other fields hold.
        /// </summary>
        protected override bool AreSameIdentity(BlePairingCacheItem a, BlePairingCacheItem b)
        {
            return a.DeviceUuid == b.DeviceUuid;
        }

        #endregion
    }
}
