/*
 * Declares a generic Replace that takes and returns a T.
 */
namespace Gandalf.Classes
{
    public interface IReplacementHandler<T>
    {
        T Replace(T replacement);
    }
}
