/*
 * Three submit states; NotSubmitted is 0 and therefore the default value.
 */
namespace Gandalf.ViewModels.FittingRating
{
    public enum SubmitStateEnum
    {
        NotSubmitted,
        Submitted,
        SubmitError,
    }
}
