/*
 * Each base icon takes an odd value starting at 1, and its Large variant takes the next even
 * value, up to FavoritLarge 10.
 */
namespace Gandalf.ViewModels
{
	public enum IconType
	{
		None = 0,

		Allaround = 1,
		AllaroundLarge,
		Outdoor,
		OutdoorLarge,
		Restaurant,
		RestaurantLarge,
		TV,
		TVLarge,
		Favorit,
		FavoritLarge
	}
}
