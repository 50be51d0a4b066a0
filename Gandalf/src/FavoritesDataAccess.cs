using System.Collections.Generic;
using System.Linq;
using Common;
using Newtonsoft.Json;
using Persistence;

namespace Gandalf
{
    /// <summary>
    /// The favourites store: demo and live favourites together, told apart by IsDemo.
    /// </summary>
    public interface IFavoritesDataAccess
    {
        IEnumerable<FavoriteDb> GetFavorites();

        /// <summary>
        /// Replaces the stored favourite with the same id, or adds it under a new id; returns the id.
        /// </summary>
        int SaveFavorite(FavoriteDb favorite);

        void DeleteFavorite(int id);
    }

    /// <summary>
    /// Keeps the favourites in memory and mirrors the whole list to user settings as JSON after
    /// every change, so they survive a restart.
    /// </summary>
    public class FavoritesDataAccess : IFavoritesDataAccess, IManager
    {
        public const string FavoritesTable = "settings.favorites.list";

        private readonly IPersistenceManager persistenceManager;
        private readonly List<FavoriteDb> favorites;

        public FavoritesDataAccess()
        {
            persistenceManager = Singleton.Get<IPersistenceManager>().Result;
            var jsonString = persistenceManager.GetUserSettingAsString(FavoritesTable);
            favorites = string.IsNullOrWhiteSpace(jsonString) ? new List<FavoriteDb>() : JsonConvert.DeserializeObject<List<FavoriteDb>>(jsonString);
        }

        public IEnumerable<FavoriteDb> GetFavorites()
        {
            return favorites.ToList();
        }

        /// <summary>
        /// New ids are one above the highest stored id, so they grow with each save and 0 (the id
        /// of a favourite not saved yet) is never stored.
        /// </summary>
        public int SaveFavorite(FavoriteDb favorite)
        {
            int index = favorites.FindIndex(x => x.Id == favorite.Id);
            if (index < 0)
            {
                favorite.Id = favorites.Count == 0 ? 1 : favorites.Max(x => x.Id) + 1;
                favorites.Add(favorite);
            }
            else
            {
                favorites[index] = favorite;
            }
            Save();
            return favorite.Id;
        }

        public void DeleteFavorite(int id)
        {
            if (favorites.RemoveAll(x => x.Id == id) > 0)
                Save();
        }

        private void Save()
        {
            persistenceManager.SetUserSetting(FavoritesTable, JsonConvert.SerializeObject(favorites));
        }

        public void OnManagerSystemReady()
        {
        }

        public void OnManagerSystemShutdown()
        {
        }
    }
}
