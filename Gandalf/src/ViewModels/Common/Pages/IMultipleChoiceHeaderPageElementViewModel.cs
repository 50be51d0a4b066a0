namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Marks a multiple-choice header whatever its value type; the members of
    /// MultipleChoiceHeaderPageElementViewModel all carry that type, so none stands here.
    /// </summary>
    public interface IMultipleChoiceHeaderPageElementViewModel
    {
    }
}
