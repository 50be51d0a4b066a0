/*
 * Keeps an observable list of FavoriteViewModels, each with a null owner, that mirrors
 * FavoriteManager.Favorites. The list is built once in the constructor and then updated from the
 * manager's collection-change events.
 */
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Gandalf
{
    public class FavoritesViewModel : MvxViewModel
    {
        public ObservableCollection<FavoriteViewModel> Favorites { get; private set; }
        private readonly FavoriteManager favManager;

        public FavoritesViewModel()
        {
            favManager = Mvx.GetSingleton<FavoriteManager>();
            // Without a manager, Favorites stays null and no events are received.
            if (favManager != null)
            {
                Favorites = new ObservableCollection<FavoriteViewModel>(favManager.Favorites.Select(x => new FavoriteViewModel(null, x)));
                favManager.Favorites.CollectionChanged += Favorites_CollectionChanged;
            }
        }
        private void Favorites_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var f in e.NewItems)
                    {
                        Favorites.Add(new FavoriteViewModel(null, f as Favorite));
                    }
                    break;
                // Move events leave this list's order unchanged.
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removes one item at the manager's old index, relying on both lists holding
                    // items at the same positions.
                    Favorites.RemoveAt(e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (var f in e.NewItems)
                    {
                        var fav = (Favorite)f;
                        var newFav = new FavoriteViewModel(null, fav);
                        // Replacements are matched by Id rather than by index. If no view model
                        // has that Id, IndexOf returns -1 and the assignment throws
                        // ArgumentOutOfRangeException.
                        var fvm = Favorites.FirstOrDefault(e1 => e1.Model != null && e1.Model.Id == fav.Id);
                        var index = Favorites.IndexOf(fvm);
                        Favorites[index] = newFav;
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    Favorites.Clear();
                    // Reset rebuilds the whole list from the manager's current favorites.
                    foreach (var f in favManager.Favorites)
                    {
                        Favorites.Add(new FavoriteViewModel(null, f));
                    }
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
