/*
 * Declares a cache entry contract with a settable IsNew flag.
 */
namespace Gandalf.Classes
{
    public interface ICacheItem
    {
        bool IsNew
        { get; set; }
    }
}
