/*
 * Declares the owner callbacks for selecting or moving a program item view model.
 */
namespace Gandalf.Home.Program
{
    public interface IProgramItemViewModelOwner
    {
        void WasSelected(ProgramItemViewModel programItem);
        void DoMove(ProgramItemViewModel programItem);
    }
}
